using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal.Util;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Runs a request against cluster nodes, retrying up to the configured count; subclasses change
    /// the count, retry rules, node choice and error translation.
    /// </summary>
    internal class RetryHandler
    {
        private static readonly Logger Logger = Logger.GetLogger(typeof(RetryHandler));

        protected ICluster Cluster { get; }

        public RetryHandler(ICluster cluster)
        {
            Cluster = cluster;
        }

        /// <summary>
        /// Blocking entry point: the core loop runs in sync mode so it never awaits, and its
        /// already-completed task is unwrapped here.
        /// </summary>
        public TRes RunRequestWithRetries<TRes>(Func<IDaxClient, TRes> operation)
        {
            return RunRequestWithRetriesCoreAsync<TRes>(client =>
            {
                TRes res = operation(client);
                return Task.FromResult(res);
            }, true)
            .ConfigureAwait(continueOnCapturedContext: false)
            .GetAwaiter()
            .GetResult();
        }

        public Task<TRes> RunRequestWithRetriesAsync<TRes>(Func<IDaxClient, Task<TRes>> operation)
        {
            return RunRequestWithRetriesCoreAsync(operation);
        }

        /// <summary>
        /// With a count of 3, the operation runs at most 4 times: one first attempt plus 3 retries.
        /// </summary>
        private async Task<TRes> RunRequestWithRetriesCoreAsync<TRes>(Func<IDaxClient, Task<TRes>> operation, bool sync = false)
        {
            int retriesCount = GetRetriesCount();

            IDaxClient client = null;
            bool waitForRecoveryBeforeRetrying = false;
            long leaderSessionId = 0;
            Exception previousException;

            while (true)
            {

                // Reset each pass so that a null previousException after the try means no node was
                // available, not a stale failure from an earlier pass.
                previousException = null;
                try
                {
                    waitForRecoveryBeforeRetrying = false;

                    // Passing the previous client lets the cluster steer the retry away from the
                    // node that just failed.
                    client = GetNextClient(client);
                    // Captured before the call so WaitForRecovery can tell whether the leader
                    // session has changed since this attempt began.
                    leaderSessionId = Cluster.LeaderSessionId;

                    if (client != null)
                    {
                        if (sync)
                        {
                            return operation(client)
                            .ConfigureAwait(continueOnCapturedContext: false)
                            .GetAwaiter()
                            .GetResult();
                        }
                        var item = await operation(client).ConfigureAwait(continueOnCapturedContext: false);
                        return item;
                    }
                    else
                    {
                        // No node to route to, so the loop waits for the cluster instead of
                        // spinning.
                        waitForRecoveryBeforeRetrying = true;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is never retried or translated; it reaches the caller as is.
                    throw;
                }
                catch (Exception ex)
                {
                    previousException = ex;
                    if (!Retryable(ex))
                    {
                        throw TranslateException(ex);
                    }

                    if (WaitForClusterRecoveryBeforeRetrying(ex))
                    {
                        waitForRecoveryBeforeRetrying = true;
                    }

                }
                // The counter is decremented after every failed pass, including passes where no
                // client was available.
                retriesCount--;
                if (retriesCount < 0)
                {
                    break;
                }

                // Recovery waits and backoff delays never both happen; a recovery wait takes the
                // place of the backoff.
                if (waitForRecoveryBeforeRetrying)
                {
                    Cluster.WaitForRecovery(leaderSessionId);
                }
                else
                {
                    int delay = GetDelayBeforeNextRetry(retriesCount, previousException);

                    // Blocks the thread even on the async path.
                    Thread.Sleep(delay);
                }
                if (previousException == null)
                {
                    Logger.InfoFormat("no routes");
                }
                else if (!(previousException is ProvisionedThroughputExceededException))
                {
                    Logger.InfoFormat("Retrying request after exception: {0}", previousException.Message);
                }

            }

            // A null previousException here means the last pass found no node; TranslateException
            // turns that into a "no endpoints" error.
            throw TranslateException(previousException);
        }

        protected virtual int GetRetriesCount()
        {
            // A negative configured count is clamped to 0, which still allows the single first
            // attempt.
            return Math.Max(0, Cluster.ClientConfig.ReadRetryCount);
        }

        /// <summary>
        /// Anything that is neither an AWS service nor an AWS client exception is treated as
        /// retryable by the final return.
        /// </summary>
        protected virtual bool Retryable(Exception ex)
        {
            if (ex is ClientValidationException)
            {
                return false;
            }
            // A node error can come either directly or wrapped inside an AmazonClientException;
            // both forms are unwrapped below.
            if (ex is DaxServiceException || (ex is AmazonClientException && ex.InnerException is DaxServiceException))
            {
                DaxServiceException daxEx = ex as DaxServiceException;

                if (daxEx == null)
                {
                    daxEx = (ex.InnerException as DaxServiceException);
                }

                if (daxEx.Retryable)
                {
                    return true;
                }
                else if (daxEx.ErrorCode != null)
                {
                    // A node error that is not flagged retryable is still retried if it is
                    // throttling or a 503.
                    return daxEx.ErrorCode == ErrorCodes.ThrottlingException.ToString() || daxEx.StatusCode == HttpStatusCode.ServiceUnavailable;
                }
                else
                {
                    return false;
                }
            }
            else if (ex is AmazonServiceException amazonEx)
            {
                if (amazonEx is InternalServerErrorException
                || amazonEx is LimitExceededException
                || amazonEx is ProvisionedThroughputExceededException
                || amazonEx.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    return true;
                }

                else if (amazonEx.ErrorCode != null)
                {
                    return amazonEx.ErrorCode.Equals(ErrorCodes.ThrottlingException.ToString());
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only node errors, direct or wrapped, carry a recovery flag; every other failure uses the
        /// backoff path.
        /// </summary>
        protected virtual bool WaitForClusterRecoveryBeforeRetrying(Exception ex)
        {
            if (!(ex is DaxServiceException) && !(ex is AmazonClientException && ex.InnerException is DaxServiceException))
            {
                return false;
            }

            DaxServiceException daxEx = ex as DaxServiceException;

            if (daxEx == null)
            {
                daxEx = (ex.InnerException as DaxServiceException);
            }

            return daxEx.WaitForRecoveryBeforeRetrying;
        }

        /// <summary>
        /// Returns DynamoDB exceptions, bare or wrapped, unchanged. Exceptions outside the AWS
        /// hierarchy pass through untouched. Everything else becomes an AmazonDynamoDBException.
        /// </summary>
        protected virtual Exception TranslateException(Exception lastException)
        {
            Exception e;
            string errorCode = null;
            // -1 is not a real HTTP status; it stays unless a validation error from a node sets
            // 400.
            var statusCode = (HttpStatusCode)(-1);

            if (lastException == null)
            {
                return new AmazonDynamoDBException("No cluster endpoints available.");
            }

            if (lastException != null && !(lastException is AmazonServiceException) && !(lastException is AmazonClientException))
            {
                return lastException;
            }

            if (lastException is AmazonDynamoDBException)
            {
                return lastException;
            }

            if (lastException.InnerException is AmazonDynamoDBException)
            {
                return lastException.InnerException;
            }

            string message;
            e = lastException;
            // Validation failures keep their own message. For argument errors, the inner
            // ArgumentException becomes the reported cause.
            if (lastException.InnerException is ArgumentException || lastException is ClientValidationException ||
                (lastException is DaxServiceException daxServiceEx && daxServiceEx.ErrorCode != null && daxServiceEx.ErrorCode.Equals(ErrorCodes.ValidationException.ToString())))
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
                message = e.Message;
            }
            else
            {
                message = "Unable to call cluster endpoint: " + lastException.Message;
            }

            return new AmazonDynamoDBException(message, e, ErrorType.Unknown, errorCode, null, statusCode);
        }

        protected virtual IDaxClient GetNextClient(IDaxClient client)
        {
            return Cluster.GetNextReplica(client);
        }

        /// <summary>
        /// Only throttling backs off, and the delay grows with the attempt number; for example, a
        /// count of 3 with 1 retry left gives attempt number 2.
        /// </summary>
        protected virtual int GetDelayBeforeNextRetry(int retriesLeft, Exception ex)
        {
            if (DaxRetryUtils.IsThrottlingException(ex))
            {
                int retryAttemptCount = GetRetriesCount() - retriesLeft;
                return DaxRetryUtils.GetEqualJitterBackoffDelay(retryAttemptCount);
            }
            else
            {
                return 0;
            }
        }
    }
}
