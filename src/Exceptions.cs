/*
 * Defines the exceptions this library raises. Local failures such as validation, decoding and
 * malformed results derive from AmazonClientException. Server-reported errors use
 * DaxServiceException, which carries a numeric code sequence and retry flags, and
 * DaxTransactionCanceledException adds per-item cancellation reasons. ConnectException derives
 * from IOException, so any catch of IOException, such as the one around cluster start, also
 * catches it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Amazon.Runtime;


namespace Amazon.DAX
{
    [Serializable]
    internal class ClientValidationException : AmazonClientException
    {
        public ClientValidationException(string message) : base(message)
        {
        }

        public ClientValidationException(string message, Exception innerException) : base(
            message, innerException)
        {
        }
    }

    [Serializable]
    public class ConnectException : IOException
    {
        public ConnectException(string message, Exception sourceException)
            : base(message, sourceException)
        {
        }
    }

    [Serializable]
    [System.Runtime.InteropServices.ComVisible(false)]
    public class DaxServiceException : AmazonServiceException
    {
        /// <summary>
        /// Retryable and WaitForRecoveryBeforeRetrying stay false unless a constructor sets them:
        /// the first constructor sets neither, and the second sets only Retryable.
        /// </summary>
        public bool Retryable { get; }
        public bool WaitForRecoveryBeforeRetrying { get; }
        public string ServiceErrorMessage { get; }

        /// <summary>
        /// Starts as an empty array so the first two constructors leave it non-null; the third
        /// replaces it with whatever array it receives.
        /// </summary>
        public int[] CodeSequence { get; } = new int[0];

        public DaxServiceException(string errorMessage, string errorCode) : base(errorMessage)
        {
            ErrorCode = errorCode;
            ServiceErrorMessage = errorMessage;
        }


        /// <summary>
        /// Wraps another exception: Message and ServiceErrorMessage both come from ex.Message,
        /// while ErrorCode, RequestId and StatusCode are left unset.
        /// </summary>
        public DaxServiceException(bool retryable, Exception ex) : base(ex.Message, ex)
        {
            ServiceErrorMessage = ex.Message;
            Retryable = retryable;
        }


        /// <summary>
        /// Message gets the dotted code-sequence prefix while ServiceErrorMessage keeps the raw
        /// text, so the two properties differ for this constructor.
        /// </summary>
        public DaxServiceException(string errorMessage, string requestId, string errorCode, HttpStatusCode statusCode,
            int[] codeSequence, bool retryable,
            bool waitForRecoveryBeforeRetrying)
            : base(FormatMessage(errorMessage, codeSequence))
        {
            ServiceErrorMessage = errorMessage;
            RequestId = requestId;
            ErrorCode = errorCode;
            StatusCode = statusCode;
            CodeSequence = codeSequence;
            Retryable = retryable;
            WaitForRecoveryBeforeRetrying = waitForRecoveryBeforeRetrying;
        }


        /// <summary>
        /// Adds the extra properties to the serialized state after the base data, each keyed by its
        /// property name.
        /// </summary>
        [System.Security.SecurityCritical]
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ServiceErrorMessage", ServiceErrorMessage);
            info.AddValue("RequestId", RequestId);
            info.AddValue("ErrorCode", ErrorCode);
            info.AddValue("StatusCode", StatusCode);
            info.AddValue("CodeSequence", CodeSequence);
            info.AddValue("Retryable", Retryable);
            info.AddValue("WaitForRecoveryBeforeRetrying", WaitForRecoveryBeforeRetrying);
        }

        private static string FormatMessage(string errorMessage, int[] codeSequence)
        {
            // Example: codeSequence {4, 23, 31} with message "No such table" gives "[4.23.31] No
            // such table", and an empty array gives "[] No such table"; a null array makes Select
            // throw ArgumentNullException before the base constructor runs.
            var errorCode = string.Join(".", codeSequence.Select(i => i.ToString()));
            return string.Format(CultureInfo.InvariantCulture, "[{0}] {1}", errorCode, errorMessage);
        }
    }


    [Serializable]
    [System.Runtime.InteropServices.ComVisible(false)]
    public class DaxTransactionCanceledException : DaxServiceException
    {
        /// <summary>
        /// The three reason arrays default to empty and are replaced by whatever the constructor
        /// receives, null included.
        /// </summary>
        public string[] ReasonCodes { get; } = new string[0];

        public string[] ReasonMsgs { get; } = new string[0];

        /// <summary>
        /// Kept as raw bytes; nothing in this type interprets them.
        /// </summary>
        public byte[] ReasonItems { get; } = new byte[0];

        public DaxTransactionCanceledException(string errorMessage,
            string requestId,
            string errorCode,
            HttpStatusCode statusCode, int[] codeSequence, bool retryable,
            bool waitForRecoveryBeforeRetrying, string[] reasonCodes, string[] reasonMsgs, byte[] reasonItems) : base(
            errorMessage, requestId, errorCode, statusCode, codeSequence, retryable, waitForRecoveryBeforeRetrying)
        {
            ReasonCodes = reasonCodes;
            ReasonMsgs = reasonMsgs;
            ReasonItems = reasonItems;
        }
    }

    [Serializable]
    internal class DecoderException : AmazonClientException
    {
        public DecoderException(string message) : base(message)
        {
        }

        public DecoderException(string message, Exception innerException) : base(message,
            innerException)
        {
        }
    }

    [Serializable]
    internal class MalformedResultException : AmazonClientException
    {
        public MalformedResultException(string message) : base(message)
        {
        }

        public MalformedResultException(string message, Exception innerException) : base(message,
            innerException)
        {
        }
    }

    /// <summary>
    /// Derives from AmazonServiceException rather than AmazonClientException like the neighbouring
    /// internal decoding errors, so the two kinds are caught by different catch blocks.
    /// </summary>
    [Serializable]
    internal class UnsupportedEncodingException : AmazonServiceException
    {
        public UnsupportedEncodingException()
        {
        }

        public UnsupportedEncodingException(string message) : base(message)
        {
        }

        public UnsupportedEncodingException(string message, Exception innerException) : base(message,
            innerException)
        {
        }
    }
}
