/*
 * Records one attachment row in AdjuntosTasy, storing an attendance number, a file name, a person
 * code and a document type id.
 */
using Dapper;
using System.Data;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.IO
{
    public class AdjuntosTasyIO : IO
    {
        public AdjuntosTasyIO(IDbConnection connection, IDbTransaction transaction) : base(connection, transaction) { }

        public void Insert(int nroAtendimiento, string nombreArchivo, string personaFisica, int tipoArchivoId)
        {
            var sql = @"INSERT INTO [dbo].[AdjuntosTasy]
                                   ([NR_ATENDIMENTO_P]
                                   ,[DS_ARQUIVO_P]
                                   ,[CD_PESSOA_FISICA_P]
                                   ,[NR_SEQ_DOCUMENTO_P])
                             VALUES
                                   (@nroAtendimiento
                                   ,@nombreArchivo
                                   ,@personaFisica
                                   ,@tipoArchivoId)
            ";
            // The INSERT runs through Query<int> and whatever it returns is discarded, so no
            // generated value is read back.
            _ = DapperIO.Query<int>(_connection, sql, new { nroAtendimiento, nombreArchivo, personaFisica, tipoArchivoId }, _transaction);
        }


    }
}
