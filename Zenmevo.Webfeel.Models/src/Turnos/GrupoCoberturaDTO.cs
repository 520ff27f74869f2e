/*
 * Pairs a coverage group name with an optional entity-role id.
 */
namespace Zenmevo.Webfeel.Models.Turnos
{
	public class GrupoCoberturaDTO
	{
		public string Grupo { get; set; }
		public int? EntRoleId { get; set; }
	}
}
