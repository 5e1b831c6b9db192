/*
 * Runs one request against a cluster client and repeats it until it succeeds, fails in a way
 * judged not retryable, or uses up the configured retry count. Each pass asks the cluster for a
 * client, reads the leader session id, runs the operation and calls a success or failure hook.
 * After a failure, Retryable decides whether to go on, and WaitForClusterRecoveryBeforeRetrying
 * picks between waiting on the cluster and sleeping a delay that is non-zero only for throttling.
 * A pass with no client waits for recovery. Every step is virtual, so a subclass can change the
 * count, routing, classification and hooks.
 */
using System;
using System.Net;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal.Util;

namespace Amazon.DAX.Internal
{
    internal class RetryHandler
    {
        private static readonly Logger Logger = Logger.GetLogger(typeof(RetryHandler));
        /// <summary>
        /// Set once by the constructor and read by every step: retry counts come from its
        /// ClientConfig, and clients, recovery waits and the route manager come from it too.
        /// </summary>
        protected ICluster Cluster { get; private set; }

        public RetryHandler(ICluster cluster)
        {
            Cluster = cluster;
        }

        /// <summary>
        /// Makes at most retries + 1 attempts. With ReadRetryCount 2, a first failure leaves 1
        /// retry, a second leaves 0, and a third drives the counter to -1 and ends the loop with
        /// the third exception translated. Exceptions from getting a client or reading the session
        /// id go through the same catch as those from the operation.
        /// </summary>
        public TRes RunRequestWithRetries<TRes>(Func<IDaxClient, TRes> operation)
        {
            int retriesCount = GetRetriesCount();

            IDaxClient client = null;
            bool waitForRecoveryBeforeRetrying = false;
            long leaderSessionId = 0;
            Exception lastException;

            while (true)
            {
                lastException = null;

                try
                {
                    // Cleared on each pass so that a recovery wait chosen for an earlier failure
                    // does not carry over to this one.
                    waitForRecoveryBeforeRetrying = false;
                    // Passes the client of the previous attempt, which is null on the first pass,
                    // so the cluster can take it into account when choosing; a null result means
                    // no replica is available.
                    client = GetNextClient(client);
                    // Read before the operation runs, so a later WaitForRecovery is given the
                    // session id that was current for this attempt rather than one read after the
                    // failure.
                    leaderSessionId = Cluster.LeaderSessionId;
                    if (client != null)
                    {
                        var result = operation(client);

                        // Handle success callback
                        OnOperationSuccess(client);

                        return result;
                    }

                    // No client was available. No exception is recorded, so lastException stays
                    // null and this pass waits for cluster recovery instead of sleeping.
                    waitForRecoveryBeforeRetrying = true;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation bypasses the failure hook, retry classification and exception
                    // translation, and reaches the caller unchanged.
                    Logger.InfoFormat("Operation canceled, not retrying.");
                    throw;
                }
                catch (Exception ex)
                {
                    // Kept so that, once retries run out, the most recent failure is the one
                    // translated for the caller; the failure hook runs before classification, so
                    // it also sees failures that end the loop.
                    lastException = ex;
                    
					// Handle failure callback
					OnOperationFailure(client, ex);

                    // A failure classified as not retryable ends the loop at once, with no delay
                    // and no further attempts, whatever retries remain.
                    if (!Retryable(ex))
                    {
                        throw TranslateException(ex);
                    }

                    if (WaitForClusterRecoveryBeforeRetrying(ex))
                    {
                        waitForRecoveryBeforeRetrying = true;
                    }
                }

                // Counted after every unsuccessful pass, including passes that found no client, so
                // those passes also use up retries.
                retriesCount--;
                if (retriesCount < 0)
                {
                    break;
                }

                // Both waits run outside the try, so an exception thrown while waiting reaches the
                // caller untranslated.
                if (waitForRecoveryBeforeRetrying)
                {
                    // Waits on the cluster with the session id captured before the failed attempt.
                    Cluster.WaitForRecovery(leaderSessionId);
                }
                else
                {
                    // retriesCount has already been decremented, so the delay sees the retries
                    // left after this failure; for non-throttling errors the delay is 0, and
                    // Sleep(0) only yields the thread.
                    int delay = GetDelayBeforeNextRetry(retriesCount, lastException);
                    System.Threading.Thread.Sleep(delay);
                }

                // lastException is null only when the pass found no client; throughput-exceeded
                // failures are retried without a log line.
                if (lastException == null)
                {
                    Logger.InfoFormat("no routes");
                }
                else if (!(lastException is ProvisionedThroughputExceededException))
                {
                    Logger.InfoFormat("Retrying request after exception: {0}",
                                      lastException.Message);
                }
            }

            // Reached only when retries run out. If the last pass found no client, lastException
            // is null and the base TranslateException turns it into a "No cluster endpoints
            // available" exception.
            throw TranslateException(lastException);
        }

