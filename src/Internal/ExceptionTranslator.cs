/*
 * Converts a DaxServiceException into the matching DynamoDB exception type by reading the
 * exception's numeric code sequence one level at a time. The element at index 1 picks a branch. A
 * resource error then reads index 2. A DynamoDB error reads index 3 and, for a service error,
 * index 4. If the sequence is too short or holds a code that is not listed, the method returns the
 * exception that was passed in, so callers get either a translated exception or the original.
 */
using System;

using Amazon;
using Amazon.Util;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;


namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Has no state of its own, only constants and one static translation method with its helper.
    /// </summary>
    class ExceptionTranslator
    {
        /// <summary>
        /// Message text for the validation exception returned when the sequence reports an
        /// operation that is not implemented.
        /// </summary>
        private const string NotImplemented = "NotImplementedException";

        /// <summary>
        /// Category code at index 1; when it matches, index 2 is checked against the two resource
        /// codes below it.
        /// </summary>
        private const int ResourceErrorCode = 23;
        private const int ResourceNotFoundCode = 24;
        private const int ResourceInUseCode = 35;

        /// <summary>
        /// Category code at index 1 for DynamoDB errors; index 3 then holds either
        /// DdbServiceErrorCode or NotImplementedCode.
        /// </summary>
        private const int DdbErrorCode = 37;
        private const int DdbServiceErrorCode = 39;
        private const int NotImplementedCode = 44;

        /// <summary>
        /// Codes expected at index 4 under DdbServiceErrorCode, each mapped to one DynamoDB
        /// exception type in TranslateException.
        /// </summary>
        private const int ProvisionedThroughputExceededCode = 40;
        private const int DdbResourceNotFoundCode = 41;
        private const int ConditionalCheckFailedCode = 43;
        private const int DdbResourceInUseCode = 45;
        private const int ValidationCode = 46;
        private const int InternalServerErrorCode = 47;
        private const int ItemCollectionSizeLimitExceededCode = 48;
        private const int LimitExceededCode = 49;
        private const int AmazonDynamoDBCode = 50;
        private const int TransactionConflictCode = 57;
        private const int TransactionCanceledCode = 58;
        private const int TransactionInProgressCode = 59;
        private const int IdempotentParameterMismatchCode = 60;

        /// <summary>
        /// Returns a DaxServiceException whose error code is the ValidationException name, so
        /// validation failures keep the DAX exception type.
        /// </summary>
        private static AmazonServiceException CreateValidationException(string message)
        {
            return new DaxServiceException(message, ErrorCodes.ValidationException.ToString());
        }

        internal static AmazonServiceException TranslateException(DaxServiceException ex)
        {
            int[] codeSequence = ex.CodeSequence;
            // With fewer than two elements there is no category code to read, so the exception is
            // returned unchanged; index 0 is never examined.
            if (codeSequence.Length < 2)
            {
                return ex;
            }
            int daxErrorCode = codeSequence[1];


            switch (daxErrorCode)
            {
                case ResourceErrorCode:
                    // Example: {x, 23, 24} yields ResourceNotFoundException, while {x, 23} or {x,
                    // 23, 99} reaches the break and returns the original exception.
                    if (codeSequence.Length > 2)
                    {
                        int errorSecondLevel = codeSequence[2];
                        switch (errorSecondLevel)
                        {
                            case ResourceNotFoundCode:
                                return new ResourceNotFoundException(ex.ServiceErrorMessage);
                            case ResourceInUseCode:
                                return new ResourceInUseException(ex.ServiceErrorMessage);
                        }
                    }
                    break;
                case DdbErrorCode:
                    // At least four elements are needed because the sub-code sits at index 3;
                    // index 2 is skipped in this branch. Example: {x, 37, y, 39, 40} yields
                    // ProvisionedThroughputExceededException.
                    if (codeSequence.Length > 3)
                    {
                        AmazonServiceException e = null;
                        int ddbErrorCode = codeSequence[3];
                        switch (ddbErrorCode)
                        {
                            case DdbServiceErrorCode:
                                if (codeSequence.Length > 4)
                                {
                                    switch (codeSequence[4])
                                    {
                                        case ProvisionedThroughputExceededCode:
                                            e = new ProvisionedThroughputExceededException(ex.ServiceErrorMessage);
                                            break;
                                        case DdbResourceNotFoundCode:
                                            e = new ResourceNotFoundException(ex.ServiceErrorMessage);
                                            break;
                                        case ConditionalCheckFailedCode:
                                            e = new ConditionalCheckFailedException(ex.ServiceErrorMessage);
                                            break;
                                        case DdbResourceInUseCode:
                                            e = new ResourceInUseException(ex.ServiceErrorMessage);
                                            break;
                                        case ValidationCode:
                                            // The ErrorCode set by the helper is overwritten with
                                            // the original exception's ErrorCode in the copy step
                                            // below.
                                            e = CreateValidationException(ex.ServiceErrorMessage);
                                            break;
                                        case InternalServerErrorCode:
                                            e = new InternalServerErrorException(ex.ServiceErrorMessage);
                                            break;
                                        case ItemCollectionSizeLimitExceededCode:
                                            e = new ItemCollectionSizeLimitExceededException(ex.ServiceErrorMessage);
                                            break;
                                        case LimitExceededCode:
                                            e = new LimitExceededException(ex.ServiceErrorMessage);
                                            break;
                                        case AmazonDynamoDBCode:
                                            e = new AmazonDynamoDBException(ex.ServiceErrorMessage);
                                            break;
                                        case TransactionConflictCode:
                                            e = new TransactionConflictException(ex.ServiceErrorMessage);
                                            break;
                                        case TransactionCanceledCode:
                                            e = new TransactionCanceledException(ex.ServiceErrorMessage);
                                            break;
                                        case TransactionInProgressCode:
                                            e = new TransactionInProgressException(ex.ServiceErrorMessage);
                                            break;
                                        case IdempotentParameterMismatchCode:
                                            e = new IdempotentParameterMismatchException(ex.ServiceErrorMessage);
                                            break;
                                    }
                                }

                                // e stays null when index 4 is missing or holds an unlisted code;
                                // the break then leads to returning the original exception.
                                if (e != null)
                                {
                                    // Copy the DaxServiceException information onto the DynamoDB exception
                                    e.RequestId = ex.RequestId;
                                    e.StatusCode = ex.StatusCode;
                                    e.ErrorCode = ex.ErrorCode;
                                    return e;
                                }
                                break;
                            // This path skips the copy step, so the new exception gets none of the
                            // original's request id, status code or error code here.
                            case NotImplementedCode:
                                return CreateValidationException(NotImplemented);
                        }
                    }
                    break;
            }

            // Return DaxServiceException when code is not recognized
            return ex;
        }
    }
}
