namespace Zenmevo.NoPos.Models
{
    /// <summary>
    /// A typed identifier; Type names the identifier kind and Value holds its text.
    /// </summary>
    public class GenericIdentifier
    {
        /// <summary>
        /// value de custom.TablasMaestras con Type='TipoDoc'
        /// </summary>
        public string Type { get; set; }

        public string Value { get; set; }
    }
}
