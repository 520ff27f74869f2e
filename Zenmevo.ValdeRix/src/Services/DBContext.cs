using System;
using System.Data;

namespace Zenmevo.ValdeRix.Services
{
    /// <summary>
    /// Connection and transaction shared by the repositories, services and IO objects of one unit
    /// of work. The connection is not opened here: Dapper opens it for each call, raw commands
    /// open it themselves, and BeginTransaction opens it for the transaction. Transactions nest:
    /// only the outermost CommitTransaction commits, and a commit with no transaction open does
    /// nothing. Disposing rolls back whatever this context began and did not commit.
    /// </summary>
    public class DBContext : IDisposable
    {
        /// <summary>
        /// True when this context created the connection, so it is the one that closes it.
        /// </summary>
        private readonly bool ownsConnection;

        /// <summary>
        /// True when the current transaction was begun here; a transaction received from the
        /// caller is never committed nor rolled back by this context.
        /// </summary>
        private bool ownsTransaction;

        /// <summary>
        /// Number of BeginTransaction calls not yet matched by a CommitTransaction.
        /// </summary>
        private int transactionDepth;

        /// <summary>
        /// Raised whenever Transaction changes, so long-lived IO objects can follow it.
        /// </summary>
        public event EventHandler TransactionChangedEventHandler;

        public IDbConnection Connection { get; }

        /// <summary>
        /// Null when no transaction is open.
        /// </summary>
        public IDbTransaction Transaction { get; private set; }

        /// <summary>
        /// Takes its connection from the configured factory (AppConfig.Set must have run).
        /// </summary>
        public DBContext() : this(AppConfig.Instance.DbConnectionFactory)
        {
        }

        public DBContext(IDbConnectionFactory dbConnectionFactory)
        {
            Connection = dbConnectionFactory.CreateConnection();
            ownsConnection = true;
        }

        /// <summary>
        /// Works on the caller's connection and transaction; the caller keeps both, and they stay
        /// open and uncommitted after this context is disposed.
        /// </summary>
        public DBContext(IDbConnection connection, IDbTransaction transaction)
        {
            Connection = connection;
            Transaction = transaction;
        }

        public void BeginTransaction()
        {
            if (Transaction == null)
            {
                if (Connection.State != ConnectionState.Open)
                {
                    Connection.Open();
                }

                Transaction = Connection.BeginTransaction();
                ownsTransaction = true;
                OnTransactionChanged();
            }

            transactionDepth++;
        }

        public void CommitTransaction()
        {
            if (transactionDepth == 0)
            {
                return;
            }

            transactionDepth--;
            if (transactionDepth == 0 && ownsTransaction)
            {
                Transaction.Commit();
                EndTransaction();
            }
        }

        /// <summary>
        /// Rolls back the transaction this context began, whatever its depth; does nothing when
        /// no transaction is open.
        /// </summary>
        public void RollbackTransaction()
        {
            if (transactionDepth == 0)
            {
                return;
            }

            transactionDepth = 0;
            if (ownsTransaction)
            {
                Transaction.Rollback();
                EndTransaction();
            }
        }

        public void Dispose()
        {
            transactionDepth = 0;

            if (ownsTransaction)
            {
                try
                {
                    Transaction.Rollback();
                }
                catch (InvalidOperationException)
                {
                    // The connection under the transaction was already closed, which has ended it.
                }

                EndTransaction();
            }

            if (ownsConnection)
            {
                Connection.Dispose();
            }
        }

        private void EndTransaction()
        {
            Transaction.Dispose();
            Transaction = null;
            ownsTransaction = false;
            OnTransactionChanged();
        }

        private void OnTransactionChanged()
        {
            TransactionChangedEventHandler?.Invoke(this, EventArgs.Empty);
        }
    }
}
