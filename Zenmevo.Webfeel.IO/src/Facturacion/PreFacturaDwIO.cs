using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Newtonsoft.Json;
using Zenmevo.Webfeel.Models.Facturacion;

namespace Zenmevo.Webfeel.IO.Facturacion
{
    public class PreFacturaDwIO : IO
    {
        public PreFacturaDwIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction) { }

        #region Queries

        /// <summary>
        /// Permite obtener la pre factura de la cita
        /// </summary>
        /// <param name="citaID"></param>
        public PreFacturaDw GetByCitaID(int citaID)
        {
            string consulta = @"
                SELECT * FROM DWPreFacturacion WHERE CitaID = @citaID
            ";
            try
            {
                // SingleOrDefault throws if an appointment has more than one pre-invoice, so the
                // code treats one pre-invoice per appointment as a rule.
                return DapperIO.Query<PreFacturaDw>(_connection, consulta, new { citaID }, _transaction).SingleOrDefault();
            }
            catch (Exception ex)
            {
                throw new BusinessException("No se pudo realizar el Get de la factura.", ex);
            }
        }

        /// <summary>
        /// Permite actualizar la pre factura de la cita
        /// </summary>
        /// <param name="factura"></param>
        public void Update(PreFacturaDw factura)
        {
            string consulta =
            @"
                UPDATE DWPreFacturacion
                SET
                    Liquidacion = @Liquidacion, 
                    CoberturaID = @CoberturaID, 
                    NroAfiliado = @NroAfiliado, 
                    PlanID = @PlanID, 
                    Fecha = @Fecha,
                    FacturaID = @FacturaID,
                    XMLAutorizacion = @XMLAutorizacion, 
                    XMLPaciente = @XMLPaciente
                WHERE CitaID = @CitaID
            ";
            try
            {
                DapperIO.Query(_connection, consulta, factura, _transaction);
            }
            catch (Exception ex)
            {
                throw new BusinessException("No se pudo realizar el Update de la pre factura.", ex);
            }
        }

        /// <summary>
        /// Permite obtener el coberturaId por el id de la factura
        /// </summary>
        /// <param name="facturaId"></param>
        public string GetCoberturaIdByFacturaId(int facturaId)
        {
            string consulta = @"
                SELECT CoberturaID FROM DWPreFacturacion WHERE FacturaID = @FacturaID
            ";
            try
            {
                // Returns null when no pre-invoice is linked to this invoice id.
                return DapperIO.Query<string>(_connection, consulta, new { facturaId }, _transaction).FirstOrDefault();
            }
            catch(Exception ex)
            {
                throw new BusinessException("No se pudo obtener la cobertura de pre factura del paciente.", ex);
            }
        }

        /// <summary>
        /// Permite realizar un insert en la tabla DWPreFacturacion
        /// </summary>
        /// <param name="factura">PreFacturaDw</param>
        public void Insert(PreFacturaDw factura)
        {
            // FacturaID is stored as given; 0 marks a pre-invoice that has not been invoiced yet,
            // and the queries below rely on that.
            string consulta = @"
                INSERT INTO DWPreFacturacion (
                    Liquidacion, 
                    CitaID, 
                    CoberturaID, 
                    FacturaID,
                    NroAfiliado,
                    SedeID,
                    PlanID, 
                    Fecha, 
                    XMLAutorizacion, 
                    XMLPaciente) 
                VALUES (
                    @Liquidacion, 
                    @CitaID, 
                    @CoberturaID, 
                    @FacturaID,
                    @NroAfiliado,
                    @SedeID,
                    @PlanID, 
                    @Fecha, 
                    @XMLAutorizacion, 
                    @XMLPaciente);
            ";
            try
            {
                DapperIO.Query(_connection, consulta, factura, _transaction);
            }
            catch(Exception ex)
            {
                throw new BusinessException("No se pudo realizar el Insert de la pre factura.", ex);
            }
        }

        /// <summary>
        /// Permite obtener la ultima prefactura segun el Id del paciente
        /// </summary>
        /// <param name="pacienteId">Id del paciente que se debe buscar</param>
        /// <returns></returns>
        public PreFacturaDw GetLastByUserID(string pacienteId)
        {
            string consulta = @"
                SELECT TOP 1 * FROM DWPreFacturacion WHERE XMLPaciente LIKE '%<ID>'+@pacienteId+'</ID>%' ORDER BY ID DESC
            ";
            try
            {
                return DapperIO.Query<PreFacturaDw>(_connection, consulta, new { pacienteId }, _transaction).SingleOrDefault();
            }
            catch(Exception ex)
            {
                throw new BusinessException("No se pudo obtener la ultima pre factura del paciente.", ex);
            }
        }

        /// <summary>
        /// Permite obtener la ultima prefactura sin factura segun el Id de la sede
        /// </summary>
        /// <param name="sedeId">Id de la sede que se debe buscar</param>
        /// <param name="coberturasId">Arreglo que contiene los ids de las coberturas a filtrar</param>
        /// <returns></returns>
        public PreFacturaDw GetLastBySedeID(int sedeId, IEnumerable<int> coberturasId = null)
        {
            // FacturaID = 0 limits the search to pre-invoices that have not been invoiced.
            string consulta = @"
                SELECT TOP 1 * FROM DWPreFacturacion WHERE SedeID = @SedeID AND FacturaID = 0 ";
            // Dapper expands IN @CoberturasID into a list of values. A null list skips the filter,
            // while an empty list matches nothing.
            if (coberturasId != null)
                consulta += @"AND CoberturaID IN @CoberturasID ";

            consulta += @"ORDER BY ID DESC";
            try
            {
                // TOP 1 gives at most one row, so SingleOrDefault returns null when none match.
                return DapperIO.Query<PreFacturaDw>(_connection, consulta, new { sedeId, coberturasId }, _transaction).SingleOrDefault();
            }
            catch(Exception ex)
            {
                throw new BusinessException("No se pudo obtener la ultima pre factura de la sede.", ex);
            }
        }

        /// <summary>
        /// Permite obtener PreFacturas por Id de cobertura y por filtro de fecha
        /// </summary>
        /// <param name="coberturaId">Int, Id de cobertura a bucar</param>
        /// <param name="fechaDesde">Fecha desde con la que se debe buscar</param>
        /// <param name="fechaHasta">Fecha hasta con la que se debe buscar</param>
        /// <returns>Iquerable PreFacturaDw</returns>
        public IEnumerable<PreFacturaDw> GetByCoberturaId(int coberturaId, string fechaDesde, string fechaHasta)
        {
            // Returns only pre-invoices of this coverage that have no invoice yet and whose
            // dd-mm-yyyy Fecha falls within the range, both ends included.
            string consulta = @"
SELECT * FROM DWPreFacturacion 
WHERE 
    FacturaID = 0 
    AND CoberturaID = @CoberturaId
    AND CONVERT(datetime, Fecha, 105) BETWEEN CONVERT(datetime, @FechaDesde, 105) AND CONVERT(datetime, @FechaHasta, 105)
";
            try
            {
                return DapperIO.Query<PreFacturaDw>(_connection, consulta,
                    new { CoberturaId = coberturaId, FechaDesde = fechaDesde, FechaHasta = fechaHasta }, _transaction);
            }
            catch(Exception ex)
            {
                throw new BusinessException("No se pudo obtener la ultima pre factura de la sede.", ex);
            }
        }
        #endregion
    }
}
