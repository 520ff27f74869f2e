/*
 * Adapts the external-integration factory to a setup with no outside system connected. Its
 * connection getters return null. The services it hands out either answer with fixed values or
 * work only against the local database. Two classes do real work. The bonus service writes a
 * pre-invoice header and its line items for an appointment inside one transaction. The company
 * service maps user aliases to company IDs through a static cache shared by all instances, and
 * rebuilds that cache once it is more than a minute old.
 */
using Dapper;
using log4net;
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.ExternalIO.Services;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Repositories.Turnos;
using Zenmevo.ValdeRix.Services;
using Zenmevo.ValdeRix.Services.Turnos;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.IO.Facturacion;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Facturacion;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Turnos.DTOs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Zenmevo.ValdeRix.ExternalIO
{
    /// <summary>
    /// Every GetExternalConnection overload returns null whatever argument it gets, so code working
    /// through this factory never receives an outside connection.
    /// </summary>
    public class NoExternalIO : ExternalIOFactory
    {
        public override NormasOperativasExternalIO GetNormasOperativasExternalIO(IDbConnection connection)
        {
            // The connection is stored by the base class, but NormasOperativasURL in the returned
            // object ignores it and returns null.
            return new NormasOperativasNoExternalIO(connection);
        }

        public override PacientesExternalIO GetPacientesExternalIO(IDbConnection connection)
        {
            throw new NotImplementedException();
        }

        public override TurnosExternalIO GetTurnosExternalIO(IDbConnection connection)
        {
            throw new NotImplementedException();
        }

        public override AgendaExternalIO GetAgendaExternalIO(IDbConnection connection)
        {
            throw new NotImplementedException();
        }

        public override IDbConnection GetExternalConnection()
        {
            return null;
        }

        public override IDbConnection GetExternalConnection(Empresa empresa)
        {
            return null;
        }

        public override IDbConnection GetExternalConnection(string connectionString)
        {
            return null;
        }

        public override PacientesExternalServices GetPacientesExternalServices(DBContext webfeelDbContext)
        {
            // The DBContext is only kept by the base class; none of the returned service's methods
            // read it.
            return new PacientesExternalServicesNoExternalIO(webfeelDbContext);
        }

        public override TurnosExternalServices GetTurnosExternalServices(DBContext webfeelDbContext)
        {
            return new TurnosExternalServicesNoExternalIO(webfeelDbContext);
        }

        public override ExternalIO.Services.AgendablesExternalServices GetAgendablesExternalServices(DBContext webfeelDbContext)
        {
            throw new NotImplementedException();
        }

        public override MappingServices GetMappingServices()
        {
            throw new NotImplementedException();
        }

        public override EmpresaServices GetEmpresaServices(DBContext webfeelDbContext)
        {
            // The returned service uses this context only through its base class; its cache
            // refresh opens its own DBContext instead.
            return new EmpresaServicesNoExternalIO(webfeelDbContext);
        }

        public override BonosExternalService GetBonosExternalService(IDbConnection connection)
        {
            // The connection argument is dropped; EnviarBonoFromPrestacion obtains its own
            // connection from AppConfig.
            return new BonosExternalServiceNoExternalIO();
        }

        public override CopagoExternalService GetCopagoExternalService(IDbConnection connection)
        {
            return new CopagoExternalServiceNoExternalIO();
        }

        public override AutorizacionExternalService GetAutorizacionExternalService(IDbConnection connection)
        {
            return new AutorizacionExternalServiceNoExternalIO();
        }

        public override AgendaExternalServices GetAgendaExternalServices(DBContext webfeelDbContext)
        {
            throw new NotImplementedException();
        }

        public override ImpuestosExternalServices GetImpuestosExternalServices(DBContext webfeelDbContext)
        {
            throw new NotImplementedException();
        }

        public override EspecialidadExternalServices GetEspecialidadExternalServices(DBContext webfeelDbContext)
        {
            throw new NotImplementedException();
        }

        public override RecetaExternalServices GetRecetaExternalServices(DBContext webfeelDbContext)
        {
            // Callers of this method receive null rather than a service object.
            return null;
        }

        public override SedesExternalServices GetSedesExternalServices(DBContext webfeelDbContext)
        {
            throw new NotImplementedException();
        }

        public override ExternalIO.Services.CoberturasExternalServices GetCoberturasExternalServices(DBContext webfeelDbContext)
        {
            throw new NotImplementedException();
        }
    }

    public class AgendaExternalServicesNoExternalIO : AgendaExternalServices
    {
        public AgendaExternalServicesNoExternalIO(DBContext webfeelDbContext) : base(webfeelDbContext)
        {
        }

        public override IExternalAgenda ConvertAgenda(Esquema esquema, string empresaID)
        {
            throw new NotImplementedException();
        }

        public override IExternalReceso ConvertirReceso(int agendaID, DateTime desde, DateTime? hasta, string motivo, string clave, string empresaID)
        {
            throw new NotImplementedException();
        }

        public override IEnumerable<Receso> ConvertirReceso(IEnumerable<IExternalReceso> recesos)
        {
            throw new NotImplementedException();
        }

        public override IEnumerable<Agenda> Get(Empresa empresa = null, Agendable agendable = null)
        {
            throw new NotImplementedException();
        }
    }

    public class AutorizacionExternalServiceNoExternalIO : AutorizacionExternalService
    {
        /// <summary>
        /// Fixed answer that does not depend on configuration or on any database state.
        /// </summary>
        public override bool AppGeneraAutorizaciones()
        {
            return false;
        }
    }

    public class BonosExternalServiceNoExternalIO : BonosExternalService
    {
        public override bool AppGeneraBono()
        {
            return false;
        }

        public override bool EstaPrestacionEnviaBono(CitaPrestacion prestacion,int? especialidadID = null, string codServicio = null, string condicionIva = null)
        {
            throw new NotImplementedException();
        }

        public override IExternalBono EnviarBonoFromCita(ExternalTurno cita, string condicionIva, string codAutorizacion, string nroTicket, string codServicio, Empresa empresa)
        {
            throw new NotImplementedException();
        }

        public override IExternalBono EnviarBonoFromCitaPorPrestacion(ExternalTurno cita, string condicionIva, string codAutorizacion, string nroTicket, string codServicio, Empresa empresa, string PrestacionId, string cantidad, string prestadorEntityID, string IvaPaciente, string CuitCuil)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Builds or rebuilds the pre-invoice for the appointment behind the given CitaPrestacion.
        /// It reads the reception queue entry by cita.ID and writes a PreFacturaDw header carrying
        /// patient XML and the coverage and plan of the first service. It then writes one
        /// PrestacionFacturaDw line per service of the appointment, all in one transaction. It
        /// returns null even on success.
        /// </summary>
        public override IExternalBono EnviarBonoFromPrestacion(CitaPrestacion cita, string condicionIva, string codAutorizacion, string nroTicket, string codServicio)
        {
            // This is a fresh connection from AppConfig, not one passed to the factory; it is
            // opened here and closed in the finally block on every path.
            IDbConnection dbConn = AppConfig.Instance.GetConnection();
            try
            {
            dbConn.Open();
            // Only the objects built below with dbConn and tx write inside this transaction: the
            // pre-invoice IO, the reception queue IO and the line-item IO. The repositories are
            // built on the separate DBContext.
            IDbTransaction tx = dbConn.BeginTransaction();
            using (DBContext context = new DBContext())
            {

            PreFacturaDwIO preFacturaDwIO = new PreFacturaDwIO(dbConn, tx);
            PrestacionesRepository prestacionesRepository = new PrestacionesRepository(context);
            CopagoService copagoService = new CopagoService(context);
            PatientRepository patientRepository = new PatientRepository(context);
            RecepcionColaIO recepcionColaIO = new RecepcionColaIO(dbConn, tx);
            PrestacionFacturaDwIO prestacionFacturaDw = new PrestacionFacturaDwIO(dbConn, tx);
            CoberturasRepository coberturasRepository = new CoberturasRepository(context, "DENOMINACION");
            CitasRepository citasRepository = new CitasRepository(context);
            // The queue entry is looked up by cita.ID, and everything else comes from it: the
            // patient, the appointment ID, the site and the appointment's services.
            RecepcionColaItem recepcion = recepcionColaIO.Get(cita.ID);
            // First() further down throws when this list is empty, which ends the method before
            // the commit.
            List<CitaPrestacion> prestaciones = recepcion.Cita.Prestaciones.ToList();

            // IdPaciente.Value throws when the queue entry has no patient.
            Paciente paciente = patientRepository.GetConDatosPers(recepcion.IdPaciente.Value);
            XElement XMLPaciente = new XElement("Paciente");
            // Only the first identity document is written; a patient with no documents gets Tipo
            // and Numero of "0".
            XElement XMLDocumento = new XElement("Documento",
            new XElement("Tipo", paciente.Documentos.Count > 0 ? paciente.Documentos.First().Type : "0"),
           new XElement("Numero", paciente.Documentos.Count > 0 ? paciente.Documentos.First().Value : "0")
            );

            // A missing home address becomes empty Domicilio and Localidad elements instead of a
            // null dereference.
            XMLPaciente.Add(
            new XElement("ID", paciente.EntRoleID),
            new XElement("Nombre", paciente.Names),
            new XElement("Apellido", paciente.SurNames),
            new XElement("Domicilio", paciente.DomicilioParticular == null ? "" : paciente.DomicilioParticular.Direccion),
            new XElement("Localidad", paciente.DomicilioParticular == null ? "" : paciente.DomicilioParticular.Localidad),
            new XElement("Telefono", paciente.TelefonoCelular),
            new XElement("DOB", paciente.DOB),
            new XElement("Sexo", paciente.Sexo),
           XMLDocumento
            );

            XDocument xmlPacienteFactura = new XDocument(
               XMLPaciente);

            bool existeEnPreFactura = false;
            // A header that already exists for this appointment is updated rather than inserted
            // again, so repeated calls leave a single header.
            PreFacturaDw preFacturaDw = preFacturaDwIO.GetByCitaID((int)recepcion.IdCita);
            if (preFacturaDw != null)
            {
                existeEnPreFactura = true;
            }
            // The header object is built fresh either way. Liquidacion and FacturaID start at 0,
            // and Fecha is the current local time as text. NroAfiliado becomes 0 when empty;
            // int.Parse throws on a non-numeric value, which ends the method before the commit.
            preFacturaDw = new PreFacturaDw()
            {
                SedeID = recepcion.IdSede,
                Liquidacion = 0,
                CitaID = (int)recepcion.IdCita,
                FacturaID = 0,
                CoberturaID = prestaciones.First().Cobertura.EntRoleID,
                NroAfiliado = string.IsNullOrEmpty(prestaciones.First().NroAfiliado) ? 0 : int.Parse(prestaciones.First().NroAfiliado),
                PlanID = prestaciones.First().Plan.EntRoleID,
                Fecha = DateTime.Now.ToString(),
                XMLAutorizacion = null,
                XMLPaciente = xmlPacienteFactura.ToString(),
            };

            if (existeEnPreFactura)
            {
                // The old line items for the appointment are deleted so the loop below inserts the
                // full current set once; without this, a repeated call would duplicate them.
                preFacturaDwIO.Update(preFacturaDw);
                prestacionFacturaDw.DeleteFromCitaID(preFacturaDw.CitaID);
            }
            else
            {
                preFacturaDwIO.Insert(preFacturaDw);

            }
            // Services come back grouped by coverage and plan, so each line takes its coverage and
            // plan from its group, not from the header's first service.
            PrestacionesCitaDTO prestacionesCita = citasRepository.GetPrestacionesByCitaId((int)recepcion.IdCita);
            // Coverage IDs in this list bill the whole price to the patient; the list is read once
            // and checked once per group.
            IEnumerable<int> CoberturasInstantaneas = coberturasRepository.GetAllByTipoFacturacion();
            prestacionesCita.PrestacionesGroup.ForEach((PrestacionGroup) =>
            {
                // Example: with a copay price of 150, a group whose coverage is in the list gets
                // ImportePaciente 150 and ImporteCobertura 0; any other group gets
                // ImporteCobertura 150 and ImportePaciente 0.
                bool EsInstantanea = CoberturasInstantaneas.Contains(PrestacionGroup.CoberturaID);
                PrestacionGroup.Prestaciones.ForEach((Prestacion) =>
                {
                    // Blocks on the async repository call to read the service's code and
                    // description for the line.
                    var prestacionDb = prestacionesRepository.Get(Prestacion.EntityID).GetAwaiter().GetResult();
                    // PrecioCopago is converted to decimal through its string form.
                    decimal result = decimal.Parse(Prestacion.PrecioCopago.ToString());

                    // Quantity.Value throws for a service without a quantity; InvoiceExternalID is
                    // 0 on every line.
                    PrestacionFacturaDw PreFacturaDw = new PrestacionFacturaDw()
                    {
                        CoberturaID = PrestacionGroup.CoberturaID,
                        PlanID = PrestacionGroup.PlanID,
                        CitaID = prestacionesCita.CitaID,
                        ImporteCobertura = EsInstantanea ? 0 : result,
                        ImportePaciente = EsInstantanea ? result : 0,
                        Cantidad = Prestacion.Quantity.Value,
                        CodigoPrestacion = prestacionDb.Code,
                        InvoiceExternalID = 0,
                        DescripcionPrestacion = prestacionDb.Description
                    };
                    prestacionFacturaDw.Insert(PreFacturaDw);
                });
            });

            // The writes commit together; on any exception closing the connection below rolls
            // them back.
            tx.Commit();
            // Null is returned after a successful commit; no IExternalBono is built here.
            return null;
            }
            }
            finally
            {
                dbConn.Close();
            }
        }

        public override IExternalBono GetBono(ExternalTurno cita, int NroBono, string NroTicket, int IdTicket, string CodServicio, Empresa empresa)
        {
            throw new NotImplementedException();
        }

        public override void UpdateBono(ExternalTurno cita, int NroBono, string NroTicket, int IdTicket, string CodServicio, decimal copagoImporte, Empresa empresa)
        {
            throw new NotImplementedException();
        }
    }

    public class CopagoExternalServiceNoExternalIO : CopagoExternalService
    {
        public override bool AppManejaCopagos()
        {
            return false;
        }
    }

    public class EmpresaServicesNoExternalIO : EmpresaServices
    {
        /// <summary>
        /// These fields are shared by every instance. The lock guards rebuilding, usuariosEmpresas
        /// maps a user alias to that user's company relations, and actualizado holds when the map
        /// was last built. The starting values of null and MinValue force a build on the first
        /// call.
        /// </summary>
        private static readonly object syncRoot = new object();
        private static Dictionary<string, IEnumerable<EntityRelation>> usuariosEmpresas = null;
        private static DateTime actualizado = DateTime.MinValue;

        public EmpresaServicesNoExternalIO(DBContext webfeelDbContext) : base(webfeelDbContext)
        {
        }

        /// <summary>
        /// Unions the company IDs found by user and by IP, dropping duplicates. Both lookups in
        /// this class return lists, and the IP lookup always returns an empty one, so the result is
        /// the user's companies. The role argument is not used. Errors are logged with the
        /// declaring type's logger and rethrown unchanged.
        /// </summary>
        public override IEnumerable<string> GetEmpresas(string userID, string IPaddress, Role role)
        {
            try
            {
                var byUser = GetEmpresasByUser(userID);
                var byIP = GetEmpresasByIP(IPaddress);

                if (byUser == null)
                {
                    return byUser;
                }

                if (byIP == null)
                {
                    return byIP;
                }

                return byIP.Union(byUser).ToList();
            }
            catch (Exception e)
            {
                LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType).Error("Error buscando empresas", e);
                throw;
            }
        }

        /// <summary>
        /// Returns the EntityID of each cached relation for the user. The result is an empty list
        /// when the ID is blank or has no entry. The cache is keyed by alias, so userID is matched
        /// against Usuario.Alias.
        /// </summary>
        public override IEnumerable<string> GetEmpresasByUser(string userID)
        {
            List<string> empresas = new List<string>();
            if (!String.IsNullOrWhiteSpace(userID))
            {
                EmpresaServicesNoExternalIO.UpdateCache();

                // Reading the field once means ContainsKey and the indexer use the same map, even
                // if another thread publishes a new one in between.
                var mapa = usuariosEmpresas;
                if(mapa.ContainsKey(userID))
                    empresas = mapa[userID].Select(r => r.EntityID).ToList();
            }

            return empresas;
        }

        public override IEnumerable<string> GetEmpresasByIP(string IPaddress)
        {
            return new List<string>();
        }

        public override IEnumerable<string> GetEmpresasByRole(Role role)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Double-checked refresh: the first test skips the lock while the map is fresh, and the
        /// second stops threads that waited on the lock from rebuilding again. Example: for a map
        /// built at 10:00:00, a call at 10:00:40 compares with 09:59:40 and skips, while a call at
        /// 10:01:05 compares with 10:00:05 and rebuilds.
        /// </summary>
        private static void UpdateCache()
        {
            if (usuariosEmpresas == null || actualizado.CompareTo(DateTime.Now.AddMinutes(-1)) < 0)
            {
                lock (EmpresaServicesNoExternalIO.syncRoot)
                {
                    if (usuariosEmpresas == null || actualizado.CompareTo(DateTime.Now.AddMinutes(-1)) < 0)
                    {
                        using (DBContext webfeelContext = new DBContext())
                        {
                            // Both IO objects share the new context's connection and transaction.
                            UsuarioIO usuarioIO = new UsuarioIO(webfeelContext.Connection, webfeelContext.Transaction);
                            EntityRelationIO relationIO = new EntityRelationIO(webfeelContext.Connection, webfeelContext.Transaction);
                            var users = new HashSet<Usuario>(usuarioIO.Get());
                            // Reads relations of type Usuario_permiso_empresa from Roles.Empresa
                            // entities to Roles.Usuario entities, passing the current time as both
                            // date bounds.
                            var relations = relationIO.Get(EntityID: null, RolID: (int)Enums.Roles.Empresa, EntityRelatedID: null, RolRelatedID: (int)Enums.Roles.Usuario, RelationType: "Usuario_permiso_empresa", DateFrom: DateTime.Now, DateTo: DateTime.Now);
                            // The new dictionary is filled first and published whole, so a reader
                            // that skips the lock sees either the old or the new map.
                            var nuevos = new Dictionary<string, IEnumerable<EntityRelation>>();
                            foreach (Usuario usr in users)
                            {
                                // Users without an alias, and users with no matching relation, get
                                // no key, so lookups for them return an empty list.
                                if(usr.Alias!=null)
                                {
                                    var res = relations.Where(r => r.EntityRelatedID == usr.EntityID);

                                    if (res.Any())
                                    {
                                        // Add throws if two users share an alias, which aborts the
                                        // refresh and keeps the previous map in place.
                                        nuevos.Add(usr.Alias, res.ToList());
                                    }
                                }                                
                            }
                            // actualizado is set only after the map is replaced, so a failed read
                            // or a duplicate alias leaves the old timestamp and the next call
                            // tries again.
                            usuariosEmpresas = nuevos;
                            actualizado = DateTime.Now;
                        }
                    }
                }
            }
        }
    }

    public class NormasOperativasNoExternalIO : NormasOperativasExternalIO
    {

        public NormasOperativasNoExternalIO(IDbConnection connection) : base(connection)
        {

        }

        public override string NormasOperativasURL()
        {
            return null;
        }

    }

    public class PacientesExternalServicesNoExternalIO : PacientesExternalServices
    {
        public PacientesExternalServicesNoExternalIO(DBContext webfeelDBContext) : base(webfeelDBContext)
        {
        }

        public override Paciente ConvertFromExternal(ExternalPatient externalPatient)
        {
            throw new NotImplementedException();
        }

        public override ExternalPatient ConvertFromInternal(Paciente patient, string empresaID)
        {
            throw new NotImplementedException();
        }

        public override Paciente ImportOne(GenericIdentifier identifier, IEnumerable<Empresa> empresas, string SystemID, string UserID, Empresa empresaPreferida = null)
        {
            throw new NotImplementedException();
        }

        public override List<string> CreatePatient(Paciente paciente, IEnumerable<Empresa> empresas)
        {
            throw new NotImplementedException();
        }

        public override List<string> UpdatePatient(Paciente paciente, IEnumerable<Empresa> empresas, bool useCollate = false)
        {
            throw new NotImplementedException();
        }

        public override Resultado DoElegibilidad(int IdCobertura, string NroAfiliado)
        {
            throw new NotImplementedException();
        }

        public override Resultado DoAutorizacion(int IdCobertura, string NroAfiliado, string idEspecialidad, string idPrestacion, Empresa empresa, int cantidad, bool IsAuthorizationCheck, string codigoProvincia)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the flag it was given; the coverage and the appointment are not examined.
        /// </summary>
        public override bool EsAutocheckeable(int IdCobertura, Cita cita, bool esAutocheckeable = false)
        {
            if (esAutocheckeable)
            {
                return true;
            }

            return false;
        }

        public override bool PreCheckin(Cita cita, string pacienteExtId)
        {
            // NULL os Cualquier External Id en estos casos
            return true;
        }

        public override bool ExecuteSP(int numeroAtencion, string pathArchivo, string codigoPersona, int tipoDocumento)
        {
            throw new NotImplementedException();
        }

        public override Paciente GetPacienteByDNI(ExternalParameters parameters)
        {
            throw new NotImplementedException();
        }



    }

    public class TurnosExternalServicesNoExternalIO : TurnosExternalServices
    {
        public TurnosExternalServicesNoExternalIO(DBContext webfeelDbContext) : base(webfeelDbContext)
        {

        }

        public override Cita ConvertTurno(ExternalTurno turnos)
        {
            throw new NotImplementedException();
        }

        public override ExternalTurno ConvertTurno(Cita turnos, string locacionID)
        {
            throw new NotImplementedException();
        }

        public override bool HayQueValidarEsquema()
        {
            return base.HayQueValidarEsquema();
        }

        /// <summary>
        /// No rules are reported for any schema, so validation through this class finds nothing to
        /// object to.
        /// </summary>
        public override IEnumerable<Regla> ValidarEsquema(AgendaEsquemaDia esquema, CriterioExpresoDTO criterios, bool useCollate = false)
        {
            return new List<Regla>();
        }

        public override IEnumerable<Especialidad> GetEspecialidadesDisponiblesBySedeAgendable(int? SedeID = null, int? AgendableID = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns no available appointments for any date range or filter.
        /// </summary>
        public override IEnumerable<Cita> GetTurnosDisponibles(DateTime desde, DateTime hasta, int? sede = null, int? agendable = null, int? especialidad = null, bool soloWeb = false)
        {
            return new List<Cita>();
        }

        /// <summary>
        /// Local appointments are never replaced by external ones here.
        /// </summary>
        public override bool ReemplazaTurnosLocales(Cita turno)
        {
            return false;
        }

        public override ExternalTurno ConvertTurno(int externalID)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns null for every id.
        /// </summary>
        public override ExternalTurno Get(string id)
        {
            return null;
        }

    }
}
