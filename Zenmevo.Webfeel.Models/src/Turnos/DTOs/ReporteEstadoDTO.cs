/*
 * Report of appointments by state: each ReporteTurnoDTO names a group by description and ID and
 * lists ReporteEstadoDTO entries that count appointments per state code.
 */
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Turnos.DTOs
{
    public class ReporteTurnoDTO
    {
        public string Descripcion { get; set; }
        public string IdDescripcion { get; set; }
        public IEnumerable<ReporteEstadoDTO> Estados { get; set; }
    }

    public class ReporteEstadoDTO
    {
        public string CodigoEstado { get; set; }
        public string DescripcionEstado { get; set; }
        public int Cantidad { get; set; }
    }
}
