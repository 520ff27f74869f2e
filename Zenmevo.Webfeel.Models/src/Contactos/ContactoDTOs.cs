/*
 * Holds the data shapes for patient contact records: a summary row for lists, a full detail, input
 * for creating a contact and input for answering one, plus the catalog option lists that feed
 * those forms. ContactoMotivo and ContactoUsuario extend ContactoOpcion, so every catalog entry
 * shares ID, Descripcion and ClaveTraduccion. ContactoValidationException adds a separate code to
 * the message so a caller can tell validation failures apart.
 */
namespace Zenmevo.Webfeel.Models.Contactos
{
    using System;
    using System.Collections.Generic;
    using Zenmevo.Webfeel.Models.DTO;
    using Zenmevo.Webfeel.Models.Entities;
    using static Zenmevo.Webfeel.Models.Enums;

    /// <summary>
    /// Derives from ArgumentException, so any handler that catches ArgumentException also catches
    /// this one.
    /// </summary>
    public sealed class ContactoValidationException : ArgumentException
    {
        /// <summary>
        /// paramName defaults to null and goes to the base class with the message; code is kept
        /// apart in Code.
        /// </summary>
        public ContactoValidationException(string code, string message, string paramName = null) : base(message, paramName)
        {
            Code = code;
        }

        public string Code { get; }
    }

    public class ContactoResumen
    {
        public string ActID { get; set; }

        public int ActTypeID { get; set; }

        public DateTime Fecha { get; set; }

        public string Descripcion { get; set; }

        /// <summary>
        /// Nullable, so a contact can have no due date.
        /// </summary>
        public DateTime? Vence { get; set; }

        public string Estado { get; set; }

        public string Responsable { get; set; }
        public bool EsDocumento { get; set; }
    }

    public class ContactoDetalle
    {
        public string ActID { get; set; }

        public int PacienteEntRoleID { get; set; }

        public int Numero { get; set; }

        public DateTime Fecha { get; set; }

        public string ContactadoPorID { get; set; }

        public int MotivoID { get; set; }

        public string Detalle { get; set; }

        public string PostOperatorioID { get; set; }

        public string LocalRespuestaID { get; set; }

        public string ResponsableRolIDs { get; set; }

        public string ResponsableRolDescripcion { get; set; }

        /// <summary>
        /// Nullable, so a contact can have a responsible role without a single responsible user.
        /// </summary>
        public int? ResponsableUsuarioEntRoleID { get; set; }

        public string ResponsableUsuarioDescripcion { get; set; }

        public int EstadoID { get; set; }

        public DateTime? FechaRespuesta { get; set; }

        public string ResponsableRespuesta { get; set; }

        public string ObservacionRespuesta { get; set; }

        public DateTime? Vence { get; set; }

        public bool PuedeResponder { get; set; }
    }

    public class NuevoContacto
    {
        public int PacienteEntRoleID { get; set; }

        public string ContactadoPorID { get; set; }

        public int MotivoID { get; set; }

        public string Detalle { get; set; }

        public string PostOperatorioID { get; set; }

        public string LocalRespuestaID { get; set; }

        public string ResponsableRolIDs { get; set; }

        public string ResponsableRolDescripcion { get; set; }

        public int? ResponsableUsuarioEntRoleID { get; set; }

        /// <summary>
        /// Nullable here, while ContactoDetalle.EstadoID is not, so a new contact can arrive
        /// without a state.
        /// </summary>
        public int? EstadoID { get; set; }

        public DateTime? FechaRespuesta { get; set; }

        public string ResponsableRespuesta { get; set; }

        public string ObservacionRespuesta { get; set; }
    }

    public class ResponderContacto
    {
        public string ActID { get; set; }

        public int PacienteEntRoleID { get; set; }

        public int EstadoID { get; set; }

        public DateTime? FechaRespuesta { get; set; }

        public string ResponsableRespuesta { get; set; }

        public string Observacion { get; set; }
    }

    public class ContactoOpcion
    {
        public string ID { get; set; }

        public string Descripcion { get; set; }

        public string ClaveTraduccion { get; set; }
    }

    public class ContactoMotivo : ContactoOpcion
    {
        /// <summary>
        /// Nullable, so a reason can carry no number of days until the contact is due.
        /// </summary>
        public int? DiasVencimiento { get; set; }

        public bool RequiereLocal { get; set; }

        public bool RequierePostOperatorio { get; set; }

        public bool ResponsableAutomatico { get; set; }

        public int EstadoInicialID { get; set; }
    }

    public class ContactoUsuario : ContactoOpcion
    {
        /// <summary>
        /// Numeric role ID, kept next to the inherited string ID.
        /// </summary>
        public int EntRoleID { get; set; }
    }

    public class ContactoCatalogos
    {
        /// <summary>
        /// The state IDs are given on their own, apart from the Estados list, so they can be read
        /// without searching that list.
        /// </summary>
        public int EstadoPendienteID { get; set; }

        public int EstadoRealizadoID { get; set; }

        /// <summary>
        /// Each list is null until it is set, so callers must check before they enumerate.
        /// </summary>
        public IEnumerable<ContactoOpcion> ContactadosPor { get; set; }

        public IEnumerable<ContactoMotivo> Motivos { get; set; }

        public IEnumerable<ContactoOpcion> PostOperatorios { get; set; }

        public IEnumerable<ContactoOpcion> Locales { get; set; }

        public IEnumerable<ContactoOpcion> RolesResponsables { get; set; }

        public IEnumerable<ContactoUsuario> Usuarios { get; set; }

        public IEnumerable<ContactoOpcion> Estados { get; set; }
    }
}
