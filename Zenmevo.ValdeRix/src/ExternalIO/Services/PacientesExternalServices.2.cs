/*
 * Abstract contract for patient adapters. It covers converting between ExternalPatient and
 * Paciente, importing one patient, and creating and updating a patient across several companies.
 * It also covers coverage checks and check-in hooks. Subclasses get the DBContext through the
 * read-only WebfeelDBContext property.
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
        public abstract Paciente ConvertFromExternal(ExternalPatient externalPatient);
        public abstract ExternalPatient ConvertFromInternal(Paciente paciente, string empresaID);

        /// <summary>
        /// Starts from a GenericIdentifier and the candidate companies; empresaPreferida may be
        /// omitted and is then null.
        /// </summary>
        public abstract Paciente ImportOne(
            GenericIdentifier identifier,
            IEnumerable<Empresa> empresas,
            string SystemID,
            string UserID,
            Empresa empresaPreferida = null);

        public abstract List<string> CreatePatient(Paciente paciente, IEnumerable<Empresa> empresas);
        public abstract List<string> UpdatePatient(Paciente paciente, IEnumerable<Empresa> empresas, bool useCollate = false);

        public abstract Resultado DoElegibilidad(int IdCobertura, string NroAfiliado);

        public abstract Resultado DoAutorizacion(int IdCobertura, string NroAfiliado, string idEspecialidad, string idPrestacion, Empresa empresa, int cantidad, bool IsAuthorizationCheck = false, string codigoProvincia = null);

        public abstract bool EsAutocheckeable(int IdCobertura, Cita cita, bool esAutocheckeable = false);
        public abstract bool PreCheckin(Cita cita, string pacienteExtId);

        public abstract bool ExecuteSP(int numeroAtencion, string pathArchivo, string codigoPersona, int tipoDocumento);
        /// <summary>
        /// Unlike the other members, this lookup takes ExternalParameters, so its inputs are read
        /// by key or bound through As.
        /// </summary>
        public abstract Paciente GetPacienteByDNI(ExternalParameters parameters);

        protected DBContext WebfeelDBContext { get; }

        public PacientesExternalServices(DBContext webfeelDBContext)
        {
            WebfeelDBContext = webfeelDBContext;
        }
    }
}
