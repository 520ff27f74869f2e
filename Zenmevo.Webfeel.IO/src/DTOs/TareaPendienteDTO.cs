/*
 * A flat record with no logic; dates such as Vencimiento, FechaNac and FechaFin are kept as
 * strings, and only Edad is nullable.
 */
namespace Zenmevo.Webfeel.IO.DTOs
{
	public class TareaPendienteDTO
	{
		public string ActID { get; set; }
		public string EntityID { get; set; }
		public string ActTypeID { get; set; }
		public string Vencimiento { get; set; }
		public string Paciente { get; set; }
		public string FechaNac { get; set; }
		public int? Edad { get; set; }
		public string Grupo { get; set; }
		public string Descripcion { get; set; }
		public string Responsable { get; set; }
		public int Dias { get; set; }
		public string FechaFin { get; set; }
	}
}
