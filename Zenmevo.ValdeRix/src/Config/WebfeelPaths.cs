/*
 * Two plain string settings, Schemas and FacturaElectronicaDataPath, both null until set.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class WebfeelPaths
    {
        public string Schemas { get; set; }
        public string FacturaElectronicaDataPath { get; set; }
    }
}
