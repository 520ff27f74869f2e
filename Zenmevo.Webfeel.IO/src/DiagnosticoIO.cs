/*
 * Reads the ICD10 diagnosis catalog, links diagnoses to acts and keeps a usage ranking. GetAll and
 * Search qualify the catalog table with a database name, taken from the connection when it reports
 * one and otherwise a default. GetByAct matches act links to the catalog with case- and
 * accent-insensitive collation. UpdateRanking counts one more use for each diagnosis passed in,
 * and GetRanked returns the most used ones that were updated recently.
 */
namespace Zenmevo.Webfeel.IO
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Dapper;
    using Zenmevo.Webfeel.Models;
    using Zenmevo.Webfeel.Models.General;
    using Zenmevo.Webfeel.Models.Models;

    /// <summary>
    /// Clase de conexion a la base de datos para objetos de IO.   
    /// </summary>
    public class DiagnosticoIO : IO
    {
        public DiagnosticoIO(IDbConnection connection, IDbTransaction transaction)
        : base(connection, transaction)
        {
            // The field initializer has already run by this point, so the default is replaced only
            // when the connection reports a non-empty database name.
            if (
                connection != null &&
                connection.Database != null &&
                !String.IsNullOrEmpty(connection.Database) &&
                connection.Database != this.databaseName)
            {
                this.databaseName = connection.Database;
            }
        }

        #region Fields

        private string databaseName = "webfeelHC";

        #endregion

        #region Public Methods

        public async Task<List<Diagnostico>> GetAll()
        {
            var queryString = new StringBuilder();
            queryString.Append("SELECT [clave], [Descrip] AS Descripcion ");
            // The database name is concatenated into a bracketed identifier and is not bound as a
            // parameter.
            queryString.Append("FROM [" + this.databaseName + "].[dbo].[ICD10] ");

            var diagnosticos = await DapperIO.QueryAsync<Diagnostico>(this._connection, queryString.ToString(),
                transaction: this._transaction).ConfigureAwait(false);
            foreach (var diagnostico in diagnosticos)
            {
                // Clave is trimmed without a null check, so a null key throws, while a null
                // description becomes an empty string.
                diagnostico.Clave = diagnostico.Clave.Trim();
                diagnostico.Descripcion = diagnostico.Descripcion?.Trim() ?? string.Empty;
            }

            return diagnosticos.ToList();
        }

        public void InsertActDiagnostico(string actID, string clave)
        {
            const string query = @"
INSERT INTO 
	[dbo].[ActDiagnosticosList]
        (
			[ActID]
           ,[Clave]
		)
VALUES
	(
		@ActID
		,@Clave
	)
";

            // Inserts one link per call and does not check whether the same pair already exists.
            DapperIO.Execute(this._connection, query, param: new { ActID = actID, Clave = clave }, transaction: this._transaction);
        }

        /// <summary>
        /// An empty ActID also raises ArgumentNullException; the tables here are unqualified, so
        /// the connection's current database is used.
        /// </summary>
        public async Task<IEnumerable<Diagnostico>> GetByAct(string ActID)
        {
            if (String.IsNullOrEmpty(ActID))
            {
                throw new ArgumentNullException("ActID");
            }

            var queryString = @"
 SELECT 
     M.[Clave]
     ,M.[Descrip] AS Descripcion
 FROM 
     [ICD10] M
 INNER JOIN
     [ActDiagnosticosList] ADL
 ON
     ADL.Clave COLLATE Latin1_General_CI_AI = M.Clave COLLATE Latin1_General_CI_AI
 WHERE
     ADL.ActID = @ActID
 ";

            return await DapperIO.QueryAsync<Diagnostico>(this._connection, queryString, param: new { ActID }, transaction: this._transaction)
                .ConfigureAwait(false);
        }

        public async Task<PagedList<Diagnostico>> Search(Int32 start, Int32 limit, String desc)
        {
            // With no filter the pattern becomes '%%', which matches every non-null description.
            if (String.IsNullOrEmpty(desc))
            {
                desc = String.Empty;
            }

            var queryString = new StringBuilder();
            // COUNT(*) OVER() counts all matches before OFFSET/FETCH trims them, and it sits last
            // so that splitOn "Total" maps it as the second value.
            queryString.Append("SELECT [clave], [Descrip] AS Descripcion, COUNT(*) OVER() AS Total ");
            queryString.Append("FROM [" + this.databaseName + "].[dbo].[ICD10] ");
            queryString.Append("WHERE [Descrip] LIKE @Desc ");
            queryString.Append("ORDER BY [Descrip] ");
            queryString.Append("OFFSET @Start ROWS FETCH NEXT @Limit ROWS ONLY;");

            // Every row carries the same total; for example, start 20, limit 10 and 25 matches
            // give 5 items with Total 25, while an empty page leaves Total at 0.
            Int32 total = 0;
            var diagnosticos = await DapperIO.QueryAsync<Diagnostico, Int32, Diagnostico>(this._connection,
                queryString.ToString(),
                (Diagnostico diagnostico, Int32 totalCount) =>
                {
                    total = totalCount;

                    return diagnostico;
                },
                new { Desc = "%" + desc + "%", Start = start, Limit = limit },
                this._transaction, splitOn: "Total", commandTimeout: 300
                ).ConfigureAwait(false);

            return new PagedList<Diagnostico>()
            {
                Items = diagnosticos.ToList(),
                Total = total
            };
        }

        public async Task<List<Diagnostico>> GetRanked(String desc, Int32 cant, Int32 meses)
        {
            // The cut-off uses the local clock; meses 6 keeps only entries updated in the last six
            // months.
            DateTime fechaCorte = DateTime.Now.AddMonths(-meses);

            // A non-null @Desc matches descriptions that start with it or that contain it right
            // after a space, that is, at the start of any later word.
            string query = @"
SELECT TOP (@Cant)
    Clave,
    Descripcion
FROM RankingDiagnosticos
WHERE Activo = 1 
    AND LastUpdateDT >= @FechaCorte
    AND (
            @Desc IS NULL 
            OR Descripcion LIKE @Desc + '%'
            OR Descripcion LIKE '% ' + @Desc + '%'
        )
ORDER BY 
    CantidadTotal DESC,
    Descripcion ASC;";

            // An empty or null desc is sent as NULL, which switches the text filter off.
            var parameters = new { Cant = cant, FechaCorte = fechaCorte, Desc = String.IsNullOrEmpty(desc) ? null : desc };
            var diagnosticos = await DapperIO.QueryAsync<Diagnostico>(_connection, query, parameters, _transaction);

            return diagnosticos.ToList();
        }

        public async Task<bool> UpdateRanking(List<Diagnostico> diagnosticos, CancellationToken cancellationToken)
        {
            // An empty or null list touches no rows and reports false.
            if (diagnosticos == null || diagnosticos.Count == 0)
            {
                return false;
            }

            // A matched row that is inactive is left unchanged; an unknown key is inserted as
            // active with a count of 1.
            var command = @"
MERGE INTO RankingDiagnosticos AS Target
    USING (VALUES (@Clave, @Descripcion)) AS Source(Clave, Descripcion)
    ON Target.Clave = Source.Clave
        
    WHEN MATCHED AND Target.Activo = 1 THEN
        UPDATE SET 
            CantidadTotal = Target.CantidadTotal + 1,
            LastUpdateDT = GETDATE()
                
    WHEN NOT MATCHED BY TARGET THEN
        INSERT (Clave, Descripcion, CantidadTotal, CreationDT, LastUpdateDT, Activo)
        VALUES (Source.Clave, Source.Descripcion, 1, GETDATE(), GETDATE(), 1);";
           

            // Passing the list as parameters runs the MERGE once per item, so a Clave that appears
            // twice in the list is counted twice.
            var cmd = new Dapper.CommandDefinition(command, diagnosticos, _transaction, cancellationToken: cancellationToken,
                flags: CommandFlags.Buffered);
            await SqlMapper.ExecuteAsync(_connection, cmd);

            // Reports true once every item has been executed.
            return true;
        }

        #endregion
    }
}
