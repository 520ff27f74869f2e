/*
 * Abstract contract for bonus handling. A flag says whether the application generates bonuses. The
 * other methods decide, send, read and update bonuses for appointments or for single appointment
 * services.
 */
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public abstract class BonosExternalService
    {
        public abstract bool AppGeneraBono();

        /// <summary>
        /// The optional filters default to null, so a caller may ask about a service without giving
        /// a specialty, service code or tax condition.
        /// </summary>
        public abstract bool EstaPrestacionEnviaBono(CitaPrestacion prestacion, int? especialidadID = null, string codServicio = null, string condicionIva = null);

        public abstract IExternalBono EnviarBonoFromPrestacion(CitaPrestacion cita, string condicionIva, string codAutorizacion, string nroTicket, string codServicio);

        public abstract IExternalBono EnviarBonoFromCita(ExternalTurno cita, string condicionIva, string codAutorizacion, string nroTicket, string codServicio, Empresa empresa);

        /// <summary>
        /// The last three parameters are optional here. C# takes default values from the type a
        /// call is made through, so calls through this base type get these null defaults even when
        /// an override declares different ones.
        /// </summary>
        public abstract IExternalBono EnviarBonoFromCitaPorPrestacion(ExternalTurno cita, string condicionIva, string codAutorizacion, string nroTicket, string codServicio, Empresa empresa, string PrestacionId, string cantidad, string providerEntityID = null, string IvaPaciente = null, string CuitCuil = null);

        public abstract IExternalBono GetBono(ExternalTurno cita, int NroBono, string NroTicket, int IdTicket, string CodServicio, Empresa empresa);

        public abstract void UpdateBono(ExternalTurno cita, int NroBono, string NroTicket, int IdTicket, string CodServicio, decimal copagoImporte, Empresa empresa);
    }
}
