/*
 * Holds a result with five decimal outputs and an integer return_value; it has no logic and is
 * internal to its assembly.
 */
namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    class FactValorResultSGHDTO
    {
        public decimal pr_codigo_tabla { get; set; }
        public decimal pr_codigo_tope { get; set; }
        public decimal pr_modalidad { get; set; }
        public decimal pr_cargo_obra_soc { get; set; }
        public decimal pr_cargo_paciente { get; set; }
        public int return_value { get; set; }


    }
}
