using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Claims;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.NoPos.Models.Operation
{
    /// <summary>
    /// Solicitud de prestaciones a nivel agenda
    /// </summary>
    public class AuthorizationRequest : BaseRequest
    {
        /// <summary>
        /// Código del Efector que efectúa las prestaciones.
        /// </summary>
        public int EffectorID { get; set; }

        /// <summary>
        /// Número único de prestación (Player)
        /// </summary>
        public string MedicalPracticeID { get; set; }

        /// <summary>
        /// Código de especialidad para la cual se produce la prestación.
        /// </summary>
        public int MedicalSpecialityID { get; set; }

        /// <summary>
        /// Cantidad de prestaciones a realizar.
        /// </summary>
        public decimal Quantity { get; set; }

        /// <summary>
        /// Sede de atención.(Nuevo sitio idcontacto, siteid)
        /// </summary>
        public int SiteID { get; set; }

        /// <summary>
        /// Token Seguridad del Servicio
        /// </summary>
        public string Token { get; set; }
    }
}
