/*
 * Chooses the Prestador for an appointment from a cobertura, plan, agendable and an empresa or
 * sede, and reads the cobertura-to-Prestador relation XML to see which empresas and plans it
 * admits. GetPrestadorCita loads the entities through the repository and tries the agendable's own
 * relation first, checked with IsEmpresaAndPlanIncluded. If that fails, it falls back to the
 * empresa's relation. The user lookups find Profesional-role users by email or alias and pass them
 * through the XML parsing mapper. Repository and IO objects are created once per instance on the
 * context's connection and transaction.
 */
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Zenmevo.Webfeel;
using Models = Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.Services
{
    public class PrestadorServices : ServiceWithDbContext
    {
        private readonly WebfeelRepository webfeelRepository;
        private readonly UsuarioIO usuarioIO;
        private readonly UsuarioWebIO usuarioWebIO;

        public PrestadorServices(DBContext dBContext) : base(dBContext)
        {
            webfeelRepository = new WebfeelRepository(_dbContext);
            usuarioIO = new UsuarioIO(dBContext.Connection, dBContext.Transaction);
            usuarioWebIO = new UsuarioWebIO(dBContext.Connection, dBContext.Transaction);
        }

        /// <summary>
        /// Obtiene el prestador que se debe usar para hacer una cita en base a la cobertura, plan, empresa o sede y agendable
        /// </summary>
        /// <param name="coberturaID"></param>
        /// <param name="planID"></param>
        /// <param name="agendableID"></param>
        /// <param name="empresaID"></param>
        /// <param name="sedeID"></param>
        /// <param name="useCollate"></param>
        /// <returns></returns>
        public Prestador GetPrestadorCita(int coberturaID, int planID, int agendableID, int? empresaID = null, int? sedeID = null, bool useCollate = false)
        {
            Prestador prestador = null;
            Empresa empresa = null;

            // At least one of empresaID or sedeID is required. When empresaID is given it is used,
            // and sedeID is ignored.
            if (!empresaID.HasValue && !sedeID.HasValue)
            {
                throw new BusinessException("Se requiere la empresa o la sede de la cita");
            }

            if (!empresaID.HasValue)
            {
                // With only a sede, the first Empresa linked to that sede is taken.
                empresa = webfeelRepository.EmpresaSedes.GetBySede(sedeID.GetValueOrDefault(), useCollate).FirstOrDefault();
                if (empresa == null)
                {
                    throw new BusinessException("La sede de la cita no esta asociada a ninguna empresa");
                }
            }
            else
            {
                empresa = webfeelRepository.Empresas.Get(empresaID.GetValueOrDefault());
            }

            var cobertura = webfeelRepository.Coberturas.Get(coberturaID);
            var plan = webfeelRepository.Planes.Get(planID);
            var agendable = webfeelRepository.Agendables.Get(agendableID, false);

            // Looks for a Cobertura-to-Prestador relation between the cobertura and the agendable,
            // passing the current time as both date arguments. Only the first relation returned is
            // checked for empresa and plan.
            var coberturasPrestador = webfeelRepository.EntityRelations.Get(cobertura.EntityID, (int)Models.Enums.Roles.Cobertura, agendable.EntityID, (int)Models.Enums.Roles.Prestador, null, DateTime.Now, DateTime.Now);

            if (coberturasPrestador.Any()
            && IsEmpresaAndPlanIncluded(coberturasPrestador.First(), empresa.EntityID, plan.EntityID))
            {
                prestador = webfeelRepository.Prestadores.Get(agendable.EntityID);
            }

            // This branch is also reached when the agendable's relation matches but
            // Prestadores.Get returns null for it. The fallback does not check empresa or plan
            // inclusion: any relation between the cobertura and the empresa selects the empresa's
            // Prestador.
            if (prestador == null)
            {
                coberturasPrestador = webfeelRepository.EntityRelations.Get(cobertura.EntityID, (int)Models.Enums.Roles.Cobertura, empresa.EntityID, (int)Models.Enums.Roles.Prestador, null, DateTime.Now, DateTime.Now).ToList();
                if (coberturasPrestador.Any())
                {
                    prestador = webfeelRepository.Prestadores.Get(empresa.EntityID);
                }
                else
                {
                    throw new BusinessException("El prestador " + empresa.Description + " no esta configurado para la cobertura " + cobertura.Description);
                }
            }
            return prestador;
        }

        /// <summary>
        /// Returns true when the relation XML lists no EmpresasIncluidas values, or when one of
        /// them equals empresaID or "*". Missing XML or a missing root also counts as an empty list
        /// and returns true.
        /// </summary>
        public static bool IsEmpresaIncluded(EntityRelation coberturaPrestadorRel, string empresaID)
        {
            var contieneEmpresas = coberturaPrestadorRel.ParsedXML?.Root?.Elements("EmpresasIncluidas")?.Select(element => element.Value) ?? Enumerable.Empty<string>();
            if (!contieneEmpresas.Any() || contieneEmpresas.Any(x => x == empresaID || x == "*"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Searches for CoberturasIncluidas elements anywhere in the XML. If none are found it
        /// returns true; otherwise it returns true only when one element's value equals the
        /// empresaID argument.
        /// </summary>
        public static bool IsCoberturaIncluded(EntityRelation coberturaPrestadorRel, string empresaID)
        {
            
            var contienecoberturas = coberturaPrestadorRel.ParsedXML?.XPathSelectElements("//CoberturasIncluidas") ?? Enumerable.Empty<XElement>();
            if (!contienecoberturas.Any())
            {
                return true;
            }
            foreach (var cobertura in coberturaPrestadorRel.ParsedXML.XPathSelectElements("//CoberturasIncluidas"))
            {
                if (cobertura.Value == empresaID)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Collects the EntityID children of each Empresa under /EntityRelation/EmpresasIncluidas.
        /// An empty list or a "*" entry admits every empresa and plan without any plan check. If
        /// empresaID is listed, the plan checks below decide the result. An empresa that is not
        /// listed returns false.
        /// </summary>
        public static bool IsEmpresaAndPlanIncluded(EntityRelation coberturaPrestadorRel, string empresaID, string planID)
        {
            var empresasIncluidas = coberturaPrestadorRel.ParsedXML?.XPathSelectElement("/EntityRelation/EmpresasIncluidas")?.Elements("Empresa") ?? Enumerable.Empty<XElement>();
            var noContieneEmpresas = new List<string>();
            foreach(var empresaIncluida in empresasIncluidas)
            {
                foreach(var entity in empresaIncluida.XPathSelectElements("EntityID"))
                {
                    noContieneEmpresas.Add(entity.Value);
                }                
            }

            if (!noContieneEmpresas.Any() || noContieneEmpresas.Any(x => x == "*"))
            {
                return true;
            }
            else if(noContieneEmpresas.Any(x=> x == empresaID))
            {
                var contieneEmpresaIncluyePlan = false;
                var contieneEmpresaExcluyePlan = false;
                var empresasIncluidaElements = coberturaPrestadorRel.ParsedXML?.XPathSelectElement("/EntityRelation/EmpresasIncluidas")?.Elements("Empresa");
                var empresasIncluidas1 = new List<XNode>();
                var empresaIncluidaIDs = new List<string>();
                foreach (var empresaIncluida in empresasIncluidaElements) 
                { 
                    // Plan IDs come from the last child node of every Empresa element, not only
                    // the matching one. For example,
                    // <Empresa><EntityID>E1</EntityID><Planes><EntityID>P1</EntityID></Planes></Empresa>
                    // adds P1, while an Empresa whose last child is its own EntityID adds nothing.
                    empresasIncluidas1.Add(empresaIncluida.LastNode);
                }
                foreach (var xNode in empresasIncluidas1) 
                { 
                    foreach (var entity in xNode.XPathSelectElements("EntityID")) 
                    { 
                        empresaIncluidaIDs.Add(entity.Value);
                    }
                }


                // The plan counts as included when there are no plan IDs, when one equals planID
                // exactly, or when any ID contains "*".
                if (!empresaIncluidaIDs.Any() || empresaIncluidaIDs.Any(x => x == planID || x.Contains("*")))
                {
                    contieneEmpresaIncluyePlan = true;
                }
                // Exclusions are root-level PlanExclusiones elements compared to planID by exact
                // value, and an exclusion overrides an inclusion.
                var planesExcluidos = coberturaPrestadorRel.ParsedXML?.Root?.Elements("PlanExclusiones")?.Select(element => element.Value);
                if (planesExcluidos.Any(x => x == planID))
                {
                    contieneEmpresaExcluyePlan = true;
                }

                return contieneEmpresaIncluyePlan && !contieneEmpresaExcluyePlan;
            }
            return false;
        }

        /// <summary>
        /// Returns null for a blank email. Otherwise it looks up Profesional-role users by email,
        /// and SingleOrDefault throws if more than one matches.
        /// </summary>
        public Usuario GetByEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return null;
            }

            var usuario = usuarioIO.GetByRoleIdAndEmail((int)Models.Enums.Roles.Profesional, email).SingleOrDefault();
            usuario = AppConfig.Mappers.UsuarioParseXML(usuario);
            return usuario;
        }

        /// <summary>
        /// Works like GetByEmail but is keyed by alias.
        /// </summary>
        public Usuario GetByAlias(string alias)
        {
            if (string.IsNullOrWhiteSpace(alias))
            {
                return null;
            }

            var usuario = usuarioIO.GetByRoleIdAndAlias((int)Models.Enums.Roles.Profesional, alias).SingleOrDefault();
            usuario = AppConfig.Mappers.UsuarioParseXML(usuario);
            return usuario;
        }
    }
}
