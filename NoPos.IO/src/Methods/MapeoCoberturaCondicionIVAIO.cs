/*
 * Looks up the CondicionIVA text mapped to one coverage and value pair.
 */
using Zenmevo.Webfeel.IO;
using System;
using System.Threading.Tasks;

namespace NoPos.IO.Methods
{
    public class MapeoCoberturaCondicionIVAIO : Zenmevo.Webfeel.IO.IO
    {
        public MapeoCoberturaCondicionIVAIO(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction) : base(connection, transaction)
        {
        }

        public async Task<string> Get(int CoberturaID, string Value)
        {
            string Sql = @"
SELECT 
	CondicionIVA 
FROM 
	MapeoCoberturaCondicionIVA
WHERE
	CoberturaID = @CoberturaID
AND
	[Value] = @Value";

            // Returns null when no mapping row exists, and throws when more than one row matches
            // the pair.
            return await DapperIO.QuerySingleOrDefaultAsync<string>(_connection, Sql, new { CoberturaID, Value }, _transaction).ConfigureAwait(false);
        }

    }
}
