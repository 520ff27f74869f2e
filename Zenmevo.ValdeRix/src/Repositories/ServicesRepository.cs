/*
 * Loads patients' plan rows, splits them into coverage plans and "particular" plans by reading a
 * description from each plan's cobertura XML, and turns the services attached to the chosen plans
 * into CostoPacienteDTO rows. Data goes from ServicesIO plan queries, through EsPlanParticular and
 * BuildPlanNombres, into a services-per-plan query, and ends in ConvertirServiciosACostos, which
 * flags a service when its relation id appears in the plan's exclusion list. The XPath definitions
 * read in the constructor are shared by classification and naming. The batch path serves many
 * patients with at most two ServicesIO queries and records per-phase timings. Ranking calls pass
 * straight through to ServicesIO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.ValdeRix.Config;
using System.Threading.Tasks;
using System.Threading;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models.DTO;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.Repositories
{
    public class ServicesRepository: ServiceWithDbContext
	{
		private readonly ServicesIO ServicesIO;
		private readonly PlanXmlDefinition _planXmlDef;
		private readonly CoberturaXmlDefinition _coberturaXmlDef;

		public ServicesRepository(DBContext dBContext) : base(dBContext)
		{
			// Built on the base class's connection and transaction, so its queries join whatever
			// transaction this DBContext holds.
			ServicesIO = new ServicesIO(_dbContext.Connection,_dbContext.Transaction);
			// If the role XML settings are null, both definitions stay null: EsPlanParticular then
			// returns false for every plan and BuildPlanNombres returns an empty map.
			var roleXml = AppConfig.Instance.WebfeelSettings.RoleXmlDefinitions;
			_planXmlDef = roleXml?.Plan;
			_coberturaXmlDef = roleXml?.Cobertura;
		}

		public async Task<IEnumerable<ServiceDTO>> GetAll(string sistemaExternoID)
		{
			return await ServicesIO.GetAll(sistemaExternoID)
				.ConfigureAwait(false);
		}

		public async Task<IEnumerable<ServiceConEspecialidadDTO>> GetAllConEspecialidad()
		{
			return await ServicesIO.GetAllConEspecialidad()
				.ConfigureAwait(false);
		}

		public async Task<List<CostoPacienteDTO>> GetCostosPacienteCoberturas(int patientErid)
		{
			var planesRaw = (await ServicesIO.GetPlanesRawPaciente(patientErid).ConfigureAwait(false)).ToList();
			// Only coverage plans feed the services query; particular plans are discarded here.
			var (coberturaPlanes, _) = ClasificarPlanes(planesRaw);

			// Several rows can share a PlanEntRoleId, so ids are de-duplicated to query each plan
			// once.
			var planEntRoleIds = coberturaPlanes.Select(p => p.PlanEntRoleId).Distinct().ToList();
			if (planEntRoleIds.Count == 0)
				return new List<CostoPacienteDTO>();

			var servicios = (await ServicesIO.GetServiciosPorPlanes(planEntRoleIds, null).ConfigureAwait(false)).ToList();
			// Names are built from all raw rows, particular ones included; only names for plans
			// that have services end up used.
			var planNombres = BuildPlanNombres(planesRaw);

			return ConvertirServiciosACostos(servicios, planNombres);
		}

		/// <summary>
		/// Same as GetCostosPacientesCoberturasBatch but returns phase timings alongside the result.
		/// </summary>
		public async Task<(Dictionary<int, List<CostoPacienteDTO>> Result, CoberturasBatchTimings Timings)> GetCostosPacientesCoberturasBatchWithTimings(
			IEnumerable<int> patientErids,
			IEnumerable<string> codigosServiciosFilter = null)
		{
			return await GetCostosPacientesCoberturasBatchCore(patientErids, codigosServiciosFilter);
		}

		public async Task<Dictionary<int, List<CostoPacienteDTO>>> GetCostosPacientesCoberturasBatch(
			IEnumerable<int> patientErids,
			IEnumerable<string> codigosServiciosFilter = null)
		{
			var (result, _) = await GetCostosPacientesCoberturasBatchCore(patientErids, codigosServiciosFilter);
			return result;
		}

		private async Task<(Dictionary<int, List<CostoPacienteDTO>>, CoberturasBatchTimings)> GetCostosPacientesCoberturasBatchCore(
			IEnumerable<int> patientErids,
			IEnumerable<string> codigosServiciosFilter)
		{
			// Null input is treated as empty, and non-positive and repeated ids are dropped, e.g.
			// [3, 0, 3, -1, 7] becomes [3, 7].
			var eridsList = (patientErids ?? Enumerable.Empty<int>()).Where(e => e > 0).Distinct().ToList();
			var result = new Dictionary<int, List<CostoPacienteDTO>>();
			var timings = new CoberturasBatchTimings();

			if (eridsList.Count == 0)
				return (result, timings);

			// One stopwatch is restarted after each phase so every timing covers only that phase.
			var sw = System.Diagnostics.Stopwatch.StartNew();
			var planesRaw = (await ServicesIO.GetPlanesRawPacientesBatch(eridsList).ConfigureAwait(false)).ToList();
			var tPlanes = sw.ElapsedMilliseconds;
			sw.Restart();

			var planesPorPaciente = new Dictionary<int, List<PlanPacienteRawDTO>>();
			var allCoberturaIds = new HashSet<int>();
			var planesParticulares = new HashSet<int>();

			// Groups rows by patient and classifies each distinct PlanEntRoleId once, even when
			// many patients share the plan.
			foreach (var p in planesRaw)
			{
				if (!planesPorPaciente.ContainsKey(p.PatientErid))
					planesPorPaciente[p.PatientErid] = new List<PlanPacienteRawDTO>();
				planesPorPaciente[p.PatientErid].Add(p);

				// A plan is classified from the first row seen for it; later rows with the same id
				// reuse that result without parsing their XML.
				if (planesParticulares.Contains(p.PlanEntRoleId) || allCoberturaIds.Contains(p.PlanEntRoleId))
					continue;

				if (EsPlanParticular(p))
					planesParticulares.Add(p.PlanEntRoleId);
				else
					allCoberturaIds.Add(p.PlanEntRoleId);
			}
			var tClasificar = sw.ElapsedMilliseconds;
			sw.Restart();

			// With no coverage plans, every requested patient gets an empty list and the services
			// query is skipped, leaving ServiciosQueryMs, RepartoMs and the service and cobertura
			// counts at zero.
			if (allCoberturaIds.Count == 0)
			{
				foreach (var erid in eridsList)
					result[erid] = new List<CostoPacienteDTO>();
				timings.PlanesQueryMs = tPlanes;
				timings.ClasificarMs = tClasificar;
				timings.PlanesRawCount = planesRaw.Count;
				timings.ParticularesIdsCount = planesParticulares.Count;
				return (result, timings);
			}

			// Blank and repeated codes are removed; a null filter stays null.
			var codigosFilter = codigosServiciosFilter?.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
			var servicios = (await ServicesIO.GetServiciosPorPlanes(allCoberturaIds, codigosFilter).ConfigureAwait(false)).ToList();
			var tServicios = sw.ElapsedMilliseconds;
			sw.Restart();

			var planNombres = BuildPlanNombres(planesRaw);

			// Grouping by plan turns each patient's service lookup into a dictionary hit.
			var serviciosPorPlan = servicios
				.GroupBy(s => s.PlanEntRoleId)
				.ToDictionary(g => g.Key, g => g.ToList());

			foreach (var erid in eridsList)
			{
				// Patients with no plan rows still get an empty list, so every id in eridsList is
				// a key of the result.
				if (!planesPorPaciente.TryGetValue(erid, out var planes))
				{
					result[erid] = new List<CostoPacienteDTO>();
					continue;
				}

				// Services are accumulated per plan row, so a patient holding two rows for the
				// same plan gets that plan's services twice.
				var acumulado = new List<ServicioPlanRawDTO>();
				foreach (var plan in planes)
				{
					if (planesParticulares.Contains(plan.PlanEntRoleId))
						continue;

					if (serviciosPorPlan.TryGetValue(plan.PlanEntRoleId, out var serviciosDelPlan))
						acumulado.AddRange(serviciosDelPlan);
				}

				result[erid] = ConvertirServiciosACostos(acumulado, planNombres);
			}
			var tReparto = sw.ElapsedMilliseconds;

			timings.PlanesQueryMs = tPlanes;
			timings.ClasificarMs = tClasificar;
			timings.ServiciosQueryMs = tServicios;
			timings.RepartoMs = tReparto;
			timings.PlanesRawCount = planesRaw.Count;
			timings.CoberturaIdsCount = allCoberturaIds.Count;
			timings.ParticularesIdsCount = planesParticulares.Count;
			timings.ServiciosCount = servicios.Count;
			return (result, timings);
		}

		public async Task<List<CostoPacienteDTO>> GetCostosPacientePlanesParticulares(
			IEnumerable<string> codigosServiciosFilter = null)
		{
			// Loads plan rows for all patients, not just one, so every particular plan in the data
			// is covered.
			var allPlanes = (await ServicesIO.GetAllPlanesRaw().ConfigureAwait(false)).ToList();
			var (_, particulares) = ClasificarPlanes(allPlanes);

			// Consultar servicios de TODOS los planes particulares (no se filtra por paciente)
			var planEntRoleIds = particulares.Select(p => p.PlanEntRoleId).Distinct().ToList();
			if (planEntRoleIds.Count == 0)
				return new List<CostoPacienteDTO>();

			var codigosFilter = codigosServiciosFilter?.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
			var servicios = (await ServicesIO.GetServiciosPorPlanes(planEntRoleIds, codigosFilter).ConfigureAwait(false)).ToList();
			var planNombres = BuildPlanNombres(allPlanes);

			return ConvertirServiciosACostos(servicios, planNombres);
		}

		/// <summary>
		/// Returns, for each patient in the input list, the distinct lowercased plan entity ids.
		/// Only non-particular coberturas are included.
		/// </summary>
		public async Task<Dictionary<int, List<string>>> GetCoberturaPlanesEntityIdsBatch(List<int> patientErids)
		{
			// Unlike the batch cost method, patients with no plan rows are simply absent from the
			// returned dictionary.
			if (patientErids == null || patientErids.Count == 0)
				return new Dictionary<int, List<string>>();

			var rows = (await ServicesIO.GetPlanesRawPacientesBatch(patientErids).ConfigureAwait(false)).ToList();

			// A patient whose plans are all particular maps to an empty list; ids are lowercased,
			// blanks dropped and duplicates removed.
			return rows
				.GroupBy(p => p.PatientErid)
				.ToDictionary(g => g.Key, g =>
					g.Where(p => !EsPlanParticular(p))
					 .Select(p => (p.PlanEntityId ?? "").ToLowerInvariant())
					 .Where(id => !string.IsNullOrEmpty(id))
					 .Distinct()
					 .ToList()
				);
		}

		/// <summary>
		/// Each list keeps the input order of its plans.
		/// </summary>
		private (List<PlanPacienteRawDTO> Coberturas, List<PlanPacienteRawDTO> Particulares) ClasificarPlanes(
			List<PlanPacienteRawDTO> planes)
		{
			var coberturas = new List<PlanPacienteRawDTO>();
			var particulares = new List<PlanPacienteRawDTO>();

			foreach (var plan in planes)
			{
				if (EsPlanParticular(plan))
					particulares.Add(plan);
				else
					coberturas.Add(plan);
			}

			return (coberturas, particulares);
		}

		private bool EsPlanParticular(PlanPacienteRawDTO plan)
		{
			// Missing XML or a missing definition makes the plan count as coverage.
			if (string.IsNullOrWhiteSpace(plan.CoberturaConsolidatedXml) || _coberturaXmlDef == null)
				return false;

			try
			{
				var coberturaXml = XDocument.Parse(plan.CoberturaConsolidatedXml);
				var description = coberturaXml.XPathSelectElement(_coberturaXmlDef.Description)?.Value ?? "";
				var descUpper = description.ToUpperInvariant();
				// Case-insensitive substring test, e.g. "Plan Cortesia 2" becomes "PLAN CORTESIA
				// 2" and matches "CORTESIA".
				return descUpper.Contains("PARTICULAR") || descUpper.Contains("CORTESIA");
			}
			catch
			{
				// Malformed XML or a failing XPath also makes the plan count as coverage.
				return false;
			}
		}

		/// <summary>
		/// Maps PlanEntRoleId to the description found by the plan XPath; the first row yielding a
		/// non-blank description wins.
		/// </summary>
		private Dictionary<int, string> BuildPlanNombres(List<PlanPacienteRawDTO> planes)
		{
			var planNombres = new Dictionary<int, string>();
			if (_planXmlDef == null) return planNombres;

			foreach (var plan in planes)
			{
				// A key is stored only after a successful parse, so a row with blank or
				// unparseable XML does not stop a later row of the same plan from supplying the
				// name.
				if (planNombres.ContainsKey(plan.PlanEntRoleId))
					continue;
				if (string.IsNullOrWhiteSpace(plan.PlanConsolidatedXml))
					continue;

				try
				{
					var planXml = XDocument.Parse(plan.PlanConsolidatedXml);
					var description = planXml.XPathSelectElement(_planXmlDef.Description)?.Value;
					if (!string.IsNullOrWhiteSpace(description))
						planNombres[plan.PlanEntRoleId] = description;
				}
				catch { }
			}

			return planNombres;
		}

		/// <summary>
		/// Produces one row per service in input order; PlanNombre is empty when the plan has no
		/// name in the map.
		/// </summary>
		private static List<CostoPacienteDTO> ConvertirServiciosACostos(
			List<ServicioPlanRawDTO> servicios, Dictionary<int, string> planNombres)
		{
			var result = new List<CostoPacienteDTO>();
			foreach (var s in servicios)
			{
				// Excluido is the string "1" or "0", not a boolean.
				var excluido = EstaExcluido(s.IdRelation, s.PlanListaXmlData);
				planNombres.TryGetValue(s.PlanEntRoleId, out var planNombre);

				result.Add(new CostoPacienteDTO
				{
					Code = s.Code,
					EntityID = s.ServiceEntityID,
					ServiceXMLData = s.ServiceXMLData,
					XMLData = s.RelationXMLData,
					IdRelation = s.IdRelation,
					Excluido = excluido ? "1" : "0",
					PlanNombre = planNombre ?? ""
				});
			}

			return result;
		}

		/// <summary>
		/// Reads the text of the first exclusiones element and checks whether idRelation occurs in
		/// it as a whole number.
		/// </summary>
		private static bool EstaExcluido(int idRelation, string planListaXmlData)
		{
			if (string.IsNullOrWhiteSpace(planListaXmlData))
				return false;

			try
			{
				var listaDoc = XDocument.Parse(planListaXmlData);
				var exclusiones = listaDoc.XPathSelectElement("//exclusiones")?.Value
				                  ?? listaDoc.Root?.Element("exclusiones")?.Value;

				// Missing, empty or unparseable exclusion data means the service is not excluded.
				if (string.IsNullOrWhiteSpace(exclusiones))
					return false;

				var idStr = idRelation.ToString();
				// The lookarounds forbid digits on either side, so id 12 matches "5,12,30" but not
				// "112" or "120".
				return Regex.IsMatch(exclusiones, @"(?<!\d)" + Regex.Escape(idStr) + @"(?!\d)");
			}
			catch { return false; }
		}

		/// <summary>
		/// Defaults pass no description, five services and six months to ServicesIO.
		/// </summary>
		public async Task<List<ServicioRankingDTO>> GetRanked(string desc=null, int cant=5,int meses = 6)
		{
			return await ServicesIO
				.GetRanked(desc,cant,meses)
				.ConfigureAwait(false);
		}

		public async Task<bool> UpdateRanking(List<ServicioRankingDTO> servicios, CancellationToken cancellationToken)
		{
			return await ServicesIO
				.UpdateRanking(servicios, cancellationToken)
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Phase durations in milliseconds and row counts from one batch call; counts beyond the
		/// planes phase stay zero when the early return is taken.
		/// </summary>
		public class CoberturasBatchTimings
		{
			public long PlanesQueryMs { get; set; }
			public long ClasificarMs { get; set; }
			public long ServiciosQueryMs { get; set; }
			public long RepartoMs { get; set; }
			public int PlanesRawCount { get; set; }
			public int CoberturaIdsCount { get; set; }
			public int ParticularesIdsCount { get; set; }
			public int ServiciosCount { get; set; }
			/// <summary>
			/// Produces a single log line, e.g. "planes_q=40ms(rows=120)
			/// clasificar=3ms(cob=8,part=2) servicios_q=55ms(rows=900) reparto=6ms".
			/// </summary>
			public override string ToString()
				=> $"planes_q={PlanesQueryMs}ms(rows={PlanesRawCount}) " +
				   $"clasificar={ClasificarMs}ms(cob={CoberturaIdsCount},part={ParticularesIdsCount}) " +
				   $"servicios_q={ServiciosQueryMs}ms(rows={ServiciosCount}) " +
				   $"reparto={RepartoMs}ms";
		}
	}
}
