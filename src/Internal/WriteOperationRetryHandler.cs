/*
 * Adapts the retry loop to writes: the count comes from WriteRetryCount and each attempt goes to a
 * leader. A failure whose outcome on the server is ambiguous is not retried, and it is reported as
 * a write that failed without a negative acknowledgement rather than as an ordinary error. A
 * client exception wrapping a ConnectException also waits for cluster recovery. The hooks that
 * mark clients failed or available do nothing for writes.
 */
using System;
using System.Linq;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;

namespace Amazon.DAX.Internal
{
    internal class WriteOperationRetryHandler : RetryHandler
    {
        public WriteOperationRetryHandler(ICluster cluster) : base(cluster)
        {

        }

        protected override int GetRetriesCount()
        {
            return Math.Max(0, Cluster.ClientConfig.WriteRetryCount);
        }

        protected override bool Retryable(Exception ex)
        {
            // Checked before the base rules, so an ambiguous failure that the base would retry
            // ends the loop on its first occurrence. Examples are an InternalServerErrorException,
            // or a client exception wrapping a SocketException.
            if (WriteFailureAmbiguous(ex))
            {
                // write operations are only retryable if we know for sure the request wasn't actually executed
                return false;
            }
            return base.Retryable(ex);
        }

        protected override bool WaitForClusterRecoveryBeforeRetrying(Exception ex)
        {
            if (base.WaitForClusterRecoveryBeforeRetrying(ex))
            {
                return true;
            }

            // A connect failure is waited out with cluster recovery rather than with the
            // throttling-only delay.
            if (ex is AmazonClientException && ex.InnerException is ConnectException)
            {
                return true;
            }

            return false;
        }

        protected override Exception TranslateException(Exception lastException)
        {
            // Non-AWS exceptions are returned unchanged before the ambiguity check, which would
            // otherwise treat every one of them as ambiguous.
            if (lastException != null && !(lastException is AmazonServiceException) && !(lastException is AmazonClientException))
            {
                return lastException;
            }

            // Ambiguous failures, including those that ended the loop through Retryable, get their
            // own message with the original as cause; everything else uses the base translation.
            if (WriteFailureAmbiguous(lastException))
            {
                return new AmazonDynamoDBException("Write operation failed without negative acknowledgement",
                                                   lastException);
            }

            return base.TranslateException(lastException);
        }

        protected override IDaxClient GetNextClient(IDaxClient client)
        {
            // Writes go only to leaders, while the base handler asks for replicas.
            return Cluster.GetNextLeader(client);
        }

        /// <summary>
        /// Handles failure - does NOT mark client as failed
        /// </summary>
        /// <param name="client">The client that encountered the failure</param>
        /// <param name="exception">The exception that occurred</param>
        protected override void OnOperationFailure(IDaxClient client, Exception exception)
        {
            // Handle failure callback
            // Do not mark client as failed - this is a write operation
        }

        protected override System.Threading.Tasks.Task OnOperationFailureAsync(IDaxClient client, Exception exception)
        {
            // Do not mark client as failed - this is a write operation
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Handles success - no specific handling needed for write operations
        /// </summary>
        /// <param name="client">The client that succeeded</param>
        protected override void OnOperationSuccess(IDaxClient client)
        {
            // No specific success handling needed for write operations
        }

        protected override System.Threading.Tasks.Task OnOperationSuccessAsync(IDaxClient client)
        {
            // No specific success handling needed for write operations
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Compared with SequenceEqual, so a DAX error matches only when its whole code sequence
        /// has the same length and the same values in the same order.
        /// </summary>
        private static readonly int[] ErrorCodeSequenceIoTimeoutException = new int[]{1, 37, 38, 53};
        private static readonly int[] ErrorCodeSequenceDynamoResponseDecoderException = new int[]{1, 37, 38, 55};
        private static bool WriteFailureAmbiguous(Exception ex)
        {
            // Anything outside the AWS exception hierarchy, including null, counts as ambiguous.
            if (!(ex is AmazonServiceException) && !(ex is AmazonClientException))
            {
                return true;
            }

            if (ex is InternalServerErrorException)
            {
                return true;
            }

            var sx = ex as DaxServiceException;
            if (sx != null)
            {
                // A response decoding error or an I/O timeout reported for the command may occur
                // after DynamoDB has already successfully processed the request.
                if (sx.CodeSequence.SequenceEqual(ErrorCodeSequenceDynamoResponseDecoderException) || sx.CodeSequence.SequenceEqual(ErrorCodeSequenceIoTimeoutException))
                {
                    //Treating this as ambiguous for write operations since there is a case where
                    //DynamoDB has already successfully processed the request.
                    return true;
                }
            }

            var cx = ex as AmazonClientException;
            if (cx != null)
            {

                // A client exception is ambiguous when the stream ended or a socket failed
                // under it, or when it is itself a decoding or malformed-result error.
                if (cx.InnerException is System.IO.EndOfStreamException || 
                    cx.InnerException is System.Net.Sockets.SocketException ||
                    cx is DecoderException || cx is MalformedResultException)
                {
                    //Treating connection errors as ambiguous for write operations since there is a case where
                    //DynamoDB has already successfully processed the request.
                    return true;
                }
            }

			// Everything else is treated as unambiguous and left to the base retry rules.
			return false;
        }
    }
}
