/*
 * Reads and writes rows of the DWPrestacionFactura table over the connection and optional
 * transaction passed to the base IO class. Each method builds a parameterized SQL string, runs it
 * through DapperIO.Query and rethrows any exception as a BusinessException with a Spanish message
 * and the original as inner exception. Rows can be read by appointment (CitaID) or by ID. They can
 * also be read through a join with DWPreFacturacion on CitaID, filtered either by coverage and
 * date range or by invoice. The writes share whatever transaction the caller supplied, so several
 * writes that must commit together need one passed in.
 */
using Zenmevo.Webfeel.Models.Facturacion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.Webfeel.IO.Facturacion
{
    /// <summary>
    /// The base IO class supplies the _connection and _transaction fields that every query below
    /// uses.
    /// </summary>
    public class PrestacionFacturaDwIO : IO
    {
        public PrestacionFacturaDwIO(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction = null) : base(connection, transaction)
        {
        }

        public IEnumerable<PrestacionFacturaDw> GetByCitaID(int citaID)
        {
            var query = @"
SELECT * FROM DWPrestacionFactura WHERE CitaID = @CitaID
";
            try
            {
                // The anonymous object's CitaID property is what binds to @CitaID in the query.
                return DapperIO.Query<PrestacionFacturaDw>(_connection, query, new { CitaID = citaID }, _transaction);
            }
            catch (Exception e)
            {
                throw new BusinessException("No se pudieron obtener las prestaciones de la cita.", e);
            }
        }
        /// <summary>
        /// Returns the single row with this ID, or null when none matches.
        /// </summary>
        public PrestacionFacturaDw GetByID(int prestacionFacturaId)
        {
            var query = @"
SELECT * FROM DWPrestacionFactura WHERE ID = @ID
";
            try
            {
                // SingleOrDefault runs inside the try, so if more than one row has this ID, its
                // exception also comes back wrapped as a BusinessException.
                return DapperIO.Query<PrestacionFacturaDw>(_connection, query, new { ID = prestacionFacturaId }, _transaction).SingleOrDefault();
            }
            catch (Exception e)
            {
                throw new BusinessException("No se pudieron obtener las prestacion.", e);
            }
        }
        /// <summary>
        /// Overwrites the listed columns of the row whose ID matches prestacion.ID. PlanID and
        /// CoberturaID are not in the SET list, so they keep their stored values.
        /// </summary>
        public void Update(PrestacionFacturaDw prestacion)
        {
            var query = @"
UPDATE DWPrestacionFactura
SET
    Cantidad = @Cantidad,
    CitaID = @CitaID,
    CodigoPrestacion = @CodigoPrestacion,
    InvoiceExternalID = @InvoiceExternalID,
    DescripcionPrestacion = @DescripcionPrestacion,
    ImporteCobertura = @ImporteCobertura,
    ImportePaciente = @ImportePaciente
WHERE ID = @ID
";
            try
            {
                // The whole model is the parameter object, so its property names must match
                // @Cantidad, @ID and the other placeholders. Any result of the call is discarded.
                DapperIO.Query(_connection, query, prestacion, _transaction);
            }
            catch (Exception e)
            {
                throw new BusinessException("No se pudo actualizar la prestacione de la cita.", e);
            }
        }
        /// <summary>
        /// Removes every DWPrestacionFactura row for the appointment. A CitaID with no rows is not
        /// treated as an error here.
        /// </summary>
        public void DeleteFromCitaID(int citaID)
        {
            var query = @"
DELETE FROM DWPrestacionFactura WHERE CitaID = @CitaID
";
            try
            {
                DapperIO.Query(_connection, query, new { CitaID = citaID }, _transaction);
            }
            catch (Exception e)
            {
                throw new BusinessException("No se pudo eliminar la prestacion de la factura.", e);
            }
        }
        public void Insert(PrestacionFacturaDw prestacion)
        {
            // ID is not in the column list, so its value comes from the table itself, and this
            // method does not return it to the caller.
            var query = @"
INSERT INTO DWPrestacionFactura (
    Cantidad,
    CitaID,
    CodigoPrestacion,
    InvoiceExternalID,
    DescripcionPrestacion,
    ImporteCobertura,
    ImportePaciente,
    PlanID,
    CoberturaID)
VALUES(
    @Cantidad,
    @CitaID,
    @CodigoPrestacion,
    @InvoiceExternalID,
    @DescripcionPrestacion,
    @ImporteCobertura,
    @ImportePaciente,
    @PlanID,
    @CoberturaID)
";
            try
            {
                DapperIO.Query(_connection, query, prestacion, _transaction);
            }
            catch (Exception e)
            {
                throw new BusinessException("No se pudo realizar el Insert de la prestacion.", e);
            }
        }

        /// <summary>
        /// Returns prestaciones of appointments whose DWPreFacturacion entry has this coverage, has
        /// FacturaId = 0 and has a Fecha inside the range. Because the join is on CitaID, a
        /// prestación is returned once per matching pre-invoice row.
        /// </summary>
        public IEnumerable<PrestacionFacturaDw> GetByCoberturaId(int coberturaId, string fechaDesde, string fechaHasta)
        {
            // Both the stored Fecha and the two string arguments are converted with SQL Server
            // style 105 (dd-mm-yyyy), so the arguments must use that format. BETWEEN includes both
            // ends. PlanID and CoberturaID are not selected, so they are not filled by this query.
            var query = @"
SELECT 
	Prestacion.Cantidad,
	Prestacion.CitaID,
	Prestacion.CodigoPrestacion,
	Prestacion.ID,
	Prestacion.InvoiceExternalID,
	Prestacion.DescripcionPrestacion,
	Prestacion.ImporteCobertura,
	Prestacion.ImportePaciente
FROM DWPreFacturacion as PreFactura 
	INNER JOIN DWPrestacionFactura as Prestacion
		ON Prestacion.CitaID = PreFactura.CitaID
WHERE
	PreFactura.CoberturaID = @CoberturaId
    AND PreFactura.FacturaId = 0
    AND CONVERT(datetime, PreFactura.Fecha, 105) BETWEEN CONVERT(datetime, @FechaDesde, 105) AND CONVERT(datetime, @FechaHasta, 105)
";
            try
            {
                return DapperIO.Query<PrestacionFacturaDw>(_connection, query, new { CoberturaID = coberturaId, FechaDesde = fechaDesde, FechaHasta = fechaHasta }, _transaction);
            }
            catch (Exception e)
            {
                throw new BusinessException("No se pudo realizar el Insert de la prestacion.", e);
            }
        }

        /// <summary>
        /// Returns prestaciones whose appointment has a DWPreFacturacion row linked to this
        /// invoice. As in GetByCoberturaId, PlanID and CoberturaID are not selected, and the CitaID
        /// join can repeat a prestación.
        /// </summary>
        public IEnumerable<PrestacionFacturaDw> GetByFacturaId(int facturaId)
        {
            var query = @"
SELECT 
	Prestacion.Cantidad as Cantidad,
	Prestacion.CitaID,
	Prestacion.CodigoPrestacion,
	Prestacion.ID,
	Prestacion.InvoiceExternalID,
	Prestacion.DescripcionPrestacion,
	Prestacion.ImporteCobertura,
	Prestacion.ImportePaciente
FROM DWPreFacturacion as PreFactura 
	INNER JOIN DWPrestacionFactura as Prestacion
		ON Prestacion.CitaID = PreFactura.CitaID
WHERE
	PreFactura.FacturaID = @FacturaId
";
            try
            {
                return DapperIO.Query<PrestacionFacturaDw>(_connection, query, new { FacturaId = facturaId }, _transaction);
            }
            catch (Exception e)
            {
                throw new BusinessException("No se pudieron obtener las prestaciones de la factura.", e);
            }
        }
    }
}
