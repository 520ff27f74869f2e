/*
 * Reads and writes rows of the dbo.Services table as Prestacion objects, using the DapperIO
 * helpers with the connection and optional transaction held by the IO base class. Most reads build
 * an optional WHERE clause and pass it to one of two HaceGet helpers. One returns every match
 * sorted by Description; the other returns one page plus the total match count. Insert writes a
 * row, reads back the Code the database assigned, then fills XMLData with an attribute document
 * built in SQL. Update rewrites only Description and XMLData. GetFilterPrestaciones joins services
 * through the entity relation tables to narrow them by site, specialty role, agendable role and
 * time.
 */
namespace Zenmevo.Webfeel.IO {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Threading.Tasks;
    using Dapper;
    using Zenmevo.Webfeel.Models;
    using Zenmevo.Webfeel.Models.General;

    public class PrestacionIO : IO
    {
        /// <summary>
        /// Allowed sort keys for the paged HaceGet. Any other value falls back to Code, because the
        /// chosen name goes into the ORDER BY text instead of being bound as a parameter.
        /// </summary>
        private static readonly string[] SortColumns = new[] { "EntityID", "Code", "Description" };

        public PrestacionIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
        }

        #region Obtiene

        /// <summary>
        /// Looks up one service by key through HaceGet. SingleOrDefault yields null when no row
        /// matches and throws if the key matches more than one row.
        /// </summary>
        public async Task<Prestacion> Get(string EntityID) {
            var clausulaWhere = @"WHERE EntityID = @EntityID";

            return (await HaceGet(clausulaWhere, new { EntityID }).ConfigureAwait(false)).SingleOrDefault();
        }

        /// <summary>
        /// Synchronous variant of Get with its own copy of the column list. FirstOrDefault returns
        /// null for an unknown key and takes the first row if several match.
        /// </summary>
        public Prestacion GetPrestacion(string EntityID) {
            var query = @"
SELECT [EntityID]
      ,[Code]
      ,[Description]
      ,[XMLData]
      --,[mnemotecnico]
	  --, ISNULL(CAST(XMLData AS XML).value('(/atributos/slots)[1]', 'varchar(256)'),1) AS Slots
  FROM [dbo].[Services]
WHERE EntityID = @EntityID ";

            return DapperIO.Query<Prestacion>(_connection, query, new { EntityID }, _transaction).FirstOrDefault();
        }

        /// <summary>
        /// Fetches the services whose keys are in the given collection, which is bound as a list
        /// for the IN clause. Rows with a null Description are left out, and the rest come sorted
        /// by Description.
        /// </summary>
        public async Task<IEnumerable<Prestacion>> GetMany(IEnumerable<string> EntityIDs) {
            var query = @"
SELECT [EntityID]
      ,[Code]
      ,[Description]
      ,[XMLData]
      --,[mnemotecnico]
	  --, ISNULL(CAST(XMLData AS XML).value('(/atributos/slots)[1]', 'varchar(256)'),1) AS Slots
  FROM [dbo].[Services]
WHERE EntityID in @EntityIDs AND [Description] IS NOT NULL
ORDER BY [Description] asc
";

            return await DapperIO.QueryAsync<Prestacion>(_connection, query, new { EntityIDs }, _transaction).ConfigureAwait(false);
        }

