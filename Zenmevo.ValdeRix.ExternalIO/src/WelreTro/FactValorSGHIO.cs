/*
 * Calls sp_fact_obtener_valor and returns its output parameters as one FactValorResultSGHDTO. The
 * batch declares local variables, passes them to the procedure as OUTPUT arguments, and then
 * SELECTs them with the return code as a single row. The column aliases of that row name the DTO
 * properties that Dapper fills. Failures are logged and rethrown as ExternalException.
 */
using Dapper;
using Zenmevo.ValdeRix.ExternalIO.Models;
using log4net;
using Zenmevo.Webfeel.IO;
using System;
using System.Data;
using System.Reflection;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    internal class FactValorSGHIO
    {
        #region Constructors

        /// <summary>
        /// Connection to a database configuration
        /// </summary>
        private readonly IDbConnection Connection;
		/// <summary>
		/// FactValorSGHIO constructor
		/// </summary>
		/// <param name="connection">provided connection</param>
		public FactValorSGHIO(IDbConnection connection)
        {
			Connection = connection;
        }
		#endregion

		#region Public

		public async Task<FactValorResultSGHDTO> GetValor(FactValorParamsSGHDTO factValorParams)
		{
			try
			{
				// pr_cargo_obra_social and pr_cargo_paciente are decimal(8,2), so they hold at
				// most 999999.99 with two decimal places.
				string sqlSelectFactValorResult =
@"
DECLARE	@return_value int,
		@pr_codigo_tabla decimal(4, 0),
		@pr_codigo_tope decimal(3, 0),
		@pr_modalidad decimal(1, 0),
		@pr_cargo_obra_social decimal(8, 2),
		@pr_cargo_paciente decimal(8, 2)

EXEC	@return_value = [dbo].[sp_fact_obtener_valor]
		@p_obra_social = 3510,
		@p_plan = N'GENERICO',
		@p_prestacion_medicamento = N'P',
		@p_codigo = -1,						-- para CCEE codigo 420101
		@p_subcodigo = -1,					-- por ahora 0
		@p_fecha_valor = N'2020-07-01',
		@p_tipo_contrato = N' ',			-- hay 4 tipos de contrato: internacion (I), ccee (E), guardia (G), cirugia (C)	
		@p_tipo_profesional = -1,			-- para cirugia (1) cirujano (6) ayudante. En el caso de CCEE siempre va 1.
		@p_modalidad_paciente = -1,			-- ?????? probar con 0  (opciones de SGH facturable, no facturable, facturable en 0)
		@p_porc_desc_paciente = -1,			-- mandamos 0 
		@p_porc_rec_paciente = -1,			-- mandamos 0
		@p_porc_afil_paciente = -1,			-- mandamos 0
		@p_monto_afil_paciente = -1,		-- mandamos 0
		@pr_codigo_tabla = @pr_codigo_tabla OUTPUT,
		@pr_codigo_tope = @pr_codigo_tope OUTPUT,
		@pr_modalidad = @pr_modalidad OUTPUT,
		@pr_cargo_obra_social = @pr_cargo_obra_social OUTPUT,
		@pr_cargo_paciente = @pr_cargo_paciente OUTPUT				-- este es el valor que hay que cobrar de copago al paciente

SELECT	@pr_codigo_tabla as N'pr_codigo_tabla',
		@pr_codigo_tope as N'pr_codigo_tope',
		@pr_modalidad as N'pr_modalidad',
		@pr_cargo_obra_social as N'pr_cargo_obra_social',
		@pr_cargo_paciente as N'pr_cargo_paciente',
		@return_value as 'return_value'
";
				// QuerySingleAsync maps the first result set and throws unless it has exactly one
				// row. The closing SELECT supplies that one-row set so the OUTPUT values reach
				// Dapper, as long as the procedure emits no rowset of its own before it.
				return await DapperIO.QuerySingleAsync<FactValorResultSGHDTO>(Connection, sqlSelectFactValorResult, factValorParams).ConfigureAwait(false);
			}
			catch (Exception exception)
			{
				LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", exception);
				throw new ExternalException(exception.Message);
			}
		}

		#endregion

	}
}
