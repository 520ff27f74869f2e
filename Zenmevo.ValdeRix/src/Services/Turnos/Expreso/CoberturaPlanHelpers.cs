/*
 * Decides whether a coverage and a plan are both linked to a company that owns the agenda's site,
 * and builds a blocking rule when either link is missing. The constructor loads the companies with
 * their sites, the external ID relations of the coverage and plan (only when external IO is on),
 * and the entity IDs behind both role IDs. ExisteRelacionCoberturaPlan then matches those stored
 * relations against the companies of the scheme's site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.ValdeRix.Repositories;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Zenmevo.ValdeRix.Services.Turnos.Expreso
{
    public class CoberturaPlanHelpers
    {
        /// <summary>
        /// Stays null when external IO is off or no coverage was given.
        /// </summary>
        private readonly IEnumerable<EntityRelationExternalID> _coberturaExtIDs;
        private readonly IEnumerable<EntityRelationExternalID> _planExtIDs;
        private readonly IEnumerable<Empresa> _empresas;
        public string CoberturaEntityID { get; }
        public string PlanEntityID { get; }

        /// <summary>
        /// A null coverage or plan leaves its relation list and entity ID null.
        /// </summary>
        public CoberturaPlanHelpers(DBContext _dBContext, int? cobertura, int? plan, bool useCollate = false)
        {
            var _empresaRepository = new EmpresaSedeRepository(_dBContext);
            _empresas = _empresaRepository.GetAll();

            var _eregIO = new EntityRelationIO(_dBContext.Connection, _dBContext.Transaction);

            if (AppConfig.Instance.HayExternalIO)
            {
                if (cobertura.HasValue)
                    _coberturaExtIDs = _eregIO.GetExternalIDs(cobertura.Value, null, EntityRelationIO.GetRelationType(Roles.Cobertura, Roles.Empresa), "ExternalID", "ExternalIDType", useCollate);
                if (plan.HasValue)
                    _planExtIDs = _eregIO.GetExternalIDs(plan.Value, null, EntityRelationIO.GetRelationType(Roles.Plan, Roles.Empresa), "ExternalID", "ExternalIDType", useCollate);
            }

            var _entityRoleIO = new EntityRoleIO<EntityRole>(_dBContext.Connection, _dBContext.Transaction);

            if (cobertura.HasValue)
                CoberturaEntityID = _entityRoleIO.GetEntityID(cobertura.Value);
            if (plan.HasValue)
                PlanEntityID = _entityRoleIO.GetEntityID(plan.Value);
        }

        /// <summary>
        /// Returns null when both relations exist; otherwise returns a rule with habilitar set to
        /// NO.
        /// </summary>
        public Regla ExisteRelacionCoberturaPlan(IEsquema esquema)
        {
            Regla regla = null;

            // Entity IDs of every company that has a site with the agenda's site role ID.
            var empresasSede = _empresas.Where(i => i.Sedes.Any(s => s.EntRoleID == esquema.Agenda.Sede.EntRoleID)).Select(e => e.EntityID).ToList();

            // A null list counts as no relation, so with external IO off the rule is always
            // returned.
            var coberturaRelacion = _coberturaExtIDs?.Any(e => empresasSede.Contains(e.EntityID) && e.EntityRelatedID == CoberturaEntityID) ?? false;
            var planRelacion = _planExtIDs?.Any(e => empresasSede.Contains(e.EntityID) && e.EntityRelatedID == PlanEntityID) ?? false;

            if (!coberturaRelacion || !planRelacion)
            {
                // The site is looked up only for its description; if none matches, the message
                // ends without a name.
                var sede = _empresas.SelectMany(i => i.Sedes).FirstOrDefault(s => s.EntRoleID == esquema.Agenda.Sede.EntRoleID);
                regla = new Regla
                {
                    Mensaje = "Cobertura y/o Plan no disponibles en sede " + sede?.Description,
                    Reglas = new Dictionary<string, object>
                        {
                            { "habilitar", "NO" }
                        }
                };
            }

            return regla;
        }
    }
}
