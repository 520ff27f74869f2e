/*
 * Persists and reads flow-audit records, where each AuditoriaFlujo row can own several
 * AuditoriaFlujoReglas rows for the rules evaluated in that flow. Inserts write the header first,
 * read its generated Id back through OUTPUT INSERTED.Id, and then write each rule with that Id as
 * its foreign key. The readers select headers by correlation id, by context key and day, or by
 * site and time range. They then load the matching rules in one more query and attach them in
 * memory through MapToAuditoria. Every statement uses the connection and transaction given to the
 * constructor, so the header and its rules commit together only when a transaction is passed.
 */
using Dapper;
using Zenmevo.Webfeel.Models;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO.Turnos
{
    public class AuditoriaIO : IO
    {
        public AuditoriaIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
        }

        /// <summary>
        /// Returns the new AuditoriaFlujo Id. Each rule in ReglasEvaluadas is then inserted with
        /// its own statement, in list order, after its AuditoriaId is overwritten with that Id. A
        /// null or empty rule list inserts only the header. If a rule insert throws, the header and
        /// the rules before it are already written unless the caller rolls back its transaction.
        /// </summary>
        public async Task<long> InsertAsync(Auditoria auditoria)
        {
            var sql = @"
                INSERT INTO AuditoriaFlujo (
                    CorrelationId, ContextKey, Timestamp, IdSede, IdPaciente,
                    TipoFlujo, Evento, IdCita, IdAgenda, FechaHoraTurno,
                    Especialidad, Exitoso, MensajeResultado, LetraFila,
                    NumeroOrden, IdRecepcion, RecepcionDescripcion
                )
                OUTPUT INSERTED.Id
                VALUES (
                    @CorrelationId, @ContextKey, @Timestamp, @IdSede, @IdPaciente,
                    @TipoFlujo, @Evento, @IdCita, @IdAgenda, @FechaHoraTurno,
                    @Especialidad, @Exitoso, @MensajeResultado, @LetraFila,
                    @NumeroOrden, @IdRecepcion, @RecepcionDescripcion
                )";

            // Evento is cast to int, so it always stores a value. TipoFlujo goes through int?, so
            // a null flow type is stored as NULL rather than as zero.
            var id = await DapperIO.ExecuteScalarAsync<long>(
                _connection,
                sql,
                new
                {
                    auditoria.CorrelationId,
                    auditoria.ContextKey,
                    auditoria.Timestamp,
                    auditoria.IdSede,
                    auditoria.IdPaciente,
                    TipoFlujo = (int?)auditoria.TipoFlujo,
                    Evento = (int)auditoria.Evento,
                    auditoria.IdCita,
                    auditoria.IdAgenda,
                    auditoria.FechaHoraTurno,
                    auditoria.Especialidad,
                    auditoria.Exitoso,
                    auditoria.MensajeResultado,
                    auditoria.LetraFila,
                    auditoria.NumeroOrden,
                    auditoria.IdRecepcion,
                    auditoria.RecepcionDescripcion
                },
                _transaction);

            // Insertar reglas evaluadas si existen
            if (auditoria.ReglasEvaluadas?.Any() == true)
            {
                foreach (var regla in auditoria.ReglasEvaluadas)
                {
                    regla.AuditoriaId = id;
                    await InsertReglaAsync(regla);
                }
            }

            return id;
        }

        /// <summary>
        /// regla.AuditoriaId must already hold an existing AuditoriaFlujo Id. The generated rule Id
        /// is returned but is not written back into regla.Id.
        /// </summary>
        public async Task<long> InsertReglaAsync(AuditoriaRegla regla)
        {
            var sql = @"
                INSERT INTO AuditoriaFlujoReglas (
                    AuditoriaFlujoId, TipoRegla, Descripcion, ValorConfigurado,
                    ValorEvaluado, Resultado, Detalle
                )
                OUTPUT INSERTED.Id
                VALUES (
                    @AuditoriaFlujoId, @TipoRegla, @Descripcion, @ValorConfigurado,
                    @ValorEvaluado, @Resultado, @Detalle
                )";

            // The model's AuditoriaId is bound to the AuditoriaFlujoId column here, and the rule
            // SELECTs alias that column back to AuditoriaId.
            var id = await DapperIO.ExecuteScalarAsync<long>(
                _connection,
                sql,
                new
                {
                    AuditoriaFlujoId = regla.AuditoriaId,
                    TipoRegla = (int)regla.TipoRegla,
                    regla.Descripcion,
                    regla.ValorConfigurado,
                    regla.ValorEvaluado,
                    regla.Resultado,
                    regla.Detalle
                },
                _transaction);

            return id;
        }

        /// <summary>
        /// Adds rules to a header that is already stored. Every rule's AuditoriaId is overwritten
        /// with auditoriaId before it is inserted. An empty sequence inserts nothing, and reglas is
        /// enumerated directly.
        /// </summary>
        public async Task InsertReglasAsync(long auditoriaId, IEnumerable<AuditoriaRegla> reglas)
        {
            foreach (var regla in reglas)
            {
                regla.AuditoriaId = auditoriaId;
                await InsertReglaAsync(regla);
            }
        }

        /// <summary>
        /// Example: headers 10 and 11, with rules owned by 10, 10 and 11, give record 10 two rules
        /// in rule-Id order and record 11 one rule. A header with no rules gets an empty list.
        /// </summary>
        public async Task<IEnumerable<Auditoria>> GetByCorrelationIdAsync(System.Guid correlationId)
        {
            var sql = @"
                SELECT
                    a.Id, a.CorrelationId, a.ContextKey, a.Timestamp, a.IdSede, a.IdPaciente,
                    a.TipoFlujo, a.Evento, a.IdCita, a.IdAgenda, a.FechaHoraTurno,
                    a.Especialidad, a.Exitoso, a.MensajeResultado, a.LetraFila,
                    a.NumeroOrden, a.IdRecepcion, a.RecepcionDescripcion
                FROM AuditoriaFlujo a
                WHERE a.CorrelationId = @CorrelationId
                ORDER BY a.Timestamp";

            var auditorias = (await DapperIO.QueryAsync<AuditoriaDTO>(
                _connection,
                sql,
                new { CorrelationId = correlationId },
                _transaction)).ToList();

            // When no headers match, no rules query runs.
            if (!auditorias.Any())
                return Enumerable.Empty<Auditoria>();

            // Obtener reglas por separado
            var auditoriaIds = auditorias.Select(a => a.Id).ToList();
            var reglas = await GetReglasByAuditoriaIdsAsync(auditoriaIds);

            // The result is a deferred Select, so MapToAuditoria runs when the caller enumerates
            // it. Each enumeration builds new Auditoria objects, and each one scans the whole rule
            // list.
            return auditorias.Select(dto => MapToAuditoria(dto, reglas.Where(r => r.AuditoriaId == dto.Id)));
        }

        /// <summary>
        /// Only the date part is compared, because fecha.Date drops the time and the CAST drops
        /// Timestamp's time. A fecha of 15:30 therefore still returns every row of that calendar
        /// day for the key.
        /// </summary>
        public async Task<IEnumerable<Auditoria>> GetByContextKeyAsync(string contextKey, System.DateTime fecha)
        {
            var sql = @"
                SELECT
                    a.Id, a.CorrelationId, a.ContextKey, a.Timestamp, a.IdSede, a.IdPaciente,
                    a.TipoFlujo, a.Evento, a.IdCita, a.IdAgenda, a.FechaHoraTurno,
                    a.Especialidad, a.Exitoso, a.MensajeResultado, a.LetraFila,
                    a.NumeroOrden, a.IdRecepcion, a.RecepcionDescripcion
                FROM AuditoriaFlujo a
                WHERE a.ContextKey = @ContextKey
                  AND CAST(a.Timestamp AS DATE) = @Fecha
                ORDER BY a.Timestamp";

            var auditorias = (await DapperIO.QueryAsync<AuditoriaDTO>(
                _connection,
                sql,
                new { ContextKey = contextKey, Fecha = fecha.Date },
                _transaction)).ToList();

            if (!auditorias.Any())
                return Enumerable.Empty<Auditoria>();

            // Obtener reglas por separado
            var auditoriaIds = auditorias.Select(a => a.Id).ToList();
            var reglas = await GetReglasByAuditoriaIdsAsync(auditoriaIds);

            return auditorias.Select(dto => MapToAuditoria(dto, reglas.Where(r => r.AuditoriaId == dto.Id)));
        }

        /// <summary>
        /// Both bounds are inclusive and keep their time parts, so a hasta at midnight excludes the
        /// rest of that day.
        /// </summary>
        public async Task<IEnumerable<Auditoria>> GetBySedeAsync(int idSede, System.DateTime desde, System.DateTime hasta)
        {
            var sql = @"
                SELECT
                    a.Id, a.CorrelationId, a.ContextKey, a.Timestamp, a.IdSede, a.IdPaciente,
                    a.TipoFlujo, a.Evento, a.IdCita, a.IdAgenda, a.FechaHoraTurno,
                    a.Especialidad, a.Exitoso, a.MensajeResultado, a.LetraFila,
                    a.NumeroOrden, a.IdRecepcion, a.RecepcionDescripcion
                FROM AuditoriaFlujo a
                WHERE a.IdSede = @IdSede
                  AND a.Timestamp >= @Desde
                  AND a.Timestamp <= @Hasta
                ORDER BY a.Timestamp";

            var auditorias = (await DapperIO.QueryAsync<AuditoriaDTO>(
                _connection,
                sql,
                new { IdSede = idSede, Desde = desde, Hasta = hasta },
                _transaction)).ToList();

            if (!auditorias.Any())
                return Enumerable.Empty<Auditoria>();

            // Obtener reglas por separado, filtrando por los mismos criterios en lugar de por lista de Ids
            var reglasSql = @"
                SELECT
                    r.Id, r.AuditoriaFlujoId AS AuditoriaId, r.TipoRegla, r.Descripcion,
                    r.ValorConfigurado, r.ValorEvaluado, r.Resultado, r.Detalle
                FROM AuditoriaFlujoReglas r
                INNER JOIN AuditoriaFlujo a ON a.Id = r.AuditoriaFlujoId
                WHERE a.IdSede = @IdSede
                  AND a.Timestamp >= @Desde
                  AND a.Timestamp <= @Hasta
                ORDER BY r.Id";

            // Rules and headers are read by separate statements. A rule whose header is not in the
            // list is never attached. This DTO-to-model mapping repeats the one in
            // GetReglasByAuditoriaIdsAsync, so the two must change together.
            var reglas = (await DapperIO.QueryAsync<AuditoriaReglaDTO>(
                _connection,
                reglasSql,
                new { IdSede = idSede, Desde = desde, Hasta = hasta },
                _transaction)).Select(r => new AuditoriaRegla
                {
                    Id = r.Id,
                    AuditoriaId = r.AuditoriaId,
                    TipoRegla = (EReglaTipo)r.TipoRegla,
                    Descripcion = r.Descripcion,
                    ValorConfigurado = r.ValorConfigurado,
                    ValorEvaluado = r.ValorEvaluado,
                    Resultado = r.Resultado,
                    Detalle = r.Detalle
                }).ToList();

            return auditorias.Select(dto => MapToAuditoria(dto, reglas.Where(r => r.AuditoriaId == dto.Id)));
        }

        private async Task<IEnumerable<AuditoriaRegla>> GetReglasByAuditoriaIdsAsync(IEnumerable<long> auditoriaIds)
        {
            if (!auditoriaIds.Any())
                return Enumerable.Empty<AuditoriaRegla>();

            var sql = @"
                SELECT
                    r.Id, r.AuditoriaFlujoId AS AuditoriaId, r.TipoRegla, r.Descripcion,
                    r.ValorConfigurado, r.ValorEvaluado, r.Resultado, r.Detalle
                FROM AuditoriaFlujoReglas r
                WHERE r.AuditoriaFlujoId IN @AuditoriaIds
                ORDER BY r.Id";

            var dbReglas = await DapperIO.QueryAsync<AuditoriaReglaDTO>(
                _connection,
                sql,
                new { AuditoriaIds = auditoriaIds.ToList() },
                _transaction);

            // The projection is returned without being materialized. TipoRegla is cast without a
            // range check, so an integer that is not defined in EReglaTipo passes through
            // unchanged.
            return dbReglas.Select(dto => new AuditoriaRegla
            {
                Id = dto.Id,
                AuditoriaId = dto.AuditoriaId,
                TipoRegla = (EReglaTipo)dto.TipoRegla,
                Descripcion = dto.Descripcion,
                ValorConfigurado = dto.ValorConfigurado,
                ValorEvaluado = dto.ValorEvaluado,
                Resultado = dto.Resultado,
                Detalle = dto.Detalle
            });
        }

        /// <summary>
        /// A NULL TipoFlujo stays null. ReglasEvaluadas is materialized from the filtered rules, so
        /// reading it later does not run the filter again.
        /// </summary>
        private Auditoria MapToAuditoria(AuditoriaDTO dto, IEnumerable<AuditoriaRegla> reglas)
        {
            return new Auditoria
            {
                Id = dto.Id,
                CorrelationId = dto.CorrelationId,
                ContextKey = dto.ContextKey,
                Timestamp = dto.Timestamp,
                IdSede = dto.IdSede,
                IdPaciente = dto.IdPaciente,
                TipoFlujo = dto.TipoFlujo.HasValue ? (ETipoFlujo?)dto.TipoFlujo.Value : null,
                Evento = (EEventoAuditoria)dto.Evento,
                IdCita = dto.IdCita,
                IdAgenda = dto.IdAgenda,
                FechaHoraTurno = dto.FechaHoraTurno,
                Especialidad = dto.Especialidad,
                Exitoso = dto.Exitoso,
                MensajeResultado = dto.MensajeResultado,
                LetraFila = dto.LetraFila,
                NumeroOrden = dto.NumeroOrden,
                IdRecepcion = dto.IdRecepcion,
                RecepcionDescripcion = dto.RecepcionDescripcion,
                ReglasEvaluadas = reglas.ToList()
            };
        }

        // DTOs internos para Dapper
        private class AuditoriaDTO
        {
            public long Id { get; set; }
            public System.Guid CorrelationId { get; set; }
            public string ContextKey { get; set; }
            public System.DateTime Timestamp { get; set; }
            public int? IdSede { get; set; }
            public int? IdPaciente { get; set; }
            public int? TipoFlujo { get; set; }
            public int Evento { get; set; }
            public int? IdCita { get; set; }
            public int? IdAgenda { get; set; }
            public System.DateTime? FechaHoraTurno { get; set; }
            public string Especialidad { get; set; }
            public bool Exitoso { get; set; }
            public string MensajeResultado { get; set; }
            public string LetraFila { get; set; }
            public int? NumeroOrden { get; set; }
            public int? IdRecepcion { get; set; }
            public string RecepcionDescripcion { get; set; }
        }

        /// <summary>
        /// AuditoriaId is filled from the AuditoriaFlujoId AS AuditoriaId alias. Resultado is
        /// nullable, so a rule stored without an outcome reads back as null.
        /// </summary>
        private class AuditoriaReglaDTO
        {
            public long Id { get; set; }
            public long AuditoriaId { get; set; }
            public int TipoRegla { get; set; }
            public string Descripcion { get; set; }
            public string ValorConfigurado { get; set; }
            public string ValorEvaluado { get; set; }
            public bool? Resultado { get; set; }
            public string Detalle { get; set; }
        }
    }
}
