/*
 * Builds, reads and deletes medical orders stored as acts with XML payloads and participations,
 * and derives prescriber licence numbers for display. The matricula helpers normalise licence type
 * codes, fill an agendable's national and provincial numbers from XML, and choose which number and
 * label to show. The order methods use the act repository to load acts with their participations.
 * They map each act type to a concrete Order subclass filled through FromXML, and when a parent
 * act is given they link new acts to it with a ComponentOf relation. Both repositories are built
 * on the same database context passed to the constructor.
 */
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.DTO;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Models.Models;
using Indicacion = Zenmevo.Webfeel.Models.Models.Indicacion;
using static Zenmevo.Webfeel.Models.DefaultTypes;

namespace Zenmevo.ValdeRix.Services
{
    public partial class OrderServices : ServiceWithDbContext
    {
        /// <summary>
        /// Act-level access for order queries, inserts and deletes; GetOrder creates its own
        /// ActRepository on the shared context instead of using this one.
        /// </summary>
        private protected readonly ActRepository _ActRepository;
        /// <summary>
        /// Entry point for agendables, patients, entity roles and raw acts, all on the same context
        /// as _ActRepository.
        /// </summary>
        private protected readonly WebfeelRepository webfeelRepository;

        public OrderServices(DBContext dBContext) : base(dBContext)
        {
            _ActRepository = new ActRepository(dBContext);
            webfeelRepository = new WebfeelRepository(dBContext);
        }

        /// <summary>
        /// Normalises each ';'-separated part and drops blank ones, returning null when nothing is
        /// left. For example " 1 ; provincial;x" becomes "MN;MP;x", and ";;" becomes null.
        /// </summary>
        private static string NormalizeMatriculaTipo(string tipoMatricula)
        {
            if (string.IsNullOrWhiteSpace(tipoMatricula))
                return null;

            var tipos = tipoMatricula.Split(';').Select(NormalizeMatriculaTipoPart).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
            return tipos.Count > 0 ? string.Join(";", tipos) : null;
        }

        /// <summary>
        /// Maps the numeric codes and the spelled-out names to the short codes, case-insensitively
        /// after trimming; any other value comes back trimmed but otherwise unchanged.
        /// </summary>
        private static string NormalizeMatriculaTipoPart(string tipoMatricula)
        {
            if (string.IsNullOrWhiteSpace(tipoMatricula))
                return null;

            switch (tipoMatricula.Trim().ToUpperInvariant())
            {
                case "1":
                case "MN":
                case "NACIONAL":
                    return "MN";
                case "2":
                case "MP":
                case "PROVINCIAL":
                    return "MP";
                default:
                    return tipoMatricula.Trim();
            }
        }

