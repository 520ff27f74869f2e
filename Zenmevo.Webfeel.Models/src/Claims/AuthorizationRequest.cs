/*
 * Extends BaseRequest with the site, effector, medical specialty, practice and quantity of an
 * authorization. Each referenced entity has an ID, an optional loaded object, a read-only
 * description and an external code. The descriptions use null-conditional access, so they return
 * null until the matching object is assigned. Setting only the ID never fills them in.
 */
using Zenmevo.Webfeel.Models.Turnos;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Claims
{
    public class AuthorizationRequest : BaseRequest
    {
        #region Sitio
        public int SiteID { get; set; }
        public Sede Site { get; set; }
        /// <summary>
        /// Null while Site is unset, even when SiteID holds a value. The same holds for the other
        /// description properties below.
        /// </summary>
        public string SiteDescription => Site?.Description;
        public string SiteExternalCode { get; set; }
        #endregion
        #region Prestador
        public int EffectorID { get; set; }
        public Profesional Effector { get; set; }
        public string EffectorDescription => Effector?.FullName;
        public string EffectorExternalCode { get; set; }
        public string EffectorExternalCodeType { get; set; }
        #endregion
        #region Especialidad
        public int MedicalSpecialityID { get; set; }
        public Especialidad MedicalSpeciality { get; set; }
        public string MedicalSpecialityDescription => MedicalSpeciality?.Description;
        public string MedicalSpecialityExternalCode { get; set; }
        /// <summary>
        /// Prestaciones and MedicalPractices are both List&lt;CitaPrestacion&gt;, and neither has a
        /// default, so each is null until assigned.
        /// </summary>
        public List<CitaPrestacion> Prestaciones { get; set; }
        #endregion
        #region Prestacion
        public string MedicalPracticeID { get; set; }
        public Prestacion MedicalPractice { get; set; }
        public List<CitaPrestacion> MedicalPractices { get; set; }
        public string MedicalPracticeDescription => MedicalPractice?.Description;
        public string MedicalPracticeExternalCode { get; set; }
        #endregion
        #region Cantidad
        /// <summary>
        /// Decimal, so fractional quantities are accepted. It defaults to 0.
        /// </summary>
        public decimal Quantity { get; set; }
        #endregion
        public string Token { get; set; }
    }
}
