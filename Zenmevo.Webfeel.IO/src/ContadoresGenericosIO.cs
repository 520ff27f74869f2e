/*
 * Hands out sequential integers for each counter ID. One batch increments the stored value and
 * captures it in the same UPDATE, or inserts 1 when the counter has no row yet. So the first call
 * for a new ID returns 1, and the next returns 2.
 */
using Dapper;
using Zenmevo.Webfeel.Models;
using System;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO
{
    public class ContadoresGenericosIO : IO
    {

        public ContadoresGenericosIO(System.Data.IDbConnection connection,
                    System.Data.IDbTransaction transaction)
                    : base(connection, transaction)
        { }

        public async Task<int> GetNextValueAsync(int idContador)
        {
            return await DapperIO.QuerySingleAsync<int>(_connection, @"
DECLARE @Valor int
SET @Valor = null

UPDATE [ContadoresGenericos]
SET Valor = Valor + 1, @Valor = Valor + 1
WHERE IdContador = @IdContador

IF @Valor IS NULL
BEGIN
    SET @Valor = 1
    INSERT INTO ContadoresGenericos (IdContador, Valor)
    VALUES (@IdContador, @Valor)
END

SELECT @Valor AS Valor",
    new
    { IdContador = idContador },
    transaction: _transaction).ConfigureAwait(false);
        }
    }
}