        /// <summary>
        /// True only when the whole normalised value is exactly "MN". A mixed value such as "1;2"
        /// normalises to "MN;MP" and therefore counts as provincial.
        /// </summary>
        private static bool UseNationalMatricula(string tipoMatricula)
        {
            var tipoNormalizado = NormalizeMatriculaTipo(tipoMatricula);
            return string.Equals(tipoNormalizado, "MN", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks the national or provincial number according to the override, or else the
        /// agendable's own type. When the chosen specific number is empty it falls back to
        /// MatriculaNro, and then to an empty string; a null agendable also yields an empty string.
        /// </summary>
        private static string GetMedicoMatricula(Agendable agendable, string tipoMatriculaOverride = null)
        {
            if (agendable == null)
                return string.Empty;

            if (UseNationalMatricula(tipoMatriculaOverride ?? agendable.MatriculaTipo))
                return string.IsNullOrEmpty(agendable.MatriculaNacionalNro) ? agendable.MatriculaNro ?? string.Empty : agendable.MatriculaNacionalNro;

            return string.IsNullOrEmpty(agendable.MatriculaProvincialNro) ? agendable.MatriculaNro ?? string.Empty : agendable.MatriculaProvincialNro;
        }

        /// <summary>
        /// Defaults to "MP /" whenever the type is null, blank, mixed or anything other than "MN",
        /// including when the agendable itself is null.
        /// </summary>
        private static string GetTipoMatriculaDisplay(Agendable agendable, string tipoMatriculaOverride = null)
        {
            return UseNationalMatricula(tipoMatriculaOverride ?? agendable?.MatriculaTipo) ? "MN /" : "MP /";
        }

        /// <summary>
        /// Only the numeric codes are turned into words, so "1;2" becomes "Nacional;Provincial"
        /// while "MN" stays "MN". Blank parts are dropped and an empty result gives an empty string
        /// rather than null.
        /// </summary>
        private static string GetTipoMatriculaDisplayForPdf(string tipoMatricula)
        {
            if (string.IsNullOrWhiteSpace(tipoMatricula))
                return string.Empty;

            var tipos = tipoMatricula.Split(';').Select(tipo =>
            {
                switch (tipo.Trim().ToUpperInvariant())
                {
                    case "1":
                        return "Nacional";
                    case "2":
                        return "Provincial";
                }

                return tipo.Trim();
            }).Where(tipo => !string.IsNullOrWhiteSpace(tipo)).ToList();

            return tipos.Count > 0 ? string.Join(";", tipos) : string.Empty;
        }

        /// <summary>
        /// Overwrites MatriculaTipo and MatriculaNro from the XML even when the elements are
        /// missing, setting them to null in that case. It then pairs types and numbers by position.
        /// </summary>
        private static void ApplyMatriculaFromXml(Agendable agendable, XDocument agendableXML)
        {
            if (agendable == null || agendableXML?.Root == null)
                return;

            var tipoMatricula = agendableXML.Root.Element("Tipo_Matricula")?.Value;
            string nroMatricula = null;
            // Nro_Matricula takes precedence; the lowercase "matricula" element is read only when
            // Nro_Matricula is absent.
            nroMatricula = agendableXML.Root.Element("Nro_Matricula")?.Value;
            if (nroMatricula == null)
                nroMatricula = agendableXML.Root.Element("matricula")?.Value;

            agendable.MatriculaTipo = NormalizeMatriculaTipo(tipoMatricula);
            agendable.MatriculaNro = nroMatricula;

            if (string.IsNullOrWhiteSpace(agendable.MatriculaTipo) || string.IsNullOrWhiteSpace(nroMatricula))
                return;

            var tipos = agendable.MatriculaTipo.Split(';');
            var matriculas = nroMatricula.Split(';');

            // Pairs run only up to the shorter list. With type "1;2" and number "123;456" this
            // sets national 123 and provincial 456, and a third number would be ignored. Parts
            // that are not MN or MP, and numbers whose type is missing, leave the specific fields
            // untouched.
            for (var i = 0; i < tipos.Length && i < matriculas.Length; i++)
            {
                var tipoActual = tipos[i].Trim();
                var matriculaActual = matriculas[i].Trim();

                if (string.Equals(tipoActual, "MN", StringComparison.OrdinalIgnoreCase))
                    agendable.MatriculaNacionalNro = matriculaActual;
                else if (string.Equals(tipoActual, "MP", StringComparison.OrdinalIgnoreCase))
                    agendable.MatriculaProvincialNro = matriculaActual;
            }
        }


        /// <summary>
        /// Collects the prescriber, patient, email and coverage data for an order. Values come
        /// first from the latest act's DatosPacienteReceta section, and any that are empty fall
        /// back to the patient's personal data and first coverage.
        /// </summary>
        public OrderParticipationDTO GetOrderParticipationData(string consActID, int actTypeId, bool fromExternal = false, bool skipValidation = false)
        {
            var orderParticipationData = new OrderParticipationDTO();
            // When no related acts are found, the single act with this ID is used, so acts always
            // has at least one element before First() is called.
            var acts = _ActRepository.GetRelatedWithParticipation(consActID, 20, (int)Act.Relationships.HistoryComponent, (int)Act.Relationships.ComponentOf).ToList();
            if (acts.Count == 0)
                acts = new List<Act> { _ActRepository.GetWithParticipation(consActID) };//por si es una orden generada desde una consulta pasada como id en post o es un estudio

            if (fromExternal)
            {
                // External orders take the agendable straight from the Active participation's role
                // ID; internal ones resolve the Author's role to a user entity ID first.
                var activeAct = acts.First().Participation.First(p => p.ParticipationType == (int)ParticipationType.Active);

                orderParticipationData.Agendable = webfeelRepository.Agendables.Get(activeAct.EntRoleID, true);
            }
            else
            {
                var authorParticipation = acts.First().Participation.Single(p => p.ParticipationType == (int)ParticipationType.Author);
                var entityID = webfeelRepository.EntityRoles.GetEntityID<Usuario>(authorParticipation.EntRoleID);

                orderParticipationData.Agendable = webfeelRepository.Agendables.Get(entityID, Roles.Agendable, true);
            }


            // Ordering by CreationDT makes the most recently created act supply the receipt data.
            var lastAct = acts.OrderBy(a => a.CreationDT).Last();
            orderParticipationData.Email = lastAct.XMLData.Root.Element("DatosPacienteReceta")?.Element("Email").Value;

            orderParticipationData.ObraSocial = lastAct.XMLData.Root.Element("DatosPacienteReceta")?.Element("ObraSocial").Value;
            orderParticipationData.Plan = lastAct.XMLData.Root.Element("DatosPacienteReceta")?.Element("Plan").Value;
            orderParticipationData.NroAfiliado = lastAct.XMLData.Root.Element("DatosPacienteReceta")?.Element("NroAfiliado").Value;

            // Single requires exactly one main or secondary complement participation on the first
            // act, otherwise it throws.
            var patientActID = acts.First().Participation.Single(a => a.ParticipationType == (int)ParticipationType.MainComplement || a.ParticipationType == (int)ParticipationType.SecondaryComplement).EntRoleID;

            orderParticipationData.Paciente = webfeelRepository.Patients.GetConDatosPers(patientActID);
            orderParticipationData.NombrePaciente = orderParticipationData.Paciente.FullName;
            var pacienteXMLData = orderParticipationData.Paciente.XMLData;

            if (string.IsNullOrEmpty(orderParticipationData.Email))
            {
                if (string.IsNullOrEmpty(orderParticipationData.Paciente.Email) && !skipValidation)
                    throw new Exception("Complete de los datos personales el Email");

                orderParticipationData.Email = orderParticipationData.Paciente.Email;
            }


            var cobertura = orderParticipationData.Paciente.Coberturas.FirstOrDefault();

            // Unlike email and affiliate number, a missing coverage or plan throws even when
            // skipValidation is true.
            if (string.IsNullOrEmpty(orderParticipationData.ObraSocial))
            {
                if (cobertura == null)
                    throw new Exception("Complete de los datos personales la Cobertura");

                orderParticipationData.ObraSocial = cobertura?.Financiador.Description;
            }


            if (string.IsNullOrEmpty(orderParticipationData.Plan))
            {
                if (cobertura?.Plan == null)
                    throw new Exception("Complete de los datos personales el Plan");

                orderParticipationData.Plan = cobertura?.Plan.Description;
            }


            if (string.IsNullOrEmpty(orderParticipationData.NroAfiliado))
            {
                // With skipValidation set, a missing affiliate number is copied as null or empty
                // instead of throwing.
                if (string.IsNullOrEmpty(cobertura?.NroAfiliado) && !skipValidation)
                    throw new Exception("Complete de los datos personales el numero de afiliado");

                orderParticipationData.NroAfiliado = cobertura?.NroAfiliado;
            }

            return orderParticipationData;
        }

        /// <summary>
        /// Removes the order's PDF and then the act. The stored relative path is appended directly
        /// to pdfPath, so any separator between them must already be part of one of the two
        /// strings.
        /// </summary>
        public async Task DeleteOrder(string actID, string pdfPath)
        {
            try
            {
                var actSubLab = webfeelRepository.Acts.Get(actID);
                // The top-level path element is checked first, and the one under DatosDerivacion
                // only when the first is missing.
                var pdfFilePath = actSubLab.XMLData.XPathSelectElement("/RecetaElectronica/path")?.Value;
                if (pdfFilePath == null)
                    pdfFilePath = actSubLab.XMLData.XPathSelectElement("/RecetaElectronica/DatosDerivacion/path")?.Value;

                if (pdfFilePath != null)
                    File.Delete(pdfPath + pdfFilePath);

                await _ActRepository.Delete(actID).ConfigureAwait(false);
            }
            catch (Exception)
            {
                throw new BusinessException("El acto no fue encontrado");
            }
        }

        /// <summary>
        /// Creates a command-mood act holding the order XML and returns its ActID. With a parent,
        /// it copies the parent's participations and links the new act to the parent as a
        /// ComponentOf relation; without one, it builds patient and author participations from the
        /// order.
        /// </summary>
        public string CrearOrderAct(Order order, int actTypeID, string parentActID = null)
        {

            var newAct = Act.NewAct(actTypeID, Act.ActMoodType.Command);

            if (parentActID != null)
            {
                var parentAct = _ActRepository.GetWithParticipation(parentActID);
                // The copied participations point to the new act but keep the parent's role IDs,
                // participation types and person roles.
                newAct.Participation = parentAct.Participation.Select(p => new Participation { ActID = newAct.ActID, EntRoleID = p.EntRoleID, ParticipationType = p.ParticipationType, PersonRole = p.PersonRole }).ToList();
            }
            else
            {
                newAct.Participation = new List<Participation>
                {
                    new Participation { ActID = newAct.ActID, EntRoleID = order.PacienteID, ParticipationType = (int)ParticipationType.MainComplement, PersonRole = order.PacienteID != 0 ? webfeelRepository.Patients.Get(order.PacienteID) : null },
                    new Participation { ActID = newAct.ActID, EntRoleID = order.AgendableID, ParticipationType = (int)ParticipationType.Author, PersonRole = order.AgendableID != 0 ? webfeelRepository.Agendables.Get(order.AgendableID, false) : null }
                };
            }

            newAct.ActDateFrom = newAct.CreationDT;
            newAct.XSDPath = "Default.xsd";
            newAct.XMLData = order.ToXML();

            // Coverage and plan IDs are added only when the external patient has both set to
            // non-zero values.
            if (order.PacienteExterno != null && order.PacienteExterno.ObraSocialID != 0 && order.PacienteExterno.PlanID != 0)
            {
                var ObraSocialIIDXML = new XElement("ObraSocialID", order.PacienteExterno.ObraSocialID);
                var PlanXML = new XElement("PlanID", order.PacienteExterno.PlanID);
                newAct.XMLData?.Root?.Element("DatosPacienteReceta").Add(ObraSocialIIDXML);
                newAct.XMLData?.Root?.Element("DatosPacienteReceta").Add(PlanXML);
            }
            var diagnosticoXML = new XElement("Diagnostico", order.Observacion);
            newAct.XMLData?.Root?.Add(diagnosticoXML);
            // The relation is created after the insert, so the new act already exists when the
            // link from the parent is written.
            int actID = _ActRepository.Insert(newAct);

            var inserted = _ActRepository.Get(actID);

            if (parentActID != null)
            {
                var actRel = new ActRel()
                {
                    ActIDOrigin = parentActID,
                    ActIDTarget = newAct.ActID,
                    Negation = "N",
                    RelTypeID = (int)Act.Relationships.ComponentOf
                };

                new ActService(_dbContext, null).CreateRelation(actRel);
            }

            return inserted.ActID;
        }



        /// <summary>
        /// Builds orders for each requested type from the acts related to actID. The results are
        /// grouped by type in the order given in tiposOrdenes.
        /// </summary>
        public IEnumerable<Order> GetOrderHistory(string actID, IEnumerable<OrderType> tiposOrdenes)
        {
            var orders = new List<Order>();

            foreach (var orderType in tiposOrdenes)
            {
                var history = _ActRepository.GetRelatedWithParticipation(actID, (int)orderType, (int)Act.Relationships.ComponentOf, (int)Act.Relationships.ComponentOf);
                foreach (var item in history)
                {
                    Order order = null;
                    switch (orderType)
                    {
                        case OrderType.GenericOrder: order = new GenericOrder(); break;
                        case OrderType.Receta: order = new Receta(); break;
                        case OrderType.Derivacion: order = new Derivacion(); break;
                        case OrderType.Indicacion: order = new Indicacion(); break;
                        // OrderLaboratorio is not handled here, unlike in GetOrder, so requesting
                        // it throws a BusinessException.
                        default: throw new BusinessException("Tipo de orden invalido: " + (int)orderType);
                    }

                    // SingleOrDefault throws when an act has more than one participation with the
                    // same role; when there is none, the ID becomes 0 and the related object stays
                    // null.
                    order.AgendableID = item.Participation.SingleOrDefault(p => p.PersonRole.RoleID == (int)Roles.Agendable)?.EntRoleID ?? 0;
                    order.Agendable = order.AgendableID != 0 ? webfeelRepository.Agendables.Get(order.AgendableID, false) : null;
                    order.PacienteID = item.Participation.SingleOrDefault(p => p.PersonRole.RoleID == (int)Roles.Paciente)?.EntRoleID ?? 0;
                    order.Paciente = order.PacienteID != 0 ? webfeelRepository.Patients.Get(order.PacienteID) : null;
                    order.ActID = item.ActID;

                    order.FromXML(item.XMLData);

                    orders.Add(order);
                }
            }
            return orders;
        }

        /// <summary>
        /// Resolves the concrete Order subclass from the act's type, fills its participants and
        /// then lets FromXML read the payload. An unsupported type throws before any participant is
        /// loaded.
        /// </summary>
        public Order GetOrder(string actID)
        {
            var act = new ActRepository(_dbContext).GetWithParticipation(actID);

            Order order = null;

            switch ((OrderType)act.ActTypeID)
            {
                case OrderType.GenericOrder: order = new GenericOrder(); break;
                case OrderType.Receta: order = new Receta(); break;
                case OrderType.Derivacion: order = new Derivacion(); break;
                case OrderType.Indicacion: order = new Indicacion(); break;
                case OrderType.OrderLaboratorio: order = new OrderLaboratorio(); break;
                default: throw new BusinessException("Tipo de orden invalido: " + act.ActTypeID);
            }

            order.AgendableID = act.Participation.SingleOrDefault(p => p.PersonRole.RoleID == (int)Roles.Agendable)?.EntRoleID ?? 0;
            // The agendable is loaded with true here, while GetOrderHistory passes false for the
            // same lookup.
            order.Agendable = order.AgendableID != 0 ? webfeelRepository.Agendables.Get(order.AgendableID, true) : null;
            order.PacienteID = act.Participation.SingleOrDefault(p => p.PersonRole.RoleID == (int)Roles.Paciente)?.EntRoleID ?? 0;
            order.Paciente = order.PacienteID != 0 ? webfeelRepository.Patients.Get(order.PacienteID) : null;

            order.ActID = act.ActID;

            order.FromXML(act.XMLData);

            return order;
        }

        /// <summary>
        /// Returns only the file name after the last backslash. For example "ordenes\\abc.pdf"
        /// becomes "abc.pdf", and a path without backslashes comes back whole.
        /// </summary>
        public string GetPDFPath(string actID)
        {
            var act = _ActRepository.Get(actID);
            // Only /RecetaElectronica/path is read here; the DatosDerivacion fallback used by
            // DeleteOrder is not consulted.
            var path = act.XMLData.Element("RecetaElectronica").Element("path")?.Value;
            if (path == null || path == "")
                throw new BusinessException("No se encuentra el path del archivo PDF para el acto seleccionado.");
            return path.Split('\\').Last();
        }
    }

}
