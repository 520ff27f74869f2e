using System.Collections.Generic;
using Zenmevo.ValdeRix.Config;
using Zenmevo.Webfeel.Models.General;

namespace Zenmevo.ValdeRix
{
    /// <summary>
    /// Global settings (section "WebfeelSettings" of the host's configuration), handed to
    /// AppConfig.Set. Properties with setters so a configuration binder can fill them.
    /// </summary>
    public class WebfeelSettings
    {
        public string MoliEntityId { get; set; }
        public string O2KEntityId { get; set; }
        public string ListaPreciosBase { get; set; }
        public int PlanParticularEntRoleID { get; set; }
        public bool UseCollate { get; set; }
        public bool CastEntRoleID { get; set; }
        public string ClientName { get; set; }
        public bool UseFacturacionAPI { get; set; }
        public bool UseCatalogMWAlfabeta { get; set; }
        public string TasyEntityId { get; set; }
        public string SedeEVNEVEXProdID { get; set; }
        public string SedeEVNEVEXVdesaID { get; set; }
        public bool MultiEmpresa { get; set; }
        public string DefaultLanguage { get; set; }

        public int ActTypeIdDatosPersonales { get; set; }
        public int ActTypeIdCandidato { get; set; }
        public int ActTypeIdDisclaimer { get; set; }
        public int? ActTypeIDDisclaimerVideoConsulta { get; set; }
        public int? ActTypeIDAttestation { get; set; }
        public int ActTypeOdontograma { get; set; }

        public DatosPersonalesXmlPaths DatosPersonalesXmlPaths { get; set; }
        public RiesgoCaidaXMLPaths RiesgoCaidaXMLPaths { get; set; }
        public InfoAdministrativaXMLPaths InfoAdministrativaXMLPaths { get; set; }
        public ResponsablePacienteXMLPaths ResponsablePacienteXMLPaths { get; set; }
        public WebfeelPaths Paths { get; set; }
        public RoleXmlDefinitions RoleXmlDefinitions { get; set; }

        /// <summary>
        /// Assembly and full type name of the ExternalIOFactory to load; both empty means no
        /// external system.
        /// </summary>
        public string ExternalIOAssembly { get; set; }
        public string ExternalIOFactoryType { get; set; }

        /// <summary>
        /// Extra connection strings by name, for the external systems.
        /// </summary>
        public Dictionary<string, string> AdditionalConnectionStrings { get; set; }

        /// <summary>
        /// When it holds any address, every e-mail goes to these addresses instead.
        /// </summary>
        public List<string> EmailForzado { get; set; }

        /// <summary>
        /// Sites (EntRoleID) shown in the site views; empty means all.
        /// </summary>
        public List<int> SedesHabilitadas { get; set; }
        public bool SesionesHabilitadas { get; set; }
        public bool ValidarCoberturaObligatoria { get; set; }
        public List<int> ExcludedPlanesEntRoleIDs { get; set; }
        public string SPInfoPlanOdontologico { get; set; }
        public string RecesoEsquemaKey { get; set; }
        public string RecesoEsquemaValue { get; set; }
        public string SmsServiceUrl { get; set; }
        public bool UseCID { get; set; }
        public string CIDSedes { get; set; }
        public string CIDPrestaciones { get; set; }
    }
}
