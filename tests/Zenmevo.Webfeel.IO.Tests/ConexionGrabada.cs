/*
 * Fakes a SQL Server connection for tests. A test sets Respuesta, often to Fila for a one-value
 * answer, runs the IO code, and then reads Comandos for the SQL text and transaction, or
 * Parametros and Parametro for bound values. Commands are recorded when they are created, while
 * parameters are recorded only when a command executes. Transactions are inert objects, so nothing
 * is ever committed or rolled back.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Zenmevo.Webfeel.IO.Tests
{
    /// <summary>
    /// An always-open connection that keeps every command the IO classes send, with its text and
    /// transaction, and the parameters it ran with (Dapper clears them afterwards); it answers
    /// each with the table that Respuesta gives (no columns, so no rows, unless a test says
    /// otherwise). ExecuteScalar answers 1.
    /// </summary>
    internal sealed class ConexionGrabada : DbConnection
    {
        /// <summary>
        /// Because this list fills on creation, a command that is built but never run still appears
        /// here with no matching Parametros entry, so the two lists can differ in length.
        /// </summary>
        public List<DbCommand> Comandos { get; } = new();
        public Func<DbCommand, DataTable> Respuesta { get; set; } = _ => new DataTable();

        /// <summary>
        /// Builds one column named Valor with a single row; for example, Fila(0) answers a read
        /// with one row that holds 0.
        /// </summary>
        public static DataTable Fila<T>(T valor)
        {
            var tabla = new DataTable();
            tabla.Columns.Add("Valor", typeof(T));
            tabla.Rows.Add(valor);
            return tabla;
        }

        public List<Dictionary<string, object?>> Parametros { get; } = new();

        /// <summary>
        /// Reads from the command that ran last; it throws KeyNotFoundException if that command did
        /// not bind the name, and InvalidOperationException if nothing has run yet.
        /// </summary>
        public object? Parametro(string nombre) => Parametros.Last()[nombre];

        [System.Diagnostics.CodeAnalysis.AllowNull]
        public override string ConnectionString { get; set; } = "";
        public override string Database => "webfeelHC";
        public override string DataSource => "grabada";
        public override string ServerVersion => "0";
        /// <summary>
        /// Because the connection reports Open, code that opens only closed connections skips Open,
        /// which does nothing here anyway.
        /// </summary>
        public override ConnectionState State => ConnectionState.Open;
        public override void ChangeDatabase(string databaseName) { }
        public override void Open() { }
        public override void Close() { }
        /// <summary>
        /// Each call returns a fresh Transaccion, which tests compare by reference with the
        /// transaction set on a command.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => new Transaccion(this);

        protected override DbCommand CreateDbCommand()
        {
            var comando = new Comando(this);
            Comandos.Add(comando);
            return comando;
        }

        internal sealed class Transaccion : DbTransaction
        {
            private readonly DbConnection conexion;
            public Transaccion(DbConnection conexion) { this.conexion = conexion; }
            public override IsolationLevel IsolationLevel => IsolationLevel.ReadCommitted;
            protected override DbConnection DbConnection => conexion;
            public override void Commit() { }
            public override void Rollback() { }
        }

        private sealed class Comando : DbCommand
        {
            private readonly ConexionGrabada conexion;
            /// <summary>
            /// A SqlCommand's collection supplies a real SqlParameterCollection, which has no
            /// public constructor, so that SqlParameter values can be added to it.
            /// </summary>
            private readonly SqlParameterCollection parametros = new SqlCommand().Parameters;
            public Comando(ConexionGrabada conexion) { this.conexion = conexion; }

            [System.Diagnostics.CodeAnalysis.AllowNull]
            public override string CommandText { get; set; } = "";
            public override int CommandTimeout { get; set; }
            public override CommandType CommandType { get; set; }
            public override bool DesignTimeVisible { get; set; }
            public override UpdateRowSource UpdatedRowSource { get; set; }
            protected override DbConnection? DbConnection { get => conexion; set { } }
            protected override DbParameterCollection DbParameterCollection => parametros;
            protected override DbTransaction? DbTransaction { get; set; }
            public override void Cancel() { }
            public override void Prepare() { }
            protected override DbParameter CreateDbParameter() => new SqlParameter();
            /// <summary>
            /// The command is recorded before Respuesta is called, and Respuesta is called again on
            /// every read, so a test can change the answer between calls.
            /// </summary>
            protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { Grabar(); return conexion.Respuesta(this).CreateDataReader(); }
            public override int ExecuteNonQuery() { Grabar(); return 1; }
            public override object ExecuteScalar() { Grabar(); return 1; }

            /// <summary>
            /// Copies names and values into a new dictionary at execution time, so that clearing
            /// the collection later does not erase what was recorded.
            /// </summary>
            private void Grabar() =>
                conexion.Parametros.Add(parametros.Cast<SqlParameter>().ToDictionary(p => p.ParameterName, p => (object?)p.Value));
        }
    }
}
