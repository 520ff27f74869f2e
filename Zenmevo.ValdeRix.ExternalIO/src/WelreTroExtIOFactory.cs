/*
 * Builds the integration-specific IO objects and services, picking concrete classes for patients,
 * appointments, agendas, coverages, vouchers, taxes and the rest. IO getters receive an
 * IDbConnection, and service getters receive a local DBContext. External connections are resolved
 * per company from Empresa.ConnectionString through GetConnectionStringEmpresa, and the
 * parameterless overload throws to force that path. Two getters throw NotImplementedException and
 * the prescriptions getter returns null, so callers must handle both outcomes.
 */
using Zenmevo.ValdeRix.ExternalIO.WelreTro;
using Zenmevo.ValdeRix.ExternalIO.Services;
using System;
using System.Data;
using Zenmevo.ValdeRix.Services;
using System.Configuration;
using Zenmevo.Webfeel.Models;
using System.Data.SqlClient;

namespace Zenmevo.ValdeRix.ExternalIO
{
    /// <summary>
    /// Factory for the Clinicas Fenrolor integration; every external connection is resolved per
    /// company, so callers must pass an Empresa.
    /// </summary>
    public class WelreTroExtIOFactory : ExternalIOFactory
    {
        public override PacientesExternalIO GetPacientesExternalIO(IDbConnection connection)
        {
            return new PacientesSGHExternalIO(connection);
        }

        public override TurnosExternalIO GetTurnosExternalIO(IDbConnection connection)
        {
            return new TurnosSGHExternalIO(connection);
        }

        public override NormasOperativasExternalIO GetNormasOperativasExternalIO(IDbConnection connection)
        {
            return new NormasOperativasExtIO(connection);
        }

        public override AgendaExternalIO GetAgendaExternalIO(IDbConnection connection)
        {
            return new AgendaSGHExternalIO(connection);
        }

        public override IDbConnection GetExternalConnection()
        {
            // Always throws; callers must use the Empresa or connection-string overloads.
            throw new Exception("Esta aplicación requiere conectarse a sistemas externos a través de una empresa");
        }

        public override IDbConnection GetExternalConnection(Empresa empresa)
        {
            // Returns null, not an exception, for companies whose key is not one of the four
            // handled cases. Otherwise it returns an unopened SqlConnection that the caller opens
            // and disposes.
            var connectionString = GetConnectionStringEmpresa(empresa);
            if (connectionString == null)
            {
                return null;
            }

            return new SqlConnection(connectionString);
        }

        public override IDbConnection GetExternalConnection(string connectionString)
        {
            // Wraps the given string as-is, with no per-company lookup.
            return new SqlConnection(connectionString);
        }
        public override PacientesExternalServices GetPacientesExternalServices(DBContext webfeelDbContext)
        {
            return new PacienteSGHServices(webfeelDbContext);
        }
        public override TurnosExternalServices GetTurnosExternalServices(DBContext webfeelDbContext)
        {
            return new TurnosSGHServices(webfeelDbContext);
        }

        public override AgendaExternalServices GetAgendaExternalServices(DBContext webfeelDbContext)
        {
            return new AgendaSGHServices(webfeelDbContext);
        }

        public override CoberturasExternalServices GetCoberturasExternalServices(DBContext webfeelDbContext)
        {
            return new CoberturaSGHServices(webfeelDbContext);
        }

        public override MappingServices GetMappingServices()
        {
            return new MapeoSGHService();
        }

        public override BonosExternalService GetBonosExternalService(IDbConnection connection)
        {
            return new BonoSGHService(connection);
        }

        /// <summary>
        /// The connection argument is ignored here and in GetCopagoExternalService.
        /// </summary>
        public override AutorizacionExternalService GetAutorizacionExternalService(IDbConnection connection)
        {
            return new AutorizacionSGHService();
        }

        public override CopagoExternalService GetCopagoExternalService(IDbConnection connection)
        {
            return new CopagoSGHService();
        }

        public override EmpresaServices GetEmpresaServices(DBContext webfeelDbContext)
        {
            return new EmpresaSGHServices(webfeelDbContext);
        }

        /// <summary>
        /// Maps the company's ConnectionString key to a connection string by trying three sources
        /// in order. First comes AppSettings under the name plus AppID, then the ConnectionStrings
        /// entry of that name, then AdditionalConnectionStrings under the bare name. For example,
        /// with AppID 7 the bzt case reads sghomintconnstrbzt7 from AppSettings, then the
        /// connection string named sghomintconnstrbzt7, and last sghomintconnstrbzt.
        /// </summary>
        private string GetConnectionStringEmpresa(Empresa empresa)
        {
            // Key matching is exact and case-sensitive, unlike the lowercased sede codes in
            // AgendableSGHServices.
            switch (empresa.ConnectionString)
            {
                case "fenrolor_clinica_bzt":
                    return ConfigurationManager.AppSettings["sghomintconnstrbzt" + AppConfig.Instance.AppID] ??
                        ConfigurationManager.ConnectionStrings["sghomintconnstrbzt" + AppConfig.Instance.AppID]?.ConnectionString ??
                        AppConfig.Instance.WebfeelSettings.AdditionalConnectionStrings["sghomintconnstrbzt"];

                case "fenrolor_clinica_cds":
                    return ConfigurationManager.AppSettings["sghomintconnstrcds" + AppConfig.Instance.AppID] ??
                        ConfigurationManager.ConnectionStrings["sghomintconnstrcds" + AppConfig.Instance.AppID]?.ConnectionString ??
                        AppConfig.Instance.WebfeelSettings.AdditionalConnectionStrings["sghomintconnstrcds"];

                case "fenrolor_clinica_ssi":
                    return ConfigurationManager.AppSettings["sghomintconnstrssi" + AppConfig.Instance.AppID] ??
                        ConfigurationManager.ConnectionStrings["sghomintconnstrssi" + AppConfig.Instance.AppID]?.ConnectionString ??
                        AppConfig.Instance.WebfeelSettings.AdditionalConnectionStrings["sghomintconnstrssi"];

                case "fenrolor_clinica_csr":
                    return ConfigurationManager.AppSettings["sghomintconnstrcsr" + AppConfig.Instance.AppID] ??
                        ConfigurationManager.ConnectionStrings["sghomintconnstrcsr" + AppConfig.Instance.AppID]?.ConnectionString ??
                        AppConfig.Instance.WebfeelSettings.AdditionalConnectionStrings["sghomintconnstrcsr"];

                default:
                    return null;
            }
        }

        public override ImpuestosExternalServices GetImpuestosExternalServices(DBContext webfeelDbContext)
        {
            return new ImpuestosSGHServices(webfeelDbContext);
        }

        public override AgendablesExternalServices GetAgendablesExternalServices(DBContext webfeelDbContext)
        {
            return new AgendableSGHServices(webfeelDbContext);
        }

        /// <summary>
        /// Specialties are homologated through EspecialidadSGHServices, not listed from SGH.
        /// </summary>
        public override EspecialidadExternalServices GetEspecialidadExternalServices(DBContext webfeelDbContext)
        {
            throw new NotImplementedException();
        }

        public override SedesExternalServices GetSedesExternalServices(DBContext webfeelDbContext)
        {
            // Sede services are likewise unavailable from this factory and always throw.
            throw new NotImplementedException();
        }

        public override RecetaExternalServices GetRecetaExternalServices(DBContext webfeelDbContext)
        {
            return null;
        }
    }
}
