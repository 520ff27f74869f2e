/*
 * Checks through a recording connection that both external-ID lookups of EntityRelationRepository
 * bind the requested type field as the CampoTipo parameter.
 */
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO.Tests;

namespace Zenmevo.ValdeRix.Tests
{
    // Repositories over a recording connection (see ConexionGrabada): no SQL Server runs here.
    public class RepositoriosTests
    {
        private readonly ConexionGrabada conexion = new();

        [Fact]
        public void External_id_lookups_read_the_type_field_they_are_asked_for()
        {
            var relaciones = new EntityRelationRepository(new DBContext(conexion, null!));

            relaciones.GetExternalIDs(5, campoTipo: "TipoCodigo").ToList();
            relaciones.GetManyExternalIDs(EntityIDs: new[] { "E1" }, campoTipo: "TipoCodigo").ToList();

            // Parametros gets one dictionary per executed command, so this passes only if the two
            // lookups ran two commands between them and each bound CampoTipo.
            Assert.Equal(new[] { "TipoCodigo", "TipoCodigo" }, conexion.Parametros.Select(p => p["CampoTipo"]));
        }
    }
}
