/*
 * Creates, updates and bulk-repairs patient records spread over person, entity-role, act, relation
 * and generic-key stores, all through the one database context inherited from
 * ServiceWithDbContext. Create, CreateAsincrono and Update share a fixed prelude: blank fields
 * become null, documents and coverages are checked for repeats, and missing coverage EntityIDs are
 * looked up. Their writes then run inside one transaction on that context: person, entity role, a
 * personal-data act, patient–coverage relations and, when TableIO.GetTable returns more than zero
 * for the generic-key table, document and affiliate-number keys. Other members merge patient
 * fields, read the latest act of a type, fetch plan info and send an SMS over SOAP.
 */
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.IO.Infrastructure;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.DTO;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Services
{
    /// <summary>
    /// Keeps no state of its own besides the inherited context and the shared HttpClient; each
    /// method builds its repositories and helper services per call on _dbContext, so they all use
    /// that context's connection and current transaction.
    /// </summary>
    public class PatientService : ServiceWithDbContext
    {
        /// <summary>
        /// Every repository and service built by the methods below receives this same context, so
        /// their reads and writes join whatever transaction is open on it.
        /// </summary>
        public PatientService(DBContext dBContext) : base(dBContext)
        {
        }

        /// <summary>
        /// Inserts a new patient. Validation and the duplicate-document search run before the
        /// transaction opens, so a rejected patient leaves nothing written; all inserts after that
        /// are committed together at the end. SystemID falls back to the application name, and
        /// usuario, when given, is recorded on the personal-data act as the last user to modify the
        /// record.
        /// </summary>
        public void Create(Paciente paciente, string SystemID = null, int? usuario = null)
        {
            if (paciente == null)
            {
                throw new ArgumentNullException(nameof(paciente));
            }

            // Must run first: besides nulling blank fields it replaces a null Documentos list with
            // an empty one, which PatientDocumentsCheckDuplicates and the document loop below
            // need. Coberturas is not defaulted, so it has to be non-null on entry.
            LimpiarDatosVacios(paciente);

            CheckCoberturas(paciente);

            PatientDocumentsCheckDuplicates(paciente);

            // Fills a Financiador or Plan EntityID from its EntRoleID where the ID is missing, so
            // coverages carry both before the relations are written further down.
            CompletaEntityIDCoberturas(paciente);


            var personRepo = new PersonRepository(_dbContext);
            var entityRoleRepo = new EntityRoleRepository<EntityRole>(_dbContext);
            var actService = new ActService(_dbContext, null);
            var patientRepo = new PatientRepository(_dbContext);

            if (paciente.Documentos?.Any() == true)
            {
                // Strips dots from every document value in place, so "12.345.678" becomes
                // "12345678"; the caller's object keeps the stripped values, and the search below
                // uses them.
                paciente.Documentos.ForEach(doc => doc.Value = doc.Value.Replace(".", ""));
                foreach (var doc in paciente.Documentos)
                {
                    // Any stored patient with the same value and type aborts the create; the
                    // message names the type and value that clashed. These searches run before
                    // BeginTransaction.
                    if (patientRepo.Search(doc.Value, doc.Type).Any())
                    {
                        throw new BusinessException($"{Textos.DocumentoYaExiste}: {doc.Type} {doc.Value}");
                    }
                }
            }

            // From here to CommitTransaction every write shares one transaction on _dbContext.
            _dbContext.BeginTransaction();

            // A null SystemID is replaced with AppConfig's AppName, so the person is always
            // created with a system name.
            personRepo.Create(paciente, SystemID ?? AppConfig.Instance.AppName);
            // The personal-data act built next reads paciente.EntRoleID for its participation, so
            // the person and entity-role inserts come before it.
            entityRoleRepo.Insert(paciente);

            Act actDatosPersonales = PatientActServices.GetActDatosPersonales(paciente);

            // Links the act to the patient with a PacienteNoFelicitar participation; ActID is
            // copied from the act as it stands before actService.Insert.
            actDatosPersonales.Participation.Add(new Participation { ParticipationType = (int)ParticipationTypes.PacienteNoFelicitar, EntRoleID = paciente.EntRoleID, ActID = actDatosPersonales.ActID });

            // The modifying user is recorded only when usuario has a value; without it the act
            // carries just the patient participation.
            if (usuario.HasValue)
            {
                actDatosPersonales.Participation.Add(new Participation { ParticipationType = (int)ParticipationTypes.UltimoUsuarioModificoRegistro, EntRoleID = usuario.Value, ActID = actDatosPersonales.ActID });
            }

            actService.Insert(actDatosPersonales);

            // Copies the act's XML, ID and last-update time back onto the patient, so the caller
            // holds the stored values once Create returns.
            paciente.XMLData = actDatosPersonales.XMLData;
            paciente.ActID = actDatosPersonales.ActID;
            paciente.FechaActoDatos = actDatosPersonales.LastUpdateDT;

            PatientRelationsService patientRelationsService = new PatientRelationsService(_dbContext);
            // The relations returned here are the ones that get affiliate-number keys in the loop
            // below.
            var pacCobRels = patientRelationsService.CreatePacienteCoberturaRelations(paciente);

            // Generic keys are written only when GetTable returns more than zero for the
            // generic-key table; otherwise the patient is committed without document or coverage
            // keys.
            if (new TableIO(_dbContext.Connection, _dbContext.Transaction).GetTable(GenericKeyIO._tableName) > 0)
            {
                GenericKeyServices genericKeyService = new GenericKeyServices(_dbContext);
                // Document keys take the act's ActDateFrom as their start date.
                genericKeyService.CreateEntityRoleKeys(paciente, paciente.Documentos, GenericKey.KeyPrefix.Documento, actDatosPersonales.ActDateFrom);
                foreach (var pacCobRel in pacCobRels)
                {
                    // Each new patient–coverage relation gets a Cobertura-prefixed key of type
                    // "NroAfiliado" whose value is that relation's ExternalID, dated like the
                    // document keys.
                    genericKeyService.CreateEntityRelationKey(pacCobRel, new GenericIdentifier { Type = "NroAfiliado", Value = pacCobRel.ExternalID }, GenericKey.KeyPrefix.Cobertura, actDatosPersonales.ActDateFrom);
                }
            }

            _dbContext.CommitTransaction();
        }

        /// <summary>
        /// Same steps and order as Create; only the person insert is awaited, and every later step
        /// runs synchronously on the same context and transaction.
        /// </summary>
        public async Task CreateAsincrono(Paciente paciente, string SystemID = null, int? usuario = null)
        {
            if (paciente == null)
            {
                throw new ArgumentNullException(nameof(paciente));
            }

            LimpiarDatosVacios(paciente);

            CheckCoberturas(paciente);

            PatientDocumentsCheckDuplicates(paciente);

            CompletaEntityIDCoberturas(paciente);

            var personRepo = new PersonRepository(_dbContext);
            var entityRoleRepo = new EntityRoleRepository<EntityRole>(_dbContext);
            var actService = new ActService(_dbContext, null);
            var patientRepo = new PatientRepository(_dbContext);

            if (paciente.Documentos?.Any() == true)
            {
                paciente.Documentos.ForEach(doc => doc.Value = doc.Value.Replace(".", ""));
                foreach (var doc in paciente.Documentos)
                {
                    if (patientRepo.Search(doc.Value, doc.Type).Any())
                    {
                        throw new BusinessException($"{Textos.DocumentoYaExiste}: {doc.Type} {doc.Value}");
                    }
                }
            }

            _dbContext.BeginTransaction();

            // The only awaited write; the entity-role insert that follows relies on it having
            // finished, which the await ensures.
            await personRepo.CreateAsincrono(paciente, SystemID ?? AppConfig.Instance.AppName);
            entityRoleRepo.Insert(paciente);

            Act actDatosPersonales = PatientActServices.GetActDatosPersonales(paciente);

            actDatosPersonales.Participation.Add(new Participation { ParticipationType = (int)ParticipationTypes.PacienteNoFelicitar, EntRoleID = paciente.EntRoleID, ActID = actDatosPersonales.ActID });

            if (usuario.HasValue)
            {
                actDatosPersonales.Participation.Add(new Participation { ParticipationType = (int)ParticipationTypes.UltimoUsuarioModificoRegistro, EntRoleID = usuario.Value, ActID = actDatosPersonales.ActID });
            }

            actService.Insert(actDatosPersonales);

            paciente.XMLData = actDatosPersonales.XMLData;
            paciente.ActID = actDatosPersonales.ActID;
            paciente.FechaActoDatos = actDatosPersonales.LastUpdateDT;

            PatientRelationsService patientRelationsService = new PatientRelationsService(_dbContext);
            var pacCobRels = patientRelationsService.CreatePacienteCoberturaRelations(paciente);

            if (new TableIO(_dbContext.Connection, _dbContext.Transaction).GetTable(GenericKeyIO._tableName) > 0)
            {
                GenericKeyServices genericKeyService = new GenericKeyServices(_dbContext);
                genericKeyService.CreateEntityRoleKeys(paciente, paciente.Documentos, GenericKey.KeyPrefix.Documento, actDatosPersonales.ActDateFrom);
                foreach (var pacCobRel in pacCobRels)
                {
                    genericKeyService.CreateEntityRelationKey(pacCobRel, new GenericIdentifier { Type = "NroAfiliado", Value = pacCobRel.ExternalID }, GenericKey.KeyPrefix.Cobertura, actDatosPersonales.ActDateFrom);
                }
            }

            _dbContext.CommitTransaction();
        }

        /// <summary>
        /// Updates a stored patient, identified by EntRoleID (must be 1 or more). The stored copy
        /// is read inside the transaction and compared with the incoming one, and only the parts
        /// that differ are written; when the two are Equal the transaction is committed with no
        /// writes. useCollate is passed only to the coverage-relation update.
        /// </summary>
        public void Update(Paciente paciente, string SystemID = null, int? usuario = null, bool useCollate = false)
        {
            if (paciente == null)
            {
                throw new ArgumentNullException(nameof(paciente));
            }

            if (paciente.EntRoleID < 1)
            {
                throw new ArgumentException(Textos.ParametrosIncorrectos + ":EntRoleID");
            }

            LimpiarDatosVacios(paciente);

            CheckCoberturas(paciente);

            PatientDocumentsCheckDuplicates(paciente);

            CompletaEntityIDCoberturas(paciente);

            // Opened before the stored copy is read, so the comparison and every write below
            // happen in the same transaction.
            _dbContext.BeginTransaction();

            var personRepo = new PersonRepository(_dbContext);
            var patientRepo = new PatientRepository(_dbContext);
            var actService = new ActService(_dbContext, null);
            var entityRoleRepo = new EntityRoleRepository<EntityRole>(_dbContext);
            var pacienteDB = patientRepo.GetConDatosPers(paciente.EntRoleID);
            // The stored copy goes through the same EntityID completion as the incoming patient,
            // so both sides are prepared the same way before Equals compares them.
            CompletaEntityIDCoberturas(pacienteDB);
            if (!(pacienteDB.Equals(paciente)))
            {
                // Only the first document of each side is compared. If the stored patient has
                // none, docViejo is null and any incoming first document counts as changed and is
                // searched for.
                var docNuevo = paciente.Documentos?.FirstOrDefault();
                var docViejo = pacienteDB.Documentos?.FirstOrDefault();
                if ((docNuevo != null) && ((docNuevo.Type != docViejo?.Type) || (docNuevo.Value != docViejo?.Value)))
                {
                    // Matches that belong to this same EntRoleID are ignored, so keeping one's own
                    // document is not a clash. On a clash the transaction is rolled back before
                    // the exception is thrown.
                    if (patientRepo.Search(docNuevo.Value, docNuevo.Type).Where(p => p.EntRoleID != paciente.EntRoleID).Any())
                    {
                        _dbContext.RollbackTransaction();
                        throw new BusinessException(Textos.DocumentoYaExiste);
                    }
                }
                // The person row is rewritten only when IgualPersona reports a difference.
                if (!pacienteDB.IgualPersona(paciente))
                {
                    personRepo.Update(paciente);
                }
                // The entity role is rewritten only when RoleID changed.
                if (paciente.RoleID != pacienteDB.RoleID) //Diferencias en EntityRoles (FKs)
                    entityRoleRepo.Update(paciente);

                // A new personal-data act, the relation update and the key update all happen only
                // when IgualesDatosPersonales reports a difference; otherwise only the person or
                // role writes above apply.
                if (!(pacienteDB.IgualesDatosPersonales(paciente)))
                {
                    Act actDatosPersonales = PatientActServices.GetActDatosPersonales(paciente);
                    actDatosPersonales.Participation.Add(new Participation { ParticipationType = (int)ParticipationTypes.PacienteNoFelicitar, EntRoleID = paciente.EntRoleID, ActID = actDatosPersonales.ActID });
                    if (usuario.HasValue)
                    {
                        actDatosPersonales.Participation.Add(new Participation { ParticipationType = (int)ParticipationTypes.UltimoUsuarioModificoRegistro, EntRoleID = usuario.Value, ActID = actDatosPersonales.ActID });
                    }
                    // Unlike Create, the insert is given the stored act's ActID alongside the new
                    // act.
                    actService.Insert(actDatosPersonales, pacienteDB.ActID);

                    // Actualizar EntityRelations
                    PatientRelationsService patientRelationsService = new PatientRelationsService(_dbContext);

                    // The result splits relations into Altas, Modificaciones and Bajas, which
                    // UpdatePatientRelationsGenericKeys turns into key creates, updates and
                    // deletes.
                    var updatedPacienteCoberturaRelations = patientRelationsService.UpdatePacienteCoberturaRelations(paciente, useCollate: useCollate);

                    if (new TableIO(_dbContext.Connection, _dbContext.Transaction).GetTable(GenericKeyIO._tableName) > 0)
                    {
                        GenericKeyServices genericKeyService = new GenericKeyServices(_dbContext);
                        // Keys written on update are dated with the act's LastUpdateDT, whereas
                        // Create dates them with ActDateFrom.
                        genericKeyService.UpdateEntityRoleKeys(paciente, paciente.Documentos, GenericKey.KeyPrefix.Documento, actDatosPersonales.LastUpdateDT);

                        UpdatePatientRelationsGenericKeys(genericKeyService, updatedPacienteCoberturaRelations, actDatosPersonales.LastUpdateDT);
                    }
                }
            }
            _dbContext.CommitTransaction();
        }

        public void UpdateCobertura(Paciente paciente, string SystemID = null, int? usuario = null)
        {
        }

        /// <summary>
        /// Normalizes a patient before validation and storage. Most string fields go from "" to
        /// null with IsNullOrEmpty, so a value of " " is kept as is. The two plain addresses are
        /// dropped when Direccion, CodPos and Localidad are all null, empty or whitespace. A null
        /// address passes through the ?. checks as null and is simply set to null again.
        /// </summary>
        private static void LimpiarDatosVacios(Paciente paciente)
        {
            if (string.IsNullOrWhiteSpace(paciente.DomicilioLaboral?.Direccion)
                && string.IsNullOrWhiteSpace(paciente.DomicilioLaboral?.CodPos)
                && string.IsNullOrWhiteSpace(paciente.DomicilioLaboral?.Localidad))
                paciente.DomicilioLaboral = null;
            if (string.IsNullOrWhiteSpace(paciente.DomicilioParticular?.Direccion)
                && string.IsNullOrWhiteSpace(paciente.DomicilioParticular?.CodPos)
                && string.IsNullOrWhiteSpace(paciente.DomicilioParticular?.Localidad))
                paciente.DomicilioParticular = null;
            if (string.IsNullOrEmpty(paciente.TelefonoCelular))
                paciente.TelefonoCelular = null;
            if (string.IsNullOrEmpty(paciente.TelefonoLaboral))
                paciente.TelefonoLaboral = null;
            if (string.IsNullOrEmpty(paciente.TelefonoParticular))
                paciente.TelefonoParticular = null;
            if (string.IsNullOrEmpty(paciente.Email))
                paciente.Email = null;
            // The one field that goes the other way: a null or empty NroHC becomes "", so it is
            // never null after this method.
            if (string.IsNullOrEmpty(paciente.NroHC))
                paciente.NroHC = "";

            if (string.IsNullOrEmpty(paciente.TelefonoParticularDDD_BR))
                paciente.TelefonoParticularDDD_BR = null;
            if (string.IsNullOrEmpty(paciente.TelefonoParticularNum_BR))
                paciente.TelefonoParticularNum_BR = null;
            if (string.IsNullOrEmpty(paciente.TelefonoCelularDDD_BR))
                paciente.TelefonoCelularDDD_BR = null;
            if (string.IsNullOrEmpty(paciente.TelefonoCelularNum_BR))
                paciente.TelefonoCelularNum_BR = null;
            if (string.IsNullOrEmpty(paciente.TelefonoLaboralDDD_BR))
                paciente.TelefonoLaboralDDD_BR = null;
            if (string.IsNullOrEmpty(paciente.TelefonoLaboralNum_BR))
                paciente.TelefonoLaboralNum_BR = null;
            if (string.IsNullOrEmpty(paciente.DocNroTramite))
                paciente.DocNroTramite = null;

            if (string.IsNullOrEmpty(paciente.HorarioContactoTelefono))
                paciente.HorarioContactoTelefono = null;
            if (string.IsNullOrEmpty(paciente.MailBR))
                paciente.MailBR = null;
            // A null document list is taken as no documents; the comparisons and keys below need a list.
            if (paciente.Documentos == null)
                paciente.Documentos = new List<GenericIdentifier>();

            if (string.IsNullOrEmpty(paciente.OperadoraMatriculaDigito))
                paciente.OperadoraMatriculaDigito = null;
            if (string.IsNullOrEmpty(paciente.Operadora))
                paciente.Operadora = null;
            if (string.IsNullOrEmpty(paciente.Plano))
                paciente.Plano = null;

            if (string.IsNullOrEmpty(paciente.SMSHorarioDesde))
                paciente.SMSHorarioDesde = null;
            if (string.IsNullOrEmpty(paciente.SMSHorarioHasta))
                paciente.SMSHorarioHasta = null;
            if (string.IsNullOrEmpty(paciente.NombreSocial))
                paciente.NombreSocial = null;
            if (string.IsNullOrEmpty(paciente.CPF))
                paciente.CPF = null;
            if (string.IsNullOrEmpty(paciente.RG))
                paciente.RG = null;
            if (string.IsNullOrEmpty(paciente.Nacionalidad))
                paciente.Nacionalidad = null;
            if (string.IsNullOrEmpty(paciente.Pasaporte))
                paciente.Pasaporte = null;

            // A DOMCEP address is dropped only when CEP, LOGRADOURO and NUMERO are all empty; any
            // other fields it holds are not checked, so they are lost with it.
            if (paciente.DomicilioResidencialDOMCEP != null
                && string.IsNullOrEmpty(paciente.DomicilioResidencialDOMCEP.CEP)
                && string.IsNullOrEmpty(paciente.DomicilioResidencialDOMCEP.LOGRADOURO)
                && string.IsNullOrEmpty(paciente.DomicilioResidencialDOMCEP.NUMERO))
                paciente.DomicilioResidencialDOMCEP = null;

            if (string.IsNullOrEmpty(paciente.ContactoNombre))
                paciente.ContactoNombre = null;

            if (string.IsNullOrEmpty(paciente.ComoConocio))
                paciente.ComoConocio = null;
            if (string.IsNullOrEmpty(paciente.ConjugeNombre))
                paciente.ConjugeNombre = null;
            if (string.IsNullOrEmpty(paciente.ConjugeCPF))
                paciente.ConjugeCPF = null;

            if (string.IsNullOrEmpty(paciente.EmpresaNombre))
                paciente.EmpresaNombre = null;
            if (paciente.DomicilioLaboralDOMCEP != null
                && string.IsNullOrEmpty(paciente.DomicilioLaboralDOMCEP.CEP)
                && string.IsNullOrEmpty(paciente.DomicilioLaboralDOMCEP.LOGRADOURO)
                && string.IsNullOrEmpty(paciente.DomicilioLaboralDOMCEP.NUMERO))
                paciente.DomicilioLaboralDOMCEP = null;
            if (string.IsNullOrEmpty(paciente.Detalle))
                paciente.Detalle = null;
            if (string.IsNullOrEmpty(paciente.CondicionesImportantesDet))
                paciente.CondicionesImportantesDet = null;
            if (string.IsNullOrEmpty(paciente.DerechosDeberes))
                paciente.DerechosDeberes = null;
            if (string.IsNullOrEmpty(paciente.DerechosDeberesUsuario))
                paciente.DerechosDeberesUsuario = null;
            if (string.IsNullOrEmpty(paciente.NombreResponsable))
                paciente.NombreResponsable = null;
            if (string.IsNullOrEmpty(paciente.ParentescoResponsable))
                paciente.ParentescoResponsable = null;
            if (string.IsNullOrEmpty(paciente.CPFResponsable))
                paciente.CPFResponsable = null;
            if (string.IsNullOrEmpty(paciente.RGResponsable))
                paciente.RGResponsable = null;
            if (string.IsNullOrEmpty(paciente.NacionalidadResponsable))
                paciente.NacionalidadResponsable = null;
            if (string.IsNullOrEmpty(paciente.PasaporteResponsable))
                paciente.PasaporteResponsable = null;

            if (string.IsNullOrEmpty(paciente.ResponsavelMail))
                paciente.ResponsavelMail = null;

            if (paciente.DomicilioResponsableDOMCEP != null
                && string.IsNullOrEmpty(paciente.DomicilioResponsableDOMCEP.CEP)
                && string.IsNullOrEmpty(paciente.DomicilioResponsableDOMCEP.LOGRADOURO)
                && string.IsNullOrEmpty(paciente.DomicilioResponsableDOMCEP.NUMERO))
                paciente.DomicilioResponsableDOMCEP = null;

            if (string.IsNullOrEmpty(paciente.EstCiv))
                paciente.EstCiv = null;
            if (string.IsNullOrEmpty(paciente.Profesion))
                paciente.Profesion = null;
            if (string.IsNullOrEmpty(paciente.Escolaridad))
                paciente.Escolaridad = null;
        }

        /// <summary>
        /// Applies a relation-update result to generic keys: each Alta gets a new "NroAfiliado"
        /// Cobertura key, each Modificacion has its key updated, and each Baja has all its relation
        /// keys deleted. dateFrom and dateTo are passed unchanged to the create and update calls.
        /// </summary>
        private static void UpdatePatientRelationsGenericKeys(GenericKeyServices genericKeyService, ABMResultado<IEnumerable<EntityRelationExternalID>> updatedPacienteCoberturaRelations, DateTime? dateFrom = null, DateTime? dateTo = null)
        {
            foreach (var alta in updatedPacienteCoberturaRelations.Altas)
            {
                genericKeyService.CreateEntityRelationKey(alta, new GenericIdentifier { Type = "NroAfiliado", Value = alta.ExternalID }, GenericKey.KeyPrefix.Cobertura, dateFrom, dateTo);
            }
            // Modifications whose ExternalID is null or empty are skipped, so their existing keys
            // are left as they were.
            foreach (var modificacion in updatedPacienteCoberturaRelations.Modificaciones.Where(m => !string.IsNullOrEmpty(m.ExternalID)))
            {
                genericKeyService.UpdateEntityRelationKey(modificacion, new GenericIdentifier { Type = "NroAfiliado", Value = modificacion.ExternalID }, GenericKey.KeyPrefix.Cobertura, dateFrom, dateTo);
            }
            foreach (var baja in updatedPacienteCoberturaRelations.Bajas)
            {
                genericKeyService.DeleteEntityRelationKeys(baja);
            }
        }

        /// <summary>
        /// Rejects two documents of the same Type even when their values differ; for example two
        /// entries with the same Type and different numbers fail. Documentos must be non-null,
        /// which LimpiarDatosVacios ensures.
        /// </summary>
        private static void PatientDocumentsCheckDuplicates(Paciente paciente)
        {
            if (paciente.Documentos.GroupBy(d => d.Type).Where(n => n.Count() > 1).Any())
            {
                throw new BusinessException(Textos.DocumentoDuplicado);
            }
        }

        /// <summary>
        /// Coverages without a Financiador are left out of the financier grouping, and those
        /// without a Plan are left out of the plan grouping. Two coverages sharing a Financiador
        /// EntRoleID, or sharing a Plan EntRoleID, are rejected. An empty Coberturas list passes
        /// both checks.
        /// </summary>
        private static void CheckCoberturas(Paciente paciente)
        {
            if (paciente.Coberturas.Where(c => c.Financiador != null).GroupBy(c => c.Financiador?.EntRoleID).Where(f => f.Count() > 1).Any() ||
                paciente.Coberturas.Where(c => c.Plan != null).GroupBy(c => c.Plan?.EntRoleID).Where(f => f.Count() > 1).Any())
            {
                throw new BusinessException(Textos.CoberturaDuplicada);
            }

            // When the setting is on, a coverage with neither a FinanciadorID, a Financiador, a
            // PlanID nor a Plan is rejected; having any one of the four is enough to pass.
            if (AppConfig.Instance.WebfeelSettings.ValidarCoberturaObligatoria)
            {
                if (paciente.Coberturas.Any(c => !c.FinanciadorID.HasValue && c.Financiador == null && !c.PlanID.HasValue && c.Plan == null))
                {
                    throw new BusinessException(Textos.SeDebeEspecificarCobertura);
                }
            }
        }

        /// <summary>
        /// Fills missing EntityIDs from EntRoleIDs, one repository lookup per coverage side. A null
        /// Financiador or Plan yields null for EntRoleID &gt; 0, which is false, so that side is
        /// skipped. An EntityID that is already set is never overwritten.
        /// </summary>
        public void CompletaEntityIDCoberturas(Paciente paciente)
        {
            if (paciente == null)
            {
                throw new ArgumentNullException(nameof(paciente));
            }
            if (paciente.Coberturas == null)
            {
                throw new ArgumentException(Textos.ParametrosIncorrectos + ":Coberturas");
            }

            var entRoleRepo = new EntityRoleRepository<EntityRole>(_dbContext);
            // A missing setting becomes an empty list, so Contains below works with no exclusions;
            // plans listed there keep a blank EntityID.
            var excludedPlanesEntRoleIds = AppConfig.Instance.WebfeelSettings.ExcludedPlanesEntRoleIDs ?? new List<int>();
            foreach (var cob in paciente.Coberturas)
            {
                if (cob.Financiador?.EntRoleID > 0 && string.IsNullOrWhiteSpace(cob.Financiador.EntityID))
                {
                    cob.Financiador.EntityID = entRoleRepo.GetEntityID(cob.Financiador.EntRoleID);
                }
                if (cob.Plan?.EntRoleID > 0 && string.IsNullOrWhiteSpace(cob.Plan.EntityID) && !excludedPlanesEntRoleIds.Contains(cob.Plan.EntRoleID))
                {
                    cob.Plan.EntityID = entRoleRepo.GetEntityID(cob.Plan.EntRoleID);
                }
            }
        }

        /// <summary>
        /// The reverse of CompletaEntityIDCoberturas: where an EntityID is present and EntRoleID is
        /// 0, the EntRoleID is looked up by role (Cobertura for the financier, Plan for the plan).
        /// Only 0 counts as missing, so a negative EntRoleID is left as it is.
        /// </summary>
        public void CompletarEntRoleIDCoberturas(Paciente paciente)
        {
            if (paciente == null)
            {
                throw new ArgumentNullException(nameof(paciente));
            }
            if (paciente.Coberturas == null)
            {
                throw new ArgumentException(Textos.ParametrosIncorrectos + ":Coberturas");
            }

            var entRoleRepo = new EntityRoleRepository<EntityRole>(_dbContext);
            foreach (var cob in paciente.Coberturas)
            {
                if (!string.IsNullOrWhiteSpace(cob.Financiador?.EntityID) && (cob.Financiador?.EntRoleID ?? 0) == 0)
                {
                    cob.Financiador.EntRoleID = entRoleRepo.GetEntRoleID(Roles.Cobertura, cob.Financiador.EntityID);
                }
                if (!string.IsNullOrWhiteSpace(cob.Plan?.EntityID) && (cob.Plan?.EntRoleID ?? 0) == 0)
                {
                    cob.Plan.EntRoleID = entRoleRepo.GetEntRoleID(Roles.Plan, cob.Plan.EntityID);
                }
            }
        }

        /// <summary>
        /// Rebuilds document and coverage keys for the batch of patients
        /// GetPacientesConDocumentoValido returns for desdeEntRoleID and cantidad. All reads happen
        /// first: financiers, plans, existing keys and relations are each fetched once and indexed
        /// in memory. The updates then run in one transaction. Progress text goes to actualizaUI
        /// when one is given, and the EntRoleIDs processed are returned in loop order.
        /// </summary>
        public IEnumerable<int> UpdateGenericKeysDocumentoPaciente(int desdeEntRoleID, int cantidad, Action<string> actualizaUI = null)
        {
            var sw = new Stopwatch();
            List<int> updatedPacientes = new List<int>();
            var pacienteIO = new PacienteIO(_dbContext.Connection, AppConfig.Instance.DatosPersonalesXmlPaths, _dbContext.Transaction);
            var entRoleRepo = new EntityRoleRepository<EntityRole>(_dbContext);
            // Financiers and plans are loaded in full once and keyed by EntRoleID, so the
            // per-patient loop below does no lookups against the database.
            var financiadores = entRoleRepo.GetAll(Roles.Cobertura, "DENOMINACION").ToDictionary(c => c.EntRoleID);
            var planes = entRoleRepo.GetAll(Roles.Plan, "PLAN").ToDictionary(p => p.EntRoleID);

            actualizaUI?.Invoke("\r\nBuscando pacientes...\r\n");
            sw.Start();
            var pacientes = pacienteIO.GetPacientesConDocumentoValido(AppConfig.Instance.DatosPersonalesXmlPaths.TipoDoc, AppConfig.Instance.DatosPersonalesXmlPaths.NroDoc, desdeEntRoleID, cantidad);
            // Only the first coverage of each patient is completed, and its EntityID is replaced
            // whenever its EntRoleID is in the dictionary, even if an EntityID was already set.
            foreach (var pac in pacientes)
            {
                PatientActServices.ParseXMLDatosPersonales(pac);
                var cobertura = pac.Coberturas?.FirstOrDefault();
                if (cobertura != null)
                {
                    //Hay situacion en la que viene el entRoleID pero no viene el entityID de un planFinanciador
                    if (cobertura.Financiador != null && financiadores.ContainsKey(cobertura.Financiador.EntRoleID))
                    {
                        cobertura.Financiador.EntityID = financiadores[cobertura.Financiador.EntRoleID].EntityID;
                    }
                    if (cobertura.Plan != null && planes.ContainsKey(cobertura.Plan.EntRoleID))
                    {
                        cobertura.Plan.EntityID = planes[cobertura.Plan.EntRoleID].EntityID;
                    }
                }
            }
            sw.Stop();
            // The "c" format prints the elapsed time as a constant TimeSpan string such as
            // 00:00:01.2345678.
            actualizaUI?.Invoke($"Encontrados {pacientes.Count()} pacientes. Tiempo transcurrido: {sw.Elapsed.ToString("c", CultureInfo.CurrentCulture)}.\r\n");
            sw.Restart();

            var genericKeyRepo = new GenericKeysRepository(_dbContext);
            var allKeys = genericKeyRepo.GetByEntityRoles(pacientes);
            // Existing keys are grouped by TargetId; the loop below looks them up by the patient's
            // EntRoleID written with invariant culture, so EntRoleID 1234 matches TargetId "1234".
            var genKeyIndex = new Dictionary<string, List<GenericKey>>();
            foreach (var key in allKeys)
            {
                if (!genKeyIndex.ContainsKey(key.TargetId))
                    genKeyIndex.Add(key.TargetId, new List<GenericKey> { key });
                else
                    genKeyIndex[key.TargetId].Add(key);
            }
            sw.Stop();
            actualizaUI?.Invoke($"Encontradas {genKeyIndex.Count} claves. Tiempo transcurrido: {sw.Elapsed.ToString("c", CultureInfo.CurrentCulture)}.\r\n");

            var entityRelationRepo = new EntityRelationRepository(_dbContext);
            // Relations are fetched once for all patient EntityIDs; the PacientePlan and
            // PacienteCobertura types are picked out below.
            var relations = entityRelationRepo.GetManyExternalIDs(
                null,
                new List<int> { (int)Roles.Cobertura, (int)Roles.Plan },
                pacientes.Select(p => p.EntityID),
                null,
                new List<int> { (int)Roles.Paciente, (int)Roles.PacienteTemporario },
                null,
                null,
                null,
                "ExternalID",
                "ExternalIDType");
            // Only PacienteCobertura and PacientePlan relations are indexed, keyed by
            // EntityRelatedID, which the loop matches against each patient's EntityID.
            var relIndex = new Dictionary<string, List<EntityRelationExternalID>>();
            foreach (var r in relations.Where(r => r.RelationType == RelationTypes.PacienteCobertura || r.RelationType == RelationTypes.PacientePlan))
            {
                if (!relIndex.ContainsKey(r.EntityRelatedID))
                    relIndex.Add(r.EntityRelatedID, new List<EntityRelationExternalID> { r });
                else
                    relIndex[r.EntityRelatedID].Add(r);
            }

            // The transaction opens only after every read, and all updates for the batch are
            // committed together at the end.
            _dbContext.BeginTransaction();
            var genericKeyService = new GenericKeyServices(_dbContext);
            var patientRelationsService = new PatientRelationsService(_dbContext);

            sw.Restart();
            foreach (var paciente in pacientes)
            {
                // A patient with no stored keys gets an empty list rather than none, so the key
                // service still receives an explicit set of existing keys.
                var docKeys = genKeyIndex.ContainsKey(paciente.EntRoleID.ToString(CultureInfo.InvariantCulture)) ? genKeyIndex[paciente.EntRoleID.ToString(CultureInfo.InvariantCulture)] : new List<GenericKey>();
                genericKeyService.UpdateEntityRoleKeys(paciente, paciente.Documentos, GenericKey.KeyPrefix.Documento, paciente.FechaActoDatos, genericKeys: docKeys);

                var pacienteRelations = relIndex.ContainsKey(paciente.EntityID) ? relIndex[paciente.EntityID] : new List<EntityRelationExternalID>();
                // The prefetched relations for this patient are passed in split by relation type;
                // a patient with none gets empty sequences.
                var pacienteRelationKeysUpdated = patientRelationsService.UpdatePacienteCoberturaRelations(paciente, pacienteRelations.Where(r => r.RelationType == RelationTypes.PacienteCobertura), pacienteRelations.Where(r => r.RelationType == RelationTypes.PacientePlan));
                // Keys are dated with the patient's own FechaActoDatos, which comes from the
                // patient rows fetched above.
                UpdatePatientRelationsGenericKeys(genericKeyService, pacienteRelationKeysUpdated, paciente.FechaActoDatos);

                updatedPacientes.Add(paciente.EntRoleID);
            }
            sw.Stop();

            _dbContext.CommitTransaction();
            // sw was restarted just before the loop, so this time covers only the update loop, not
            // the reads before it.
            actualizaUI?.Invoke($"Actualización completada. Tiempo transcurrido: {sw.Elapsed.ToString("c", CultureInfo.CurrentCulture)}.\r\n");
            return updatedPacientes;
        }

        /// <summary>
        /// Returns the latest act of ActTypeID for the given patient ID, searched across the
        /// Paciente and Prepaga roles, reduced to an ActDTO; returns null when there is none. The
        /// act's ActType must be loaded, since its ID and description are read.
        /// </summary>
        public ActDTO GetLatestDS(int paciente, int ActTypeID)
        {
            var act = new WebfeelRepository(_dbContext).Acts.GetLatestActFromSecuence(paciente, new List<int> { (int)Roles.Paciente, (int)Roles.Prepaga }, ActTypeID);
            if (act != null)
                return new ActDTO { ActID = act.ActID, LastUpdateDT = act.LastUpdateDT, ActTypeID = act.ActType.ActTypeID, ActTypeDesc = act.ActType.ActTypeDesc };
            return null;
        }

        /// <summary>
        /// Merges pacienteNuevo into pacienteExistente. String fields are copied only when
        /// non-empty, while DOB is always copied, even a default value. Documentos and Coberturas
        /// replace the old lists whole when non-null. OSERID and PlanERID come from the first new
        /// coverage, so an empty coverage list sets both to null.
        /// </summary>
        public void AsignarNuevosParametros(Paciente pacienteExistente, Paciente pacienteNuevo)
        {
            if (!String.IsNullOrEmpty(pacienteNuevo.Names))
                pacienteExistente.Names = pacienteNuevo.Names;
            if (!String.IsNullOrEmpty(pacienteNuevo.SurNames))
                pacienteExistente.SurNames = pacienteNuevo.SurNames;
            pacienteExistente.DOB = pacienteNuevo.DOB;
            if (!String.IsNullOrEmpty(pacienteNuevo.Sexo))
                pacienteExistente.Sexo = pacienteNuevo.Sexo;
            if (pacienteNuevo.Documentos != null)
                pacienteExistente.Documentos = pacienteNuevo.Documentos;
            if (!String.IsNullOrEmpty(pacienteNuevo.Email))
                pacienteExistente.Email = pacienteNuevo.Email;
            if (!String.IsNullOrEmpty(pacienteNuevo.TelefonoCelular))
                pacienteExistente.TelefonoCelular = pacienteNuevo.TelefonoCelular;
            if (!String.IsNullOrEmpty(pacienteNuevo.TelefonoParticular))
                pacienteExistente.TelefonoParticular = pacienteNuevo.TelefonoParticular;
            if (pacienteNuevo.Coberturas != null)
            {
                pacienteExistente.Coberturas = pacienteNuevo.Coberturas;
                pacienteExistente.OSERID = pacienteNuevo.Coberturas.FirstOrDefault()?.FinanciadorID;
                pacienteExistente.PlanERID = pacienteNuevo.Coberturas.FirstOrDefault()?.PlanID;
            }
        }

        /// <summary>
        /// Rewrites only the person row of an IPerson in its own transaction, with no act, role or
        /// relation changes; an empty EntityID is rejected.
        /// </summary>
        public void UpdatePerson(IPerson paciente)
        {
            if (paciente == null)
            {
                throw new ArgumentNullException(nameof(paciente));
            }
            if (paciente.EntityID.Length < 1)
            {
                throw new ArgumentException(Textos.ParametrosIncorrectos + ":EntityID");
            }

            _dbContext.BeginTransaction();
            var personRepo = new PersonRepository(_dbContext);
            var patientRepo = new PatientRepository(_dbContext);

            personRepo.Update(paciente);
            _dbContext.CommitTransaction();

        }
        /// <summary>
        /// Passes straight through to the repository and awaits its result.
        /// </summary>
        public async Task<IEnumerable<PatientPlanInfo>> GetPlanInfoAsync(string Credencial, string CodBeneficiario)
        {
            var patientRepo = new PatientRepository(_dbContext);
            return await patientRepo.GetPlanInfoAsync(Credencial, CodBeneficiario);
        }

        /// <summary>
        /// One static client is shared by every instance and every call, so sends reuse it rather
        /// than creating a client per message.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Envía un SMS a través de un servicio SOAP.
        /// </summary>
        /// <param name="telefono">Número destino.</param>
        /// <param name="mensaje">Texto del SMS.</param>
        /// <returns>true si fue exitoso, false si falló.</returns>
        public async Task<bool> EnviarSms(string telefono, string mensaje)
        {
            //Escapar para evitar inyección de código en el XML
            string telefonoEscapado = SecurityElement.Escape(telefono);
            // Escape replaces <, >, &, " and ' with XML entities, so a message "a<b" is sent as
            // "a&lt;b" inside dsSMS.
            string mensajeEscapado = SecurityElement.Escape(mensaje);
            // Read from configuration on every call, so a changed setting applies to the next
            // send.
            string url = AppConfig.Instance.WebfeelSettings.SmsServiceUrl;

            //Sobre SOAP
            string soap = $@"<?xml version=""1.0"" encoding=""utf-8""?>
            <soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
              <soap:Body>
                <SendSMS xmlns=""http://tempuri.org/"">
                  <cdOperIncl>001</cdOperIncl>
                  <nrTelefone>{telefonoEscapado}</nrTelefone>
                  <dsSMS>{mensajeEscapado}</dsSMS>
                </SendSMS>
              </soap:Body>
            </soap:Envelope>";

            try
            {
                // The envelope is posted as UTF-8 with content type text/xml.
                var content = new StringContent(soap, Encoding.UTF8, "text/xml");
                // The SOAPAction value keeps its surrounding double quotes as part of the header
                // value.
                content.Headers.Add("SOAPAction", "\"http://tempuri.org/SendSMS\"");

                HttpResponseMessage response = await _httpClient.PostAsync(url, content);

                // Any non-success status returns false without reading the body.
                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }

                string xmlResponse = await response.Content.ReadAsStringAsync();

                //Parseo el XML
                XDocument xdoc = XDocument.Parse(xmlResponse);
                // The result element is looked up in the same namespace the request uses for
                // SendSMS.
                XNamespace ns = "http://tempuri.org/";

                // Descendants searches at any depth, so the result is found wherever it sits
                // inside the Body; the first match wins.
                var resultElement = xdoc.Descendants(ns + "SendSMSResult").FirstOrDefault();

                // A reply without a SendSMSResult element yields null here, which the comparison
                // below turns into false.
                string resultado = resultElement?.Value;

                // Only the text "true", in any letter case such as "True" or "TRUE", counts as
                // success; any other value returns false.
                return string.Equals(resultado, "true", StringComparison.OrdinalIgnoreCase);
            }
            catch (HttpRequestException)
            {
                // Network and protocol failures from PostAsync or reading the body become false;
                // exception types not caught here, such as a timeout's TaskCanceledException,
                // reach the caller.
                return false;
            }
            catch (XmlException)
            {
                // A body that is not well-formed XML also becomes false instead of an exception.
                return false;
            }
        }
    }
}
