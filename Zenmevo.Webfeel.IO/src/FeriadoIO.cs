/*
 * Reads and writes holiday rows in the Feriados table on the connection and optional transaction
 * given at construction. Insert copies the new identity back onto the object passed in, while
 * Update and Delete find the row by its Id.
 */
using Dapper;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Data;
namespace Zenmevo.Webfeel.IO
{
    public class FeriadoIO : IO
    {
        public FeriadoIO(IDbConnection connection, IDbTransaction transaction = null)
            : base(connection, transaction)
        {
        }

        public IEnumerable<Feriado> Get(int? Id = null, DateTime? Desde = null, DateTime? Hasta = null)
        {
            // Each null filter turns its own condition off, so Get() returns every row. Desde and
            // Hasta are both inclusive, and rows come back in ascending date order.
            const string getSql = @"
SELECT [Fecha]
      ,[Descripcion]
      ,[ID_Feriado] AS Id 
FROM Feriados
WHERE (@Id IS NULL OR ID_FERIADO = @Id)
 AND (@Desde IS NULL OR Fecha >= @Desde)
 AND (@Hasta IS NULL OR Fecha <= @Hasta)
ORDER BY Fecha asc
";
            return _connection.Query<Feriado>(getSql, new { Id, Desde, Hasta }, _transaction);
        }

        public Feriado Insert(Feriado feriado)
        {
            const string SQL =
            @"
INSERT INTO Feriados (Fecha, Descripcion)
VALUES (@Fecha, @Descripcion)

SELECT scope_identity()
";
            // SCOPE_IDENTITY returns the identity of this insert as a decimal, which Dapper
            // converts to int before it is set on the object.
            feriado.Id = _connection.QuerySingle<int>(SQL, feriado, _transaction);
            return feriado;
        }

        public Feriado Update(Feriado feriado)
        {
            const string SQL =
            @"
UPDATE Feriados 
Set 
	Fecha = @Fecha,
    Descripcion = @Descripcion
WHERE ID_Feriado = @Id
";
            // The affected row count is not checked, so an Id that matches no row still returns
            // the object unchanged.
            _connection.Execute(SQL, feriado, _transaction);
            return feriado;
        }

        public void Delete(Feriado feriado)
        {
            const string deleteSql =
            @"
DELETE FROM FERIADOS WHERE ID_Feriado = @Id
";
            _connection.Execute(deleteSql, feriado, _transaction);
        }
    }
}
