/*
 * Works out which practitioners, specialties, sites and services can be offered for appointment
 * booking. GetAgendas loads agenda schemas for a date window starting today. When a coverage,
 * plan, patient or web flag is given, it also applies scheduling rules to each schema. The public
 * getters call GetAgendas and pass the schemas to private Select helpers, which flatten,
 * de-duplicate by EntRoleID and sort by Description. Services are found from specialty relations,
 * minus those that any listed practitioner excludes.
 */
using AutoMapper;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Relations;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.ValdeRix.Services.Turnos
{
    /// <summary>
    /// Each method opens its own WebfeelRepository over the shared context from the base class, so
    /// the service holds no state of its own between calls.
    /// </summary>
    public class ParticipantesAgendasService : ServiceWithDbContext
    {

        public ParticipantesAgendasService(DBContext dBContext) : base(dBContext) { }

        public ParticipantesAgenda Get(int? sedeID = null, int? especialidadID = null, int? agendableID = null, int? coberturaID = null, int? planID = null, int? pacienteID = null, bool paraWeb = false, bool datosCompletos = false, IEnumerable<string> empresas = null)
        {

            // Schemas are requested with full data here, and the four lists below are all drawn
            // from this one schema set.
            var agendasEsquemas = GetAgendas(sedeID: sedeID, especialidadID: especialidadID, agendableID: agendableID, coberturaID: coberturaID, planID: planID,
                pacienteID: pacienteID, paraWeb: paraWeb, datosCompletos: true, empresas: empresas);

            // The single-argument call binds to the overload without an entity-role filter, so
            // every practitioner in the schemas is returned.
            List<Agendable> agendables = SelectAgendablesFromAgenda(agendasEsquemas);
            List<Especialidad> especialidades = SelectEspecialidadesFromAgenda(agendasEsquemas);
            List<Sede> sedes = SelectSedesFromAgenda(agendasEsquemas);
            // Services depend on the two lists above: specialties supply the candidate services
            // and practitioners supply the exclusions.
            List<Prestacion> prestaciones = SelectPrestacionesFromAgenda(especialidades, agendables);


            return new ParticipantesAgenda()
            {
                Agendables = agendables,
                Especialidades = especialidades,
                Sedes = sedes,
                Prestaciones = prestaciones
            };
        }

        public List<Prestacion> GetPrestaciones(int? sedeID = null, int? especialidadID = null, int? agendableID = null, DateTime? FechaHora = null, bool paraWeb = false, 
            bool datosCompletos = false, IEnumerable<string> empresas = null, int? coberturaID = null,int? planID = null, string Descripcion = null,bool useCollate=false)
        {



            // Patient and care type are fixed to null and the window to 60 days, whatever the
            // caller passes in other methods.
            var agendasEsquemas = GetAgendas(sedeID: sedeID, especialidadID: especialidadID, agendableID: agendableID, coberturaID: coberturaID, planID: planID,
                pacienteID: null, paraWeb: paraWeb, datosCompletos: true, tipoAtencion: null, empresas: empresas, vigenciaDias: 60);
            List<Agendable> agendables = SelectAgendablesFromAgenda(agendasEsquemas);
            List<Especialidad> especialidades = SelectEspecialidadesFromAgenda(agendasEsquemas);
            // When Descripcion is set, the result is also narrowed by that text; useCollate is
            // passed to the relation lookup.
            return SelectPrestacionesFromAgenda(especialidades, agendables, Descripcion, useCollate);

        }

        private List<Prestacion> SelectPrestacionesFromAgenda(List<Especialidad> Especialidades, List<Agendable> Agendables, string Descripcion = null, bool useCollate = false)
        {
            var _webRepo = new WebfeelRepository(_dbContext);
            var _erRepo = _webRepo.EntityRelations;

            // One relation query feeds both lists, which are split by the relation type string.
            var allServicesRelations = _erRepo.GetServicesRelations(useCollate: useCollate);
            List<EntityRelationWithRoles> servicesRelations = allServicesRelations.Where(r => r.RelationType == "especialidad-prestacion").ToList();
            List<EntityRelationWithRoles> prestacionExclusionRelations = allServicesRelations.Where(r => r.RelationType == "exclusion-agendable-prestacion").ToList();

            List<EntityRelationWithRoles> presRels = new List<EntityRelationWithRoles>();

            List<EntityRelationWithRoles> excluidos = new List<EntityRelationWithRoles>();

            foreach (var esp in Especialidades)
            {
                if (esp.EntityID != null)
                {
                    // A specialty is matched to relations by its EntityID, and each matching
                    // relation's EntityRelatedID is a service id.
                    var especialidadRelations = servicesRelations.Where(relEsp => relEsp.EntityID == esp.EntityID).ToList();
                    presRels.AddRange(especialidadRelations);
                }
                else
                {
                    // This costs one repository lookup for each specialty that arrives without an
                    // EntityID.
                    var especialidad = _webRepo.Especialidades.Get(esp.EntRoleID);
                    var especialidadRelations = servicesRelations.Where(relEsp => relEsp.EntityID == especialidad.EntityID).ToList();
                    presRels.AddRange(especialidadRelations);
                }

            }




            foreach (var ag in Agendables)
            {
                if (ag.EntityID != null)
                {

                    // An exclusion found for any single practitioner removes that service for the
                    // whole result. For example, if specialties relate services 10, 11 and 12 and
                    // one practitioner excludes 11, only 10 and 12 remain.
                    var exclusion = prestacionExclusionRelations.Where(relExclu => relExclu.EntityID == ag.EntityID);
                    excluidos.AddRange(exclusion);
                }
                else
                {
                    // When the practitioner has no EntityID it is reloaded by EntRoleID, and its
                    // exclusion relations are collected the same way.
                    var agendable = _webRepo.Agendables.Get(ag.EntRoleID);
                    var agendableRelations = prestacionExclusionRelations.Where(relExclu => relExclu.EntityID == agendable.EntityID).ToList();
                    excluidos.AddRange(agendableRelations);
                }
            }


            // A relation is dropped when its service matches the service of one of the
            // exclusion relations collected above.
            presRels.RemoveAll(pres => excluidos.Any(ex => ex.EntityRelatedID == pres.EntityRelatedID));



            // Ids can repeat when several specialties relate to the same service.
            var presID = presRels.Select(p => p.EntityRelatedID);

            List<Prestacion> prestaciones = new List<Prestacion>();

            if (Descripcion != null)
            {
                // The repository call is waited on synchronously through Result.
                prestaciones = _webRepo.Prestaciones.GetManyByDescription(presID, Descripcion).Result.ToList();
            }
            else
            {
                prestaciones = _webRepo.Prestaciones.GetMany(presID).Result.ToList();
            }


            return prestaciones;
        }

        public List<Agendable> GetAgendables(bool sedesEdit = false, int? sedeID = null, int? especialidadID = null, int? coberturaID = null, int? planID = null, 
            int? pacienteID = null, bool paraWeb = false, bool datosCompletos = false, int? tipoAtencion = null, IEnumerable<string> empresas = null,int vigenciaDias = 60,
            bool useCollate = false, int? agendableEntRoleId = null)
        {
            // agendableEntRoleId is forwarded to the selection, which filters the practitioner
            // list when it is set.
            var agendasEsquemas = GetAgendas(sedesEdit: sedesEdit, sedeID: sedeID, especialidadID: especialidadID, null, coberturaID: coberturaID, planID: planID, 
                pacienteID: pacienteID, paraWeb: paraWeb, datosCompletos: datosCompletos, empresas: empresas, tipoAtencion: tipoAtencion, vigenciaDias: vigenciaDias,useCollate:useCollate);
            return SelectAgendablesFromAgenda(agendasEsquemas, agendableEntRoleId);   
        }

        /// <summary>
        /// When the entity-role id is set, only practitioners with that id and the Profesional or
        /// Agendable role are kept; if none match, the full list is returned instead of an empty
        /// one.
        /// </summary>
        private  List<Agendable> SelectAgendablesFromAgenda(List<AgendaEsquema> esquemas, int? agendableEntRoleId = null)
{
            if (!agendableEntRoleId.HasValue)
                return SelectAgendablesFromAgenda(esquemas);

            // The role check keeps only Profesional or Agendable entries. Grouping keeps the first
            // occurrence per EntRoleID before sorting.
            var list = esquemas.SelectMany(e => e.Agenda.Agendables)
                    .Where(a => a.EntRoleID == agendableEntRoleId && (a.RoleID == (int)Enums.Roles.Profesional || a.RoleID == (int)Enums.Roles.Agendable))
                    .GroupBy(a => a.EntRoleID).Select(a => a.First()).OrderBy(a => a.Description).ToList();

            if (list.Count == 0)
                return SelectAgendablesFromAgenda(esquemas);

            return list;
        }
        /// <summary>
        /// Flattens the practitioners of all schemas and keeps the first entry per EntRoleID. For
        /// example, if practitioner 7 appears in three schemas, it is listed once, and the list is
        /// then ordered by Description.
        /// </summary>
        private List<Agendable> SelectAgendablesFromAgenda(List<AgendaEsquema> esquemas)
        {



            return esquemas.SelectMany(e => e.Agenda.Agendables)
                .GroupBy(a => a.EntRoleID).Select(a => a.First()).OrderBy(a => a.Description).ToList();

        }

        public List<Especialidad> GetEspecialidades(bool sedesEdit = false, int? sedeID = null, int? agendableID = null, int? coberturaID = null, int? planID = null,
            int? pacienteID = null, bool paraWeb = false, bool datosCompletos = false, int? tipoAtencion = null, IEnumerable<string> empresas = null)
        {
            // The specialty filter is forced to null so that every specialty reachable under the
            // other filters is listed.
            var agendasEsquemas = GetAgendas(sedesEdit: sedesEdit, sedeID: sedeID, especialidadID: null, agendableID: agendableID, coberturaID: coberturaID, planID: planID,
                pacienteID: pacienteID, paraWeb: paraWeb, datosCompletos: datosCompletos, empresas: empresas, tipoAtencion: tipoAtencion);

            return SelectEspecialidadesFromAgenda(agendasEsquemas);           
           
        }

        /// <summary>
        /// Specialties are de-duplicated by EntRoleID, keeping the first occurrence, then ordered
        /// by Description.
        /// </summary>
        private List<Especialidad> SelectEspecialidadesFromAgenda(List<AgendaEsquema> esquemas)
        {
            return esquemas.SelectMany(e => e.Agenda.Especialidades)
                .GroupBy(e => e.EntRoleID).Select(e => e.First()).OrderBy(e => e.Description).ToList();
        }

        public List<Sede> GetSedes(bool sedesEdit = false, int? especialidadID = null, int? agendableID =null, int? coberturaID = null, int? planID = null, 
            int? pacienteID = null, bool paraWeb = false, bool datosCompletos = false, int? tipoAtencion = null,IEnumerable<string> empresas = null, bool useCollate =false, 
            int? agendableEntRoleId = null)
        {
            // The site filter is forced to null so that all candidate sites come back. The
            // entity-role id is applied only afterwards, in the selection.
            var agendasEsquemas = GetAgendas(sedesEdit: sedesEdit, sedeID: null, especialidadID: especialidadID, agendableID: agendableID, coberturaID:coberturaID, planID: planID, 
                pacienteID: pacienteID, paraWeb: paraWeb, datosCompletos: datosCompletos, empresas: empresas, tipoAtencion: tipoAtencion,useCollate:useCollate);

            return SelectSedesFromAgenda(agendasEsquemas, agendableEntRoleId);
        }

        private List<Sede> SelectSedesFromAgenda(List<AgendaEsquema> esquemas,int? agendableEntRoleId = null)
        {

            if (!agendableEntRoleId.HasValue)
                return SelectSedesFromAgenda(esquemas);

            // Sites are limited to schemas that include the given practitioner with the Profesional
            // or Agendable role; if none match, every site is returned.
            var list = esquemas.Where(esq => esq.Agenda?.Agendables != null && esq.Agenda.Agendables.Any(a => a.EntRoleID == agendableEntRoleId && (a.RoleID == (int)Enums.Roles.Profesional || a.RoleID == (int)Enums.Roles.Agendable))).Select(esq => esq.Agenda.Sede)
                .GroupBy(s => s.EntRoleID).Select(g => g.First()).OrderBy(s => s.Description).ToList();

            if (list.Count == 0)
                return SelectSedesFromAgenda(esquemas);

            return list;
        }
        /// <summary>
        /// Each schema contributes its one site. Sites shared by several schemas collapse to the
        /// first by EntRoleID.
        /// </summary>
        private List<Sede> SelectSedesFromAgenda(List<AgendaEsquema> esquemas)
        {
            return esquemas.Select(e => e.Agenda.Sede)
                .GroupBy(s => s.EntRoleID).Select(e => e.First()).OrderBy(a => a.Description).ToList();

        }

        /// <summary>
        /// Loads the schemas with bookings between today and vigenciaDias days ahead. For example,
        /// the default of 60 gives a window from today to today plus 60 days. Rules are applied
        /// only when a rule-related filter is present.
        /// </summary>
        public List<AgendaEsquema> GetAgendas(bool sedesEdit = false, int? sedeID = null, int? especialidadID = null, int? agendableID = null, int? coberturaID = null, int? planID = null, 
            int? pacienteID = null, bool paraWeb = false, bool datosCompletos = false, IEnumerable<string> empresas = null, int? tipoAtencion = null,int vigenciaDias = 60,bool useCollate =false)
        {

            DateTime today = DateTime.Today;
            DateTime fechaMaximaTurno = DateTime.Today.AddDays(vigenciaDias);


            // The repository and both window dates are set up once and shared by the schema query
            // and the rule search, so both use the same window.
            var _wR = new WebfeelRepository(this._dbContext);

            List<int> sedesRestringidas = new List<int>();
            // Sites are restricted only for site-editing calls with a non-empty configured list;
            // otherwise an empty list is passed.
            if (sedesEdit && AppConfig.Instance.WebfeelSettings.SedesHabilitadas != null && AppConfig.Instance.WebfeelSettings.SedesHabilitadas.Any())
            {
                sedesRestringidas = AppConfig.Instance.WebfeelSettings.SedesHabilitadas;
            }

            var agendasEsquemas = _wR.Agendas.GetAgendaEsquemaFiltrado(
                AgendableId: agendableID, EspecialidadId: especialidadID, SedeId: sedeID, Desde: today, Hasta: fechaMaximaTurno,
                   Empresas: empresas, datosCompletos: datosCompletos, tipoAtencion: tipoAtencion, listaSedes: sedesRestringidas,useCollate:useCollate);
            // Without coverage, plan, patient or the web flag, the schemas are returned as
            // fetched, with no rule validation.
            if (coberturaID != null || planID != null  || pacienteID !=null || paraWeb )
            {

                // Rules are searched with the same practitioner, specialty, site, window and
                // companies as the schemas. A missing patient, coverage or plan id is sent to
                // ChequearAplica as -1.
                var reglas = _wR.Turnos.Reglas.Search(
                    efector: agendableID, especialidad: especialidadID, sede: sedeID, fechaDesde: today, fechaHasta: fechaMaximaTurno, Empresas: empresas).Where(r => ReglasAlcance.ChequearAplica(r, pacienteID ?? -1, coberturaID ?? -1, planID ?? -1, null)).ToList();

                var agendasREsquema = new List<AgendaEsquema>();
                foreach (AgendaEsquema esquema in agendasEsquemas)
                {
                    // Of the rules that apply to the patient, only those whose scope reaches this
                    // schema are used to validate it.
                    var reglasAplicadas = reglas.Where(r => ReglasAlcance.Alcance(r, esquema));

                    // ValidarEsquema receives the window end as hasta, so rules are judged
                    // against the last bookable day of the window.
                    ReglasValidar.ValidarEsquema(esquema, reglasAplicadas, today, null, null, null, paraWeb: paraWeb, hasta: fechaMaximaTurno);
                    // EspecialidadesHabilitadas is read after ValidarEsquema has run. With
                    // especialidadID 5, a schema that enables [3, 5] is kept and one that enables
                    // only [3] is dropped. Without a specialty filter, any non-empty set keeps the
                    // schema.
                    if (esquema.EspecialidadesHabilitadas.Any(e => especialidadID != null ? e.EntRoleID == especialidadID : true))
                    {
                        agendasREsquema.Add(esquema);
                    }
                }

                return agendasREsquema;
            }

            // Returns the fetched schemas as a list when no rule filtering was needed.
            return agendasEsquemas.ToList();


        }





    }
}
