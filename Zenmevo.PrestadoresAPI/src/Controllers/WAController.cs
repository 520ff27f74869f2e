/*
 * Provides the abstract authorized base for the API's controllers. On construction it reads the
 * current user's claims, deserializes the JSON-encoded WebfeelRoles, Empresas and Sedes claims
 * into role, company and site collections, and computes an AppPermissions object from the role
 * IDs, then creates a DBContext from the configured connection factory, which Dispose releases.
 * Initialize then picks a language from Accept-Language or the configured default and applies it
 * to the thread's culture. GetAppPermissions evaluates each permission expression configured on
 * Startup.appPermissions through HasAccess against the cached role-to-access map.
 */
using Zenmevo.ValdeRix;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using static Zenmevo.Webfeel.Models.Modules;
using Zenmevo.PrestadoresAPI.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using Zenmevo.ValdeRix.Services;

namespace Zenmevo.PrestadoresAPI.Controllers
{
    /// <summary>
    /// Derived controllers inherit this requirement, but the constructor runs when the controller
    /// is created, before authorization filters, so claim reading also happens for requests later
    /// rejected.
    /// </summary>
    [Authorize]
    public abstract class WAController : ApiController
    {
        /// <summary>
        /// Taken from the application-wide AppConfig instance and used to build dbContext.
        /// </summary>
        protected internal readonly IDbConnectionFactory dbConnectionFactory;
        /// <summary>
        /// One context per controller instance, created in the constructor and released in Dispose.
        /// </summary>
        protected internal DBContext dbContext;

        protected List<LoggedPersonRole> LoggedPersonRoles
        {
            get;
        }

        protected List<int> LoggedPersonRoleIDs {
            get;
        }

        protected List<string> LoggedUserEmpresas
        {
            get;
        }

        protected HashSet<string> SedesHabilitadas
        {
            get;
        }

        protected string LoggedUserAlias
        {
            get;
        }

        protected AppPermissions RequestAppPermissions
        {
            get;
            private set;
        }

        /// <summary>
        /// Set in Initialize to the first Accept-Language value, else the configured default, and
        /// cleared to null when it is not a valid culture name.
        /// </summary>
        protected string lang { get; set; }

        private readonly object syncRoot = new();

        public WAController() : base()
        {
            // Requires HttpContext.Current and a ClaimsIdentity; any other identity type makes the
            // cast yield null and the next line throw.
            var identity = System.Web.HttpContext.Current.User.Identity as ClaimsIdentity;
            LoggedUserAlias = identity.Name;
            var claims = identity.Claims.ToList();
            // Empty defaults keep these collections non-null for unauthenticated identities;
            // RequestAppPermissions, by contrast, stays null in that case.
            LoggedPersonRoles = new List<LoggedPersonRole>();
            LoggedPersonRoleIDs = new List<int>();
            LoggedUserEmpresas = new List<string>();
            SedesHabilitadas = new HashSet<string>();
            if (identity.IsAuthenticated)
            {
                // Each claim holds a JSON array; a missing claim falls back to "[]" and yields an
                // empty collection, while a claim present more than once makes SingleOrDefault
                // throw.
                LoggedPersonRoles = JsonConvert.DeserializeObject<List<LoggedPersonRole>>(claims.SingleOrDefault(c => c.Type == "WebfeelRoles")?.Value ?? "[]");
                // Two roles with RoleID 3 and 7 give [3, 7]; a role listed twice appears twice
                // here.
                LoggedPersonRoleIDs = LoggedPersonRoles.Select(lpr => lpr.RoleID).ToList();
                // Computed once per controller instance, so every action in the request sees the
                // same flags.
                RequestAppPermissions = GetAppPermissions(LoggedPersonRoleIDs);
                LoggedUserEmpresas = JsonConvert.DeserializeObject<List<string>>(claims.SingleOrDefault(c => c.Type == "Empresas")?.Value ?? "[]");
                // The HashSet collapses duplicate site entries and compares them with the default
                // case-sensitive string comparer.
                SedesHabilitadas = JsonConvert.DeserializeObject<HashSet<string>>(claims.SingleOrDefault(c => c.Type == "Sedes")?.Value ?? "[]");
			}

			dbConnectionFactory = AppConfig.Instance.DbConnectionFactory;
			dbContext = new DBContext(dbConnectionFactory);
		}

