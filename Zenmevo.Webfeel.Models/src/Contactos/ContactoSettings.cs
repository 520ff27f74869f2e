/*
 * Configures contact handling. It sets the act type, counter, participation types, the pending and
 * completed status IDs, and several ID lists. It also holds option lists for who made contact,
 * reasons, post-operative cases, sites, responsible roles and states, plus rules that map reason
 * IDs to responsible roles. XmlPaths gives one path string for each contact field.
 */
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Contactos
{
    public class ContactoSettings
    {
        public int ActTypeID { get; set; }
        public int CounterID { get; set; }
        public int PatientParticipationType { get; set; }
        public int UserParticipationType { get; set; }
        public int HistoricalRelationTypeID { get; set; }
        public int PendingStatusID { get; set; }
        public int CompletedStatusID { get; set; }
        /// <summary>
        /// These ID lists have no default, so each is null until configuration fills it in.
        /// </summary>
        public IEnumerable<int> AdministrativeDocumentActTypeIDs { get; set; }
        public IEnumerable<int> PatientReadParticipationTypes { get; set; }
        /// <summary>
        /// InitialCompletedMotiveIDs and AutomaticUserMotiveIDs are reason IDs, matched against the
        /// same IDs that ReglasResponsable uses.
        /// </summary>
        public IEnumerable<int> InitialCompletedMotiveIDs { get; set; }
        public IEnumerable<int> AutomaticUserMotiveIDs { get; set; }
        public IEnumerable<ContactoOpcion> ContactadosPor { get; set; }
        public IEnumerable<ContactoMotivo> Motivos { get; set; }
        public IEnumerable<ContactoOpcion> PostOperatorios { get; set; }
        public IEnumerable<ContactoOpcion> Locales { get; set; }
        public IEnumerable<ContactoOpcion> RolesResponsables { get; set; }
        public IEnumerable<ContactoOpcion> Estados { get; set; }
        /// <summary>
        /// Each rule binds a set of reason IDs to responsible roles.
        /// </summary>
        public IEnumerable<ContactoReglaResponsable> ReglasResponsable { get; set; }
        public ContactoXmlPaths XmlPaths { get; set; }
    }

    public class ContactoReglaResponsable
    {
        public IEnumerable<int> MotiveIDs { get; set; }
        /// <summary>
        /// Unlike MotiveIDs, RoleIDs is a single string rather than a list.
        /// </summary>
        public string RoleIDs { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Holds one path string per contact field, including both the code and the description
    /// variants of role, user and state.
    /// </summary>
    public class ContactoXmlPaths
    {
        /// <summary>
        /// Root is kept apart from the per-field paths below it.
        /// </summary>
        public string Root { get; set; }
        public string NumeroSolicitud { get; set; }
        public string ContactadoPor { get; set; }
        public string Motivo { get; set; }
        public string Detalle { get; set; }
        public string PostOperatorio { get; set; }
        public string LocalRespuesta { get; set; }
        public string ResponsableRol { get; set; }
        public string ResponsableRolDescripcion { get; set; }
        public string ResponsableUsuario { get; set; }
        public string ResponsableUsuarioDescripcion { get; set; }
        public string Estado { get; set; }
        public string EstadoDescripcion { get; set; }
        public string FechaRespuesta { get; set; }
        public string ResponsableRespuesta { get; set; }
        public string ObservacionRespuesta { get; set; }
        public string Resumen { get; set; }
        public string Vencimiento { get; set; }
        public string TareaPara { get; set; }
        public string DocumentoDescripcion { get; set; }
    }
}
