/*
 * Holds the permission model used both for the rule table in Startup and for one person's results.
 * Each rule string property is paired with a bool property of the same name plus "Flag". The
 * module types build on one another by inheritance, so a ModuleUpdatePermission or
 * ContactosPermission module carries Access plus its extra pairs. TurnosPermission stands apart
 * with five pairs and no Access. Flags start false and rules start null until something sets them.
 */
namespace Zenmevo.PrestadoresAPI.Models
{
    /// <summary>
    /// One entry per permission-controlled module. The same shape holds the rules of the host
    /// (Startup.appPermissions: "Module|AccessType" strings, several joined with "&amp;&amp;") and the
    /// flags WAController computes from them for the signed-in person.
    /// </summary>
    public class AppPermissions
    {
        public ModulePermission AgendaDiaria { get; set; }
        public ModuleUpdatePermission DefinicionAgendas { get; set; }
        public ModuleUpdatePermission HistoriaClinica { get; set; }
        /// <summary>
        /// Turnos is the only module whose type does not derive from ModulePermission, so it has no
        /// Access or AccessFlag pair at all.
        /// </summary>
        public TurnosPermission Turnos { get; set; }
        public ModulePermission OperarTurnosOtros { get; set; }
        public ModulePermission RecepcionAmbulatorio { get; set; }
        public ModulePermission TareasPendientesOtros { get; set; }
        public ModulePermission CallCenter { get; set; }
        public ModulePermission Enfermeria { get; set; }
        /// <summary>
        /// Facturacion's type carries Read beside Access, so it holds two separately named rules;
        /// Startup sets Access to an Execute rule and Read to a Read rule.
        /// </summary>
        public ModuleReadPermission Facturacion { get; set; }
        public ModulePermission TareasPendientes { get; set; }
        public ModulePermission AdministrarReglas { get; set; }
        public ModulePermission AdministrarIntervalos { get; set; }
        public ModulePermission ServiciosFacturacion { get; set; }
        public ModulePermission MoliEmergencias { get; set; }
        public ModulePermission BusquedaPaciente { get; set; }
        public ModulePermission Reportes { get; set; }
        public ModulePermission VisionOcupacional { get; set; }
        public ModulePermission EliminarActo { get; set; }
        public ModulePermission Odontograma { get; set; }
        public ModulePermission Feriado { get; set; }
        public ModulePermission DeudaResumenCtaCte { get; set; }
        public ModulePermission ReportesTelefonista { get; set; }
        public ModulePermission ReportesRecepcionista { get; set; }
        public ModulePermission ReportesAuxiliar { get; set; }
        public ModulePermission ReportesAdministrativo { get; set; }
        public ModuleUpdatePermission DatosPersonales { get; set; }
        public ModuleUpdatePermission DatosPersona { get; set; }
        public ModulePermission UploadFilesHC { get; set; }
        public ModulePermission AuditoriaTerrenoFenrolor { get; set; }
        public ModulePermission AuditoriaTerrenoExterno { get; set; }
        public ModulePermission ProntuarioDosDentes { get; set; }
        public ModulePermission BloquearAgenda { get; set; }
        public ModulePermission RestringirDarTurno { get; set; }
        public ModulePermission EsRolLiquidacoes { get; set; }
        /// <summary>
        /// Contactos gets Access, Update and Add through the chain ContactosPermission,
        /// ModuleUpdatePermission, ModulePermission.
        /// </summary>
        public ContactosPermission Contactos { get; set; }
    }

    public class ModulePermission
    {
        /// <summary>
        /// A rule in "Module|AccessType" form, or null when the module was given no rule;
        /// AccessFlag is the matching outcome and stays false unless it is set.
        /// </summary>
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class ModuleUpdatePermission : ModulePermission
    {
        public string Update { get; set; }
        public bool UpdateFlag { get; set; }
    }

    public class ModuleReadPermission : ModulePermission
    {
        public string Read { get; set; }
        public bool ReadFlag { get; set; }
    }

    public class ContactosPermission : ModuleUpdatePermission
    {
        public string Add { get; set; }
        public bool AddFlag { get; set; }
    }

    /// <summary>
    /// Holds one rule per appointment operation, and operations may share a rule string: in
    /// Startup, CambiarEstado and Cancelar both use "Turnos|Update", while Transferir needs both
    /// Add and Remove.
    /// </summary>
    public class TurnosPermission
    {
        public string DarTurno { get; set; }
        public string CambiarEstado { get; set; }
        public string Anular { get; set; }
        public string Cancelar { get; set; }
        public string Transferir { get; set; }
        public bool DarTurnoFlag { get; set; }
        public bool CambiarEstadoFlag { get; set; }
        public bool AnularFlag { get; set; }
        public bool CancelarFlag { get; set; }
        public bool TransferirFlag { get; set; }
    }
}
