namespace VelraTro.DataAccess
{
    /// <summary>
    /// The data-access state of one request scope: the helper serving it, whether statements run
    /// in a transaction, the exception the request recorded, and the lock that keeps the async
    /// calls on the shared connection from overlapping.
    /// </summary>
    public interface IDataAccessContext
    {
        IDapperHelper DB { get; set; }

        bool UseTransaction { get; set; }

        Exception Exception { get; set; }

        SemaphoreSlim DbLock { get; }
    }

    /// <summary>
    /// The context a host registers once per request scope.
    /// </summary>
    public class DataAccessContext : IDataAccessContext
    {
        public IDapperHelper DB { get; set; }

        public bool UseTransaction { get; set; } = true;

        public Exception Exception { get; set; }

        public SemaphoreSlim DbLock { get; } = new SemaphoreSlim(1, 1);
    }
}
