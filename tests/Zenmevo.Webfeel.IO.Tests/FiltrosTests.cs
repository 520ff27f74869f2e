/*
 * Tests two parts of the Turnos query building: the company filter fragment that
 * Util.GetFiltroEmpresas produces, and the argument check that CitasIO makes on a citas criterio
 * before it queries.
 */
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.IO.Tests
{
    public class FiltrosTests
    {
        // A null or empty list, or one holding "*", means every company: no @Empresas filter.
        [Theory]
        [InlineData(new string[0], false)]
        [InlineData(new[] { "E1", "*" }, false)]
        [InlineData(new[] { "E1", "E2" }, true)]
        public void GetFiltroEmpresas_filters_by_company_only_for_a_list_of_companies(string[]? empresas, bool filtra)
        {
            var sql = Util.GetFiltroEmpresas("ae.ID_SEDE_NUM", 994, empresas);

            // Whatever the list holds, the fragment joins the relation with the role passed in as
            // RolRelatedID.
            Assert.Contains("rel.RolID = 995 and rel.RolRelatedID = 994", sql);
            Assert.Equal(filtra, sql.Contains("AND rel.EntityID in @Empresas"));
        }

        [Fact]
        public void Out_of_range_filter_without_scheme_or_holiday_data_is_refused_with_the_resource_text()
        {
            var criterio = new CriterioBuscaCitasDTO { FueraRango = FueraRango.SoloFueraRango, TraerDatos = TraerDatos.Sesiones };

            // The connection is null, so the refusal has to come before any command is built or
            // run.
            var ex = Assert.Throws<ArgumentException>(() => new CitasIO(null!).GetCount(criterio));
            Assert.Equal("Se deben especificar esquemas y feriados para obtener un filtro de las citas.", ex.Message);
        }
    }
}
