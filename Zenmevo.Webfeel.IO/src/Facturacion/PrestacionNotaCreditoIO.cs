/*
 * Stores and reads the link rows in DWPrestacionNotaCredito that tie a billed prestación
 * (PrestacionFacturaID) to a credit note (NotaCreditoID). Like the other IO classes, it runs
 * parameterized SQL through DapperIO.Query on the shared connection and optional transaction. It
 * rethrows any failure as a BusinessException that keeps the original as inner exception.
 */
using Zenmevo.Webfeel.Models.Facturacion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.Webfeel.IO.Facturacion
{
    public class PrestacionNotaCreditoIO : IO
    {
        public PrestacionNotaCreditoIO(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction = null) : base(connection, transaction)
        {
        }

        /// <summary>
        /// Inserts one link. The PrestacionNotaCreditoDw itself is the parameter object, so its
        /// PrestacionFacturaID and NotaCreditoID properties fill the two placeholders.
        /// </summary>
        public void Insert(PrestacionNotaCreditoDw prestacion)
        {
            var query = @"
INSERT INTO DWPrestacionNotaCredito(
PrestacionFacturaID,
NotaCreditoID
)
VALUES(
@PrestacionFacturaID,
@NotaCreditoID
);
";
            try
            {
                DapperIO.Query<PreFacturaDw>(_connection, query, prestacion, _transaction);
            }
            catch (Exception e)
            {
                throw new BusinessException("No se pudo crear la nota de credito.", e);
            }
        }
        /// <summary>
        /// Despite its name, this looks up by PrestacionFacturaID. It returns null when that
        /// prestación has no credit-note link, and it throws a wrapped exception when more than one
        /// link exists.
        /// </summary>
        public PrestacionNotaCreditoDw GetById(int prestacionId)
        {
            var query = @"
SELECT * FROM DWPrestacionNotaCredito WHERE PrestacionFacturaID = @PrestacionFacturaID;
";
            try
            {
                return DapperIO.Query<PrestacionNotaCreditoDw>(_connection, query, new { PrestacionFacturaID = prestacionId }, _transaction).SingleOrDefault();
            }
            catch (Exception e)
            {
                throw new BusinessException("No se pudo crear la nota de credito.", e);
            }
        }
        /// <summary>
        /// Returns every prestación link recorded for one credit note.
        /// </summary>
        public IEnumerable<PrestacionNotaCreditoDw> GetByNotaCreditoId(int notaCreditoId)
        {
            var query = @"
SELECT * FROM DWPrestacionNotaCredito WHERE NotaCreditoID = @NotaCreditoID;
";
            try
            {
                return DapperIO.Query<PrestacionNotaCreditoDw>(_connection, query, new { NotaCreditoID = notaCreditoId }, _transaction);
            }
            catch (Exception e)
            {
                throw new BusinessException("No se pudieron obtener las prestaciones de la nota de credito.", e);
            }
        }
    }
}
