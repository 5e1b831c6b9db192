/*
 * Holds two numeric enumerations. ErrorCodes gives DynamoDB-style exception names the ids 0 to 14,
 * and ExpressionType selects which grammar rule parses an expression.
 */
namespace Amazon.DAX.Internal {
    using System.Diagnostics.CodeAnalysis;

    internal enum ErrorCodes
    {
        ValidationException = 0,

        ConditionalCheckFailedException = 1,

        ProvisionedThroughputExceededException = 2,

        LimitExceededException = 3,

        ResourceNotFoundException = 4,

        ResourceInUseException = 5,

        ThrottlingException = 6,

        ItemCollectionSizeLimitExceededException = 7,

        InternalServerError = 8,

        InternalFailure = 9,

        ExpiredToken = 10,

		TransactionCanceledException = 11,

        TransactionConflictException = 12,

        TransactionInProgressException = 13,

        IdempotentParameterMismatchException = 14,
    }

    /// <summary>
    /// TwoStageExpressionParser sends Condition, KeyCondition and Filter to the same condition
    /// rule; only Projection and Update have rules of their own.
    /// </summary>
    internal enum ExpressionType
    {
        Projection = 0,

        Condition = 1,

        KeyCondition = 2,

        Filter = 3,

        Update = 4,
    }
} // namespace Amazon.DAX.Internal
