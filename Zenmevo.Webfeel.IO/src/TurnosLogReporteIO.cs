/*
 * Builds reports over the LogTurnos appointment log and writes to it and to RecordatorioTurnos.
 * GetAll summarizes log activity per source, operation and site. GetTurnosBot and
 * GetTurnosByOrigen return individual log rows filtered by source, operation, site and date
 * window. InsertLogTurnos writes one log row and refuses to log a second confirmation for the same
 * appointment. GetIdSedeByIdTurno reads back the site from the latest log row. Each query runs on
 * the connection and optional transaction kept by the base IO class.
 */
using Dapper;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO
{
    public class TurnosLogReporteIO : IO
    {
        public TurnosLogReporteIO(IDbConnection connection, IDbTransaction transaction) : base(connection, transaction)

        {
        }


        /// <summary>
        /// Both bounds are inclusive and compared at full precision. If endDate is a bare date,
        /// only rows stamped exactly at that midnight are kept from the final day.
        /// </summary>
        public async Task<List<TurnosLogReporte>> GetAll(DateTime startDate, DateTime endDate) 
        {
            string sql = @"
        SELECT l.origen AS Origen,
               l.operacion AS Operacion,
               l.IdSede AS Sede,
               COUNT(l.origen) AS Cantidad,
               MIN(l.fecha) AS FechaDeOrigen  
        FROM LogTurnos l
        WHERE l.fecha <= @EndDate AND l.fecha >= @StartDate
        GROUP BY l.origen, l.operacion, l.IdSede
        ORDER BY l.origen, l.IdSede";

            var parameters = new { StartDate = startDate, EndDate = endDate };

            return (await DapperIO.QueryAsync<TurnosLogReporte>(
                _connection,
                sql,
                parameters,
                _transaction
            ).ConfigureAwait(false)).ToList();
        }

        public async Task<List<TurnosLogReporte>> GetTurnosBot(DateTime startDate, DateTime endDate)
        {
            string sql = @"
            SELECT L.IdTurno, L.Usuario, L.Fecha, L.IdSede AS Sede FROM LogTurnos L
            WHERE L.Origen like '%whatsApp%'
            AND L.Operacion = 'TURNO CONFIRMADO'
            AND L.IdSede != -1
            AND 0 = (SELECT COUNT(*) FROM LogTurnos LT WHERE LT.IdTurno = L.IdTurno AND LT.Operacion = 'CANCELAR TURNO')
            AND L.Fecha  BETWEEN  @startDate AND @endDate";

            var parameters = new { StartDate = startDate, EndDate = endDate };

            return (await DapperIO.QueryAsync<TurnosLogReporte>(
                _connection,
                sql,
                parameters,
                _transaction
            ).ConfigureAwait(false)).ToList();
        }



        /// <summary>
        /// origen is an optional comma-separated list. When it is null, blank or holds only
        /// separators, no source filter is applied.
        /// </summary>
        public async Task<List<TurnosLogReporte>> GetTurnosByOrigen(DateTime startDate, DateTime endDate, string origen = null)
        {
            string sql = @"
            SELECT  L.IdTurno, 
                    L.Fecha AS FechaDeOrigen, 
                    L.FechaHoraTurno,         
                    ISNULL(M.OrigenLimpio, L.Origen) AS Origen,
                    L.Origen AS OrigenDetalle,
                    L.Operacion, 
                    L.IdSede AS Sede,
                    L.IdAgenda AS Agenda,
                    L.IdEspecialidad as Especialidad,
                    L.Observaciones, 
                    L.EstadoLlamada as Estado
            FROM LogTurnos L
            LEFT JOIN MapeoOrigenesTurnos M ON L.Origen = M.OrigenRaw
            WHERE L.IdSede != -1
            AND L.Sistema = 'TASY'
            AND L.Fecha BETWEEN @StartDate AND @EndDate";

            // Items are trimmed and empty ones dropped: "a, b,,c" becomes ["a","b","c"].
            var origenesArray = string.IsNullOrWhiteSpace(origen)
                ? null
                : origen.Split(',').Select(o => o.Trim()).Where(o => !string.IsNullOrEmpty(o)).ToArray();

            if (origenesArray != null && origenesArray.Any())
            {
                // The filter compares against the mapped source, so callers pass the mapped names.
                // Dapper expands IN @Origenes into one parameter per array element.
                sql += " AND ISNULL(M.OrigenLimpio, L.Origen) IN @Origenes";
            }

            var parameters = new
            {
                StartDate = startDate,
                EndDate = endDate.Date.AddDays(1).AddTicks(-1),
                Origenes = origenesArray
            };

            return (await DapperIO.QueryAsync<TurnosLogReporte>(
                _connection,
                sql,
                parameters,
                _transaction
            ).ConfigureAwait(false)).ToList();
        }


        /// <summary>
        /// The statement runs synchronously before the method returns, so the task is already
        /// completed. The reminders object must expose the parameter names in the VALUES list, such
        /// as IdcITA and WhatsappEnviado, which land in the IdTurno and RecordatorioWhatsapp
        /// columns.
        /// </summary>
        public async Task<int> InsertReminders(object reminders)
        {
            string sql = @"
            INSERT INTO RecordatorioTurnos
                (IdTurno
                ,RecordatorioWhatsapp
                ,RecordatorioEmail
                ,FechaEnvio
                ,ConfirmacionWhatsapp
                ,CancelacionWhatsapp
                ,ConfirmacionEmailMismoDia
                ,CancelacionEmailMismoDia
                ,ConfirmacionEmailDosDias
                ,CancelacionEmailDosDias
                ,ConfirmacionEmailCincoDias
                ,CancelacionEmailCincoDias
                ,Sede
                ,CodigoPaciente
                ,DNI
                ,Nombre
                ,CodigoCobertura
                ,NombreCobertura
                ,NombrePlan
                ,TurnoFechaHora
                ,CodigoAgenda
                ,Profesional
                ,Especialidad
                ,Telefono
                ,Email)
            VALUES
                (@IdcITA
               ,@WhatsappEnviado
               ,@EmailEnviado
               ,@FechaEnvio
               ,@ConfirmacionWhatsapp
               ,@CancelacionWhatsapp
               ,@ConfirmacionEmailMismoDia
               ,@CancelacionEmailMismoDia
               ,@ConfirmacionEmailDosDias
               ,@CancelacionEmailDosDias
               ,@ConfirmacionEmailCincoDias
               ,@CancelacionEmailCincoDias
               ,@Sede
               ,@CodigoPaciente
               ,@DNI
               ,@Nombre
               ,@CodigoCobertura
               ,@NombreCobertura
               ,@NombrePlan
               ,@TurnoFechaHora
               ,@CodigoAgenda
               ,@Profesional
               ,@Especialidad
               ,@Telefono
               ,@Email)
            ";

            return DapperIO.Execute(_connection, sql, reminders, _transaction);
        }


        public async Task<int> InsertLogTurnos(
        int idTurno,
        string usuario,
        string origen,
        string operacion,
        int? idSede = null,
        int? idAgenda = null,
        int? idEspecialidad = null,
        string referenceDate = null,
        string estado = null,
        string observacion = null,
        string sistema = null
        )
       {

            // 🔒 REGLA DE NEGOCIO: Evitar duplicados de TURNO CONFIRMADO
            if (operacion == "TURNO CONFIRMADO")
            {
                // Any earlier 'TURNO CONFIRMADO' row for this appointment makes the method return
                // 0 without inserting. Other operations are always inserted. The check and the
                // insert are separate statements on the same transaction.
                var checkSql = @"
                    SELECT COUNT(1)
                    FROM LogTurnos
                    WHERE IdTurno = @IdTurno
                    AND Operacion = 'TURNO CONFIRMADO'";

                var yaExiste = await DapperIO.ExecuteScalarAsync<int>(
                    _connection,
                    checkSql,           
                    new { IdTurno = idTurno },
                    _transaction
                ).ConfigureAwait(false);

                if (yaExiste > 0)
                {
                    return 0;
                }
            }

            // A value containing "T" has any "Z" removed before parsing, so it is read as an
            // unspecified local time and not converted from UTC. Other values are parsed with the
            // current culture. Any parse failure leaves FechaHoraTurno null instead of throwing.
            DateTime? parsedDate = null;
            if (!string.IsNullOrEmpty(referenceDate))
            {
                try
                {
                    if (referenceDate.Contains("T"))
                        parsedDate = DateTime.Parse(referenceDate.Replace("Z", ""));
                    else
                        parsedDate = DateTime.Parse(referenceDate);
                }
                catch { parsedDate = null; }
            }

            // Fecha is stamped with the database server's GETDATE(), not a client time. The
            // trailing SELECT returns the identity generated by this insert.
            string query = @"
                INSERT INTO LogTurnos (
                    IdTurno,
                    Usuario,
                    Fecha,
                    Origen,
                    Operacion,
                    IdSede,
                    EstadoLlamada,
                    Observaciones,
                    FechaHoraTurno,
                    IdAgenda,
                    Sistema,
                    IdEspecialidad

                )
                VALUES (
                    @IdTurno,
                    @Usuario,
                    GETDATE(),
                    @Origen,
                    @Operacion,
                    @IdSede,                    
                    @EstadoLlamada,
                    @Observaciones,
                    @FechaHoraTurno,
                    @IdAgenda,
                    @Sistema,
                    @IdEspecialidad
                );
                SELECT CAST(SCOPE_IDENTITY() AS INT);";


            // Returns the new row's identity. Callers get 0 instead when a duplicate confirmation
            // was skipped.
            var newId = await _connection.QueryFirstOrDefaultAsync<int>(query, new
            {
                IdTurno = idTurno,
                Usuario = usuario,
                Origen = origen,
                Operacion = operacion,
                IdSede = idSede,
                IdAgenda = idAgenda,
                IdEspecialidad = idEspecialidad,
                EstadoLlamada = estado,
                Observaciones = observacion,
                FechaHoraTurno = parsedDate,
                Sistema = sistema
            }, transaction: _transaction).ConfigureAwait(continueOnCapturedContext: false);

            return newId;
       }

        /// <summary>
        /// Takes the most recent log row for the appointment, optionally limited to one operation.
        /// </summary>
        public async Task<int> GetIdSedeByIdTurno(int idTurno, string operacion = null)
        {
            var query = @"
                SELECT TOP 1 IdSede
                FROM LogTurnos
                WHERE IdTurno = @IdTurno";

            if (!string.IsNullOrEmpty(operacion))
                query += " AND Operacion = @Operacion";

            query += " ORDER BY Fecha DESC";

            var result = await _connection.QueryFirstOrDefaultAsync<int?>(query, new
            {
                IdTurno = idTurno,
                Operacion = operacion
            }, transaction: _transaction).ConfigureAwait(continueOnCapturedContext: false);

            // Reading as int? lets both "no row" and a NULL IdSede fall through to -1.
            return result ?? -1;

        }

    }
}
