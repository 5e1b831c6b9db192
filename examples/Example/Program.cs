/*
 * Runs a short demo against a cluster client: the endpoint comes from the first argument or falls
 * back to a local default, and static credentials and a region are attached to the config. Three
 * songs by one artist are put with Plays set to zero, one of them is read back, its Plays counter
 * is incremented, and a key-condition query lists the matching songs. The client is disposed when
 * the using block ends, after the last request. Show is the only formatting step, turning each
 * returned attribute map into one line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon;
using Amazon.DAX;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;

namespace Example
{
    /// <summary>
    /// Puts, gets, queries and updates a few items of the Music table through a cluster client.
    /// Usage: Example.exe [dax://127.0.0.1:8111]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var config = new DaxClientConfig(args.Length > 0 ? args[0] : "dax://127.0.0.1:8111")
            {
                AwsCredentials = new BasicAWSCredentials("example-key", "example-secret"),
                RegionEndpoint = RegionEndpoint.USWest2
            };
            // Every request below must run inside this block, because the client is disposed once
            // the block ends.
            using (var client = new ClusterDaxClient(config))
            {
                foreach (var song in new[] { "Blue Train", "Giant Steps", "Naima" })
                {
                    // PutItem replaces any item with the same Artist and SongTitle key, so every
                    // run starts each song again at Plays 0.
                    client.PutItem(new PutItemRequest
                    {
                        TableName = "Music",
                        Item = new Dictionary<string, AttributeValue>
                        {
                            ["Artist"] = new AttributeValue { S = "John Coltrane" },
                            ["SongTitle"] = new AttributeValue { S = song },
                            ["Plays"] = new AttributeValue { N = "0" }
                        }
                    });
                }

                var key = new Dictionary<string, AttributeValue>
                {
                    ["Artist"] = new AttributeValue { S = "John Coltrane" },
                    ["SongTitle"] = new AttributeValue { S = "Naima" }
                };
                Console.WriteLine("GetItem: " + Show(client.GetItem(new GetItemRequest { TableName = "Music", Key = key }).Item));

                // UPDATED_NEW returns only the attributes the expression changed, so after the put
                // above this prints Plays: 1.
                var updated = client.UpdateItem(new UpdateItemRequest
                {
                    TableName = "Music",
                    Key = key,
                    UpdateExpression = "SET Plays = Plays + :one",
                    ExpressionAttributeValues = new Dictionary<string, AttributeValue> { [":one"] = new AttributeValue { N = "1" } },
                    ReturnValues = "UPDATED_NEW"
                });
                Console.WriteLine("UpdateItem: " + Show(updated.Attributes));

                // The prefix N matches only Naima among the three songs put above, so the query
                // finds at least that one item.
                var query = client.Query(new QueryRequest
                {
                    TableName = "Music",
                    KeyConditionExpression = "Artist = :artist AND begins_with(SongTitle, :prefix)",
                    ExpressionAttributeValues = new Dictionary<string, AttributeValue>
                    {
                        [":artist"] = new AttributeValue { S = "John Coltrane" },
                        [":prefix"] = new AttributeValue { S = "N" }
                    }
                });
                Console.WriteLine("Query: " + query.Count + " item(s)");
                foreach (var item in query.Items)
                {
                    Console.WriteLine("  " + Show(item));
                }
            }
        }

        private static string Show(Dictionary<string, AttributeValue> item)
        {
            // Null, such as a GetItem that finds no item, prints (none). Keys are sorted, so the
            // Naima item prints as Artist, Plays, SongTitle, and each value shows S or otherwise
            // N.
            return item == null ? "(none)" : "{ " + string.Join(", ", item.OrderBy(entry => entry.Key)
                .Select(entry => entry.Key + ": " + (entry.Value.S ?? entry.Value.N))) + " }";
        }
    }
}
