/*
 * Plans are read through PlanIO and written together with a link to their coverage. All of this
 * runs on the connection and transaction of the DBContext handed to the constructor. Reads go
 * straight to PlanIO, and some pass their results through the configured XML mappers. Insert and
 * Update first call ValidarPlanExistente. It searches the plan's coverage by whitespace-normalized
 * description and throws a BusinessException on a case-insensitive match. Both then rebuild
 * ConsolidatedXml from the plan before saving it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.General;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Repositories
{
	public class PlanesRepository : ServiceWithDbContext
	{
		private readonly PlanIO _planIO;
		/// <summary>
		/// Description column name used by both GetAll overloads; it defaults to "PLAN".
		/// </summary>
		private readonly string _campo;

		public PlanesRepository(DBContext dBContext, string campo = "PLAN") : base(dBContext)
		{
			_planIO = new PlanIO(dBContext.Connection, dBContext.Transaction);
			_campo = campo;
		}

		public Plan Get(int id)
		{
			return _planIO.Get(id);
		}

		public IEnumerable<Plan> GetByEntityID(string entityID)
		{
			return _planIO.GetByEntityID(entityID, (int)Roles.Plan, "PLAN");
		}

		public IEnumerable<Plan> GetAll()
		{
			return _planIO.GetAll(Roles.Plan, _campo);
		}

		public PagedList<Plan> GetAll(int start, int limit, DateTime? desde = null, DateTime? hasta = null, bool ignoreDate = false, string sort = null, string dir = null)
		{
			// desde, hasta and ignoreDate are combined into one RangoFechas, which PlanIO uses to
			// filter the page by date.
			var r = RangoFechas.GenerateRangoFechas(desde, hasta, ignoreDate);
			return _planIO.GetAll(Roles.Plan, _campo, start: start, limit: limit, rangoFechas: r, sort: sort, dir: dir);
		}

		public IEnumerable<Plan> GetMany(IEnumerable<int> planesEntRoleIDs)
		{
			var campo = Enums.GetCampoDescripByType(typeof(Plan));
			return _planIO.GetMany(planesEntRoleIDs, campo);
		}

		public IEnumerable<Plan> GetMany(IEnumerable<string> planesEntityIDs)
		{
			return _planIO.GetMany(planesEntityIDs, Roles.Plan, Enums.GetCampoDescripByType(typeof(Plan)));
		}

		public IEnumerable<Plan> GetByExternalID(string ExternalID, string EmpresaID)
		{
			return AppConfig.Mappers.PlanParseXML(_planIO.SearchByExternalID(ExternalID, EmpresaID, null));
		}

		public IEnumerable<Plan> GetByExternalID(string ExternalID, int CoberturaID, string EmpresaID)
		{
			return AppConfig.Mappers.PlanParseXML(_planIO.SearchByExternalID(ExternalID, CoberturaID, EmpresaID, null));
		}
		public IEnumerable<Plan> GetByExternalIDNew(string ExternalID, string EmpresaID)
		{
			return AppConfig.Mappers.PlanParseXML(_planIO.SearchByExternalID(ExternalID, EmpresaID, null));
		}
		public string GetExternalID(int planId, string EmpresaID, string relationType = "")
		{
			return _planIO.GetExternalID(Roles.Plan, planId, EmpresaID, RelationTypes.SistemaExternoPlan);
		}

		public IEnumerable<Plan> Search(string query, bool incluyeInfoCobertura = false, int? coberturaId = null, RangoFechas rangoFechas = null)
		{
			var res = _planIO.Search(query, coberturaId, CampoDescrip: "PLAN", rangoFechas: rangoFechas);
			// Each plan is handed to PlanParseXML. The sequence returned is res itself, not the
			// mapper's results.
			foreach (var plan in res)
			{
				AppConfig.Mappers.PlanParseXML(plan);
			}
			return res;
		}

		public PagedList<Plan> Search(int start, int limit, string query, int? coberturaId = null, DateTime? desde = null, DateTime? hasta = null,
			bool ignoreDate = false, string sort = null, string dir = null)
		{
			return _planIO.Search(start, limit, query, coberturaId, "PLAN", RangoFechas.GenerateRangoFechas(desde, hasta, ignoreDate), sort, dir);
		}

		public Plan Insert(Plan plan)
		{
			// The coverage is required because both the duplicate check and the relation inserted
			// below read plan.Cobertura.
			if (plan == null || plan.Cobertura == null) throw new ArgumentException(nameof(plan));
			// Validation runs before an EntityID is assigned. A new plan without an EntityID
			// therefore excludes nothing from the duplicate search, while a plan that already
			// carries one is left out of its own check.
			ValidarPlanExistente(plan);
			plan.EntityID = plan.EntityID ?? Guid.NewGuid().ToString();
			// The XML is rebuilt from the plan's current fields on every insert, replacing any
			// ConsolidatedXml already set.
			plan.ConsolidatedXml = AppConfig.Mappers.PlanGenerateXML(plan);
			
			var p = (Plan)_planIO.Insert(plan);
			// After the plan row is written, a relation is inserted on the same connection and
			// transaction. It links the coverage's EntRoleID to plan.EntRoleID, as read at this
			// point, under a fixed RelationID string.
			var coberturaPlanRelationIO = new EntityRolRelationIO(_dbContext.Connection, _dbContext.Transaction);
			coberturaPlanRelationIO.Insert(new EntityRolRelation
			{
				EntityRolID = plan.Cobertura.EntRoleID,
				EntityRolIDRelated = plan.EntRoleID,
				RelationID = "plan de   ",
			});
			return p;
		}

		public void Update(Plan plan)
		{
			if (plan == null || plan.Cobertura == null) throw new ArgumentNullException(nameof(plan));
			// The plan's own EntityID is excluded from the search, so saving a plan under its
			// unchanged description does not count as a duplicate of itself.
			ValidarPlanExistente(plan);
			
			plan.ConsolidatedXml = AppConfig.Mappers.PlanGenerateXML(plan);

			_planIO.Update(plan);
		}

		private static string NormalizeDescription(string desc)
		{
			// Collapses each run of whitespace to a single space and trims the ends; null becomes
			// empty. Example: "  Plan\t Oro " gives "Plan Oro".
			return System.Text.RegularExpressions.Regex.Replace(desc ?? string.Empty, @"\s+", " ").Trim();
		}

		public IEnumerable<Plan> GetByDescriptionAndCobertura(string description, int coberturaEntRoleID, string excludeEntityID = null)
		{
			// A blank description returns an empty result without querying.
			if (string.IsNullOrWhiteSpace(description))
				return System.Linq.Enumerable.Empty<Plan>();

			var normalized = NormalizeDescription(description);
			// The search result is only a candidate list; ValidarPlanExistente decides on
			// duplicates with an exact comparison of normalized text.
			var candidates = Search(normalized, incluyeInfoCobertura: true, coberturaId: coberturaEntRoleID);

			if (!string.IsNullOrWhiteSpace(excludeEntityID))
				candidates = candidates.Where(p => !p.EntityID.Equals(excludeEntityID, StringComparison.OrdinalIgnoreCase));

			return candidates;
		}


		public void ValidarPlanExistente(Plan plan)
		{
			if (plan == null || plan.Cobertura == null) throw new ArgumentNullException(nameof(plan));

			var existentes = GetByDescriptionAndCobertura(
				plan.Description,
				plan.Cobertura.EntRoleID,
				plan.EntityID);

			var normDesc = NormalizeDescription(plan.Description);
			// Example: a new plan "Plan  oro " and an existing "PLAN ORO" in the same coverage
			// both normalize to "Plan oro"/"PLAN ORO". These are equal ignoring case, so the save
			// is refused.
			if (existentes.Any(p => NormalizeDescription(p.Description).Equals(normDesc, StringComparison.OrdinalIgnoreCase)))
				throw new BusinessException($"Ya existe un Plan “{plan.Description.Trim()}” en la Cobertura “{plan.Cobertura.Description.Trim()}”.");
		}
	}
}
