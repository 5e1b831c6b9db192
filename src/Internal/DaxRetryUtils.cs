using System;
using System.Collections.Generic;
using Amazon.DAX.Utils;
using Amazon.Runtime;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Provides utilities for retry and error handling in DAX client operations.
    /// </summary>
    internal static class DaxRetryUtils
    {
        // Maximum number of retries before capping the exponential backoff
        private const int MAX_RETRIES = 30;
        
        // Base delay in milliseconds for retry calculations
        private const int BASE_DELAY_MS = 70;
        
        // Maximum backoff time in milliseconds (20 seconds)
        private const int MAX_BACKOFF_MS = 20000;
        
        // Set of DDB exception names that are considered throttling exceptions
        private static readonly HashSet<string> THROTTLING_ERROR_CODES = new HashSet<string>
        {
            "ThrottlingException",
            "Throttling",
            "ThrottledException",
            "ProvisionedThroughputExceededException",
            "SlowDown",
            "TooManyRequestsException",
            "RequestLimitExceeded",
            "BandwidthLimitExceeded",
            "RequestThrottled",
            "RequestThrottledException",
        };
        
        // Set of status codes that are considered throttling status codes
        private static readonly HashSet<int> THROTTLING_STATUS_CODES = new HashSet<int> { 429, 502, 503, 504 };

        /// <summary>
        /// Checks if an exception represents a throttling response.
        /// </summary>
        /// <param name="ex">The exception to check</param>
        /// <returns>True if the exception is a DAX throttling exception</returns>
        public static bool IsThrottlingException(Exception ex)
        {
            // Unwrap exception
            AmazonServiceException amazonException = null;
            // A DAX service error wrapped in a client exception is unwrapped so its code and
            // status are checked too.
            if (ex is AmazonServiceException)
            {
                amazonException = (AmazonServiceException)ex;
            }
            else if (ex is AmazonClientException && ex.InnerException is DaxServiceException)
            {
                amazonException = (AmazonServiceException)ex.InnerException;
            }

            // Matches by either error code or HTTP status, so 502, 503 and 504 also count as
            // throttling.
            return amazonException != null && (THROTTLING_ERROR_CODES.Contains(amazonException.ErrorCode) 
            || THROTTLING_STATUS_CODES.Contains((int)amazonException.StatusCode));
        }

        /// <summary>
        /// Calculates the backoff delay using the "Equal Jitter" algorithm.
        /// </summary>
        /// <param name="retriesAttempted">The number of retries already attempted</param>
        /// <returns>The calculated backoff delay in milliseconds</returns>
        public static int GetEqualJitterBackoffDelay(int retriesAttempted)
        {
            // Equal jitter: half the exponential delay is fixed and the other half is random. For
            // 2 retries the delay is 280 ms, so the result falls in 140 to 280 ms.
            int exponentialDelay = CalculateExponentialDelay(retriesAttempted, BASE_DELAY_MS, MAX_BACKOFF_MS);
            ThreadStaticRandom random = ThreadStaticRandom.GetInstance();
            // The +1 makes the upper bound inclusive. Next's bound is exclusive.
            int sleepTime = random.Next(exponentialDelay / 2 + 1);
            return (exponentialDelay / 2) + sleepTime;
        }

        /// <summary>
        /// Calculates exponential backoff delay capped at max backoff time.
        /// </summary>
        private static int CalculateExponentialDelay(int retriesAttempted, int baseDelay, int maxBackoffTime)
        {
            // The cap keeps the shift at 30 or below, and the long shift plus the min keep the
            // product from overflowing. From 9 retries on, 512*70 already exceeds 20000, so the
            // delay is capped.
            int retries = Math.Min(retriesAttempted, MAX_RETRIES);
            return (int)Math.Min((1L << retries) * baseDelay, maxBackoffTime);
        }
    }
}
