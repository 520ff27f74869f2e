using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Claims;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.NoPos.Models.Operation
{
    /// <summary>
    /// Eligibility check; EffectorID is not sent by ToWebfeelRequest.
    /// </summary>
    public class ElegibilityRequest : BaseRequest
    {
        /// <summary>
        /// Código de Efector. Identifica el lugar donde se realiza la prestacion
        /// </summary>
        public int EffectorID { get; set; }
    }
}
