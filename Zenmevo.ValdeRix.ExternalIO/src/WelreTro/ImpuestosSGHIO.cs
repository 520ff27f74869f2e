/*
 * Returns the IIBB rows that apply to one CUIT on a FechaFactura and turns their text columns into
 * Impuesto values. One query picks, for each IdProvincia, the tax row with the latest Vigencia. It
 * joins that row to the master rows for the CUIT whose validity window covers the date, and a loop
 * then parses each result. Any SQL or parse failure is logged and rethrown as ExternalException.
 */
using Dapper;
using Zenmevo.Webfeel.IO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using log4net;
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.Webfeel.Models.Models;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    internal class ImpuestosSGHIO
    {
		/// <summary>
		/// Connection to a database configuration
		/// </summary>
		private readonly IDbConnection Connection;
		/// <summary>
		/// ImpuestosSGHIO constructor
		/// </summary>
		/// <param name="connection">provided connection</param>
		public ImpuestosSGHIO(IDbConnection connection)
        {
			Connection = connection;
        }

		public List<Impuesto> GetTaxes(CriteriosBusquedaTaxesSGH criterioBusquedaIIBB)
        {
            try
            {
                List<Impuesto> lImpTemp = new List<Impuesto>();
                // The self LEFT JOIN keeps only rows for which no row of the same IdProvincia has
                // a later Vigencia. RANK by Descripcion DESC then keeps the greatest Descripcion
                // among them, with ties all at rank 1, and GROUP BY merges identical survivors.
                // Example: a province with Vigencia values V1 < V2 keeps only its V2 rows.
                string sqlSelectAuxiliaresIds = @"
SELECT I.[IdProvincia], M.[Aliper], M.[Cuit], I.[Descripcion], I.[MinimoNoImponible]
FROM [dbo].[FAC_Maestro_Perc_IIBB] AS M
INNER JOIN (
SELECT r2.[IdProvincia], r2.[Descripcion], r2.[MinimoNoImponible], r2._rank FROM ( 
SELECT *, 
RANK() OVER (PARTITION BY [IdProvincia] ORDER BY [Descripcion] DESC) as _rank
FROM (SELECT t1.* FROM [dbo].[FAC_Impuestos_IIBB]  t1 LEFT JOIN [dbo].[FAC_Impuestos_IIBB] t2 ON (t1.[IdProvincia] = t2.[IdProvincia] AND t1.[Vigencia] < t2.[Vigencia]) WHERE t2.[Vigencia] IS NULL) as r1) as r2 where r2._rank = 1
group by  r2.[IdProvincia], r2.[Descripcion], r2.[MinimoNoImponible], r2._rank
) AS I
ON I.[IdProvincia] = M.[IdProvincia]
WHERE M.[Cuit] = @CUIT
AND M.[FchVighas] >= CAST(@FechaFactura AS DATETIME)
AND M.[FchVigdes] <= CAST(@FechaFactura AS DATETIME)
                ";
                // criterioBusquedaIIBB must expose CUIT and FechaFactura, which Dapper binds by
                // name. The window test keeps master rows where FchVigdes <= FechaFactura <=
                // FchVighas.
                IEnumerable<ImpuestoSGH> impuestos = DapperIO.Query<ImpuestoSGH>(Connection, sqlSelectAuxiliaresIds, criterioBusquedaIIBB).ToList();

                foreach (var item in impuestos)
                {
                    // Double.Parse and long.Parse follow the current thread culture and throw on
                    // null or non-numeric text. One bad row therefore fails the whole call through
                    // the catch below.
                    lImpTemp.Add(new Impuesto { 
                        MinimoNoImponible = Double.Parse(item.MinimoNoImponible), 
                        Detalle = item.Descripcion, 
                        Porcentaje = Double.Parse(item.Aliper),
                        CUIT = long.Parse(item.Cuit)
                    });
                }

                return lImpTemp;

            }
            catch (Exception exception)
            {
                LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", exception);
                throw new ExternalException(exception.Message);
         
            }


        }
    }
}
