/*
 * Issues, reads and updates vouchers (bonos) for an appointment by pairing an external voucher
 * service with the appointment's stored XML record. Each public method opens a transaction on the
 * shared DB context, loads the appointment, and resolves the single company tied to its site. It
 * then converts the appointment into an external turn before calling the voucher service. Results
 * are written back into the Autorizacion node of the matching Prestacion, or through the record's
 * update arguments, before the transaction is committed. GenerarBonoMulti also makes sure the
 * patient is linked to the company and resolves the practice's external ID through entity
 * relations before sending.
 */
using Zenmevo.ValdeRix.ExternalIO.Services;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Zenmevo.ValdeRix.ExternalIO.Models;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel;
using Models = Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.Services.Turnos
{
    /// <summary>
    /// Every method builds its readers and writers from the inherited context's Connection and
    /// Transaction, so they all take part in the one transaction opened at the top of that method.
    /// </summary>
    public class BonoService : ServiceWithDbContext
    {
        /// <summary>
        /// Construye un servicio con el DBContext indicado
        /// </summary>
        /// <param name="dBContext">El DBContext a usar</param>
        public BonoService(DBContext dBContext)
            : base(dBContext)
        {
        }

        /// <summary>
        /// Genera bono para la cita indicada
        /// </summary>
        /// <param name="IdCita">La cita </param>
        /// <param name="CondicionIVA">IVA</param>
        /// <param name="CodAutorizacion">Codigo de autorizacion</param>
        /// <param name="NroTicket">Representa la solicitud de autorizacion que tendran las ertificaciones medicas a de las practicas externas.</param>
        /// <param name="CodServicio">El tipo y numero de practica</param>
        /// <returns>Numero de bono generado</returns>
        public int GenerarBono(int IdCita, String CondicionIVA, String CodAutorizacion, String NroTicket, String CodServicio, string PrestacionID)
        {
            // The transaction is started before DWCitasIO is built, because the reader takes the
            // current Transaction in its constructor.
            this._dbContext.BeginTransaction();
            var dwCitaIo = new DWCitasIO(this._dbContext.Connection, this._dbContext.Transaction);

            var dwCitaXMLString = dwCitaIo.Get(IdCita).Result.XMLData;
            XDocument dwCitaXML = XDocument.Parse(dwCitaXMLString);

           // Single throws if no Prestacion, or more than one, has an EntityID equal to
           // PrestacionID. If the Autorizacion or AuthorizedQuantity node is absent, Element
           // returns null and the chained access throws.
           var autorizacion = dwCitaXML.Element("Cita").Element("Prestaciones").Elements("Prestacion")
                        .Where(e => e.Element("EntityID").Value == PrestacionID.ToString()).Single()
                        .Element("Autorizacion").Element("AuthorizedQuantity").Value;

            // Looks up the same Prestacion again to read any voucher number already recorded.
            // Element returns null when NumeroBono is absent, and the next line turns that null
            // into an empty string.
            XElement oNroBono = dwCitaXML.Element("Cita").Element("Prestaciones").Elements("Prestacion")
                        .Where(e => e.Element("EntityID").Value == PrestacionID.ToString()).Single()
                        .Element("Autorizacion").Element("NumeroBono");
            string oNumeroBono = (oNroBono != null) ? oNroBono.Value : ""; ;
            // When a number is present, it is parsed and returned without contacting the external
            // service. int.Parse throws if the stored text is not an integer.
            if (!string.IsNullOrEmpty(oNumeroBono))
            {
                return int.Parse(oNumeroBono);
            }
            BonosExternalService bonoExService = AppConfig.Instance.ExternalIOFactory.GetBonosExternalService(this._dbContext.Connection);

            // The query is filtered by idCita with TraerDatos set to SoloOcupacion. Single throws
            // unless exactly one appointment comes back.
            Cita cita = new CitasIO(this._dbContext.Connection, this._dbContext.Transaction).Get(
                new CriterioBuscaCitasDTO
                {
                    idCita = IdCita,
                    TraerDatos = TraerDatos.SoloOcupacion
                }, false, false).Single();

            Empresa empresa;
            EmpresaSedeRepository newEmpresaRep = new EmpresaSedeRepository(this._dbContext, 10);
            // Any failure in this lookup, including zero or several companies for the
            // appointment's site, is reported with the same business message about more than one
            // company per site.
            try
            {
                empresa = newEmpresaRep.GetBySede(cita.Agenda.Sede.EntRoleID, false).Single();
            }
            catch (Exception e)
            {
                throw new BusinessException(Textos.MasDeUnaEmpresaMismaSede);
            }
            // Converts the appointment into the external turn shape for the chosen company, which
            // is the form the voucher service accepts.
            ExternalTurno et = AppConfig.Instance.ExternalIOFactory
                .GetTurnosExternalServices(this._dbContext)
                .ConvertTurno(cita, empresa.EntityID);

            IExternalBono externalBono = bonoExService.EnviarBonoFromCita(et, CondicionIVA, CodAutorizacion, NroTicket,
                CodServicio, empresa);

            // Stores the voucher number and the authorization code on the appointment record. When
            // the service returns no CodNum, 0 is stored, and the same 0 is returned below.
            new DWCitasIO(this._dbContext.Connection, this._dbContext.Transaction).Update(IdCita, externalBono.CodNum.GetValueOrDefault(), CodAutorizacion, null, null, null, null, null);
            this._dbContext.CommitTransaction();
            return externalBono.CodNum.GetValueOrDefault();
        }

        /// <summary>
        /// Obtiene el copago
        /// </summary>
        /// <param name="IdCita">La cita a tomar</param>
        /// <param name="NroBono">Nro del bono</param>
        /// <param name="NroTicket">OccNroTicket</param>
        /// <param name="CodServicio">El codigo de servicio a tomar</param>
        /// <returns>Nuevo monto del copago</returns>
        public decimal GetCopago(int IdCita, int NroBono, string NroTicket, string CodServicio, int PrestacionID)
        {
            this._dbContext.BeginTransaction();
            BonosExternalService bonoExService = AppConfig.Instance.ExternalIOFactory.GetBonosExternalService(this._dbContext.Connection);

            Cita cita = new CitasIO(this._dbContext.Connection, this._dbContext.Transaction).Get(
                new CriterioBuscaCitasDTO
                {
                    idCita = IdCita,
                    TraerDatos = TraerDatos.SoloOcupacion
                }, false, false).Single();

            Empresa empresa;
            EmpresaSedeRepository newEmpresaRep = new EmpresaSedeRepository(this._dbContext, 10);
            try
            {
                empresa = newEmpresaRep.GetBySede(cita.Agenda.Sede.EntRoleID, false).Single();
            }
            catch (Exception e)
            {
                throw new BusinessException(Textos.MasDeUnaEmpresaMismaSede);
            }

            ExternalTurno et = AppConfig.Instance.ExternalIOFactory.GetTurnosExternalServices(this._dbContext)
                .ConvertTurno(cita, empresa.EntityID);

            DWCitasIO dwCitasIo = new DWCitasIO(this._dbContext.Connection, this._dbContext.Transaction);
            // The stored record is read before the external call, but its XML is only parsed after
            // the voucher has been fetched.
            var cursor = dwCitasIo.Get(IdCita);

            // Fetches the existing voucher NroBono to obtain ImportePaciente, the amount the
            // patient pays.
            IExternalBono externalBono = bonoExService.GetBono(et, NroBono, NroTicket, IdCita, CodServicio, empresa);

            XDocument dwCitaXML = XDocument.Parse(cursor.Result.XMLData);

            // Here the Prestacion is matched on its Code element rather than on EntityID. Single
            // throws on zero or several matches.
            var autorizacion = dwCitaXML.Element("Cita").Element("Prestaciones").Elements("Prestacion")
                .Where(e => e.Element("Code").Value == PrestacionID.ToString()).Single()
                .Element("Autorizacion");

            // SetElementValue creates Copago if it is missing or replaces its value. A null
            // ImportePaciente is written as an empty string, while the return below yields 0.
            // ToString uses the current culture's decimal separator.
            autorizacion.SetElementValue("Copago", externalBono.ImportePaciente.ToString());

            // Writes the whole modified XML document back to the appointment record, with the
            // other arguments passed as null.
            dwCitasIo.Update(IdCita, null, null, dwCitaXML, null, null, null, null);

            this._dbContext.CommitTransaction();
            return externalBono.ImportePaciente.GetValueOrDefault();
        }

        /// <summary>
        /// Pushes a copay amount given by the caller to the external voucher, mirrors it into the
        /// appointment XML, and returns that same amount.
        /// </summary>
        public decimal SetCopago(int IdCita, int NroBono, string NroTicket, string CodServicio, int PrestacionID, decimal montoCopago)
        {
            this._dbContext.BeginTransaction();

            BonosExternalService bonoExService = AppConfig.Instance.ExternalIOFactory.GetBonosExternalService(this._dbContext.Connection);

            Cita cita = new CitasIO(this._dbContext.Connection, this._dbContext.Transaction).Get(
                new CriterioBuscaCitasDTO
                {
                    idCita = IdCita,
                    TraerDatos = TraerDatos.SoloOcupacion
                }, false, false).Single();

            Empresa empresa;
            EmpresaSedeRepository newEmpresaRep = new EmpresaSedeRepository(this._dbContext, 10);
            try
            {
                empresa = newEmpresaRep.GetBySede(cita.Agenda.Sede.EntRoleID, false).Single();
            }
            catch (Exception)
            {
                throw new BusinessException(Textos.MasDeUnaEmpresaMismaSede);
            }

            ExternalTurno et = AppConfig.Instance.ExternalIOFactory.GetTurnosExternalServices(this._dbContext)
                .ConvertTurno(cita, empresa.EntityID);

            DWCitasIO dwCitasIo = new DWCitasIO(this._dbContext.Connection, this._dbContext.Transaction);

            var cursor = dwCitasIo.Get(IdCita);
            // The external update runs before the local XML is changed. If it throws, the
            // exception leaves the method before CommitTransaction is reached.
            bonoExService.UpdateBono(et, NroBono, NroTicket, IdCita, CodServicio, montoCopago, empresa);

            XDocument dwCitaXML = XDocument.Parse(cursor.Result.XMLData);

            var autorizacion = dwCitaXML.Element("Cita").Element("Prestaciones").Elements("Prestacion")
                .Where(e => e.Element("Code").Value == PrestacionID.ToString()).Single()
                .Element("Autorizacion");

            // For example, a montoCopago of 150.5 is stored as the text 150.5, or as 150,5 under a
            // culture that uses a comma as the decimal separator.
            autorizacion.SetElementValue("Copago", montoCopago.ToString());

            dwCitasIo.Update(IdCita, null, null, dwCitaXML, null, null, null, null);

            this._dbContext.CommitTransaction();
            return montoCopago;
        }

        /// <summary>
        /// Genera bono para la cita indicada
        /// </summary>
        /// <param name="IdCita">La cita </param>
        /// <param name="CondicionIVA">IVA</param>
        /// <param name="CodAutorizacion">Codigo de autorizacion</param>
        /// <param name="NroTicket">Representa la solicitud de autorizacion que tendran las ertificaciones medicas a de las practicas externas.</param>
        /// <param name="CodServicio">El tipo y numero de practica</param>
        /// <returns>Numero de bono generado</returns>
        public int GenerarBonoMulti(int IdCita, String CondicionIVA, String CodAutorizacion, String NroTicket, String CodServicio
            , int CoberturaID, string PrestacionID, string ivaPaciente,string cuitcuil)
        {
            this._dbContext.BeginTransaction();
            BonosExternalService bonoExService = AppConfig.Instance.ExternalIOFactory.GetBonosExternalService(this._dbContext.Connection);

            Cita cita = new CitasIO(this._dbContext.Connection, this._dbContext.Transaction).Get(
                new CriterioBuscaCitasDTO
                {
                    idCita = IdCita,
                    TraerDatos = TraerDatos.SoloOcupacion
                }, false, false).Single();

            PatientRepository patientRepository = new PatientRepository(this._dbContext);
            // Takes the appointment's first patient. FirstOrDefault yields null on an empty list,
            // and the EntRoleID access then throws.
            var paciente = patientRepository.GetConDatosPers(cita.Pacientes.FirstOrDefault().EntRoleID);
            Empresa empresa;
            EmpresaSedeRepository newEmpresaRep = new EmpresaSedeRepository(this._dbContext, 10);
            try
            {
                empresa = newEmpresaRep.GetBySede(cita.Agenda.Sede.EntRoleID, false).Single();
            }
            catch (Exception e)
            {
                throw new BusinessException(Textos.MasDeUnaEmpresaMismaSede);
            }

            // Any exception raised in this block, including the explicit one after the second
            // lookup, is replaced by a single business exception with a fixed message.
            try
            {
                Zenmevo.ValdeRix.Repositories.EntityRelationRepository relationRep = new Zenmevo.ValdeRix.Repositories.EntityRelationRepository(this._dbContext);
                // Checks for a relation valid today between the company, in the Empresa role, and
                // the patient, in either the Paciente or PacienteTemporario role.
                List<Models.EntityRelation> relPac = relationRep.Get(empresa.EntityID, new List<int>(new int[] { (int)Roles.Empresa }), paciente.EntityID
                    , new List<int>(new int[] { (int)Roles.Paciente, (int)Roles.PacienteTemporario }), null, null, DateTime.Today).ToList();

                // When no relation exists, the patient is sent to the external system with one
                // coverage built from the appointment's first practice. That coverage is marked as
                // holder with EsGravado set to Monotributista.
                if (!relPac.Any())
                {
                    var pres = cita.Prestaciones.First();
                    Cobertura cobertura = pres.Cobertura;
                    Models.Plan plan = pres.Plan;
                    string nroAfiliado = pres.NroAfiliado;
                    paciente.Coberturas = new List<CoberturaPaciente>()
                    {
                        new CoberturaPaciente
                        {
                            EsGravado=Models.Enums.EsGravado.Monotributista,
                            EsTitular=true,
                            Financiador = cobertura,
                            FinanciadorID = cobertura.EntRoleID,
                            NroAfiliado = nroAfiliado,
                            Plan = plan,
                            PlanID = plan.EntRoleID
                        }
                    };
                    // CreatePatient receives only this company. The relation lookup is then
                    // repeated, and if it is still empty, an exception is thrown that the outer
                    // catch turns into the send error.
                    AppConfig.Instance.ExternalIOFactory.GetPacientesExternalServices(this._dbContext).CreatePatient(paciente,
                        new List<Empresa> {empresa});
                    Zenmevo.ValdeRix.Repositories.EntityRelationRepository relationRep2 = new Zenmevo.ValdeRix.Repositories.EntityRelationRepository(this._dbContext);
                    relPac = relationRep2.Get(empresa.EntityID, new List<int>(new int[] { (int)Roles.Empresa }), paciente.EntityID
                        , new List<int>(new int[] { (int)Roles.Paciente, (int)Roles.PacienteTemporario }), null, null, DateTime.Today).ToList();
                    if (!relPac.Any())
                    {
                        throw new BusinessException();
                    }
                }
            }
            catch (Exception e)
            {
                throw new BusinessException("Ocurrio un error al enviar el turno a SGH");
            }
            
            // Resolved before the XML is read. It throws FaltaConfEmpresaPrestacion when the
            // company has no external mapping for this practice.
            string externalID = this.GetPrestacionExternalID(PrestacionID,empresa.EntityID);

            ExternalTurno et = AppConfig.Instance.ExternalIOFactory.GetTurnosExternalServices(this._dbContext)
                .ConvertTurno(cita, empresa.EntityID);

            DWCitasIO dwCitasIo = new DWCitasIO(this._dbContext.Connection, this._dbContext.Transaction);

            var cursor = dwCitasIo.Get(IdCita);

            XDocument dwCitaXML = XDocument.Parse(cursor.Result.XMLData);

            // The AuthorizedQuantity of the matching Prestacion is passed to the service as
            // libreDeuda, and the record's ProviderID as nroLibreDeuda.
            String libreDeuda = dwCitaXML.Element("Cita").Element("Prestaciones").Elements("Prestacion")
                .Where(e => e.Element("EntityID").Value == PrestacionID.ToString()).Single()
                .Element("Autorizacion").Element("AuthorizedQuantity").Value;

            string nroLibreDeuda = cursor.Result.ProviderID;

            IExternalBono externalBono = bonoExService.EnviarBonoFromCitaPorPrestacion(et, CondicionIVA, CodAutorizacion, NroTicket,
                CodServicio, empresa, externalID, libreDeuda, nroLibreDeuda,ivaPaciente,cuitcuil);

            var autorizacion = dwCitaXML.Element("Cita").Element("Prestaciones").Elements("Prestacion")
                        .Where(e => e.Element("EntityID").Value == PrestacionID.ToString()).Single()
                        .Element("Autorizacion");
            // Writes the new number into NumeroBono, the same node GenerarBono reads to skip
            // issuing a new voucher. A null CodNum is written as an empty string but returned as
            // 0.
            autorizacion.SetElementValue("NumeroBono", externalBono.CodNum.ToString());

            dwCitasIo.Update(IdCita, null, null, dwCitaXML, null, null, null, null);
            

            this._dbContext.CommitTransaction();
            return externalBono.CodNum.GetValueOrDefault();
        }

        /// <summary>
        /// Maps a service code to its external ID through a SistemaExternoPrestacion relation held
        /// by the coverage. The current instant is passed as both date bounds. ToList().Single()
        /// throws when the lookup yields zero or several rows.
        /// </summary>
        private string GetExternalID(string CodServicio, int CoberturaID)
        {
            WebfeelRepository rep = new WebfeelRepository(_dbContext);

            var cobertura = rep.Coberturas.Get(CoberturaID);

            var ret = rep.EntityRelations.GetExternalIDs(cobertura.EntityID, new List<int> { (int)Roles.Cobertura },
                CodServicio, null, RelationTypes.SistemaExternoPrestacion, DateTime.Now, DateTime.Now).ToList().Single();

            return ret.ExternalID;
        }

        /// <summary>
        /// Performs the same relation lookup, keyed by the company in the SistemaExterno role and
        /// the practice id.
        /// </summary>
        private string GetPrestacionExternalID(string prestacionID,string empresaEntityID)
        {
            WebfeelRepository rep = new WebfeelRepository(_dbContext);

            var ret = rep.EntityRelations.GetExternalIDs(empresaEntityID, new List<int> { (int)Roles.SistemaExterno },
                prestacionID, null, RelationTypes.SistemaExternoPrestacion, DateTime.Now, DateTime.Now).ToList();

            // An empty result is reported with a configuration message. Several matches still make
            // Single throw an InvalidOperationException.
            if (!ret.Any())
            {
                throw new BusinessException(Textos.FaltaConfEmpresaPrestacion);
            }

            return ret.Single().ExternalID;
        }
    }
}
