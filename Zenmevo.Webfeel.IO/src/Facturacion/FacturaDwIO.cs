using System;
using System.Data;
using Dapper;
using Newtonsoft.Json;
using Zenmevo.Webfeel.Models.Facturacion;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.Webfeel.IO.Facturacion
{
    public class FacturaDwIO : IO
    {
        public FacturaDwIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction) { }

        #region Actions

        /// <summary>
        /// Permite insertar una nueva factura
        /// </summary>
        /// <param name="factura">Objeto factura que debe ser insertado</param>
        public void Insert(FacturaDw factura)
        {
            string consulta = @"
INSERT INTO DWFacturacion (
	CitaID,
	ImporteCobrado,
	PreFacturaID,
    SedeID,
    RUC,
    TipoIVA,
    CondicionDeVenta,
    Direccion,
    Fecha,
    NumeroFactura,
    RazonSocial,
    Telefono,
    Observacion,
    UserCreatorID,
    Ciudad
) VALUES(
	@CitaID,
	@ImporteCobrado,
	@PreFacturaID,
    @SedeID,
    @RUC,
    @TipoIVA,
    @CondicionDeVenta,
    @Direccion,
    @Fecha,
    @NumeroFactura,
    @RazonSocial,
    @Telefono,
    @Observacion,
    @UserCreatorID,
    @Ciudad
);
";
            // Any database error is wrapped in a BusinessException that carries a message for the
            // user and keeps the original as the inner exception.
            try
            {
                DapperIO.Query(_connection, consulta, factura, _transaction);
            }
            catch (Exception ex)
            {
                throw new BusinessException("No se pudo realizar la creación de la factura.", ex);
            }
        }
        #endregion

        #region Queries
        /// <summary>
        /// Permite revisar una factura según el id
        /// </summary>
        /// <param name="facturaId"></param>
        public FacturaDw GetByID(int facturaId)
        {
            string consulta = @"
SELECT * FROM DWFacturacion WHERE ID = @facturaId
";
            try
            {
                // Returns null when no invoice has this id.
                return DapperIO.Query<FacturaDw>(_connection, consulta, new { facturaId }, _transaction).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new BusinessException("No se pudo obtener de la factura según el ID.", ex);
            }
        }

        /// <summary>
        /// Permite comprobar si la cita tiene factura
        /// </summary>
        /// <param name="citaID"></param>
        public IEnumerable<FacturaDw> GetByCitaID(int citaID)
        {
            string consulta = @"
SELECT * FROM DWFacturacion WHERE CitaID = @citaID
";
            try
            {
                // An appointment can have several invoices; an empty sequence means it has none.
                return DapperIO.Query<FacturaDw>(_connection, consulta, new { citaID }, _transaction);
            }
            catch (Exception ex)
            {
                throw new BusinessException("No se pudo realizar el Get de la factura.", ex);
            }
        }

        /// <summary>
        /// Permite obtener la ultima factura de la cita
        /// </summary>
        /// <param name="citaID"></param>
        public FacturaDw GetLastByCitaID(int citaID)
        {
            string consulta = @"
select top 1 * from DWFacturacion where CitaID = @citaID ORDER BY ID DESC
";
            try
            {
                // The highest ID is taken as the most recent invoice, so this relies on ID
                // increasing with each insert.
                return DapperIO.Query<FacturaDw>(_connection, consulta, new { citaID }, _transaction).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new BusinessException("No se pudo obtener la ultima factura de la Cita.", ex);
            }
        }

        /// <summary>
        /// Permite actualizar una factura segun su id
        /// </summary>
        /// <param name="factura"></param>
        public void Update(FacturaDw factura)
        {
            // The appointment, pre-invoice, site, creator and invoice number are not updated; only
            // the billing details change.
            string consulta =
            @"
UPDATE DWFacturacion SET 
	ImporteCobrado = @ImporteCobrado,
    RUC = @RUC,
    TipoIVA = @TipoIVA,
    CondicionDeVenta = @CondicionDeVenta,
    Direccion = @Direccion,
    Fecha = @Fecha,
    RazonSocial = @RazonSocial,
    Telefono = @Telefono,
    Observacion = @Observacion,
    Ciudad = @Ciudad
WHERE ID = @ID
";
            try
            {
                DapperIO.Query(_connection, consulta, factura, _transaction);
            }
            catch (Exception ex)
            {
                throw new BusinessException("No se pudo actualizar la factura.", ex);
            }
        }

        /// <summary>
        /// Permite obtener la cuenta de facturas según la sede Id
        /// </summary>
        /// <param name="sedeId">Id de la sede a la cual se debe realizar la busqueda</param>
        /// <returns></returns>
        public int GetCountFacturaBySedeID(int sedeId)
        {
            string consulta = @"
SELECT COUNT(*) FROM DWFacturacion WHERE SedeID = @SedeId
";
            try
            {
                // COUNT always returns one row, so SingleOrDefault gives the count itself, which
                // is 0 when the site has no invoices.
                return DapperIO.Query<int>(_connection, consulta, new { sedeId }, _transaction).SingleOrDefault();
            }
            catch (Exception ex)
            {
                throw new BusinessException("No se pudo realizar el conteo de facturas por sede.", ex);
            }
        }

        /// <summary>
        /// Permite obtener una factura segun el numero de la misma
        /// </summary>
        /// <param name="numeroFactura">Numero de la factura a buscar</param>
        /// <returns>Objeto factura</returns>
        public FacturaDw SearchByNumeroFactura(string numeroFactura)
        {
            // LIKE lets % or _ in numeroFactura act as wildcards; without them the match is exact.
            // The first matching row is returned, or null when none match.
            string consulta = @"
SELECT TOP 1 * FROM DWFacturacion WHERE NumeroFactura LIKE @NumeroFactura
";
            try
            {
                return DapperIO.Query<FacturaDw>(_connection, consulta, new { NumeroFactura = numeroFactura }, _transaction).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new BusinessException("No se pudo obtener la ultima factura de la Cita.", ex);
            }
        }

        /// <summary>
        /// Permite obtener las facturas por la sede Id
        /// </summary>
        /// <param name="sedeId">Id de la sede a la cual se debe realizar la busqueda</param>
        /// <returns>Factura dw</returns>
        public IEnumerable<FacturaDw> GetBySedeId(int sedeId, string fechaDesde = null, string fechaHasta = null)
        {
            string consulta = @"
SELECT * FROM DWFacturacion WHERE SedeID = @SedeID 
";

            // The date filter is added only when both bounds are present; otherwise every invoice
            // of the site is returned.
            if(!string.IsNullOrEmpty(fechaDesde) && !string.IsNullOrEmpty(fechaHasta))
            {
                // Style 105 reads dates as dd-mm-yyyy, so Fecha and both bounds must be in that
                // text form. For example, "05-03-2024" is read as 5 March.
                consulta += @"
AND CONVERT(datetime, Fecha, 105) BETWEEN CONVERT(datetime, @FechaDesde, 105) AND CONVERT(datetime, @FechaHasta, 105)
";
            }

            try
            {
                return DapperIO.Query<FacturaDw>(_connection, consulta, new { SedeId = sedeId, FechaDesde = fechaDesde, FechaHasta = fechaHasta }, _transaction);
            }
            catch (Exception ex)
            {
                throw new BusinessException("No se pudo obtener la ultima factura de la Cita.", ex);
            }
        }
        #endregion
    }
}
