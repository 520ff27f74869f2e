using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Zenmevo.Webfeel.Models.Facturacion;

namespace Zenmevo.Webfeel.IO.Facturacion
{
    public class NotaCreditoIO : IO
    {
        public NotaCreditoIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction) { }

        #region Actions

        /// <summary>
        /// Permite insertar una nueva nota de credito
        /// </summary>
        /// <param name="notaCredito">Objeto notaCredito que debe ser insertado</param>
        public void Insert(NotaCreditoDw notaCredito)
        {
            string consulta = @"
INSERT INTO DWNotaCredito(
FacturaID,
NumeroNotaCredito,
SedeID,
Observacion,
UserCreatorID,
Fecha
) 
VALUES(
@FacturaID,
@NumeroNotaCredito,
@SedeID,
@Observacion,
@UserCreatorID,
@Fecha
);
";
            try
            {
                // Executes the insert through a typed query, and the result is discarded.
                DapperIO.Query<PreFacturaDw>(_connection, consulta, notaCredito, _transaction);
            }
            catch (Exception ex)
            {
                throw new BusinessException("No se pudo crear la nota de credito.", ex);
            }
        }
        #endregion

        #region Queries
        /// <summary>
        /// Permite revisar una nota credito segun el id de la factura
        /// </summary>
        /// <param name="facturaId"></param>
        public NotaCreditoDw GetByFacturaID(int facturaId)
        {
            string consulta = @"
SELECT * FROM DWNotaCredito WHERE FacturaID = @FacturaID
";
            try
            {
                // Returns the first credit note for the invoice, or null when the invoice has
                // none.
                return DapperIO.Query<NotaCreditoDw>(_connection, consulta, new { facturaId }, _transaction).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new BusinessException("No se pudo obtener la nota de credito.", ex);
            }
        }

        /// <summary>
        /// Permite obtener la cuenta de nota credito segun la sede Id
        /// </summary>
        /// <param name="sedeId">Id de la sede a la cual se debe realizar la busqueda</param>
        /// <returns></returns>
        public int GetCountNotaCreditoBySedeID(int sedeId)
        {
            string consulta = @"
SELECT COUNT(*) FROM DWNotaCredito WHERE SedeID = @SedeId
";
            try
            {
                // COUNT returns one row, so this is 0 when the site has no credit notes.
                return DapperIO.Query<int>(_connection, consulta, new { sedeId }, _transaction).SingleOrDefault();
            }
            catch (Exception ex)
            {
                throw new BusinessException("No se pudo realizar el conteo de notas de credito por sede.", ex);
            }
        }

        /// <summary>
        /// Permite obtener las notas de creditos por la sede Id
        /// </summary>
        /// <param name="sedeId">Id de la sede a la cual se debe realizar la busqueda</param>
        /// <returns>Notas de credito dw</returns>
        public IEnumerable<NotaCreditoDw> GetBySedeId(int sedeId, string fechaDesde = null, string fechaHasta = null)
        {
            string consulta = @"
SELECT * FROM DWNotaCredito WHERE SedeID = @SedeID 
";

            // Both dates must be given for the filter to apply; style 105 expects dd-mm-yyyy text.
            if (!string.IsNullOrEmpty(fechaDesde) && !string.IsNullOrEmpty(fechaHasta))
            {
                consulta += @"
AND CONVERT(datetime, Fecha, 105) BETWEEN CONVERT(datetime, @FechaDesde, 105) AND CONVERT(datetime, @FechaHasta, 105)
";
            }

            try
            {
                return DapperIO.Query<NotaCreditoDw>(_connection, consulta, new { SedeId = sedeId, FechaDesde = fechaDesde, FechaHasta = fechaHasta }, _transaction);
            }
            catch (Exception ex)
            {
                throw new BusinessException("No se pudieron obtener las notas de credito por sede.", ex);
            }
        }
        #endregion
    }
}
