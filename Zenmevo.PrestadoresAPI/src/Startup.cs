/*
 * Starts the Web API host. The static appPermissions table holds the permission rules, and
 * Application_Start configures log4net, registers the database connection factory and application
 * settings with AppConfig, then maps the routes. AppConfig.Instance.Set must run before any
 * DBContext is built with its parameterless constructor, because that constructor reads the
 * factory from AppConfig.
 */
using log4net.Config;
using System.Configuration;
using System.Web;
using System.Web.Http;
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.ValdeRix;

namespace Zenmevo.PrestadoresAPI
{
    /// <summary>
    /// Start of the host: Global.asax inherits from this class.
    /// </summary>
    public class Startup : HttpApplication
    {
        /// <summary>
        /// The rules WAController evaluates for every request. Each names the module of the same
        /// name in Modules.WebfeelModule: Read to open a screen, Execute for a module that is an
        /// action or a capability (as Login and CancelarProcedimiento are), and Update/Add/Read for
        /// the flags of those names. TareasPendientesOtros is the module PuedeVerTodasLasTareas.
        /// </summary>
        public static AppPermissions appPermissions = new AppPermissions
        {
            AgendaDiaria = new() { Access = "AgendaDiaria|Read" },
            DefinicionAgendas = new() { Access = "DefinicionAgendas|Read", Update = "DefinicionAgendas|Update" },
            HistoriaClinica = new() { Access = "HistoriaClinica|Read", Update = "HistoriaClinica|Update" },
            Turnos = new()
            {
                DarTurno = "Turnos|Add",
                CambiarEstado = "Turnos|Update",
                Anular = "Turnos|Remove",
                Cancelar = "Turnos|Update",
                Transferir = "Turnos|Add&&Turnos|Remove"
            },
            OperarTurnosOtros = new() { Access = "OperarTurnosOtros|Execute" },
            RecepcionAmbulatorio = new() { Access = "RecepcionAmbulatorio|Read" },
            TareasPendientesOtros = new() { Access = "PuedeVerTodasLasTareas|Execute" },
            CallCenter = new() { Access = "CallCenter|Read" },
            Enfermeria = new() { Access = "Enfermeria|Read" },
            Facturacion = new() { Access = "Facturacion|Execute", Read = "Facturacion|Read" },
            TareasPendientes = new() { Access = "TareasPendientes|Read" },
            AdministrarReglas = new() { Access = "AdministrarReglas|Read" },
            AdministrarIntervalos = new() { Access = "AdministrarIntervalos|Read" },
            ServiciosFacturacion = new() { Access = "ServiciosFacturacion|Read" },
            MoliEmergencias = new() { Access = "MoliEmergencias|Read" },
            BusquedaPaciente = new() { Access = "BusquedaPaciente|Read" },
            Reportes = new() { Access = "Reportes|Read" },
            VisionOcupacional = new() { Access = "VisionOcupacional|Read" },
            EliminarActo = new() { Access = "EliminarActo|Execute" },
            Odontograma = new() { Access = "Odontograma|Read" },
            Feriado = new() { Access = "Feriado|Read" },
            DeudaResumenCtaCte = new() { Access = "DeudaResumenCtaCte|Read" },
            ReportesTelefonista = new() { Access = "ReportesTelefonista|Read" },
            ReportesRecepcionista = new() { Access = "ReportesRecepcionista|Read" },
            ReportesAuxiliar = new() { Access = "ReportesAuxiliar|Read" },
            ReportesAdministrativo = new() { Access = "ReportesAdministrativo|Read" },
            DatosPersonales = new() { Access = "DatosPersonales|Read", Update = "DatosPersonales|Update" },
            DatosPersona = new() { Access = "DatosPersona|Read", Update = "DatosPersona|Update" },
            UploadFilesHC = new() { Access = "UploadFilesHC|Execute" },
            AuditoriaTerrenoFenrolor = new() { Access = "AuditoriaTerrenoFenrolor|Read" },
            AuditoriaTerrenoExterno = new() { Access = "AuditoriaTerrenoExterno|Read" },
            ProntuarioDosDentes = new() { Access = "ProntuarioDosDentes|Read" },
            BloquearAgenda = new() { Access = "BloquearAgenda|Execute" },
            RestringirDarTurno = new() { Access = "RestringirDarTurno|Execute" },
            EsRolLiquidacoes = new() { Access = "EsRolLiquidacoes|Execute" },
            Contactos = new() { Access = "Contactos|Read", Add = "Contactos|Add", Update = "Contactos|Update" }
        };

        /// <summary>
        /// ASP.NET finds this handler by its name on the Global.asax class and runs it once when
        /// the application starts, before any request is served.
        /// </summary>
        protected void Application_Start()
        {
            // With no arguments, this reads the log4net section of the application's configuration
            // file; it runs before the other startup steps.
            XmlConfigurator.Configure();

            // AppSettings gives null for a missing key, so a missing AppID, AppName or
            // DefaultLanguage reaches AppConfig as null instead of failing here.
            var settings = ConfigurationManager.AppSettings;
            // The "webfeelHC" connection string must exist: for a missing name the
            // ConnectionStrings indexer gives null, and reading ConnectionString on it throws,
            // which stops startup.
            AppConfig.Instance.Set(
                new SqlConnectionFactory(ConfigurationManager.ConnectionStrings["webfeelHC"].ConnectionString),
                settings["AppID"],
                settings["AppName"],
                new WebfeelSettings { DefaultLanguage = settings["DefaultLanguage"] });

            // The callback registers the routes, and Configure then finishes initializing the Web
            // API configuration, so later route changes outside it are not picked up.
            GlobalConfiguration.Configure(config =>
            {
                // Attribute routes are added before the convention route, so routes declared on
                // actions are matched ahead of it.
                config.MapHttpAttributeRoutes();
                // Under this convention route, a request to api/Foo/Bar/5 selects FooController,
                // action Bar and id 5; id may be left out, as in api/Foo/Bar.
                config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{action}/{id}", new { id = RouteParameter.Optional });
            });
        }
    }
}
