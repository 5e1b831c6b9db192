namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Picks the next value to route to, avoiding the previous one where it can; leaders come
    /// first among the values.
    /// </summary>
    internal interface IRouter<T> where T : class
    {
        int Count { get; }

        int LeadersCount { get; }

        T Next(T prev);

        T NextLeader(T prev);
    }
}
