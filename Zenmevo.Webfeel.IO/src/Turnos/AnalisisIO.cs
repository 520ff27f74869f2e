/*
 * Loads every row of the Analisis table as Analisis objects through Dapper, using the connection
 * and transaction stored in this class's own fields.
 */
using Dapper;
using Zenmevo.Webfeel.Models.Turnos.Orders;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO.Turnos
{
	public class AnalisisIO : IO
	{
		private readonly IDbConnection _Connection;
		private readonly IDbTransaction _Transaction;

        public AnalisisIO(IDbConnection connection, IDbTransaction transaction) : base(connection, transaction)
        {
			_Connection = connection;
			_Transaction = transaction;
        }

		public async Task<IEnumerable<Analisis>> GetAll()
		{
			var sql = @"
				SELECT * FROM Analisis
				";

			// Awaits Dapper's async query on the stored connection, enlisting the stored
			// transaction.
			return await _Connection.QueryAsync<Analisis>(sql, transaction: _Transaction);
		}
	}
}
