/*
 * Runs a stored procedure for one factura, identified by centro, letra and number within an obra
 * social and a year and month, and maps each returned row to SQLSGHComprobanteFactDTO. Some
 * procedure arguments are fixed as locals inside the batch; the rest come from the method
 * arguments as Dapper parameters. Failures are logged and rethrown as ExternalException.
 */
using Dapper;
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models.Claims;
using log4net;
using Zenmevo.Webfeel.IO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    public class ComprobanteFactSGH_IO
    {
        #region Constructors

        private readonly IDbConnection dbConnection;
        public ComprobanteFactSGH_IO(IDbConnection connection)
        {
            this.dbConnection = connection;
		}

		#endregion

		public async Task<IEnumerable<SQLSGHComprobanteFactDTO>> GetDetalleFactura(int centroFactura, string letraFactura, int nroFactura, int anio, int mes, int obraSocial)
		{
			
			try
			{
				// The locals @p_rendfact and @p_tipo_rendicion are declared but never set, so the
				// procedure receives NULL for both.
				string sqlSelectAllComprobatesFact =
@"
DECLARE @RC int
DECLARE @p_origen_persona char(2)
DECLARE @p_origen char(1)
--DECLARE @p_obra_social decimal(4,0)
--DECLARE @p_periodo_ano decimal(4,0)
--DECLARE @p_periodo_mes decimal(2,0)
--DECLARE @p_centro_factura decimal(3,0)
--DECLARE @p_letra_factura char(1)
--DECLARE @p_numero_factura decimal(8,0)
DECLARE @p_tipo_listado varchar(10)
DECLARE @p_plan varchar(30)
DECLARE @p_rendfact char(2)
DECLARE @p_tipo_rendicion decimal(2,0)

--SET @RC =
SET @p_origen_persona	= 'AM'	 -- AMBULATORIO
SET @p_origen			= '*'
--SET @p_obra_social		= 1004 --OSDE
--SET @p_periodo_ano		= 2021
--SET @p_periodo_mes		= 5
-- SET @p_centro_factura	= 9	
-- SET @p_letra_factura	= 'A'
-- SET @p_numero_factura	= 13
SET @p_tipo_listado		= ''
SET @p_plan				= '%'
--SET @p_rendfact char(2)
--SET @p_tipo_rendicion decimal(2,0)

EXECUTE @RC = [dbo].[se_0006_comprobante_fact_portal]
   @p_origen_persona
  ,@p_origen
  ,@p_obra_social
  ,@p_periodo_ano
  ,@p_periodo_mes
  ,@p_centro_factura
  ,@p_letra_factura
  ,@p_numero_factura
  ,@p_tipo_listado
  ,@p_plan
  ,@p_rendfact
  ,@p_tipo_rendicion
";

				// These six names match the DECLAREs that are commented out in the batch. Dapper
				// supplies them as parameters, so turning those DECLAREs back on would declare the
				// same names twice, and SQL Server would reject the batch.
				var pars = new
				{
					p_obra_social = obraSocial,
					p_periodo_ano = anio,
					p_periodo_mes = mes,
					p_centro_factura = centroFactura,
					p_letra_factura = letraFactura,
					p_numero_factura = nroFactura
				};
				return await DapperIO.QueryAsync<SQLSGHComprobanteFactDTO>(this.dbConnection, sqlSelectAllComprobatesFact, pars).ConfigureAwait(false);
			}
			catch (Exception exception)
			{
				LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", exception);
				throw new ExternalException(exception.Message);
			}
		}

	}
}
