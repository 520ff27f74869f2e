using System.Collections.Generic;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Models
{
    /// <summary>
    /// Defefine una locación física en la que se pueden realizar servicios asistenciales por medio de agendas
    /// Recodar que Agenda tendrá un EntityRtaionExternalId apuntando la sede
    /// </summary>
    public class Sede : EntityRole
    {
        public Sede() : base(Roles.Sede)
        {
        }

        /// <summary>
        /// An ID separate from EntityID.
        /// </summary>
        public string ExternalID { get; set; }
        public string RazonSocial { get; set; }
        public Domicilio Domicilio { get; set; }
        public string Telefono { get; set; }
        public string Email { get; set; }

        /// <summary>
        /// May be null. Holds the EntityIDs of the companies linked to this site.
        /// </summary>
        public IEnumerable<string> EmpresaEntityIDs { get; set; }
    }
}
