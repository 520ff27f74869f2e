/*
 * Holds the Cobertura role definition on top of RoleXmlDefinition, with identity, tax, address and
 * billing settings.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class CoberturaXmlDefinition : RoleXmlDefinition
    {
        public string Description { get; set; }
        public string IDCondicionIVA { get; set; }
        public string Cuit { get; set; }
        public string Direccion { get; set; }
        public string RazonSocial { get; set; }
        public string Telefono { get; set; }
        public string Provincia { get; set; }
        /// <summary>
        /// The count and the flag-like values below are strings, not int or bool, so any conversion
        /// happens where they are read.
        /// </summary>
        public string CantMaxMedicamentosReceta { get; set; }
        public string UsaToken { get; set; }
        public string IDTipoFacturacion { get; set; }
        public string UsaPad { get; set; }
        public string EsCopago { get; set; }
        public string TieneExcepcion { get; set; }
    }
}
