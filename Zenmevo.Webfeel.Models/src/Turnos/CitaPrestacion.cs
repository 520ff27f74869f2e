/*
 * Ties one service line of an appointment to its coverage, plan, affiliate number, quantities and
 * prices, provider, and authorization request and response data. Every member is a plain property
 * except the constructor.
 */
using Zenmevo.Webfeel.Models.Claims;

namespace Zenmevo.Webfeel.Models.Turnos
{
	public class CitaPrestacion
	{
		public int ID { get; set; }
		public Prestacion Prestacion { get; set; }
		public Cobertura Cobertura { get; set; }
		public Plan Plan { get; set; }
		public string NroAfiliado { get; set; }
		public decimal? Cantidad { get; set; }
		public decimal? ValorUnitario { get; set; }
		public decimal? Coseguro { get; set; }
		public string ExternalIdType { get; set; }
		public string ExternalID { get; set; }
		public string CoseguroTipoValor { get; set; }
		public string ProviderID { get; set; }
		public Prestador Provider { get; set; }
		public int? AuthorizationRequestID { get; set; }
		public System.DateTime? AuthorizationRequestDateTime { get; set; }
		public string NroBono { get; set; }
		public decimal? Copago { get; set; }
		public int? AuthorizationResponseID { get; set; }
		public AuthorizationResponse AuthorizationResponse { get; set; }
		public string AuthorizationStatus { get; set; }
		public string AuthorizationCode { get; set; }
		public int SetID { get; set; }
		public string IdControlFinanciador { get; set; }
		public string MotivoCancelacion { get; set; }
		public string MotivoDeForzado { get; set; }

		/// <summary>
		/// Pre-creates the AuthorizationResponse and Prestacion objects, so callers can set their
		/// members without a null check. All other references start out null.
		/// </summary>
		public CitaPrestacion()
		{
			AuthorizationResponse = new AuthorizationResponse();
			Prestacion = new Prestacion();
		}
	}
}
