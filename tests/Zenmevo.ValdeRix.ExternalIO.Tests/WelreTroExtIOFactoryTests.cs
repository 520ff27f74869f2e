using Zenmevo.ValdeRix.ExternalIO.Services;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.ExternalIO.Tests
{
    public class WelreTroExtIOFactoryTests
    {
        // AppConfig loads the plug-in the settings name; the plug-in turns a company's site key into
        // the SGH connection string kept in AdditionalConnectionStrings, and an unknown key into null.
        [Fact]
        public void AppConfig_loads_the_factory_that_resolves_company_connections()
        {
            AppConfig.Instance.Set(null, "1", "Tests", new WebfeelSettings
            {
                ExternalIOAssembly = "Zenmevo.ValdeRix.ExternalIO",
                ExternalIOFactoryType = "Zenmevo.ValdeRix.ExternalIO.WelreTroExtIOFactory",
                AdditionalConnectionStrings = new Dictionary<string, string> { { "sghomintconnstrbzt", "Server=127.0.0.1;Database=SGH_BZT" } }
            });

            var factory = Assert.IsType<WelreTroExtIOFactory>(AppConfig.Instance.ExternalIOFactory);
            Assert.True(AppConfig.Instance.HayExternalIO);
            Assert.Equal("Server=127.0.0.1;Database=SGH_BZT", factory.GetExternalConnection(new Empresa { ConnectionString = "fenrolor_clinica_bzt" }).ConnectionString);
            Assert.Null(factory.GetExternalConnection(new Empresa { ConnectionString = "otra_clinica" }));
            Assert.IsType<MapeoSGHService>(factory.GetMappingServices());
        }
    }
}
