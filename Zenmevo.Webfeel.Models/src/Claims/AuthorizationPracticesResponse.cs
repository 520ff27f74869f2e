/*
 * Holds the answer for one requested practice: code, message, authorized quantity, authorization
 * code, cancellation and forcing descriptions, voucher number and copayment. It links back through
 * RequestID and SetID.
 */
namespace Zenmevo.Webfeel.Models.Claims
{
    public class AuthorizationPracticesResponse
    {
        public int ID { get; set; }
        public int SetID { get; set; }
        public int ResponseID { get; set; }
        public int RequestID { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseMessage { get; set; }
        public decimal AuthorizedQuantity { get; set; }
        public Prestacion Prestacion { get; set; }
        public string AuthorizationCode { get; set; }
        public string DescripcionCancelacion { get; set; }
        public string DescripcionForzado { get; set; }
        public string NroBono { get; set; }
        /// <summary>
        /// Copago is nullable, so a missing copayment differs from zero. AuthorizedQuantity is
        /// always present and defaults to 0.
        /// </summary>
        public decimal? Copago { get; set; }
    }
}
