/*
 * Builds SGH vouchers from appointments and sends, reads and updates them in SGH through
 * TurnosSGHIO. Turno2Bono copies the appointment's patient, coverage and specialty fields into a
 * new BonoSGH. The calling method then adds the ticket, service, VAT condition, authorization or
 * copay. The methods that reach SGH each open their own external connection for the given Empresa
 * from AppConfig's factory and dispose it before returning. The per-service path may first swap
 * the appointment's coverage for a generic plan, and for one connection string it also updates the
 * patient's VAT condition afterwards.
 */
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models;
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.ExternalIO.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    /// <summary>
    /// Maps an SGH appointment onto a voucher; callers fill in the fields that an appointment does
    /// not carry.
    /// </summary>
    public class BonoSGHGenerar
    {
        /// <summary>
        /// ADaptador clase TurnoSGH con la clase BonoSGH
        /// </summary>
        /// <param name="turno"></param>
        /// <returns>BonoSGH</returns>
        public static BonoSGH Turno2Bono(TurnoSGH turno)
        {
            // id_turno becomes p_ticket_id and the numeric historia_clinica is turned into a
            // string. Ticket, service, VAT condition and authorization are left unset here.
            var xBono = new BonoSGH
            {
                p_empsuc = turno.empsuc,
                p_obra_social = turno.obra_social,
                p_planes = turno.planes,
                p_nro_afiliado = turno.nro_afiliado,
                p_codigo_especialidad = turno.codigo_especialidad,
                p_ticket_id = turno.id_turno,
                p_apellido_nombre = turno.apellido_nombre,
                p_historia_clinica = turno.historia_clinica.ToString(),
                p_nro_doc = turno.nro_doc,
                p_matricula_efector = turno.matricula
            };

            return xBono;

        }

    }
    /// <summary>
    /// Clase principal para intercambios de Bonos desde el WEBFEEL.
    /// Se debe utilizar siempre para lo relacionado estrictamente a bonos.
    /// </summary>
    public class BonoSGHService : BonosExternalService
    {
        private IDbConnection wfConnection;

        #region Constructor(es)
        public BonoSGHService(IDbConnection wfDBConnection)
        {
            this.wfConnection = wfDBConnection;
        }
        #endregion

        /// <summary>
        /// Returns true unconditionally, so this integration always reports that it generates
        /// vouchers.
        /// </summary>
        public override bool AppGeneraBono()
        {
            return true;
        }

        /// <summary>
        /// SGH vouchers are sent per appointment (EnviarBonoFromCita, EnviarBonoFromCitaPorPrestacion),
        /// not per service.
        /// </summary>
        public override bool EstaPrestacionEnviaBono(CitaPrestacion prestacion, int? especialidadID = null, string codServicio = null, string condicionIva = null)
        {
            throw new NotImplementedException();
        }

        public override IExternalBono EnviarBonoFromPrestacion(CitaPrestacion cita, string condicionIva, string codAutorizacion, string nroTicket, string codServicio)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Enviar bono
        /// </summary>
        /// <param name="cita"></param>
        /// <param name="condicionIva"></param>
        /// <param name="codAutorizacion"></param>
        /// <param name="nroTicket"></param>
        /// <param name="codServicio"></param>
        /// <param name="empresa"></param>
        /// <returns></returns>
        public override IExternalBono EnviarBonoFromCita(ExternalTurno cita, string condicionIva, string codAutorizacion, string nroTicket, string codServicio, Empresa empresa)
        {
            // The cast requires the appointment to be a TurnoSGH; any other ExternalTurno throws
            // InvalidCastException before anything is sent.
            BonoSGH ExternalBono = BonoSGHGenerar.Turno2Bono((WelreTro.Models.TurnoSGH)cita);
            ExternalBono.CondIVA = condicionIva;
            ExternalBono.CodAutorizacion = codAutorizacion;
            ExternalBono.p_ticket = nroTicket;
            // int.Parse throws on a null or non-numeric service code, so a bad code fails before a
            // connection is opened.
            ExternalBono.p_servicio_comprobante = int.Parse(codServicio);

            using (var externalConnection = AppConfig.Instance.ExternalIOFactory.GetExternalConnection(empresa))
            {
                var externalIO = new TurnosSGHIO(externalConnection);

                // GenerarBono returns the voucher number that the stored procedure selects, and
                // that number becomes the voucher's CodNum.
                ExternalBono.CodNum = externalIO.GenerarBono(ExternalBono);
                return ExternalBono;
            }
        }

        public override IExternalBono EnviarBonoFromCitaPorPrestacion(ExternalTurno cita, string condicionIva, string codAutorizacion, string nroTicket, string codServicio, Empresa empresa, string ext_codigo_prestacion, string cantidad, string providerEntityID = null, string IvaPaciente = null, string CuitCuil = null)
        {
            // OverrideCoberturaPlan runs before Turno2Bono so that the mapped voucher picks up any
            // replaced coverage. It also changes the caller's appointment object.
            TurnoSGH turnoSgh = (WelreTro.Models.TurnoSGH)cita;
            OverrideCoberturaPlan(turnoSgh, providerEntityID);
            BonoSGH ExternalBono = BonoSGHGenerar.Turno2Bono(turnoSgh);
            
            ExternalBono.CondIVA = condicionIva;
            ExternalBono.CodAutorizacion = codAutorizacion;
            ExternalBono.p_ticket = nroTicket;
            ExternalBono.p_servicio_comprobante = int.Parse(codServicio);
            ExternalBono.p_codigo_prestacion = ext_codigo_prestacion;
            ExternalBono.p_cantidad = cantidad;
            // Uses local time in 24-hour form, year-month-day then time.
            ExternalBono.p_fecha_prestacion = DateTime.Now.ToString("yyyyMMdd HH:mm:ss");
            ExternalBono.p_prestacion_medicamento = "P";

            using (var externalConnection = AppConfig.Instance.ExternalIOFactory.GetExternalConnection(empresa))
            {
                var externalIO = new TurnosSGHIO(externalConnection);
                var pacienteIO = new PacienteSGHIO(externalConnection);

                        // The voucher number is written back into ExternalBono.p_numero_bono
                        // rather than returned, so CodNum has to be copied from that field
                        // afterwards.
                        externalIO.EnviarBonoPorPrestacion(ExternalBono);
                ExternalBono.CodNum = ExternalBono.p_numero_bono;


                // The patient's VAT condition is updated only when the connection string equals
                // this literal, the appointment has a non-zero historia_clinica and IvaPaciente is
                // given.
                if (empresa.ConnectionString == "fenrolor_clinica_csr" && turnoSgh.historia_clinica != default(int) && IvaPaciente != null)
                {
                    pacienteIO.UpdateCondIVAPaciente(turnoSgh.historia_clinica.ToString(), IvaPaciente, CuitCuil);
                }

                return ExternalBono;
            }
        }

        /// <summary>
        /// If the provider ID is not in prestadoresEmpresas, coverage becomes obra_social 9999 with
        /// plan "GENERICO". A null ID is not in the set, so it also gets the generic plan. Listed
        /// providers keep the appointment's own coverage.
        /// </summary>
        private void OverrideCoberturaPlan(TurnoSGH turnoSgh, string providerEntityID)
        {
            if (!prestadoresEmpresas.Contains(providerEntityID))
            {
                turnoSgh.obra_social = 9999;
                turnoSgh.planes = "GENERICO";
            }
        }

        /// <summary>
        /// Static set shared by all instances. It uses the default string comparer, so matching is
        /// case-sensitive and an ID must match the casing listed here, upper or lower.
        /// </summary>
        private static HashSet<string> prestadoresEmpresas = new HashSet<string>
        {
            "1E2082FA-8EB5-4984-9EB1-6FA318F59667",
            "57879DFE-591D-4D52-8E9C-7D82202FB8FF",
            "D47280E2-4C1F-463E-ADC9-87F350910BBF",

            "a4d6813a-e8ce-460f-aaed-8e8a77caf38d",
            "474f38e5-b1cb-4556-88d7-03dee05310c8",
            "4846146",
            "4846110",
            "5121695",
            "4846147",
            "4846111",
            "5003760"
            }; 

        /// <summary>
        /// Obtener bono
        /// </summary>
        /// <param name="cita"></param>
        /// <param name="NroBono"></param>
        /// <param name="NroTicket"></param>
        /// <param name="IdTicket"></param>
        /// <param name="CodServicio"></param>
        /// <param name="empresa"></param>
        /// <returns></returns>
        public override IExternalBono GetBono(ExternalTurno cita, int NroBono, string NroTicket, int IdTicket, string CodServicio, Empresa empresa)
        {
            // Builds the lookup keys for the voucher. The line number (renglon) is always 1.
            BonoSGH ExternalBono = BonoSGHGenerar.Turno2Bono((WelreTro.Models.TurnoSGH)cita);

            ExternalBono.p_servicio_bono = CodServicio;
            ExternalBono.p_renglon_bono = 1;
            ExternalBono.p_ticket = NroTicket;
            ExternalBono.p_ticket_id = IdTicket;
            ExternalBono.p_numero_bono = NroBono;

            ExternalBono.ImportePaciente = 0;//Inicializar

            using (var externalConnection = AppConfig.Instance.ExternalIOFactory.GetExternalConnection(empresa))
            {
                var externalIO = new TurnosSGHIO(externalConnection);

                var result = externalIO.GetBono(ExternalBono);
                // Only the patient amount is taken from the SGH result; the status and invoice
                // outputs it also returns are dropped.
                ExternalBono.ImportePaciente = result.p_importe_paciente;

                return ExternalBono;
            }
        }

        /// <summary>
        /// Actuliza el copago del bono indicado seg·n el coaseguro guardado en WEBFEEL.
        /// </summary>
        /// <param name="cita"></param>
        /// <param name="NroBono"></param>
        /// <param name="NroTicket"></param>
        /// <param name="IdTicket"></param>
        /// <param name="CodServicio"></param>
        /// <param name="copagoImporte"></param>
        /// <param name="empresa"></param>
        public override void UpdateBono(ExternalTurno cita, int NroBono, string NroTicket, int IdTicket, string CodServicio, decimal copagoImporte, Empresa empresa)
        {
            // Uses the same keys as GetBono plus the new copay in p_importe_paciente. The
            // procedure's return value is not checked here.
            BonoSGH ExternalBono = BonoSGHGenerar.Turno2Bono((WelreTro.Models.TurnoSGH)cita);

            ExternalBono.p_servicio_bono = CodServicio;
            ExternalBono.p_renglon_bono = 1;
            ExternalBono.p_ticket = NroTicket;
            ExternalBono.p_ticket_id = IdTicket;
            ExternalBono.p_numero_bono = NroBono;
            ExternalBono.p_importe_paciente = copagoImporte;

            using (var externalConnection = AppConfig.Instance.ExternalIOFactory.GetExternalConnection(empresa))
            {
                var externalIO = new TurnosSGHIO(externalConnection);

                externalIO.UpdateBono(ExternalBono);
            }
        }
    }
}
