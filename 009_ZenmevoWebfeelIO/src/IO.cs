using System.Data;

namespace NoPos.IO
{
    /// <summary>
    /// Base for the IO classes. They all share one connection and an optional transaction supplied
    /// by the caller, which keeps ownership of both.
    /// </summary>
    public abstract class MyIO
    {
        private protected readonly IDbConnection _connection;
        private protected readonly IDbTransaction _transaction;

        protected MyIO(IDbConnection connection, IDbTransaction transaction)
        {
            _connection = connection;
            _transaction = transaction;
        }
    }
}
