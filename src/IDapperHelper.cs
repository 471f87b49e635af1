using System.Data;

namespace VelraTro.DataAccess
{
    /// <summary>
    /// What code holding only the context reaches of the helper: its connection and transaction.
    /// Disposing the helper ends its scope and commits its work.
    /// </summary>
    public interface IDapperHelper : IDisposable, IAsyncDisposable
    {
        IDbConnection Connection { get; }

        object Transaction { get; }
    }
}
