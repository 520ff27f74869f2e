using System.Data;
using Microsoft.Data.Sqlite;
using Zenmevo.ValdeRix.Services;

namespace Zenmevo.ValdeRix.Tests
{
    public class DBContextTests : IDisposable
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private readonly SqliteFactory factory;

        private class SqliteFactory : IDbConnectionFactory
        {
            private readonly string cs;
            public SqliteFactory(string cs) { this.cs = cs; }
            public IDbConnection CreateConnection() => new SqliteConnection(cs);
            public IDbConnection CreateConnection(string connectionString) => new SqliteConnection(connectionString);
        }

        public DBContextTests()
        {
            factory = new SqliteFactory("Data Source=" + path + ";Pooling=False");
            using var cn = factory.CreateConnection();
            cn.Open();
            Run(cn, null, "CREATE TABLE T (N INTEGER)");
        }

        public void Dispose() => File.Delete(path);

        private static void Run(IDbConnection cn, IDbTransaction? tx, string sql)
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        private long Rows()
        {
            using var cn = factory.CreateConnection();
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM T";
            return (long)cmd.ExecuteScalar()!;
        }

        // Building a context does not touch the database. A service that begins and commits inside
        // a caller's transaction (Persons.Create inside the registration) commits nothing: only the
        // outermost commit does, and disposing the context rolls back whatever was not committed by
        // it. A commit with nothing open does nothing.
        [Theory]
        [InlineData(1, 0)]
        [InlineData(2, 2)]
        public void Only_the_outermost_commit_commits_and_dispose_rolls_back_the_rest(int commits, long persisted)
        {
            using (var ctx = new DBContext(factory))
            {
                Assert.Equal(ConnectionState.Closed, ctx.Connection.State);
                ctx.CommitTransaction();
                ctx.BeginTransaction();
                Run(ctx.Connection, ctx.Transaction, "INSERT INTO T VALUES (1)");
                ctx.BeginTransaction();
                Run(ctx.Connection, ctx.Transaction, "INSERT INTO T VALUES (2)");
                for (var i = 0; i < commits; i++)
                {
                    ctx.CommitTransaction();
                }
                Assert.Equal(commits >= 2, ctx.Transaction == null);
            }

            Assert.Equal(persisted, Rows());
        }

        // Wrapping a caller's connection and transaction (TurnoConverter): the context neither
        // commits, rolls back nor closes them; the caller goes on using and then commits them.
        [Fact]
        public void A_wrapped_connection_and_transaction_are_left_to_the_caller()
        {
            using var cn = factory.CreateConnection();
            cn.Open();
            var tx = cn.BeginTransaction();
            using (var ctx = new DBContext(cn, tx))
            {
                ctx.BeginTransaction();
                Run(ctx.Connection, ctx.Transaction, "INSERT INTO T VALUES (1)");
                ctx.CommitTransaction();
                Assert.Same(tx, ctx.Transaction);
            }

            Assert.Equal(ConnectionState.Open, cn.State);
            Run(cn, tx, "INSERT INTO T VALUES (2)");
            tx.Commit();
            Assert.Equal(2, Rows());
        }
    }
}
