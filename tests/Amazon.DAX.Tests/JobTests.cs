/*
 * Runs each request kind of ClusterDaxClient once against a StandIn shared by the whole class
 * through IClassFixture. Because the tables keep every item written by earlier tests, each test
 * writes under key values of its own: an artist name, a player or a range of ids. A test first
 * writes its items, then calls the operation and checks the result, mostly as text from Show. The
 * expected strings give attributes in name order, sets in angle brackets, lists in square brackets
 * and maps in braces. Failures are checked through the exception type, ErrorCode and message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Xunit;
using static Amazon.DAX.Tests.StandIn;

namespace Amazon.DAX.Tests
{
    /// <summary>
    /// One test a job, each through ClusterDaxClient against the stand-in cluster, half of them in
    /// the async form.
    /// </summary>
    public class JobTests : IClassFixture<StandIn>
    {
        /// <summary>
        /// Comes from the shared fixture, so it is neither created nor disposed per test.
        /// </summary>
        private readonly ClusterDaxClient _client;

        public JobTests(StandIn standIn)
        {
            _client = standIn.Client;
        }

        /// <summary>
        /// Only the key of a Music item, Artist and SongTitle; it serves as a Key and also as an
        /// Item with no other attributes.
        /// </summary>
        private static Dictionary<string, AttributeValue> Song(string artist, string title) => Item("Artist", S(artist), "SongTitle", S(title));

        [Fact]
        public void PutItemHonoursItsConditionAndReturnsTheOldItem()
        {
            // Year is a number and Tags a string set, so the old item returned at the end must
            // bring back both types unchanged.
            var item = Item("Artist", S("Put"), "SongTitle", S("One"), "Year", N("1961"), "Tags", new AttributeValue { SS = new List<string> { "jazz", "modal" } });
            _client.PutItem(new PutItemRequest { TableName = "Music", Item = item });

            // The item written above already has SongTitle, a key attribute, so
            // attribute_not_exists fails and nothing is written.
            Assert.Throws<ConditionalCheckFailedException>(() => _client.PutItem(new PutItemRequest
            {
                TableName = "Music",
                Item = Song("Put", "One"),
                ConditionExpression = "attribute_not_exists(SongTitle)"
            }));

            // A put with no condition replaces the whole item with the bare key; ALL_OLD returns
            // the item from the first put, Year and Tags included.
            var replaced = _client.PutItem(new PutItemRequest { TableName = "Music", Item = Song("Put", "One"), ReturnValues = ReturnValue.ALL_OLD });
            Assert.Equal(Show(item), Show(replaced.Attributes));
        }

        [Fact]
        public async Task GetItemReadsAProjectionOfNestedPaths()
        {
            // Year is not a whole number and Info nests a list inside a map, so the projection
            // below reaches two levels down.
            var item = Item("Artist", S("Get"), "SongTitle", S("One"), "Year", N("1959.5"),
                "Info", new AttributeValue { M = Item("Label", S("Atlantic"), "Takes", new AttributeValue { L = new List<AttributeValue> { N("1"), N("2"), N("3") } }) });
            await _client.PutItemAsync(new PutItemRequest { TableName = "Music", Item = item });

            var whole = await _client.GetItemAsync(new GetItemRequest { TableName = "Music", Key = Song("Get", "One"), ConsistentRead = true });
            Assert.Equal(Show(item), Show(whole.Item));

            // #y means Year through ExpressionAttributeNames; Info.Takes[2] picks the third
            // element, 3, since indexes start at 0, and it comes back still nested in Info and
            // Takes; Missing names no attribute and is left out without an error.
            var projected = await _client.GetItemAsync(new GetItemRequest
            {
                TableName = "Music",
                Key = Song("Get", "One"),
                ProjectionExpression = "#y, Info.Takes[2], Missing",
                ExpressionAttributeNames = new Dictionary<string, string> { ["#y"] = "Year" }
            });
            Assert.Equal("Info={Takes=[3]},Year=1959.5", Show(projected.Item));

            // A key that has no item gives a null Item, not an exception.
            Assert.Null((await _client.GetItemAsync(new GetItemRequest { TableName = "Music", Key = Song("Get", "None") })).Item);
        }

        [Fact]
        public void UpdateItemAppliesUpdateAndConditionExpressions()
        {
            _client.PutItem(new PutItemRequest { TableName = "Music", Item = Item("Artist", S("Update"), "SongTitle", S("One"), "Plays", N("1"), "Old", S("x")) });
            // :list is used twice below, as the default for if_not_exists and as the list that is
            // appended.
            var values = new Dictionary<string, AttributeValue>
            {
                [":one"] = N("1"),
                [":max"] = N("10"),
                [":tags"] = new AttributeValue { SS = new List<string> { "live" } },
                [":list"] = new AttributeValue { L = new List<AttributeValue> { S("take") } }
            };
            var request = new UpdateItemRequest
            {
                TableName = "Music",
                Key = Song("Update", "One"),
                UpdateExpression = "SET Plays = Plays + :one, Takes = list_append(if_not_exists(Takes, :list), :list) REMOVE Old ADD Tags :tags",
                ConditionExpression = "Plays < :max AND attribute_exists(Old)",
                ExpressionAttributeValues = values,
                ReturnValues = ReturnValue.ALL_NEW
            };

            // Condition: Plays 1 < 10 and Old exists, so it holds. Update: Plays 1 + 1 = 2. Takes
            // is absent, so if_not_exists gives [take], and appending [take] gives [take,take].
            // Old is removed. ADD creates Tags as the set <live>.
            var updated = _client.UpdateItem(request);
            Assert.Equal("Artist=Update,Plays=2,SongTitle=One,Tags=<live>,Takes=[take,take]", Show(updated.Attributes));

            // The same request fails the second time because REMOVE took Old away, so
            // attribute_exists(Old) no longer holds.
            var error = Assert.Throws<ConditionalCheckFailedException>(() => _client.UpdateItem(request));
            Assert.Equal("ConditionalCheckFailedException", error.ErrorCode);
        }

        [Fact]
        public async Task DeleteItemRemovesTheItemAndReturnsIt()
        {
            await _client.PutItemAsync(new PutItemRequest { TableName = "Music", Item = Item("Artist", S("Delete"), "SongTitle", S("One"), "Plays", N("3")) });

            // ALL_OLD returns the deleted item as it stood, Plays included.
            var deleted = await _client.DeleteItemAsync(new DeleteItemRequest { TableName = "Music", Key = Song("Delete", "One"), ReturnValues = ReturnValue.ALL_OLD });

            Assert.Equal("Artist=Delete,Plays=3,SongTitle=One", Show(deleted.Attributes));
            Assert.Null((await _client.GetItemAsync(new GetItemRequest { TableName = "Music", Key = Song("Delete", "One") })).Item);
        }

        [Fact]
        public void QueryPagesThroughAKeyConditionWithFilterAndProjection()
        {
            // 1e3 is 1000; Even is false only for 7.
            foreach (var score in new[] { "-5", "0.5", "7", "12", "120", "1e3" })
            {
                _client.PutItem(new PutItemRequest { TableName = "Scores", Item = Item("Player", S("query"), "Score", N(score), "Even", new AttributeValue { BOOL = score != "7" }) });
            }
            // BETWEEN 0 and 500 keeps 0.5, 7, 12 and 120, leaving out -5 and 1000. The filter
            // drops 7. ScanIndexForward false lists from the highest score. The expected order
            // 120, 12, 0.5 shows that scores compare as numbers, not as text.
            var request = new QueryRequest
            {
                TableName = "Scores",
                KeyConditionExpression = "Player = :p AND Score BETWEEN :low AND :high",
                FilterExpression = "Even = :true",
                ProjectionExpression = "Score",
                ExpressionAttributeValues = new Dictionary<string, AttributeValue> { [":p"] = S("query"), [":low"] = N("0"), [":high"] = N("500"), [":true"] = new AttributeValue { BOOL = true } },
                ScanIndexForward = false,
                Limit = 2
            };

            var scores = new List<string>();
            var pages = 0;
            do
            {
                var page = _client.Query(request);
                pages++;
                scores.AddRange(page.Items.Select(item => item["Score"].N));
                // Each page continues from the previous page's LastEvaluatedKey, and the loop ends
                // when a page returns none.
                request.ExclusiveStartKey = page.LastEvaluatedKey;
            }
            while (request.ExclusiveStartKey != null);

            Assert.Equal(new[] { "120", "12", "0.5" }, scores);
            Assert.Equal(2, pages);
        }

        [Fact]
        public async Task ScanFiltersAndPagesThroughTheTable()
        {
            // Even ids 2 and 4 get the owner scan-even; ids 1, 3 and 5 get scan-odd.
            for (var id = 1; id <= 5; id++)
            {
                await _client.PutItemAsync(new PutItemRequest { TableName = "Accounts", Item = Item("Id", N(id.ToString()), "Owner", S(id % 2 == 0 ? "scan-even" : "scan-odd")) });
            }
            // Both parts of the filter are needed: begins_with keeps out the Accounts items of
            // other tests, which have no Owner, and <> drops the scan-odd ones, leaving 2 and 4.
            var request = new ScanRequest
            {
                TableName = "Accounts",
                FilterExpression = "begins_with(#o, :prefix) AND #o <> :odd",
                ExpressionAttributeNames = new Dictionary<string, string> { ["#o"] = "Owner" },
                ExpressionAttributeValues = new Dictionary<string, AttributeValue> { [":prefix"] = S("scan-"), [":odd"] = S("scan-odd") },
                Limit = 2
            };

            var ids = new List<string>();
            do
            {
                var page = await _client.ScanAsync(request);
                ids.AddRange(page.Items.Select(item => item["Id"].N));
                request.ExclusiveStartKey = page.LastEvaluatedKey;
            }
            while (request.ExclusiveStartKey != null);

            // Sorted before comparing, because the scan order is not part of what is checked.
            Assert.Equal(new[] { "2", "4" }, ids.OrderBy(id => id));
        }

        [Fact]
        public void BatchWriteItemPutsAndDeletesInOneCall()
        {
            _client.PutItem(new PutItemRequest { TableName = "Music", Item = Song("BatchWrite", "Gone") });

            // One call covers two tables and mixes a put with a delete; the Accounts item is only
            // its key.
            var response = _client.BatchWriteItem(new BatchWriteItemRequest
            {
                RequestItems = new Dictionary<string, List<WriteRequest>>
                {
                    ["Music"] = new List<WriteRequest>
                    {
                        new WriteRequest { PutRequest = new PutRequest { Item = Item("Artist", S("BatchWrite"), "SongTitle", S("New"), "Plays", N("4")) } },
                        new WriteRequest { DeleteRequest = new DeleteRequest { Key = Song("BatchWrite", "Gone") } }
                    },
                    ["Accounts"] = new List<WriteRequest> { new WriteRequest { PutRequest = new PutRequest { Item = Item("Id", N("100")) } } }
                }
            });

            // An empty UnprocessedItems means every write was applied, which the three reads below
            // confirm.
            Assert.Empty(response.UnprocessedItems);
            Assert.Equal("Artist=BatchWrite,Plays=4,SongTitle=New", Show(_client.GetItem(new GetItemRequest { TableName = "Music", Key = Song("BatchWrite", "New") }).Item));
            Assert.Null(_client.GetItem(new GetItemRequest { TableName = "Music", Key = Song("BatchWrite", "Gone") }).Item);
            Assert.Equal("Id=100", Show(_client.GetItem(new GetItemRequest { TableName = "Accounts", Key = Item("Id", N("100")) }).Item));
        }

        [Fact]
        public async Task BatchGetItemReadsFromSeveralTables()
        {
            await _client.PutItemAsync(new PutItemRequest { TableName = "Music", Item = Item("Artist", S("BatchGet"), "SongTitle", S("One"), "Plays", N("1")) });
            await _client.PutItemAsync(new PutItemRequest { TableName = "Scores", Item = Item("Player", S("batch"), "Score", N("42"), "Level", S("hard")) });

            // The Missing key is simply absent from Responses, so Single succeeds on each table;
            // the Scores projection returns only Level, without the key attributes.
            var response = await _client.BatchGetItemAsync(new BatchGetItemRequest
            {
                RequestItems = new Dictionary<string, KeysAndAttributes>
                {
                    ["Music"] = new KeysAndAttributes { Keys = new List<Dictionary<string, AttributeValue>> { Song("BatchGet", "One"), Song("BatchGet", "Missing") } },
                    ["Scores"] = new KeysAndAttributes { Keys = new List<Dictionary<string, AttributeValue>> { Item("Player", S("batch"), "Score", N("42")) }, ProjectionExpression = "#l", ExpressionAttributeNames = new Dictionary<string, string> { ["#l"] = "Level" } }
                }
            });

            Assert.Equal("Artist=BatchGet,Plays=1,SongTitle=One", Show(response.Responses["Music"].Single()));
            Assert.Equal("Level=hard", Show(response.Responses["Scores"].Single()));
            Assert.Empty(response.UnprocessedKeys);
        }

        [Fact]
        public void TransactGetItemsReadsEachItemOrNothing()
        {
            _client.PutItem(new PutItemRequest { TableName = "Accounts", Item = Item("Id", N("200"), "Balance", N("15")) });

            // Id 201 is never written, so the second read finds nothing.
            var response = _client.TransactGetItems(new TransactGetItemsRequest
            {
                TransactItems = new List<TransactGetItem>
                {
                    new TransactGetItem { Get = new Get { TableName = "Accounts", Key = Item("Id", N("200")) } },
                    new TransactGetItem { Get = new Get { TableName = "Accounts", Key = Item("Id", N("201")) } }
                }
            });

            // Responses follow the order of TransactItems, and a missing item keeps its place with
            // a null Item.
            Assert.Equal("Balance=15,Id=200", Show(response.Responses[0].Item));
            Assert.Null(response.Responses[1].Item);
        }

        [Fact]
        public async Task TransactWriteItemsAppliesAllOrNothing()
        {
            var values = new Dictionary<string, AttributeValue> { [":amount"] = N("10") };
            // The local function reuses one values dictionary for every request; only the source
            // account and the note change.
            TransactWriteItemsRequest Transfer(string from) => new TransactWriteItemsRequest
            {
                TransactItems = new List<TransactWriteItem>
                {
                    new TransactWriteItem { Update = new Update { TableName = "Accounts", Key = Item("Id", N(from)), UpdateExpression = "SET Balance = Balance - :amount", ConditionExpression = "Balance >= :amount", ExpressionAttributeValues = values } },
                    new TransactWriteItem { Update = new Update { TableName = "Accounts", Key = Item("Id", N("302")), UpdateExpression = "ADD Balance :amount", ExpressionAttributeValues = values } },
                    new TransactWriteItem { Put = new Put { TableName = "Accounts", Item = Item("Id", N("303"), "Note", S("transfer from " + from)) } }
                }
            };
            await _client.PutItemAsync(new PutItemRequest { TableName = "Accounts", Item = Item("Id", N("300"), "Balance", N("25")) });
            await _client.PutItemAsync(new PutItemRequest { TableName = "Accounts", Item = Item("Id", N("301"), "Balance", N("5")) });

            // 300 has 25, which is at least 10, so all three actions apply: 300 goes down to 15,
            // ADD creates Balance 10 on 302, which did not exist, and 303 is written with the note
            // "transfer from 300".
            await _client.TransactWriteItemsAsync(Transfer("300"));
            // 301 has only 5, so the first condition fails and the whole transaction is cancelled;
            // the cancellation arrives as the inner exception.
            var error = await Assert.ThrowsAsync<AmazonDynamoDBException>(() => _client.TransactWriteItemsAsync(Transfer("301")));

            var canceled = Assert.IsType<DaxTransactionCanceledException>(error.InnerException);
            // One reason per action in order: only the first action's condition failed, and the
            // other two are None.
            Assert.Equal(new[] { "ConditionalCheckFailed", "None", "None" }, canceled.ReasonCodes);
            var balances = await _client.BatchGetItemAsync(new BatchGetItemRequest
            {
                RequestItems = new Dictionary<string, KeysAndAttributes>
                {
                    ["Accounts"] = new KeysAndAttributes { Keys = new[] { "300", "301", "302" }.Select(id => Item("Id", N(id))).ToList() }
                }
            });
            // Nothing of the second transaction was applied. In ordinal order "Balance=10" sorts
            // before "Balance=15", which sorts before "Balance=5", because 1 comes before 5.
            Assert.Equal(new[] { "Balance=10,Id=302", "Balance=15,Id=300", "Balance=5,Id=301" }, balances.Responses["Accounts"].Select(Show).OrderBy(s => s, StringComparer.Ordinal));
            // The note still names 300, so the cancelled put of 303 left no trace.
            Assert.Equal("Id=303,Note=transfer from 300", Show((await _client.GetItemAsync(new GetItemRequest { TableName = "Accounts", Key = Item("Id", N("303")) })).Item));
        }

        [Fact]
        public void MistakesTheClientChecksReachTheCallerAsValidationErrors()
        {
            // An empty key, a string for the numeric Id of Accounts, a KeyConditionExpression
            // ending in AND, and a :a with no ExpressionAttributeValues each give a
            // ValidationException.
            var emptyKey = Assert.Throws<AmazonDynamoDBException>(() => _client.GetItem(new GetItemRequest { TableName = "Music", Key = new Dictionary<string, AttributeValue>() }));
            Assert.Equal("ValidationException", emptyKey.ErrorCode);

            var wrongType = Assert.Throws<AmazonDynamoDBException>(() => _client.GetItem(new GetItemRequest { TableName = "Accounts", Key = Item("Id", S("7")) }));
            Assert.Equal("ValidationException", wrongType.ErrorCode);

            var badExpression = Assert.Throws<AmazonDynamoDBException>(() => _client.Query(new QueryRequest
            {
                TableName = "Music",
                KeyConditionExpression = "Artist = :a AND",
                ExpressionAttributeValues = new Dictionary<string, AttributeValue> { [":a"] = S("x") }
            }));
            Assert.Equal("ValidationException", badExpression.ErrorCode);
            Assert.Contains("Invalid KeyCondition: Syntax error", badExpression.Message);

            var undefinedValue = Assert.Throws<AmazonDynamoDBException>(() => _client.Query(new QueryRequest { TableName = "Music", KeyConditionExpression = "Artist = :a" }));
            Assert.Contains(":a", undefinedValue.Message);
        }

        [Fact]
        public void ErrorsOfTheClusterReachTheCallerAsTranslated()
        {
            // A table the cluster does not know gives the typed ResourceNotFoundException.
            Assert.Throws<ResourceNotFoundException>(() => _client.GetItem(new GetItemRequest { TableName = "NoSuchTable", Key = Item("Id", N("1")) }));

            // A condition on SongTitle alone, without Artist, is refused as a ValidationException,
            // and its status code is expected to be 400, BadRequest.
            var invalid = Assert.Throws<AmazonDynamoDBException>(() => _client.Query(new QueryRequest
            {
                TableName = "Music",
                KeyConditionExpression = "SongTitle = :t",
                ExpressionAttributeValues = new Dictionary<string, AttributeValue> { [":t"] = S("x") }
            }));
            Assert.Equal("ValidationException", invalid.ErrorCode);
            Assert.Equal(System.Net.HttpStatusCode.BadRequest, invalid.StatusCode);
        }
    }
}
