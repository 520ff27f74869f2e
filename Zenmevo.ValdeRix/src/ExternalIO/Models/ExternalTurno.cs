/*
 * Abstract base for ExternalTurno records: an int external ID plus EmpresaID, SedeID and
 * SistemaOrigen strings.
 */
namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    public abstract class ExternalTurno
    {
        public int ExternalID { get; set; }
        public string EmpresaID { get; set; }
        public string SedeID { get; set; }
        public string SistemaOrigen { get; set; }
    }
}