        public async Task<IEnumerable<Prestacion>> GetManyByDescription(IEnumerable<string> EntityIDs, string Descripcion) {
            var query = @"
SELECT [EntityID]
      ,[Code]
      ,[Description]
      ,[XMLData]
      --,[mnemotecnico]
      --, ISNULL(CAST(XMLData AS XML).value('(/atributos/slots)[1]', 'varchar(256)'),1) AS Slots
  FROM [dbo].[Services]
";

            query += @" WHERE EntityID in @EntityIDs ";

            // The substring match is added only when a text is given, so "rx" becomes "%rx%". With
            // a null text, rows with a null Description are also returned, unlike GetMany.
            if (Descripcion != null) {
                Descripcion = "%" + Descripcion + "%";
                query += "AND Description LIKE @Descripcion AND Description IS NOT NULL";
            }

            query += " ORDER BY [Description] asc";

            return await DapperIO.QueryAsync<Prestacion>(_connection, query, new { EntityIDs, Descripcion }, _transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Passes an empty clause and no parameters, so every row of the table comes back ordered
        /// by Description.
        /// </summary>
        public async Task<IEnumerable<Prestacion>> GetAll() {
            var clausulaWhere = "";
            return await HaceGet(clausulaWhere, null).ConfigureAwait(false);
        }

        /// <summary>
        /// The caller's text goes as-is between the FROM line and ORDER BY. It must be empty or a
        /// complete clause starting with WHERE, and it can reference no parameters because none are
        /// bound.
        /// </summary>
        public async Task<IEnumerable<Prestacion>> GetAllWithWhere(string clausulaWhere = "") {
            return await HaceGet(clausulaWhere, null).ConfigureAwait(false);
        }

        /// <summary>
        /// start is a 1-based page number. Delegates to the paged Search with no filters, so only
        /// sorting and paging apply.
        /// </summary>
        public async Task<PagedList<Prestacion>> GetAll(int start, int limit, string sort = null, string dir = null) {
            return await Search(start, limit, sort : sort, dir : dir).ConfigureAwait(false);
        }

        public async Task<IEnumerable<Prestacion>> Search(
            int? Code = null,
            string Description = null,
            string mnemotecnico = null
        ) {
            var whereItems = new List<string>();
            if (Code != null) {
                whereItems.Add("Code = @Code");
            }

            if (Description != null) {
                Description = "%" + Description + "%";
                whereItems.Add("Description like @Description");
            }

            if (mnemotecnico != null) {
                whereItems.Add("mnemotecnico = @mnemotecnico");
            }

            // With no filters the clause is empty and every row of the table is returned.
            var clausulaWhere = whereItems.Any() ? "WHERE " + string.Join(" AND ", whereItems) : "";
            return await HaceGet(clausulaWhere, new { Code, Description, mnemotecnico }).ConfigureAwait(false);
        }

        /// <summary>
        /// Paged counterpart of Search: it builds the filters the same way, then passes the clause,
        /// sort and direction to the paged HaceGet.
        /// </summary>
        public async Task<PagedList<Prestacion>> Search (
            int start,
            int limit,
            int? Code = null,
            string Description = null,
            string mnemotecnico = null,
            string sort = null,
            string dir = null
        ) {
            var whereItems = new List<string>();
            if (Code != null) {
                whereItems.Add("Code = @Code");
            }

            if (Description != null) {
                Description = "%" + Description + "%";
                whereItems.Add("Description like @Description");
            }

            if(mnemotecnico != null) {
               whereItems.Add("mnemotecnico = @mnemotecnico");
            }

            var clausulaWhere = whereItems.Any() ? "WHERE " + string.Join(" AND ", whereItems) : "";

            return await HaceGet(start, limit, clausulaWhere, new { Code, Description, mnemotecnico }, sort: sort, dir: dir).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared unpaged query. clausulaWhere is concatenated after FROM, pars supplies its
        /// parameters, and results are always ordered by Description ascending.
        /// </summary>
        protected async Task<IEnumerable<Prestacion>> HaceGet(string clausulaWhere, object pars) {
            var query = @"
SELECT [EntityID]
      ,[Code]
      ,[Description]
      ,[XMLData]
      --,[mnemotecnico],
      --, ISNULL(CAST(XMLData AS XML).value('(/atributos/slots)[1]', 'varchar(256)'),1) AS Slots
  FROM [dbo].[Services]
" + clausulaWhere + @"
ORDER BY [Description] asc
";
            return await DapperIO.QueryAsync<Prestacion>(_connection, query, pars, _transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// start is a 1-based page number and limit is the page size. start = 3 with limit = 20
        /// gives OFFSET 40 ROWS FETCH NEXT 20, that is rows 41 to 60. Both numbers are formatted
        /// into the SQL text instead of being bound.
        /// </summary>
        protected async Task<PagedList<Prestacion>> HaceGet(int start, int limit, string clausulaWhere, object pars, string sort = null, string dir = null) {
            // The sort name is matched case-insensitively against SortColumns; null or unknown
            // values sort by Code.
            var sortColumn = sort != null && SortColumns.Contains(sort, StringComparer.OrdinalIgnoreCase) ? sort : "Code ";
            // dir must be exactly "d" for descending order. Any other value, including null or
            // "D", sorts ascending.
            var query = string.Format(@"
SELECT [EntityID]
      ,[Code]
      ,[Description]
      ,[XMLData],
      --,[mnemotecnico], 
	  Total = COUNT(*) OVER()
  FROM [dbo].[Services]
{0}
ORDER BY 
	{1} {2}
OFFSET (({3} - 1) * {4}) ROWS FETCH NEXT {5} ROWS ONLY
",
new object[]{
    clausulaWhere,
    sortColumn,
    dir == "d" ? "DESC" : "ASC",
    start,
    limit,
    limit
});

            // COUNT(*) OVER() is evaluated before OFFSET/FETCH, so every row carries the count of
            // all matches. splitOn Total maps that column to the int in the lambda, which copies
            // it out; an empty page leaves total at 0.
            var total = 0;
            var result = await DapperIO.QueryAsync<Prestacion, int, Prestacion>(_connection, query, (_p, _t) => { total = _t; return _p; }, pars, _transaction, splitOn: "Total").ConfigureAwait(false);
            return new PagedList<Prestacion>() {
                Total = total,
                Items = result.ToList()
            };
        }

        #endregion

        #region Actualiza
        /// <summary>
        /// Writes Description and XMLData for the row with the given EntityID and leaves Code and
        /// every other column as they are.
        /// </summary>
        public async Task<Prestacion> Update(Prestacion prestacion) {
            if (prestacion == null) {
                throw new ArgumentNullException("prestacion");
            }

            var query = @"
				UPDATE 
					[dbo].[Services] 
				SET 
					[Description] = @Description,
					[XMLData] = CAST(@XMLData AS VARCHAR(MAX))
				WHERE
					[EntityID] = @EntityID				
				";

            // The UPDATE returns no result set, so the scalar is discarded. The method returns the
            // same instance it was given and does not report whether a row matched.
            await DapperIO.ExecuteScalarAsync<int>(_connection, query, prestacion, _transaction).ConfigureAwait(false);

            return prestacion;
        }

        public async Task<Prestacion> Insert(Prestacion prestacion) {
            if (prestacion == null) {
                throw new ArgumentNullException("prestacion");
            }

            // The insert leaves XMLData NULL and stores the new Code and Description in a table
            // variable, while the second OUTPUT clause returns inserted.Code to the client. The
            // script then builds an attribute document holding that code, that description and the
            // Slots value, and writes it to the same row. With SQL Server's default
            // CONCAT_NULL_YIELDS_NULL setting, a null Description or Slots turns the whole string
            // into NULL, so XMLData stays NULL.
            var query = @"
DECLARE @INSERTEDTABLE TABLE(CODE INT, Description VARCHAR(MAX));
DECLARE @DEFAULTXML VARCHAR(MAX);
INSERT INTO [dbo].[Services]
	([EntityID]
	,[Description]
	,[XMLData])
OUTPUT inserted.Code, inserted.Description INTO @INSERTEDTABLE
OUTPUT inserted.Code
VALUES
	(@EntityID
	,@Description
	,NULL)
Set @DEFAULTXML = '<atributos>
<codigo>' + CAST((SELECT TOP(1) CODE FROM @INSERTEDTABLE) AS VARCHAR(10)) + '</codigo>
<costo></costo>
<tipoproducto></tipoproducto>
<tipoliquidacion>Prestacion</tipoliquidacion>
<especialidad_tipo></especialidad_tipo>
<especialidad_tipo_id></especialidad_tipo_id>
<procedimiento_descripcion>' + CAST((SELECT TOP(1) Description FROM @INSERTEDTABLE) AS VARCHAR(MAX)) + '</procedimiento_descripcion>
<procedimiento_categoria></procedimiento_categoria>
<procedimiento_porcuadrante></procedimiento_porcuadrante>
<procedimiento_mascara></procedimiento_mascara>
<procedimiento_carasadmitidas></procedimiento_carasadmitidas>
<procedimiento_abreviatura></procedimiento_abreviatura>
<procedimiento_fase1></procedimiento_fase1>
<procedimiento_fase2></procedimiento_fase2>
<procedimiento_fase3></procedimiento_fase3>
<procedimiento_fase4></procedimiento_fase4>
<procedimiento_fase5></procedimiento_fase5>
<procedimiento_convergencia></procedimiento_convergencia>
<procedimiento_observacion></procedimiento_observacion>
<procedimiento_grupo></procedimiento_grupo>
<procedimiento_multiimagen></procedimiento_multiimagen>
<procedimiento_noaceptaobservado></procedimiento_noaceptaobservado>
<procedimiento_noaceptaarealizar></procedimiento_noaceptaarealizar>
<procedimiento_selecciondientes></procedimiento_selecciondientes>
<procedimiento_tiempos></procedimiento_tiempos>
<slots>' + CAST(@Slots AS VARCHAR(10)) + '</slots>
</atributos>'
UPDATE [dbo].[Services]
SET XMLData = @DEFAULTXML
WHERE EntityID = @EntityID
";

            // ExecuteScalar reads the first column of the first row, which is the Code from the
            // second OUTPUT clause, and that value is written back onto the passed object.
            prestacion.Code = await DapperIO.ExecuteScalarAsync<int>(_connection, query, prestacion, _transaction).ConfigureAwait(false);

            return prestacion;
        }
        #endregion

        /// <summary>
        /// Walks from each service through the 'especialidad-prestacion' relation to its
        /// EntityRole. It then follows further EntityRelation rows, filtered by fixed role IDs, to
        /// a sedes row and to an EntityRole with RoleID 200. Services listed for that role in an
        /// 'exclusion-agendable-prestacion' relation are dropped. DISTINCT removes duplicates when
        /// a service is reachable by several paths, and only EntityID, Code and Description are
        /// selected.
        /// </summary>
        public async Task<IEnumerable<Prestacion>> GetFilterPrestaciones(int? sedeID, int? EspecialidaID, int? AgendableID, DateTime? FechaHora) {
            var _params = new { sedeID, EspecialidaID, AgendableID, FechaHora };
            var query = @"
select distinct
srv.EntityID,
srv.Code,
srv.Description
from services srv
inner join EntityRelation entEsp
on srv.EntityID = entEsp.EntityRelatedID and entEsp.RelationType = 'especialidad-prestacion'
inner join EntityRole esp
on entEsp.EntityID = esp.EntityID
inner join EntityRelation relEmp
on entEsp.EntityID = relEmp.EntityRelatedID and relEmp.RolID in (996, 995)
inner join EntityRelation relSd
on relEmp.EntityID = relSd.EntityID and relSd.RolID in (996, 995) and relSd.RolRelatedID = 994
inner join sedes sd
on relSd.EntityRelatedID = sd.EntityID
inner join EntityRelation relAg
on relAg.EntityID = relEmp.EntityID and relAg.RolID in (996, 995) and relAg.RolRelatedID = 200
inner join EntityRole ag
on relAg.EntityRelatedID = ag.EntityID and ag.RoleID = 200
where entEsp.EntityRelatedID not in (select EntityRelatedID from EntityRelation where RolID = 200 and RelationType = 'exclusion-agendable-prestacion' and EntityID = relAg.EntityRelatedID)
";

            // The base query already has a WHERE, so each non-null filter is appended with AND; a
            // null filter adds no restriction.
            if (sedeID != null) {
                query += " AND sd.id_sede_num = @sedeID";
            }

            if (EspecialidaID != null) {
                query += " AND esp.EntRoleID = @EspecialidaID";
            }

            if (AgendableID != null) {
                query += " AND ag.EntRoleID = @AgendableID";
            }

            // A relation counts as current at FechaHora when its DateTo is null or not earlier
            // than FechaHora. Only DateTo is checked, on both the specialty link and the RoleID
            // 200 link.
            if (FechaHora != null) {
                query += " AND (entEsp.DateTo is null or entEsp.DateTo >= @FechaHora) AND (relAg.DateTo is null or relAg.DateTo >= @FechaHora)";
            }

            query += " ORDER BY srv.Description asc";

            return await DapperIO.QueryAsync<Prestacion>(_connection, query, _params, _transaction).ConfigureAwait(false);
        }
    }
}
