/*
 * Abstract contract for patient work against an outside system. It covers converting patients in
 * both directions, importing, creating and updating them, and checking eligibility, authorization,
 * self check-in and pre-check-in. Subclasses reach the passed DBContext through a protected
 * property. CreatePatient and UpdatePatient return lists of strings, and ImportOne takes a set of
 * companies plus an optional preferred one.
 */
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public abstract class PacientesExternalServices
    {
        protected DBContext WebfeelDBContext { get; }

        public PacientesExternalServices(DBContext webfeelDBContext)
        {
            WebfeelDBContext = webfeelDBContext;
        }

        public abstract Paciente ConvertFromExternal(ExternalPatient externalPatient);

        public abstract ExternalPatient ConvertFromInternal(Paciente patient, string empresaID);

        public abstract Paciente ImportOne(GenericIdentifier identifier, IEnumerable<Empresa> empresas, string SystemID, string UserID, Empresa empresaPreferida = null);

        public abstract List<string> CreatePatient(Paciente paciente, IEnumerable<Empresa> empresas);

        public abstract List<string> UpdatePatient(Paciente paciente, IEnumerable<Empresa> empresas, bool useCollate = false);

        public abstract Resultado DoElegibilidad(int IdCobertura, string NroAfiliado);

        /// <summary>
        /// IsAuthorizationCheck and codigoProvincia are optional when called through this type. An
        /// override that omits the defaults still receives false and null from callers using the
        /// base type.
        /// </summary>
        public abstract Resultado DoAutorizacion(int IdCobertura, string NroAfiliado, string idEspecialidad, string idPrestacion, Empresa empresa, int cantidad, bool IsAuthorizationCheck = false, string codigoProvincia = null);

        /// <summary>
        /// esAutocheckeable defaults to false, so a caller that omits it asks the implementation to
        /// decide from the coverage and the appointment alone.
        /// </summary>
        public abstract bool EsAutocheckeable(int IdCobertura, Cita cita, bool esAutocheckeable = false);

        public abstract bool PreCheckin(Cita cita, string pacienteExtId);

        public abstract bool ExecuteSP(int numeroAtencion, string pathArchivo, string codigoPersona, int tipoDocumento);

        public abstract Paciente GetPacienteByDNI(ExternalParameters parameters);
    }
}
