/*
 * Checks that PrestadorServices treats a coverage-prestador relation whose XML was never set as
 * including any empresa, its cobertura and any plan.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.Tests
{
    public class PrestadorServicesTests
    {
        // A coverage-prestador relation saved with no XML restricts nothing.
        [Fact]
        public void A_relation_without_xml_includes_every_empresa_cobertura_and_plan()
        {
            // Only the two IDs are set, so the relation's XML stays at its default.
            var rel = new EntityRelation { EntityID = "C1", EntityRelatedID = "P1" };

            Assert.True(PrestadorServices.IsEmpresaIncluded(rel, "E1"));
            Assert.True(PrestadorServices.IsCoberturaIncluded(rel, "E1"));
            Assert.True(PrestadorServices.IsEmpresaAndPlanIncluded(rel, "E1", "PL1"));
        }
    }
}