        /// <summary>
        /// The form the client's async calls use; the operation captures its own token.
        /// </summary>
        public System.Threading.Tasks.Task<TRes> RunRequestWithRetriesAsync<TRes>(Func<IDaxClient, System.Threading.Tasks.Task<TRes>> operation)
        {
            return RunRequestWithRetriesAsync((client, cancellationToken) => operation(client), System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Runs the same loop as RunRequestWithRetries with the same retry count and
        /// classification. It uses the async hooks, passes the token to the operation and to both
        /// waits, and checks the token at the start of each pass.
        /// </summary>
        public async System.Threading.Tasks.Task<TRes> RunRequestWithRetriesAsync<TRes>(
            Func<IDaxClient, System.Threading.CancellationToken, System.Threading.Tasks.Task<TRes>> operation,
            System.Threading.CancellationToken cancellationToken)
        {
            int retriesCount = GetRetriesCount();

            IDaxClient client = null;
            bool waitForRecoveryBeforeRetrying = false;
            long leaderSessionId = 0;
            Exception lastException;

            while (true)
            {
                lastException = null;

                try
                {
                    // Checked inside the try so the OperationCanceledException it throws takes the
                    // rethrow path below rather than the generic catch.
                    cancellationToken.ThrowIfCancellationRequested();
                    waitForRecoveryBeforeRetrying = false;
                    client = GetNextClient(client);
                    leaderSessionId = Cluster.LeaderSessionId;
                    if (client != null)
                    {
                        var result = await operation(client, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

                        // Handle success callback
                        await OnOperationSuccessAsync(client).ConfigureAwait(continueOnCapturedContext: false);

                        return result;
                    }

                    waitForRecoveryBeforeRetrying = true;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    lastException = ex;

                    // Handle failure callback
                    await OnOperationFailureAsync(client, ex).ConfigureAwait(continueOnCapturedContext: false);

                    if (!Retryable(ex))
                    {
                        throw TranslateException(ex);
                    }

                    if (WaitForClusterRecoveryBeforeRetrying(ex))
                    {
                        waitForRecoveryBeforeRetrying = true;
                    }
                }

                retriesCount--;
                if (retriesCount < 0)
                {
                    break;
                }

                // Task.Delay throws a TaskCanceledException, which is an
                // OperationCanceledException, when the token is canceled; because these waits sit
                // outside the try, a cancellation here reaches the caller directly.
                if (waitForRecoveryBeforeRetrying)
                {
                    await Cluster.WaitForRecoveryAsync(leaderSessionId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                else
                {
                    int delay = GetDelayBeforeNextRetry(retriesCount, lastException);
                    await System.Threading.Tasks.Task.Delay(delay, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }

                if (lastException == null)
                {
                    Logger.DebugFormat("no routes");
                }
                else if (!(lastException is ProvisionedThroughputExceededException))
                {
                    Logger.DebugFormat("Retrying request after exception: {0}",
                                       lastException.Message);
                }
            }

            throw TranslateException(lastException);
        }

        /// <summary>
        /// Negative configuration is clamped to 0, which still gives one attempt;
        /// WriteOperationRetryHandler overrides this with WriteRetryCount.
        /// </summary>
        protected virtual int GetRetriesCount()
        {
            return Math.Max(0, Cluster.ClientConfig.ReadRetryCount);
        }

        /// <summary>
        /// Checks run in order and the first match decides. Validation errors never retry and bare
        /// I/O errors always do. Client exceptions are judged by their inner exception, and DAX and
        /// other service errors by their type, flag, code or status. Anything unmatched is retried.
        /// </summary>
        protected virtual bool Retryable(Exception ex)
        {
            if (ex is ClientValidationException)
            {
                return false;
            }

            if (ex is System.IO.IOException)
            {
                return true;
            }
            else if (ex is AmazonClientException)
            {
                // A client exception wrapping an I/O error or a timeout is retried.
                if (ex.InnerException is System.IO.IOException || 
                    ex.InnerException is TimeoutException)
                {
                    return true;
                }

                // Also retried is a client exception with a SocketException anywhere in its chain,
                // or one whose inner exception is not a DaxServiceException; so any client
                // exception that reaches the next check wraps a DaxServiceException.
                if (HasSocketExceptionInChain(ex) || !(ex.InnerException is DaxServiceException))
                {
                    return true;
                }
            }


            if (ex is DaxServiceException || ex is AmazonClientException)
            {
                // The cast cannot fail here: a non-DAX cause at this point must be a client
                // exception, and the check above has already returned for every client exception
                // not wrapping a DaxServiceException.
                var e = ex as DaxServiceException ?? (DaxServiceException)ex.InnerException;
                // Retried when the server marked the error retryable. If the error carries a code,
                // it is also retried when that code is the throttling code or the status is 503;
                // with a null ErrorCode only the Retryable flag counts.
                return e.Retryable || (e.ErrorCode != null && (
                    e.ErrorCode == ErrorCodes.ThrottlingException.ToString() ||
                    e.StatusCode == HttpStatusCode.ServiceUnavailable
                ));
            }

            var svcException = ex as AmazonServiceException;
            if (svcException != null)
            {
                // Among other service errors, only server errors, limit and throughput errors, 503
                // and the throttling code are retried.
                return svcException is InternalServerErrorException ||
                       svcException is LimitExceededException ||
                       svcException is ProvisionedThroughputExceededException ||
                       svcException.StatusCode == HttpStatusCode.ServiceUnavailable ||
                       ( svcException.ErrorCode != null && svcException.ErrorCode.Equals(ErrorCodes.ThrottlingException.ToString()) );
            }

            return true;
        }

        protected virtual bool WaitForClusterRecoveryBeforeRetrying(Exception ex)
        {
            // Applies only to a DAX service error, raised directly or wrapped in a client
            // exception; every other failure goes through the delay path.
            if (!((ex is DaxServiceException) || ((ex is AmazonClientException) && (ex.InnerException is DaxServiceException))))
            {
                return false;
            }
            var e = ex as DaxServiceException ?? (DaxServiceException)ex.InnerException;
            return e.WaitForRecoveryBeforeRetrying;
        }

        private static bool HasSocketExceptionInChain(Exception ex)
        {
            // Walks the cause chain starting at ex itself and returns true at the first
            // SocketException of any error code, so a wrapped socket failure at any depth counts.
            Exception t = ex;
            while (t != null)
            {
                var sx = t as System.Net.Sockets.SocketException;
                if (sx != null)
                    return true;
                t = t.InnerException;
            }

            return false;
        }

        /// <summary>
        /// Translates the last error captured by RunRequestWithRetries into a
        /// user-facing exception.
        /// </summary>
        protected virtual Exception TranslateException(Exception lastException)
        {
            // A null argument means the final pass found no client, so the caller gets an
            // endpoint-availability error with no inner exception.
            if (lastException == null)
            {
                return new AmazonDynamoDBException("No cluster endpoints available.");
            }

            if (lastException != null && !(lastException is AmazonServiceException) && !(lastException is AmazonClientException))
            {
                return lastException;
            }

            // DynamoDB exceptions, raised directly or wrapped one level deep, are returned
            // unwrapped.
            if (lastException is AmazonDynamoDBException)
            {
                return lastException;
            }
            else if (lastException.InnerException is AmazonDynamoDBException)
            {
                return lastException.InnerException;
            }

            string msg;
            string errorCode = null;

            Exception e = lastException;
            // Stays at -1, which matches no defined status code, unless the DAX validation case
            // below sets 400.
            HttpStatusCode statusCode = (HttpStatusCode)(-1);

            // Validation failures are recognised three ways: an ArgumentException inside a client
            // exception, a ClientValidationException, or a DaxServiceException whose code is
            // ValidationException. All three get the ValidationException error code.
            if (lastException.InnerException is ArgumentException || lastException is ClientValidationException ||
                                                                  ((lastException as DaxServiceException)?.ErrorCode?.Equals(ErrorCodes.ValidationException.ToString()) == true))
            {
                errorCode = ErrorCodes.ValidationException.ToString();

                if (lastException is DaxServiceException)
                {
                    statusCode = HttpStatusCode.BadRequest;
                }
                else if (lastException.InnerException is ArgumentException)
                {
                    e = lastException.InnerException;
                }
                msg = e.Message;
            }

            else
            {
                // For example, a client exception with message "timeout" becomes an
                // AmazonDynamoDBException with message "Unable to call cluster endpoint: timeout",
                // the original exception as cause, and no error code.
                msg = "Unable to call cluster endpoint: " + lastException.Message;
            }

            return new AmazonDynamoDBException(msg, e, ErrorType.Unknown, errorCode, null, statusCode);
        }

        /// <summary>
        /// Grabs a new client on which a request can be issued. If null is
        /// returned, we wait for cluster recovery before retrying.
        /// </summary>
        /// <param name="client">the previously used client</param>
        protected virtual IDaxClient GetNextClient(IDaxClient client)
        {
            return Cluster.GetNextReplica(client);
        }

        protected virtual int GetDelayBeforeNextRetry(int retriesLeft, Exception ex)
        {
            // we need to delay before each retry if we encounter any throttling exception
            // we don't have any delays as of now incase of other zone of transient errors.
            if (DaxRetryUtils.IsThrottlingException(ex))
            {
                // The attempt number counts failures so far. With 3 retries configured, the first
                // throttled failure leaves 2 and gives attempt 1, and the second gives attempt 2,
                // so each throttled retry passes a larger number to the backoff.
                var attempts = GetRetriesCount() - retriesLeft;
                return DaxRetryUtils.GetEqualJitterBackoffDelay(attempts);
            }
            // Any other error gets no delay, so its retry follows at once.
            return 0;
        }

        protected virtual async System.Threading.Tasks.Task OnOperationFailureAsync(IDaxClient client, Exception exception)
        {
            // Logs every failure. Handling then stops when there is no client, no exception, or
            // the route manager is disabled, so a pass that found no client never reaches the
            // client calls below.
            Logger.InfoFormat("[RetryHandler] OnOperationFailure: Operation failed: {0}, {1}", exception?.Message, exception?.GetType().Name);

            // Check if this is a read failure that should trigger same-AZ failover
            if (client == null || exception == null || !Cluster.RouteManager.IsEnabled())
            {
                Logger.DebugFormat("[RetryHandler] OnOperationFailure: No client, exception or route manager disabled, skipping failure handling.");
                return;
            }

            // Check if it's an IOException
            bool shouldMarkClientAsFailed = ShouldMarkClientAsFailed(exception);

            if (shouldMarkClientAsFailed)
            {
                Logger.DebugFormat("[RetryHandler] OnOperationFailure: IOException occurred, marking client as failed: {0}", exception.Message);

                // Mark client as failed - triggers same-AZ failover
                var totalBackends = Cluster.GetTotalBackendCount();
                // The backend count is read once, before the call, and captured by the removal
                // callback. Any exception from this reporting is logged and swallowed, so it does
                // not replace the original failure, which the retry loop still classifies.
                try
                {
                    // Removing the client from the route manager is handed to
                    // HandleReadFailureAsync as a callback rather than called here.
                    await client.HandleReadFailureAsync(() => Cluster.RouteManager.RemoveClientAsync(client, totalBackends))
                        .ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception e)
                {
                    // Log failure but don't throw - this is just cleanup
                    Logger.DebugFormat("[RetryHandler] OnOperationFailure: Failed to handle client read failure asynchronously: {0}", e.Message);
                }
            }
            else
            {
                Logger.DebugFormat("[RetryHandler] OnOperationFailure: Exception is not IOException, not marking client as failed: {0}", exception.Message);
            }
        }

        /// <summary>
        /// Reports success only when the route manager is enabled. An exception from the client's
        /// success handling is logged and not rethrown, so it cannot turn a completed operation
        /// into a failure.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task OnOperationSuccessAsync(IDaxClient client)
        {
            // Handle success callback
            if (client == null || !Cluster.RouteManager.IsEnabled())
            {
                return;
            }

            // Mark client as available and reset failure tracking
            try
            {
                await client.HandleReadSuccessAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception e)
            {
                Logger.DebugFormat("[RetryHandler] OnOperationSuccessAsync: Failed to handle client read success asynchronously: {0}", e.Message);
            }
        }

        /// <summary>
        /// Determines whether the client should be marked as failed based on exception type
        /// </summary>
        /// <param name="exception">The exception to check</param>
        /// <returns>True if the client should be marked as failed</returns>
        private static bool ShouldMarkClientAsFailed(Exception exception)
        {
            // A direct I/O error, a malformed result, or a SocketException anywhere in the cause
            // chain marks the client as failed.
            if (exception is System.IO.IOException ||
                exception is MalformedResultException ||
                HasSocketExceptionInChain(exception))
            {
                return true;
            }

            // Check for a client exception that wraps an I/O or decoding failure
            if (exception is AmazonClientException clientException)
            {
                // A client exception marks the client only when its immediate inner exception is
                // one of these I/O, timeout, decoding, socket or CBOR errors; deeper nesting is
                // not examined except for socket errors, which the check above already covers.
                return clientException.InnerException is System.IO.IOException ||
                       clientException.InnerException is TimeoutException ||
                       clientException.InnerException is DecoderException ||
                       clientException.InnerException is System.Net.Sockets.SocketException ||
                       clientException.InnerException is PeterO.Cbor.CBORException ||
                       clientException.InnerException is MalformedResultException;
            }

            // All other failures leave the client's status unchanged.
            return false;
        }

        /// <summary>
        /// Handles read failure - marks client as failed and triggers same-AZ failover
        /// Called when any exception occurs during read operations
        /// </summary>
        /// <param name="client">The client that encountered the failure</param>
        /// <param name="exception">The exception that occurred</param>
        protected virtual void OnOperationFailure(IDaxClient client, Exception exception)
        {
            // Handle failure callback
            if (client == null || exception == null || !Cluster.RouteManager.IsEnabled())
            {
                return;
            }
            
            // Check if it's an IOException
            bool shouldMarkClientAsFailed = ShouldMarkClientAsFailed(exception);

            if (!shouldMarkClientAsFailed)
            {
                return;
            }

            // Mark client as failed - triggers same-AZ failover
            var totalBackends = Cluster.GetTotalBackendCount();
            // Follows the same rule as the async hook: the backend count is taken first, and any
            // exception from the failure reporting is logged and swallowed, leaving the retry loop
            // to classify the original error.
            try
            {
                client.HandleReadFailure(() => Cluster.RouteManager.RemoveClient(client, totalBackends));
            }
            catch (Exception e)
            {
                // Log failure but don't throw - this is just cleanup
                Logger.DebugFormat("[RetryHandler] OnOperationFailure: Failed to handle client read failure: {0}", e.Message);
            }
        }

        /// <summary>
        /// Handles success - marks client as available
        /// </summary>
        /// <param name="client">The client that succeeded</param>
        protected virtual void OnOperationSuccess(IDaxClient client)
        {
            // Handle success callback
            if (client == null || !Cluster.RouteManager.IsEnabled())
            {
                return;
            }
            
            // Mark client as available and reset failure tracking
            client.HandleReadSuccess();
        }
    }
}
