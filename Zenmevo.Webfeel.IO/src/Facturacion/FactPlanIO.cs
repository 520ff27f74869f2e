/*
 * Reads and writes billing plan rows in FactPlanes. Get and Search build a WHERE fragment and hand
 * it, with an anonymous parameter object, to HaceGet, which appends it to a fixed SELECT and runs
 * it through DapperIO on the shared connection. Every method accepts an optional transaction and
 * otherwise falls back to the one given to the constructor, so calls on one instance join that
 * transaction unless told otherwise.
 */
using Zenmevo.Webfeel.Models.Facturacion;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Zenmevo.Webfeel.IO.Facturacion
{
    public class FactPlanIO : IO
    {
        public FactPlanIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction) { }
        
        public FactPlan Get(string IdPlanFacturacion, IDbTransaction transaction = null)
        {
            string clausulaWhere = "WHERE [IdPlanFacturacion] = @IdPlanFacturacion";
            // Single throws if the id matches zero or several rows, so callers get an exception
            // rather than null for a missing plan.
            return this.HaceGet(clausulaWhere, new { IdPlanFacturacion }, transaction).Single();
        }

        public IEnumerable<FactPlan> Search(string IdPaciente, string IdServicio, DateTime fechaDesde, DateTime fechaHasta,
                                            IDbTransaction transaction = null)
        {
            // Keeps only plans that start by fechaHasta and end on or after fechaDesde (or have
            // no end), that is, plans whose validity overlaps the searched range.
            string clausulaWhere =
                "WHERE [IdPaciente] = @IdPaciente AND [IdServicio] = @IdServicio " +
                "AND ([VigenciaDesde] <= @fechaHasta AND ([VigenciaHasta] IS NULL OR [VigenciaHasta] >= @fechaDesde))";
            // The property names of the anonymous object must match the @ names in the fragment,
            // since Dapper binds parameters by name.
            return this.HaceGet(clausulaWhere, new { IdPaciente, IdServicio, fechaDesde, fechaHasta }, transaction);
        }

        protected IEnumerable<FactPlan> HaceGet(string clausulaWhere, object pars, IDbTransaction transaction = null)
        {
            // The fragment is concatenated as raw SQL, so only fixed text may go into
            // clausulaWhere, and caller values must travel through pars.
            string consulta = @"

SELECT [IdPlanFacturacion]
      ,[IdPaciente]
      ,[IdFinanciador]
      ,[IdPlan]
      ,[VigenciaDesde]
      ,[VigenciaHasta]
      ,[IdServicio]
      ,[DescripAlternativa]
      ,[Cantidad]
      ,[TipoProducto]
      ,[IdLote]
      ,[ConsumosReales]
      ,[SoloLasFirmadas]
      ,[IdListaPrecios]
      ,[VigListaPrecios]
      ,[aFactNumero]
      ,[descuento]
      ,[descuento_tipo]
      ,[observaciones]
      ,[IdUsuarioAlta]
      ,[IdUsuarioModif]
      ,[IdUsuarioBaja]
      ,[QueFacturar]
      ,[Autorizacion]
      ,[ActIdAutorizacion]
  FROM [dbo].[FactPlanes]
" + clausulaWhere;

            // Without a transaction argument the constructor transaction is used.
            return DapperIO.Query<FactPlan>(_connection, consulta, pars, transaction ?? _transaction);
        }

        public void Insert(FactPlan factPlan, IDbTransaction transaction = null)
        {
            // HaceGet reads IdUsuarioAlta, IdUsuarioModif, IdUsuarioBaja and ActIdAutorizacion,
            // but they are not written here, so on insert they take whatever the table gives
            // unlisted columns.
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
            DapperIO.Execute(_connection, consulta, factPlan, transaction ?? _transaction);
        }
    }
}
