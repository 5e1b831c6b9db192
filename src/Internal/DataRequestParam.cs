/*
 * Gives each DaxDataRequest parameter a fixed numeric field id, running consecutively from 0 to 19
 * with no gaps or repeats. Changing a value changes the id a parameter is known by, so a new entry
 * needs a new number.
 */
namespace Amazon.DAX.Internal {
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Field ids for DaxDataRequest
    /// </summary>
    internal enum DataRequestParam
    {
		ProjectionExpression = 0,

        ExpressionAttributeNames = 1,

        ConsistentRead = 2,

        ReturnConsumedCapacity = 3,

        ConditionExpression = 4,

        ExpressionAttributeValues = 5,

        ReturnItemCollectionMetrics = 6,

        ReturnValues = 7,

        UpdateExpression = 8,

        ExclusiveStartKey = 9,

        FilterExpression = 10,

        IndexName = 11,

        KeyConditionExpression = 12,

        Limit = 13,

        ScanIndexForward = 14,

        Select = 15,

        Segment = 16,

        TotalSegments = 17,

        RequestItems = 18,

        ClientRequestToken = 19,
    }
} // namespace Amazon.DAX.Internal
