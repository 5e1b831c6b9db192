using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using System;
using System.Linq;
using System.Net.Sockets;
using System.IO;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Write retry rules: writes go only to leaders and use the write retry count. Failures whose
    /// outcome is unknown are never retried, so a write is not applied twice.
    /// </summary>
    internal class WriteOperationRetryHandler : RetryHandler
    {
        public WriteOperationRetryHandler(ICluster cluster)
            : base(cluster)
        { }

        protected override int GetRetriesCount()
        {
            return Math.Max(0, Cluster.ClientConfig.WriteRetryCount);
        }

        protected override bool Retryable(Exception ex)
        {
            if (WriteFailureAmbiguous(ex))
            {
                return false;
            }

            return base.Retryable(ex);
        }

        protected override bool WaitForClusterRecoveryBeforeRetrying(Exception ex)
        {
            // Connection failures on writes also wait for cluster recovery, since a new leader may
            // be needed.
            return base.WaitForClusterRecoveryBeforeRetrying(ex) || (ex is AmazonClientException && ex.InnerException is ConnectException);
        }

        protected override Exception TranslateException(Exception lastException)
        {
            if (lastException != null && !(lastException is AmazonServiceException) && !(lastException is AmazonClientException))
            {
                return lastException;
            }

            if (WriteFailureAmbiguous(lastException))
            {
                // Tells the caller the write may or may not have been applied.
                return new AmazonDynamoDBException("Write operation failed without negative acknowledgement", lastException);
            }

            return base.TranslateException(lastException);
        }

        protected override IDaxClient GetNextClient(IDaxClient client)
        {
            return Cluster.GetNextLeader(client);
        }

        private static readonly int[] ErrorCodeSequenceIoTimeoutException = { 1, 37, 38, 53 };
        private static readonly int[] ErrorCodeSequenceDynamoResponseDecoderException = { 1, 37, 38, 55 };

        /// <summary>
        /// Any exception outside the AWS hierarchy counts as ambiguous, so it is never retried.
        /// </summary>
        private static bool WriteFailureAmbiguous(Exception ex)
        {
            if (!(ex is AmazonServiceException || ex is AmazonClientException))
            {
                return true;
            }

            if (ex is InternalServerErrorException)
            {
                return true;
            }

            // Only these exact code sequences count as ambiguous; other node errors fall back to
            // the base retry rules.
            if (ex is DaxServiceException daxEx && (ErrorCodeSequenceDynamoResponseDecoderException.SequenceEqual(daxEx.CodeSequence)
                || ErrorCodeSequenceIoTimeoutException.SequenceEqual(daxEx.CodeSequence)))
            {
                return true;
            }

            if (ex is AmazonClientException amazonEx && (amazonEx.InnerException is EndOfStreamException
                || amazonEx.InnerException is SocketException
                || amazonEx is DecoderException
                || amazonEx is MalformedResultException))
            {
                return true;
            }

            return false;
        }
    }
}