		/// <summary>
		/// Runs after the constructor, once the request is available.
		/// </summary>
		protected override void Initialize(HttpControllerContext controllerContext)
		{
			base.Initialize(controllerContext);

			if (controllerContext.Request.Headers.Contains("Accept-Language"))
			{
				// Only the first value the header yields is used, as-is, as a culture name.
				lang = controllerContext.Request.Headers.GetValues("Accept-Language").FirstOrDefault();
			}
			else
			{
				lang = AppConfig.Instance.WebfeelSettings
					.DefaultLanguage;
			}

			// An empty or whitespace language leaves the thread culture unchanged.
			if (!string.IsNullOrWhiteSpace(lang))
			{
				try
				{
					var cultureInfo = new System.Globalization.CultureInfo(lang);
					// Both formatting culture and resource lookup culture follow the request
					// language on this thread.
					Thread.CurrentThread.CurrentCulture = cultureInfo;
					Thread.CurrentThread.CurrentUICulture = cultureInfo;
				}
				catch (Exception)
				{
					// An unknown culture name leaves the thread culture untouched and clears lang,
					// so derived controllers see null instead of the rejected name.
					lang = null;
				}
			}
		}

		/// <summary>
		/// Compares each held RoleID with the enum's integer value.
		/// </summary>
		protected bool IsLoggedRole(Roles role)
        {
            return LoggedPersonRoles.Any(r => r.RoleID == (int)role);
        }

        protected LoggedPersonRole LoggedRole(Roles role)
        {
            // Returns null when the role is not held and throws if the caller holds the same role
            // more than once.
            return LoggedPersonRoles.SingleOrDefault(r => r.RoleID == (int)role);
        }

