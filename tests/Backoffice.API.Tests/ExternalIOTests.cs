using Microsoft.AspNetCore.Mvc.Testing;
using Zenmevo.ValdeRix;
using Zenmevo.ValdeRix.ExternalIO;

namespace Backoffice.API.Tests;

/// <summary>
/// The program reads WebfeelSettings from its own settings files in its base folder, with
/// appsettings.Development.json on top of appsettings.json. The test writes that file for one start
/// and runs alone, because AppConfig is one instance per process.
/// </summary>
[CollectionDefinition(nameof(ExternalIOTests), DisableParallelization = true)]
[Collection(nameof(ExternalIOTests))]
public class ExternalIOTests
{
    [Fact]
    public void ElArranqueCargaLaFabricaExternalIOQueNombraLaConfiguracion()
    {
        var archivo = Path.Combine(AppContext.BaseDirectory, "appsettings.Development.json");
        File.WriteAllText(archivo, """
            { "WebfeelSettings": { "ExternalIOAssembly": "Zenmevo.ValdeRix.ExternalIO",
                                   "ExternalIOFactoryType": "Zenmevo.ValdeRix.ExternalIO.WelreTroExtIOFactory" } }
            """);
        try
        {
            using var app = new WebApplicationFactory<Program>();
            _ = app.Services;

            Assert.IsType<WelreTroExtIOFactory>(AppConfig.Instance.ExternalIOFactory);
        }
        finally
        {
            File.Delete(archivo);
        }
    }
}
