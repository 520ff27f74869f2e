/*
 * Base for the IO classes, holding the connection and transaction that every query uses.
 */
using System.Data;

namespace Zenmevo.Webfeel.IO
{
    public abstract class IO
    {
        protected readonly IDbConnection _connection;
        /// <summary>
        /// Not readonly, so SetTransaction can swap it; later queries join whichever transaction is
        /// current.
        /// </summary>
        protected IDbTransaction _transaction;

        protected IO(IDbConnection connection, IDbTransaction transaction = null)
        {
            _connection = connection;
            _transaction = transaction;
        }

        /// <summary>
        /// Re-points this object at the caller's current transaction.
        /// </summary>
        public void SetTransaction(IDbTransaction transaction)
        {
            _transaction = transaction;
        }
    }
}