        /// <summary>
        /// Builds a fresh permission set for the given role IDs; every flag left unassigned keeps
        /// its default value.
        /// </summary>
        private static AppPermissions GetAppPermissions(IEnumerable<int> loggedPersonRoleIDs)
        {
            // Every section is created up front so each flag assignment below has a target object.
            var appPermissions = new AppPermissions
            {
                AgendaDiaria = new(),
                DefinicionAgendas = new(),
                HistoriaClinica = new(),
                Turnos = new(),
                OperarTurnosOtros = new(),
                RecepcionAmbulatorio = new(),
                TareasPendientesOtros = new(),
                CallCenter = new(),
                Enfermeria = new(),
                Facturacion = new(),
                TareasPendientes = new(),
                AdministrarReglas = new(),
                AdministrarIntervalos = new(),
                ServiciosFacturacion = new(),
                MoliEmergencias = new(),
                BusquedaPaciente = new(),
                Reportes = new(),
                VisionOcupacional = new(),
                EliminarActo = new(),
                Odontograma = new(),
                Feriado = new(),
                DeudaResumenCtaCte = new(),
                ReportesTelefonista = new(),
                ReportesRecepcionista = new(),
                ReportesAuxiliar = new(),
                ReportesAdministrativo = new(),
                DatosPersonales = new(),
                DatosPersona = new(),
                UploadFilesHC = new(),
                AuditoriaTerrenoFenrolor = new(),
                AuditoriaTerrenoExterno = new(),
                ProntuarioDosDentes = new(),
                BloquearAgenda = new(),
                RestringirDarTurno = new(),
                EsRolLiquidacoes = new(),
                Contactos = new()
            };

            // The cached role-to-access map is read once and shared by all checks below.
            var roles = AppCache.Roles;

            // Each flag comes from an expression string configured on Startup.appPermissions; the
            // ?. turns a missing section into null, which HasAccess treats as no access.
            appPermissions.AgendaDiaria.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.AgendaDiaria?.Access);
            appPermissions.DefinicionAgendas.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.DefinicionAgendas?.Access);
            appPermissions.DefinicionAgendas.UpdateFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.DefinicionAgendas?.Update);
            appPermissions.HistoriaClinica.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.HistoriaClinica?.Access);
            appPermissions.HistoriaClinica.UpdateFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.HistoriaClinica?.Update);
            appPermissions.Turnos.DarTurnoFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.Turnos?.DarTurno);
            appPermissions.Turnos.CambiarEstadoFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.Turnos?.CambiarEstado);
            appPermissions.Turnos.AnularFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.Turnos?.Anular);
            appPermissions.Turnos.CancelarFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.Turnos?.Cancelar);
            appPermissions.Turnos.TransferirFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.Turnos?.Transferir);
            appPermissions.OperarTurnosOtros.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.OperarTurnosOtros?.Access);
            appPermissions.RecepcionAmbulatorio.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.RecepcionAmbulatorio?.Access);
            appPermissions.TareasPendientesOtros.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.TareasPendientesOtros?.Access);
            appPermissions.CallCenter.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.CallCenter?.Access);
            appPermissions.Enfermeria.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.Enfermeria?.Access);
            appPermissions.Facturacion.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.Facturacion?.Access);
            appPermissions.Facturacion.ReadFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.Facturacion?.Read);
            appPermissions.TareasPendientes.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.TareasPendientes?.Access);
            appPermissions.AdministrarReglas.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.AdministrarReglas?.Access);
            appPermissions.AdministrarIntervalos.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.AdministrarIntervalos?.Access);
            appPermissions.ServiciosFacturacion.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.ServiciosFacturacion?.Access);
            appPermissions.MoliEmergencias.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.MoliEmergencias?.Access);
            appPermissions.EliminarActo.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.EliminarActo?.Access);
            appPermissions.Odontograma.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.Odontograma?.Access);
            appPermissions.Feriado.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.Feriado?.Access);
            appPermissions.DeudaResumenCtaCte.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.DeudaResumenCtaCte?.Access);
            appPermissions.ReportesRecepcionista.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.ReportesRecepcionista?.Access);
            appPermissions.ReportesTelefonista.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.ReportesTelefonista?.Access);
            appPermissions.ReportesAuxiliar.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.ReportesAuxiliar?.Access);
            appPermissions.ReportesAdministrativo.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.ReportesAdministrativo?.Access);
            appPermissions.DatosPersonales.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.DatosPersonales?.Access);
            appPermissions.DatosPersonales.UpdateFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.DatosPersonales?.Update);
            appPermissions.DatosPersona.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.DatosPersona?.Access);
            appPermissions.DatosPersona.UpdateFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.DatosPersona?.Update);
            appPermissions.BusquedaPaciente.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.BusquedaPaciente?.Access);
            appPermissions.Reportes.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.Reportes?.Access);
            appPermissions.VisionOcupacional.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.VisionOcupacional?.Access);
            appPermissions.UploadFilesHC.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.UploadFilesHC?.Access);
            appPermissions.AuditoriaTerrenoFenrolor.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.AuditoriaTerrenoFenrolor?.Access);
            appPermissions.AuditoriaTerrenoExterno.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.AuditoriaTerrenoExterno?.Access);
            appPermissions.ProntuarioDosDentes.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.ProntuarioDosDentes?.Access);
            appPermissions.BloquearAgenda.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.BloquearAgenda?.Access);
            appPermissions.RestringirDarTurno.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.RestringirDarTurno?.Access);
            appPermissions.EsRolLiquidacoes.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.EsRolLiquidacoes?.Access);
            appPermissions.Contactos.AccessFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.Contactos?.Access);
            appPermissions.Contactos.AddFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.Contactos?.Add);
            appPermissions.Contactos.UpdateFlag = HasAccess(loggedPersonRoleIDs, roles, Startup.appPermissions.Contactos?.Update);

            return appPermissions;
        }

        /// <summary>
        /// Evaluates an expression of Module|AccessType terms joined by &amp;&amp;; every term must
        /// be granted by at least one of the caller's roles found in the map. For A|X&amp;&amp;B|Y
        /// with roles [3, 7], role 3 may satisfy A|X and role 7 B|Y, and the result is true only if
        /// both terms pass.
        /// </summary>
        public static bool HasAccess(IEnumerable<int> roleIDs, Dictionary<int, Role> AccessesByRole, string accessTypes)
        {
            // A null expression denies access.
            if (accessTypes == null)
            {
                return false;
            }

            // RemoveEmptyEntries means an empty expression yields no terms, the loop never runs
            // and the result stays false.
            var strAccessTypes = accessTypes.Split(new string[] { "&&" }, StringSplitOptions.RemoveEmptyEntries);
            bool access = false;
            foreach (string strAccessType in strAccessTypes)
            {
                // A term without a part after the separator makes the index below throw.
                string[] access_ModuleAndAccess = strAccessType.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                // Enum.Parse throws on a name that matches no member, and that exception escapes
                // through GetAppPermissions into the controller constructor.
                var module = (WebfeelModule)Enum.Parse(typeof(WebfeelModule), access_ModuleAndAccess[0]);
                var accessType = (AccessTypes)Enum.Parse(typeof(AccessTypes), access_ModuleAndAccess[1]);
                // Role IDs missing from the map are skipped; HasFlag needs every bit of
                // accessType, so an entry with value 1 does not satisfy a required value of 3.
                access = roleIDs.Where(r => AccessesByRole.ContainsKey(r)).SelectMany(r => AccessesByRole[r].Accesses).Where(a => a.Key == module).Any(ad => ad.Value.Access.HasFlag(accessType));
                if (!access)
                {
                    // Stops at the first term no role grants.
                    return false;
                }
            }

            // Reached only when at least one term existed and all passed, so this is true.
            return access;
        }

        protected override void Dispose(bool disposing)
        {
            // The context is released only on managed disposal, before the base class cleans up.
            if (disposing)
            {
                dbContext.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
