/*
 * CBOR tag numbers marking DynamoDB string, number and binary sets and document path ordinals.
 */
namespace Amazon.DAX.Internal {
    using System.Diagnostics.CodeAnalysis;


    internal enum DaxCborTypes
    {

        TAG_DDB_STRING_SET = 3321,

        TAG_DDB_NUMBER_SET = 3322,

        TAG_DDB_BINARY_SET = 3323,

        TAG_DDB_DOCUMENT_PATH_ORDINAL = 3324,
    }
} // namespace Amazon.DAX.Internal
