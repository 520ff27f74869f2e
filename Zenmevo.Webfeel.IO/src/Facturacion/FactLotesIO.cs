/*
 * Reads lot rows from the FactLotes table, either one by IdLote or many by a substring of
 * Descripcion, and also inserts FactPlan rows into FactPlanes. Both lookups pass a WHERE fragment
 * and its parameter object to HaceGet, which appends the fragment to a fixed column list and runs
 * it on the shared connection.
 */
using System.Data;
using Zenmevo.Webfeel.Models.Facturacion;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.Webfeel.IO.Facturacion
{
    public class FactLotesIO : IO
    {
        public FactLotesIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction) { }

        public FactLote Get(string IdLote, IDbTransaction transaction = null)
        {
            string clausulaWhere = "WHERE [IdLote] = @IdLote";
            // Single throws when IdLote matches no row or more than one, so a missing lot surfaces
            // as an exception rather than null.
            return this.HaceGet(clausulaWhere, new { IdLote }, transaction).Single();
        }

        public IEnumerable<FactLote> Search(string descripcion, IDbTransaction transaction = null)
        {
            // Wrapping turns the term into a contains match: "norte" becomes "%norte%". A null
            // term becomes "%%". Any % or _ typed by the caller still acts as a wildcard.
            descripcion = "%" + descripcion + "%";
            string clausulaWhere = "WHERE [Descripcion] like @descripcion";
            return this.HaceGet(clausulaWhere, new { descripcion }, transaction);
        }

        protected IEnumerable<FactLote> HaceGet(string clausulaWhere, object pars, IDbTransaction transaction = null)
        {
            string consulta = @"
SELECT [IdLote]
	,[CodigoLote]
	,[UltimaFacturacion]
	,[UltimaRefacturacion]
	,[Descripcion]
	,[DiaTentativo]
	,[UltimoMesFacturado]
	,[UltimoMesRefacturado]
FROM [dbo].[FactLotes]
" + clausulaWhere;

            return DapperIO.Query<FactLote>(_connection, consulta, pars, transaction ?? _transaction);
        }

        public void Insert(FactPlan factPlan)
        {
            string consulta = @"
INSERT INTO FactPlanes(
	IdPlanFacturacion, IdPaciente, IdFinanciador, IdPlan, VigenciaDesde, VigenciaHasta, IdServicio, DescripAlternativa,
	Cantidad, TipoProducto, aFactNumero, IdLote, QueFacturar, ConsumosReales, SoloLasFirmadas, IdListaPrecios,
	VigListaPrecios, descuento, descuento_tipo, Autorizacion, Observaciones
) VALUES(
	@IdPlanFacturacion, @IdPaciente, @IdFinanciador, @IdPlan, @VigenciaDesde, @VigenciaHasta, @IdServicio, @DescripAlternativa,
	@Cantidad, @TipoProducto, @aFactNumero, @IdLote, @QueFacturar, @ConsumosReales, @SoloLasFirmadas, @IdListaPrecios,
	@VigListaPrecios, @descuento, @descuento_tipo, @Autorizacion, @Observaciones
)
";
            // Always runs in the constructor transaction, because this method takes no per-call
            // transaction.
            DapperIO.Execute(_connection, consulta, factPlan, _transaction);
        }

    }
}
