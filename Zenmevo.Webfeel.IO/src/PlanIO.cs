/*
 * Looks up plans, which are EntityRole rows with the Plan role. Each plan's description is kept in
 * ConsolidatedXML and read with dbo.valores under a field name, PLAN by default. Most methods
 * build a WHERE clause and optional JOIN and pass them to HaceGet or HaceGetOne from EntityRoleIO,
 * while SearchByExternalID writes and runs its own SELECT through DapperIO. Optional filters
 * narrow the results by coverage link in EntityRolRelation, by company link in EntityRelation with
 * RolID 995, by validity dates, or by external identifier.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Dapper;

using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.General;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.IO
{
	 public class PlanIO : EntityRoleIO<Plan>
	 {
		  public PlanIO(IDbConnection connection, IDbTransaction transaction = null)
				: base(connection, transaction) { }

		  public Plan Get(int ID)
		  {
				// Reads the plan's description from the PLAN field.
				return base.Get(ID, "PLAN");
		  }

		  /// <summary>
		  /// Passes the role and description field to the base lookup, with the Plan role and PLAN
		  /// as defaults.
		  /// </summary>
		  public IEnumerable<Plan> GetByEntityID(string entityId, int roleId = (int)Roles.Plan, string CampoDescrip = "PLAN")
		  {
				return base.GetByEntityID(roleId, entityId, CampoDescrip);
		  }


		  public IEnumerable<Plan> Search(string query, int? coberturaId = null, string CampoDescrip = "PLAN", RangoFechas rangoFechas = null)
		  {
				string where = $"WHERE EntityRole.RoleID = {(int)Roles.Plan}";

				// A non-blank query becomes a contains match: "abc" is sent as "%abc%".
				if (!string.IsNullOrWhiteSpace(query))
				{
					 query = $"%{query}%";
					 where += " AND dbo.valores(@CampoDescrip, EntityRole.ConsolidatedXML) LIKE @query";
				}
				

				// Keeps plans whose validity covers the whole range, not plans that merely overlap
				// it. An unset bound is not checked, and null plan dates count as open.
				if (rangoFechas != null)
				{
					 if (rangoFechas.DateFrom.HasValue)
					 {
						  where += " AND (EntityRole.DateFrom IS NULL OR EntityRole.DateFrom <= @DateFrom)";
					 }
					 if (rangoFechas.DateTo.HasValue)
					 {
						  where += " AND (EntityRole.DateTo IS NULL OR EntityRole.DateTo >= @DateTo)";
					 }
				}

				string join = "";
				// Restricts results to plans linked in EntityRolRelation to the role row
				// coberturaId.
				if (coberturaId.HasValue)
				{
					 join = " INNER JOIN EntityRolRelation rel ON EntityRole.EntRoleID = rel.EntityRolIDRelated AND rel.EntityRolID = @coberturaId --INNER JOIN EntityRole os ON rel.EntityRolID = os.EntRoleID AND os.RoleID = 30 ";
				}

				return HaceGet(where: where, param: new { query, coberturaId, CampoDescrip, rangoFechas?.DateFrom, rangoFechas?.DateTo }, join: join);
		  }

		  /// <summary>
		  /// Paged variant with no date filtering. start, limit, sort and dir are passed to the
		  /// base query.
		  /// </summary>
		  public PagedList<Plan> Search(int start, int limit, string query, int? coberturaId = null, string CampoDescrip = "PLAN", RangoFechas rangoFechas = null, string sort = null, string dir = null)
		  {
				string where = $"WHERE EntityRole.RoleID = {(int)Roles.Plan}";
				if (!string.IsNullOrWhiteSpace(query))
				{
					 query = $"%{query}%";
					 where += " AND dbo.valores(@CampoDescrip, EntityRole.ConsolidatedXML) LIKE @query";
				}

				string join = "";
				if (coberturaId.HasValue)
				{
					 join = " INNER JOIN EntityRolRelation rel ON EntityRole.EntRoleID = rel.EntityRolIDRelated AND rel.EntityRolID = @coberturaId --INNER JOIN EntityRole os ON rel.EntityRolID = os.EntRoleID AND os.RoleID = 30 ";
				}

				return HaceGet(where: where, param: new { query, coberturaId, CampoDescrip }, start: start, limit: limit, join: join, sort: sort, dir: dir);
		  }


		  public IEnumerable<Plan> SearchByPlan(string descripcion, int roleId = (int)Roles.Plan, string CampoDescrip = "PLAN", string coberturaEntityID = null, string empresaEntityID = null)
		  {
				// The description must equal descripcion exactly, with no wildcards added.
				string where = $@"
WHERE 
	EntityRole.RoleID = @RoleID 
AND	
	dbo.valores(@CampoDescrip, EntityRole.ConsolidatedXML) = @Descripcion";
				// When coberturaEntityID is given, the Organizacion field of the plan's XML must
				// equal it.
				if (coberturaEntityID != null)
				{
					 where += @" 
AND 
	dbo.valores('Organizacion', EntityRole.ConsolidatedXML) = @coberturaEntityID";
				}

			
				// join starts as null, and += on null yields just the appended text. When no
				// company is given, HaceGet receives null.
				string join = null;
				if (empresaEntityID != null)
				{
					 // Keeps plans related to empresaEntityID through an EntityRelation row with
					 // RolID 995 for the plan's role.
					 join += @"
INNER JOIN
	EntityRelation
ON
	EntityRelation.EntityRelatedID = EntityRole.EntityID
AND
	EntityRelation.RolRelatedID = EntityRole.RoleID
AND
	EntityRelation.RolID = 995
	";
                     where += @" 
AND 
	EntityRelation.EntityID = @empresaEntityID";
				}
			
				return HaceGet(where: where, param: new { roleId, CampoDescrip, Descripcion = descripcion, coberturaEntityID, empresaEntityID }, join: join);
		  }

		  /// <summary>
		  /// Uses the same filters as SearchByPlan, but returns a single plan through HaceGetOne.
		  /// </summary>
		  public Plan SearchOneByPlan(string descripcion, int roleId = (int)Roles.Plan, string CampoDescrip = "PLAN", string coberturaEntityID = null, string empresaEntityID = null)
		  {
				string where = $@"
WHERE 
	EntityRole.RoleID = @RoleID 
AND	
	dbo.valores(@CampoDescrip, EntityRole.ConsolidatedXML) = @Descripcion";
				if (coberturaEntityID != null)
				{
					 where += @" 
AND 
	dbo.valores('Organizacion', EntityRole.ConsolidatedXML) = @coberturaEntityID";
				}


				string join = null;
				if (empresaEntityID != null)
				{
					 join += @"
INNER JOIN
	EntityRelation
ON
	EntityRelation.EntityRelatedID = EntityRole.EntityID
AND
	EntityRelation.RolRelatedID = EntityRole.RoleID
AND
	EntityRelation.RolID = 995
	";
					 where += @" 
AND 
	EntityRelation.EntityID = @empresaEntityID";
				}

				return HaceGetOne(where: where, param: new { roleId, CampoDescrip, Descripcion = descripcion, coberturaEntityID, empresaEntityID }, join: join);
		  }


		  public IEnumerable<Plan> SearchByExternalID(string ExternalID, int CoberturaID, string EmpresaID, string Descripcion = null, int ExternalSystemRoleID = (int)Roles.SistemaExterno, string ExternalIDxmlPath = "/EntityRelation/ExternalID")
		  {
				string join = " inner join EntityRelation on EntityRole.EntityID = EntityRelation.EntityRelatedID ";
				// A CoberturaID of zero or less skips the coverage join.
				if (CoberturaID > 0)
				{
					 join += @" 
 inner join(select EntityRolIDRelated from entityrolrelation where entityrolid = @CoberturaID) cobs
on  cobs.EntityRolIDRelated = entityrole.entroleid
";
				}

				// ExternalSystemRoleID and ExternalIDxmlPath are interpolated into the SQL text.
				// The ExternalID value itself is bound through sql:variable inside the XML exist
				// test.
				string where = $@" 
WHERE EntityRole.RoleID = {{=RoleID}}
and EntityRelation.RolID = {ExternalSystemRoleID}
and EntityRelation.EntityID = @EmpresaID
and XMLDataNew.exist('{ExternalIDxmlPath}[text()=sql:variable(""@ExternalID"")]') = 1
";
				// Appending % makes the description filter a prefix match, as in the person
				// searches.
				if (!string.IsNullOrWhiteSpace(Descripcion))
				{
					 if (Descripcion.Last() != '%')
					 {
						  Descripcion += "%";
					 }
					 where += " AND dbo.valores(@CampoDescrip, EntityRole.ConsolidatedXML) like @Descripcion";
				}

				// The description is read from the CampoDescrip field, projected as Description
				// and also used for ordering.
				var query = $@"
SELECT        
EntityRole.EntRoleID
, EntityRole.EntityID
, EntityRole.RoleID
, EntityRole.ConsolidatedXML
, EntityRole.[Order]
, EntityRole.DateFrom
, EntityRole.DateTo
, dbo.valores(@CampoDescrip, EntityRole.ConsolidatedXML) as Description

FROM EntityRole 
{join}
{where}
ORDER BY dbo.valores(@CampoDescrip, EntityRole.ConsolidatedXML)";

				// CampoDescrip is always sent as PLAN here.
				return DapperIO.Query<Plan>(_connection, query, new { RoleID = (int)Roles.Plan, CampoDescrip = "PLAN", ExternalID, EmpresaID, CoberturaID, Descripcion }, _transaction, true);
		  }

		  public IEnumerable<Plan> SearchByExternalID(string ExternalID, string EmpresaID, string Descripcion = null)
		  {
				// Forwards to a broader overload, fixing the role to Plan and the description
				// field to PLAN.
				return this.SearchByExternalID(Roles.Plan, CampoDescrip: "PLAN", ExternalID, EmpresaID, Descripcion);
		  }

	 }




}
