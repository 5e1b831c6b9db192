/*
 * Describes a client bound to one node. There are ten data operations, and each comes as a
 * blocking call and a task-returning call that takes a cancellation token. The remaining members
 * report the node's endpoint list and its health. The health members take the handler to run, not
 * a result, and their signatures match HealthStatus's methods, so a caller decides what happens
 * when the state changes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DataModel = Amazon.DynamoDBv2.Model;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// A client for one cluster node: the data operations, the node's endpoint list and its health
    /// reporting.
    /// </summary>
    internal interface IDaxClient : IDisposable
    {
        /// <summary>
        /// The data operations take and return the DynamoDB model types, so callers build the same
        /// requests they would send to DynamoDB.
        /// </summary>
        DataModel.BatchGetItemResponse BatchGetItem(DataModel.BatchGetItemRequest request);
        Task<DataModel.BatchGetItemResponse> BatchGetItemAsync(DataModel.BatchGetItemRequest request, CancellationToken cancellationToken = default(CancellationToken));
        DataModel.BatchWriteItemResponse BatchWriteItem(DataModel.BatchWriteItemRequest request);
        Task<DataModel.BatchWriteItemResponse> BatchWriteItemAsync(DataModel.BatchWriteItemRequest request, CancellationToken cancellationToken = default(CancellationToken));
        DataModel.DeleteItemResponse DeleteItem(DataModel.DeleteItemRequest request);
        Task<DataModel.DeleteItemResponse> DeleteItemAsync(DataModel.DeleteItemRequest request, CancellationToken cancellationToken = default(CancellationToken));
        DataModel.GetItemResponse GetItem(DataModel.GetItemRequest request);
        Task<DataModel.GetItemResponse> GetItemAsync(DataModel.GetItemRequest request, CancellationToken cancellationToken = default(CancellationToken));
        DataModel.PutItemResponse PutItem(DataModel.PutItemRequest request);
        Task<DataModel.PutItemResponse> PutItemAsync(DataModel.PutItemRequest request, CancellationToken cancellationToken = default(CancellationToken));
        DataModel.QueryResponse Query(DataModel.QueryRequest request);
        Task<DataModel.QueryResponse> QueryAsync(DataModel.QueryRequest request, CancellationToken cancellationToken = default(CancellationToken));
        DataModel.ScanResponse Scan(DataModel.ScanRequest request);
        Task<DataModel.ScanResponse> ScanAsync(DataModel.ScanRequest request, CancellationToken cancellationToken = default(CancellationToken));
        DataModel.TransactWriteItemsResponse TransactWriteItems(DataModel.TransactWriteItemsRequest request);
        Task<DataModel.TransactWriteItemsResponse> TransactWriteItemsAsync(DataModel.TransactWriteItemsRequest request, CancellationToken cancellationToken = default(CancellationToken));
        DataModel.TransactGetItemsResponse TransactGetItems(DataModel.TransactGetItemsRequest request);
        Task<DataModel.TransactGetItemsResponse> TransactGetItemsAsync(DataModel.TransactGetItemsRequest request, CancellationToken cancellationToken = default(CancellationToken));
        DataModel.UpdateItemResponse UpdateItem(DataModel.UpdateItemRequest request);
        Task<DataModel.UpdateItemResponse> UpdateItemAsync(DataModel.UpdateItemRequest request, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// The cluster's endpoint list as this node reports it.
        /// </summary>
        List<ServiceEndpoint> Endpoints();
        Task<List<ServiceEndpoint>> EndpointsAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Read outcomes feed the failure count: a success resets it, and a failure runs the
        /// handler only if it changes the state to unhealthy.
        /// </summary>
        void HandleReadSuccess();
        Task HandleReadSuccessAsync();
        /// <summary>
        /// The blocking variant takes an Action and the async one a Func returning a Task, so a
        /// handler can await its own work.
        /// </summary>
        void HandleReadFailure(Action failureHandler);
        Task HandleReadFailureAsync(Func<Task> failureHandler);
        /// <summary>
        /// Health-check results set or clear the unhealthy state directly, without waiting for a
        /// failure count.
        /// </summary>
        Task HandleHealthCheckFailureAsync(Func<Task> failureHandler);
        Task HandleHealthCheckSuccessAsync(Func<Task> successHandler);
        /// <summary>
        /// Returns the health state to its initial values without calling any handler.
        /// </summary>
        void ResetHealthStatus();
    }
}
