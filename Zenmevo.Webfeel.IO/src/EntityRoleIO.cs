/*
 * Generic data access for EntityRole rows, where T is the EntityRole subtype built from each row.
 * Public lookups and searches build only a WHERE clause, and sometimes a join, and pass it with a
 * parameter object to HaceGet or HaceGetOne. Those wrap it in a shared SELECT that adds a
 * Description column, computed by dbo.valores from the ConsolidatedXML field named in
 * CampoDescrip. They then append the coverage filter and order by that description. Because the
 * description and the filter both refer to @CampoDescrip, every parameter object sent to them must
 * carry CampoDescrip. Insert, Update and Delete write the table directly on the base class's
 * connection and transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.General;

namespace Zenmevo.Webfeel.IO
{
    public class EntityRoleIO<T> : IO where T : EntityRole
    {
        public EntityRoleIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
            
        }

        #region GetAll
        /// <summary>
        /// Applies no description filter: returns every row of the role that passes the company and
        /// date rules of the unpaged Search.
        /// </summary>
        public IEnumerable<T> GetAll(Roles roleID, string CampoDescrip, IEnumerable<string> Empresas = null, RangoFechas rangoFechas = null)
        {
            return Search(roleId: roleID, CampoDescrip: CampoDescrip, descripcion: null, Empresas: Empresas, rangoFechas: rangoFechas);
        }

        /// <summary>
        /// Paged form. start is a page number counted from 1, as worked out in the paged HaceGet.
        /// </summary>
        public PagedList<T> GetAll(Roles roleID, string CampoDescrip, int start, int limit, IEnumerable<string> Empresas = null, RangoFechas rangoFechas = null, string sort = null, string dir = null)
        {
            return Search(roleId: roleID, CampoDescrip: CampoDescrip, start: start, limit: limit, descripcion: null, Empresas: Empresas, rangoFechas: rangoFechas, sort: sort, dir:dir);
        }
        #endregion
        #region Get
        public T Get(int entRoleId, string CampoDescrip)
        {
            // First throws when no row has this ID. No role condition is applied, so the row comes
            // back whatever its role.
            return HaceGet("WHERE EntRoleID = @EntRoleID", new { CampoDescrip, EntRoleID = entRoleId }).First();
        }

        /// <summary>
        /// Para multirol
        /// </summary>
        public T Get(int roleID, int entRoleId, string CampoDescrip)
        {
            // Adds the role condition to the ID match. First still throws when the pair matches
            // nothing.
            return HaceGet("WHERE EntRoleID = @EntRoleID AND RoleID = @RoleID ", new { CampoDescrip, EntRoleID = entRoleId, RoleID = roleID }).First();
        }

        public IEnumerable<T> GetByEntityID(int roleID,  string entityId, string CampoDescrip)
        {
            // Returns every row for the entity under that role, or an empty sequence when there is
            // none.
            return HaceGet("WHERE EntityID = @EntityID AND RoleID = @RoleID ", new { CampoDescrip, EntityID = entityId, RoleID = roleID });
        }

        public async Task<List<EntityRole>> GetByRoleIDAsync(int roleID)
        {
            var query = @"SELECT EntRoleID, EntityID, RoleID, dateFrom, dateTo FROM EntityRole WHERE RoleID = @RoleID";

            // Goes around HaceGet, so it returns plain EntityRole objects with no Description, no
            // coverage filter and no set order.
            return (await _connection.QueryAsync<EntityRole>(query, new { RoleID = roleID }, _transaction).ConfigureAwait(false)).ToList();
        }

        public string GetEntityID(int EntRoleID)
        {
            const string sql = @"
SELECT EntityRole.EntityID
FROM EntityRole 
WHERE EntityRole.EntRoleID = @EntRoleID";

            // QuerySingle throws when the ID is missing or appears more than once.
            return _connection.QuerySingle<string>(sql, new {EntRoleID}, _transaction);
        }

        public int GetEntRoleID(Roles RoleID, string EntityID)
        {
            const string sql = @"
SELECT EntityRole.EntRoleID
FROM EntityRole 
WHERE EntityRole.EntityID = @EntityID AND RoleID = @RoleID";

            // Throws unless exactly one row has this entity under the role.
            return _connection.QuerySingle<int>(sql, new { EntityID, RoleID }, _transaction);
        }

        public IEnumerable<T> GetMany(IEnumerable<int> entRoleIDs, string CampoDescrip, int? roleID = null)
        {
            // Dapper expands the list into one parameter per element, and ToList enumerates the
            // input only once. RoleID is always sent, but the SQL refers to it only when a role
            // was given.
            var w = "WHERE EntRoleID IN @EntRoleIDs";

            if (roleID != null)
            {
                w += " AND RoleID = @RoleID";
            }

            return HaceGet(w, new { CampoDescrip, EntRoleIDs = entRoleIDs.ToList(), RoleID = roleID });
        }

        public IEnumerable<T> GetMany(IEnumerable<string> entityIDs, string CampoDescrip, int? roleID = null)
        {
            var w = "WHERE EntityID IN @EntityIDs";

            if (roleID != null)
            {
                w += " AND RoleID = @RoleID";
            }

            return HaceGet(w, new { CampoDescrip, EntityIDs = entityIDs.ToList(), RoleID = roleID });
        }

        public IEnumerable<T> GetMany(IEnumerable<string> entityIDs, Roles role, string CampoDescrip)
        {
            var w = "WHERE EntityID IN @EntityIDs AND RoleID = @RoleID";

            // The enum is cast, so RoleID is sent as its integer value.
            return HaceGet(w, new { CampoDescrip, EntityIDs = entityIDs.ToList(), RoleID = (int)role });
        }
        #endregion
        #region Search
        /// <summary>
        /// A description that lacks a trailing % gets one, which turns it into a prefix match:
        /// 'Sala' becomes 'Sala%', while 'Sala%' stays as it is. A date range keeps rows whose own
        /// span covers the given bounds, and a null end on the row counts as open.
        /// </summary>
        public IEnumerable<T> Search(Roles roleId, string CampoDescrip, string descripcion = null, IEnumerable<string> Empresas = null, RangoFechas rangoFechas = null)
        {
            var w = @"WHERE EntityRole.RoleID = @RoleID";

            if (!string.IsNullOrWhiteSpace(descripcion))
            {
                if(descripcion.Last() != '%')
                {
                    descripcion += '%';
                }

                w += " AND dbo.valores(@CampoDescrip, EntityRole.ConsolidatedXML) like @Descripcion";
            }

            if (rangoFechas != null)
            {
                if (rangoFechas.DateFrom != null)
                {
                    w += @"
AND 
	(DateFrom IS NULL OR DateFrom <= @DateFrom)
";
                }

                if (rangoFechas.DateTo != null)
                {
                    w += @"
AND 
	(DateTo IS NULL OR DateTo >= @DateTo) 
";
                }
            }

            // A null list, or one that contains '*', adds no company restriction. Any other list
            // keeps only entities linked with RolID 995 to one of the given companies, through a
            // relation that is active now. An empty list passes this check and so matches no
            // entity.
            if(Empresas != null && !Empresas.Contains("*"))
            {
                w += @" 
AND 
	EntityRole.EntityID IN 
(
	SELECT 
		EntityRelatedID 
	FROM 
		EntityRelation 
	WHERE 
		RolID = 995 
	AND 
		RolRelatedID = @RoleID 
	AND 
		EntityID IN @Empresas
	AND (DateTo IS NULL OR DateTo > getdate())
	AND (DateFrom IS NULL OR DateFrom < getdate())
)";

                // The current-date check is added only when there is a company restriction and no
                // range. DATEDIFF(D, 0, GETDATE()) is today's day count, so the comparison uses
                // today without its time part.
                if (rangoFechas == null)
                {
                    w += @"
AND 
	(DateFrom IS NULL OR DateFrom <= DATEDIFF(D, 0, GETDATE()))
AND 
	(DateTo IS NULL OR DateTo >= DATEDIFF(D, 0, GETDATE())) 
";
                }
            }


            // Range fields that are missing are sent as null. The SQL refers to them only when
            // they were set.
            return HaceGet(w, new { roleId, CampoDescrip, descripcion, Empresas, rangoFechas?.DateFrom, rangoFechas?.DateTo });
        }

        /// <summary>
        /// Uses the same filters as the unpaged Search, built in a different order. HaceGetOne then
        /// keeps only the first row by description and gives default when nothing matches.
        /// </summary>
        public T SearchOne(Roles roleId, string CampoDescrip, string descripcion = null, IEnumerable<string> Empresas = null, RangoFechas rangoFechas = null)
        {
            var w = @"WHERE EntityRole.RoleID = @RoleID";

            if (!string.IsNullOrWhiteSpace(descripcion))
            {
                if(descripcion.Last() != '%')
                {
                    descripcion += '%';
                }

                w += " AND dbo.valores(@CampoDescrip, EntityRole.ConsolidatedXML) like @Descripcion";
            }

            if(Empresas != null && !Empresas.Contains("*"))
            {
                w += @" 
AND 
	EntityRole.EntityID IN 
(
	SELECT 
		EntityRelatedID 
	FROM 
		EntityRelation 
	WHERE 
		RolID = 995 
	AND 
		RolRelatedID = @RoleID 
	AND 
		EntityID IN @Empresas
	AND (DateTo IS NULL OR DateTo > getdate())
	AND (DateFrom IS NULL OR DateFrom < getdate())
)";

                if (rangoFechas != null)
                {
                    if (rangoFechas.DateFrom != null)
                    {
                        w += @"
AND 
	(DateFrom IS NULL OR DateFrom <= @DateFrom)
";
                    }

                    if (rangoFechas.DateTo != null)
                    {
                        w += @"
AND 
	(DateTo IS NULL OR DateTo >= @DateTo) 
";
                    }
                }
                else
                {
                    w += @"
AND 
	(DateFrom IS NULL OR DateFrom <= DATEDIFF(D, 0, GETDATE()))
AND 
	(DateTo IS NULL OR DateTo >= DATEDIFF(D, 0, GETDATE())) 
";
                }

            }
            else if (rangoFechas != null)
            {
                if (rangoFechas.DateFrom != null)
                {
                    w += @"
AND 
	(DateFrom IS NULL OR DateFrom <= @DateFrom)
";
                }

                if (rangoFechas.DateTo != null)
                {
                    w += @"
AND 
	(DateTo IS NULL OR DateTo >= @DateTo) 
";
                }
            }


            return HaceGetOne(w, new { roleId, CampoDescrip, descripcion, Empresas, rangoFechas?.DateFrom, rangoFechas?.DateTo });
        }

        /// <summary>
        /// Unlike the unpaged Search, this adds the current-date check whenever no range is given,
        /// whether or not companies are listed.
        /// </summary>
        public PagedList<T> Search(Roles roleId, string CampoDescrip, int start, int limit, string descripcion = null, IEnumerable<string> Empresas = null, RangoFechas rangoFechas = null, string join = null, string sort = null, string dir = null)
        {
            var w = @"WHERE EntityRole.RoleID = @RoleID";

            if (!string.IsNullOrWhiteSpace(descripcion))
            {
                // Person roles keep a prefix match. Other roles get % on both sides, so 'Sala'
                // becomes '%Sala%' and matches anywhere in the description.
                if (((int)roleId).IsPersonRole())
                {
                    if(descripcion.Last() != '%')
                    {
                        descripcion += '%';
                    }
                }
                else
                {
                    descripcion = "%" + descripcion + "%";
                }

                w += " AND dbo.valores(@CampoDescrip, EntityRole.ConsolidatedXML) like @Descripcion";
            }

            // Here an empty list also means no company restriction, and the relation's own dates
            // are not checked.
            if (Empresas != null && Empresas.Any() && !Empresas.Contains("*"))
            {
                w += @" 
AND 
	EntityRole.EntityID IN 
(
	SELECT 
		EntityRelatedID 
	FROM 
		EntityRelation 
	WHERE 
		RolID = 995 
	AND 
		RolRelatedID = @RoleID 
	AND 
		EntityID IN @Empresas
)";
            }

            if (rangoFechas != null)
            {
                if (rangoFechas.DateFrom != null)
                {
                    w += @"
AND 
	(DateFrom IS NULL OR DateFrom <= @DateFrom)
";
                }

                if (rangoFechas.DateTo != null)
                {
                    w += @"
AND 
	(DateTo IS NULL OR DateTo >= @DateTo) 
";
                }
            }
            else
            {
                w += @"
AND 
	(DateFrom IS NULL OR DateFrom <= DATEDIFF(D, 0, GETDATE()))
AND 
	(DateTo IS NULL OR DateTo >= DATEDIFF(D, 0, GETDATE())) 
";
            }

            // start, limit, join, sort and dir go to the paged HaceGet, which writes them into the
            // statement text.
            return HaceGet(w, new { roleId, CampoDescrip, descripcion, Empresas, rangoFechas?.DateFrom, rangoFechas?.DateTo }, 
                           start, limit, join, sort, dir);
        }
        #endregion
        #region SearchByExternalID
        public IEnumerable<T> SearchByExternalID(Roles RoleID, string CampoDescrip, string ExternalID, string EmpresaID, string RelationType = null, string Descripcion = null)
        {
            // Links each role row to its entities in EntityRelation; the WHERE clause keeps only
            // relations with RolID 996.
            var join = @" inner join EntityRelation WITH (NOLOCK) on EntityRole.EntityID = EntityRelation.EntityRelatedID ";
            // {=RoleID} is Dapper literal replacement: the integer role is written into the SQL
            // text instead of being sent as a parameter. The XML test keeps rows whose XMLDataNew
            // has an ExternalID element with text equal to the @ExternalID parameter.
            var where = @" 
WHERE EntityRole.RoleID = {=RoleID} 
and EntityRelation.RolID = 996
and XMLDataNew.exist('//ExternalID[text()=sql:variable(""@ExternalID"")]') = 1
";

            // Optional filters are added only for non-blank values. Blank values are still sent as
            // parameters but are never referenced.
            if (!string.IsNullOrWhiteSpace(EmpresaID))
            {
                where += " and EntityRelation.EntityID = @EmpresaID ";
            }

            if(!string.IsNullOrWhiteSpace(RelationType))
            {
                where += " and EntityRelation.RelationType = @RelationType ";
            }

            // Same prefix rule as the unpaged Search: a trailing % is added when it is missing.
            if (!string.IsNullOrWhiteSpace(Descripcion))
            {
                if(Descripcion.Last() != '%')
                {
                    Descripcion += '%';
                }

                where += " AND dbo.valores(@CampoDescrip, EntityRole.ConsolidatedXML) like @Descripcion";
            }

            // The join is passed as the unpaged HaceGet's third argument. No date checks on
            // EntityRelation apply here.
            return HaceGet(where, new { RoleID = (int)RoleID, CampoDescrip, ExternalID, EmpresaID, RelationType, Descripcion }, join);
        }

        public string GetExternalID(Roles RoleID, int EntRoleID, string EmpresaID, string RelationType = null)
        {
            // Reads the text of the first ExternalID element anywhere in the row's XML, up to 256
            // characters, through relations active right now. Gives null when no row matches.
            var query = @"
SELECT        
	XmlDataNew.value('(//ExternalID)[1]', 'varchar(256)') AS ExternalID
FROM EntityRole 
inner join EntityRelation on EntityRole.EntityID = EntityRelation.EntityRelatedID
WHERE EntityRole.RoleID = @RoleID
and EntityRelation.RolID = 996
and EntityRole.EntRoleID = @EntRoleID
and EntityRelation.EntityID = @EmpresaID
and (@RelationType IS NULL OR EntityRelation.RelationType = @RelationType)
and (EntityRelation.DateFrom IS NULL OR EntityRelation.DateFrom < GETDATE())
and (EntityRelation.DateTo IS NULL OR EntityRelation.DateTo > GETDATE())";

            // A null RelationType matches any relation type; a null EmpresaID matches nothing.
            // SingleOrDefault throws when more than one active relation matches.
            return _connection.Query<string>(query, new { RoleID = (int)RoleID, EntRoleID, EmpresaID, RelationType }, _transaction, true).SingleOrDefault();
        }
        #endregion

        #region HaceGet
        /// <summary>
        /// where must start with WHERE, because the coverage filter that follows it begins with
        /// AND. The join goes between FROM and where, and a null join adds nothing. The query reads
        /// with NOLOCK, buffers the rows and allows 120 seconds.
        /// </summary>
        protected IEnumerable<T> HaceGet(string where, object param, string join = null)
        {
            var query = @"
SELECT        
EntityRole.EntRoleID
, EntityRole.EntityID
, EntityRole.RoleID
, EntityRole.ConsolidatedXML		ConsolidatedXml
, EntityRole.[Order]
, EntityRole.DateFrom
, EntityRole.DateTo
, dbo.valores(@CampoDescrip, EntityRole.ConsolidatedXML) as Description

FROM EntityRole WITH (NOLOCK)
" + join + "\n" +
    where + @"
" + GetFiltroCoberturasValidas() + @"
ORDER BY 
	dbo.valores(@CampoDescrip, EntityRole.ConsolidatedXML)";

            return _connection.Query<T>(query, param, _transaction, true, 120);
        }

        protected T HaceGetOne(string where, object param, string join = null)
        {
            // TOP 1 with the same ORDER BY picks the row with the lowest description. Unlike
            // HaceGet, it has no NOLOCK hint and uses the default timeout.
            var query = @"
SELECT TOP 1        
EntityRole.EntRoleID
, EntityRole.EntityID
, EntityRole.RoleID
, EntityRole.ConsolidatedXML		ConsolidatedXml
, EntityRole.[Order]
, EntityRole.DateFrom
, EntityRole.DateTo
, dbo.valores(@CampoDescrip, EntityRole.ConsolidatedXML) as Description

FROM EntityRole 
" + join + "\n" +
    where + @"
" + GetFiltroCoberturasValidas() + @"
ORDER BY 
	dbo.valores(@CampoDescrip, EntityRole.ConsolidatedXML)";

            // FirstOrDefault gives null for reference types when no row matches.
            return _connection.Query<T>(query, param, _transaction).FirstOrDefault();
        }

        protected PagedList<T> HaceGet(string where, object param, int start, int limit, string join = null, string sort = null, string dir = null)
        {
            // {0} is the join, {1} the where clause, {2} the coverage filter, {3} the sort and {4}
            // the direction. A null sort, 'description' in any case, or text that fails
            // IsValidSortColumn falls back to the description expression; any other text goes into
            // ORDER BY as given. Only dir 'd' gives DESC. OFFSET ((start - 1) * limit): start 3
            // with limit 20 skips 40 rows and fetches 20. COUNT(*) OVER() counts all matching rows
            // before OFFSET trims the page.
            var query = @"
SELECT        
	EntityRole.EntRoleID, 
	EntityRole.EntityID, 
	EntityRole.RoleID, 
	EntityRole.ConsolidatedXML		ConsolidatedXml, 
	EntityRole.[Order], 
	EntityRole.DateFrom, 
	EntityRole.DateTo, 
	dbo.valores(@CampoDescrip, EntityRole.ConsolidatedXML) as Description, 
	Total = COUNT(*) OVER()
FROM 
	EntityRole 
{0}
{1}
{2}
ORDER BY 
	{3} {4}
OFFSET (({5} - 1) * {6}) ROWS FETCH NEXT {7} ROWS ONLY
".With(join ?? "", where, GetFiltroCoberturasValidas(), sort == null || sort.ToLowerInvariant() == "description" || !IsValidSortColumn(sort) ? "dbo.valores(@CampoDescrip, EntityRole.ConsolidatedXML) " : sort, dir == "d" ? "DESC" : "ASC", start, limit, limit);

            // Stays 0 when the requested page holds no rows, even if earlier pages have matches.
            var total = 0;

            // Multi-mapping splits each row at the Total column: the earlier columns build T,
            // Total becomes the int, and the lambda copies it into total. Buffering runs the
            // lambda over every row before Query returns, so total is set by the time PagedList is
            // built.
            var items = _connection.Query<T, int, T>(query, (_er, _t) => { total = _t; return _er; }, param, _transaction, true, "Total", 120);

            return new PagedList<T>
            {
                Items = items.ToList(),
                Total = total
            };
        }
        #endregion

        public void Update(T entityRole, string user = null)
        {
            // Overwrites every column of the row with this EntRoleID, and Dapper fills the
            // parameters from the entity's properties by name. When no row has that ID, nothing
            // changes.
            var query = @"
UPDATE [EntityRole]
   SET [EntityID] = @EntityID
      ,[RoleID] = @RoleID
      ,[ConsolidatedXML] = @ConsolidatedXml
      ,[Order] = @Order
      ,[dateFrom] = @DateFrom
      ,[dateTo] = @DateTo
 WHERE EntRoleID = @EntRoleID";

            _connection.Execute(query, entityRole, _transaction);
        }

        public EntityRole Insert(T entityRole, string user = null)
        {
            if (entityRole == null)
            {
                throw new ArgumentNullException(nameof(entityRole));
            }

            var insertEntity = "";

            // For roles other than PersonRole, the Entity row is created first if it is missing,
            // stamped with the current time and the user, and seeded with the role's XML.
            // PersonRole rows are inserted without touching Entity.
            if (!(entityRole is PersonRole))
            {
                insertEntity += @"
IF NOT EXISTS(SELECT * FROM Entity WHERE EntityID = cast(@EntityID as varchar(50)))
BEGIN
INSERT INTO [Entity] ([EntityID],[CreationDate],[CreatedBy],[ConsolidatedXML])
    VALUES (
        cast(@EntityID as varchar(50))
        , GetDate()
        , @User 
        , @ConsolidatedXml
    )
END
";
            }

            // Both statements run as one batch, so SCOPE_IDENTITY returns the identity created by
            // this EntityRole insert.
            insertEntity += @"
INSERT INTO [dbo].[EntityRole]
           ([EntityID]
           ,[RoleID]
           ,[ConsolidatedXML]
           ,[Order]
           ,[dateFrom]
           ,[dateTo])
     VALUES
           (@EntityID
           ,@RoleID
           ,@ConsolidatedXml
           ,@Order
           ,@DateFrom
           ,@DateTo)

SELECT CAST(SCOPE_IDENTITY() as int)";

            // The new identity is written back into the passed object, and that same object is
            // returned.
            entityRole.EntRoleID = _connection.QuerySingle<int>(insertEntity, new
                {
                    entityRole.EntityID,
                    entityRole.RoleID,
                    entityRole.ConsolidatedXml,
                    entityRole.Order,
                    entityRole.DateFrom,
                    entityRole.DateTo,
                    User = user
                }
                , _transaction);

            return entityRole;
        }

        public void Delete(int entRoleId)
        {
            var query = @"
DELETE FROM [EntityRole] WHERE EntRoleID = @EntRoleID";

            // Deletes by EntRoleID alone, whatever the role.
            _connection.Execute(query, new { EntRoleID = entRoleId }, _transaction);
        }

        public IEnumerable<T> GetManyByEntityID(IEnumerable<string> entityIds, string CampoDescrip)
        {
            // No role filter: rows of every role for these entities are returned.
            return HaceGet("WHERE EntityID in @EntityIDs", new { CampoDescrip, EntityIDs = entityIds });
        }

        private string GetFiltroCoberturasValidas()
        {
            // Drops rows of the Cobertura role whose description, computed from CampoDescrip, is
            // null or empty. LEN ignores trailing spaces, so an all-space description is dropped
            // too. Rows of other roles pass unchanged.
            return " AND NOT (EntityRole.RoleID = {0} AND LEN(ISNULL(dbo.valores(@CampoDescrip, EntityRole.ConsolidatedXML), '')) = 0)".With((int)Roles.Cobertura);
        }

        private static bool IsValidSortColumn(string sort)
        {
            // Accepts only word characters, dots and square brackets. 'EntityRole.[Order]' passes,
            // while 'Order DESC' fails on the space and falls back to the description sort.
            return Regex.IsMatch(sort, @"^[\w\.\[\]]+$");
        }
    }
}
