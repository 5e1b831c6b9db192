namespace Amazon.DAX.Internal {
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Field ids for ConsumedCapacity
    /// </summary>
    internal enum ConsumedCapacityField
    {
		/// <summary>
		/// These numbers are field ids and must match the encoded ConsumedCapacity fields.
		/// </summary>
		CapacityUnits = 1,

        ReadCapacityUnits = 2,

        WriteCapacityUnits = 3,

        TableName = 4,

        Table = 5,

        GlobalSecondaryIndexes = 6,

        LocalSecondaryIndexes = 7,
    }
} // namespace Amazon.DAX.Internal
