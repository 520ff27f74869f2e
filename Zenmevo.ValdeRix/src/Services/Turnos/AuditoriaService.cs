/*
 * Persists and reads audit trails of a patient's path through check-in, where each Auditoria row
 * is one event with optional evaluated rules. All inserts and queries go through an AuditoriaIO
 * bound to the DBContext's connection and transaction. Timelines are read by correlation id, by
 * context key and date, or by site and date range. BuildResumen folds a timeline into an
 * AuditoriaResumen with ordered steps, the appointment involved and the failed rules.
 * AuditoriaBuilder assembles one Auditoria through fluent calls, which can then be passed to
 * RegistrarEventoAsync.
 */
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.IO.Turnos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.Services.Turnos
{
    /// <summary>
    /// Service para gestión de auditoría de turnos
    /// </summary>
    public class AuditoriaService : ServiceWithDbContext
    {
        /// <summary>
        /// Created in the constructor, so it keeps the Transaction value the DBContext held at that
        /// moment.
        /// </summary>
        private readonly AuditoriaIO _auditoriaIO;

        public AuditoriaService(DBContext dbContext) : base(dbContext)
        {
            _auditoriaIO = new AuditoriaIO(_dbContext.Connection, _dbContext.Transaction);
        }

        /// <summary>
        /// Registra un evento de auditoría
        /// </summary>
        public async Task<long> RegistrarEventoAsync(Auditoria auditoria)
        {
            // Returns the id the IO layer reports for the inserted event; AgregarReglaAsync and
            // AgregarReglasAsync take that id.
            return await _auditoriaIO.InsertAsync(auditoria);
        }

        /// <summary>
        /// Agrega una regla evaluada a un evento de auditoría
        /// </summary>
        public async Task AgregarReglaAsync(long auditoriaId, AuditoriaRegla regla)
        {
            // Overwrites the rule's AuditoriaId so it belongs to the given event, whatever it held
            // before.
            regla.AuditoriaId = auditoriaId;
            await _auditoriaIO.InsertReglaAsync(regla);
        }

        /// <summary>
        /// Agrega múltiples reglas evaluadas a un evento de auditoría
        /// </summary>
        public async Task AgregarReglasAsync(long auditoriaId, IEnumerable<AuditoriaRegla> reglas)
        {
            // Passes the event id through to the IO layer instead of setting it on each rule here.
            await _auditoriaIO.InsertReglasAsync(auditoriaId, reglas);
        }

        /// <summary>
        /// Obtiene el timeline completo de un circuito por correlation_id
        /// </summary>
        public async Task<IEnumerable<Auditoria>> GetTimelineByCorrelationIdAsync(Guid correlationId)
        {
            return await _auditoriaIO.GetByCorrelationIdAsync(correlationId);
        }

        /// <summary>
        /// Obtiene el circuito completo por documento o id_paciente
        /// </summary>
        public async Task<IEnumerable<Auditoria>> GetTimelineByContextKeyAsync(string contextKey, DateTime fecha)
        {
            return await _auditoriaIO.GetByContextKeyAsync(contextKey, fecha);
        }

        /// <summary>
        /// Obtiene eventos de auditoría por sede y rango de fechas
        /// </summary>
        public async Task<IEnumerable<Auditoria>> GetAuditoriaBySedeAsync(int idSede, DateTime desde, DateTime hasta)
        {
            return await _auditoriaIO.GetBySedeAsync(idSede, desde, hasta);
        }

        /// <summary>
        /// Obtiene un resumen de auditoría formateado para mostrar
        /// </summary>
        public async Task<AuditoriaResumen> GetResumenByCorrelationIdAsync(Guid correlationId)
        {
            // Both summary methods return null when the timeline is null or empty.
            var timeline = await GetTimelineByCorrelationIdAsync(correlationId);
            return BuildResumen(timeline);
        }

        /// <summary>
        /// Obtiene resumen de auditoría por documento/id_paciente
        /// </summary>
        public async Task<AuditoriaResumen> GetResumenByContextKeyAsync(string contextKey, DateTime fecha)
        {
            var timeline = await GetTimelineByContextKeyAsync(contextKey, fecha);
            return BuildResumen(timeline);
        }

        /// <summary>
        /// Returns null for a null or empty timeline. Otherwise the summary's identity comes from
        /// the earliest event and its outcome from the latest one.
        /// </summary>
        private AuditoriaResumen BuildResumen(IEnumerable<Auditoria> timeline)
        {
            if (timeline == null || !timeline.Any())
                return null;

            // Sorting by Timestamp decides which event is first and which is last; OrderBy is
            // stable, so equal timestamps keep the IO order. Example: Ingreso at 10:00,
            // SeleccionTurno #55 at 10:02 and a failed DoCheckIn at 10:05 give HoraIngreso 10:00,
            // HoraFin 10:05, Exitoso false and a Turno built from the 10:02 event.
            var eventos = timeline.OrderBy(e => e.Timestamp).ToList();
            var primero = eventos.First();
            var ultimo = eventos.Last();

            // HoraIngreso and TipoFlujo come from the first event that has them, so they stay null
            // when no Ingreso event or flow type exists. Fecha is the date part of the first
            // event.
            var resumen = new AuditoriaResumen
            {
                CorrelationId = primero.CorrelationId,
                Documento = primero.ContextKey,
                IdPaciente = primero.IdPaciente,
                Fecha = primero.Timestamp.Date,
                HoraIngreso = eventos.FirstOrDefault(e => e.Evento == EEventoAuditoria.Ingreso)?.Timestamp,
                HoraFin = ultimo.Timestamp,
                TipoFlujo = eventos.FirstOrDefault(e => e.TipoFlujo.HasValue)?.TipoFlujo,
                Exitoso = ultimo.Exitoso,
                ResultadoFinal = ultimo.MensajeResultado,
                FilaAsignada = ultimo.LetraFila,
                NumeroOrden = ultimo.NumeroOrden,
                RecepcionAsignada = ultimo.RecepcionDescripcion
            };

            // Extraer info de cita si está disponible
            var eventoConCita = eventos.FirstOrDefault(e => e.IdCita.HasValue);
            // Turno stays null when no event carries an IdCita; only the earliest such event is
            // used.
            if (eventoConCita != null)
            {
                resumen.Turno = new AuditoriaTurnoResumen
                {
                    IdCita = eventoConCita.IdCita,
                    IdAgenda = eventoConCita.IdAgenda,
                    FechaHora = eventoConCita.FechaHoraTurno,
                    Especialidad = eventoConCita.Especialidad
                };
            }

            // Procesar pasos del circuito
            foreach (var evento in eventos)
            {
                // Creates one step per event in time order, failed events included.
                var paso = new AuditoriaPasoResumen
                {
                    Timestamp = evento.Timestamp,
                    Evento = evento.Evento,
                    Descripcion = GetDescripcionEvento(evento),
                    Exitoso = evento.Exitoso,
                    Mensaje = evento.MensajeResultado
                };

                // Agregar reglas evaluadas
                foreach (var regla in evento.ReglasEvaluadas)
                {
                    // Lists every rule under its step; the name falls back to the rule type when
                    // Descripcion is null.
                    paso.Reglas.Add(new AuditoriaReglaResumen
                    {
                        Regla = regla.Descripcion ?? regla.TipoRegla.ToString(),
                        ValorConfigurado = regla.ValorConfigurado,
                        ValorEvaluado = regla.ValorEvaluado,
                        Cumple = regla.Resultado,
                        Detalle = regla.Detalle
                    });

                    // Only an explicit false counts as failed, so a null Resultado is listed in
                    // the step but not in ReglasFallidas. A failing rule appears in both lists as
                    // separate objects.
                    if (regla.Resultado == false)
                    {
                        resumen.ReglasFallidas.Add(new AuditoriaReglaResumen
                        {
                            Regla = regla.Descripcion ?? regla.TipoRegla.ToString(),
                            ValorConfigurado = regla.ValorConfigurado,
                            ValorEvaluado = regla.ValorEvaluado,
                            Cumple = regla.Resultado,
                            Detalle = regla.Detalle
                        });
                    }
                }

                resumen.Pasos.Add(paso);
            }

            return resumen;
        }

        /// <summary>
        /// Adds context to the text when the event has it. SeleccionTurno with IdCita 55 gives
        /// "Seleccionó turno #55", and DirigirFila with letter B and order 12 gives "Dirigido a
        /// fila B12". Failed check-in and reception events append MensajeResultado, and unmatched
        /// events fall back to the enum name.
        /// </summary>
        private string GetDescripcionEvento(Auditoria evento)
        {
            return evento.Evento switch
            {
                EEventoAuditoria.Ingreso => "Paciente se identificó",
                EEventoAuditoria.BusquedaTurnos => "Buscó turnos del día",
                EEventoAuditoria.SeleccionTurno => $"Seleccionó turno{(evento.IdCita.HasValue ? $" #{evento.IdCita}" : "")}",
                EEventoAuditoria.DoCheckIn => evento.Exitoso ? "Check-in realizado exitosamente" : $"Check-in fallido: {evento.MensajeResultado}",
                EEventoAuditoria.RecepcionTasy => evento.Exitoso ? "Recepción procesada en TASY" : $"Error en recepción TASY: {evento.MensajeResultado}",
                EEventoAuditoria.DirigirFila => string.IsNullOrEmpty(evento.LetraFila) ? "Dirigido a fila" : $"Dirigido a fila {evento.LetraFila}{evento.NumeroOrden}",
                EEventoAuditoria.DirigirseRecepcion => $"Dirigido a recepción{(evento.RecepcionDescripcion != null ? $": {evento.RecepcionDescripcion}" : "")}",
                EEventoAuditoria.PedirTurno => "Solicitó turno de demanda espontánea",
                EEventoAuditoria.RecepcionGuardia => "Recepcionado en guardia",
                EEventoAuditoria.TomarTurnoDemandaEspontanea => "Tomó turno de demanda espontánea",
                EEventoAuditoria.SeleccionSector => $"Seleccionó sector{(!string.IsNullOrEmpty(evento.MensajeResultado) ? $": {evento.MensajeResultado}" : "")}",
                EEventoAuditoria.SeleccionRecepcion => $"Seleccionó recepción{(!string.IsNullOrEmpty(evento.RecepcionDescripcion) ? $": {evento.RecepcionDescripcion}" : "")}",
                EEventoAuditoria.Navegacion => $"Navegación{(!string.IsNullOrEmpty(evento.MensajeResultado) ? $": {evento.MensajeResultado}" : "")}",
                _ => evento.Evento.ToString()
            };
        }
    }

    /// <summary>
    /// Helper para construir registros de auditoría de forma fluida
    /// </summary>
    public class AuditoriaBuilder
    {
        /// <summary>
        /// The single instance that every fluent call changes and that Build returns.
        /// </summary>
        private readonly Auditoria _auditoria;

        /// <summary>
        /// Timestamp is the local time when the builder is created, not when Build is called.
        /// Exitoso starts true until ConResultado changes it.
        /// </summary>
        public AuditoriaBuilder()
        {
            _auditoria = new Auditoria
            {
                Timestamp = DateTime.Now,
                Exitoso = true
            };
        }

        public AuditoriaBuilder ConCorrelationId(Guid correlationId)
        {
            _auditoria.CorrelationId = correlationId;
            return this;
        }

        /// <summary>
        /// A string that does not parse as a Guid is ignored and leaves any correlation id already
        /// set.
        /// </summary>
        public AuditoriaBuilder ConCorrelationId(string correlationId)
        {
            if (Guid.TryParse(correlationId, out var guid))
            {
                _auditoria.CorrelationId = guid;
            }
            return this;
        }

        public AuditoriaBuilder ConContextKey(string contextKey)
        {
            _auditoria.ContextKey = contextKey;
            return this;
        }

        public AuditoriaBuilder EnSede(int? idSede)
        {
            _auditoria.IdSede = idSede;
            return this;
        }

        public AuditoriaBuilder ParaPaciente(int? idPaciente)
        {
            _auditoria.IdPaciente = idPaciente;
            return this;
        }

        public AuditoriaBuilder ConFlujo(ETipoFlujo tipoFlujo)
        {
            _auditoria.TipoFlujo = tipoFlujo;
            return this;
        }

        public AuditoriaBuilder ConEvento(EEventoAuditoria evento)
        {
            _auditoria.Evento = evento;
            return this;
        }

        /// <summary>
        /// Sets all four appointment fields on each call, so omitted arguments clear values set
        /// earlier.
        /// </summary>
        public AuditoriaBuilder ParaCita(int? idCita, int? idAgenda = null, DateTime? fechaHora = null, string especialidad = null)
        {
            _auditoria.IdCita = idCita;
            _auditoria.IdAgenda = idAgenda;
            _auditoria.FechaHoraTurno = fechaHora;
            _auditoria.Especialidad = especialidad;
            return this;
        }

        /// <summary>
        /// The message is overwritten too, so calling with only exitoso clears an earlier message.
        /// </summary>
        public AuditoriaBuilder ConResultado(bool exitoso, string mensaje = null)
        {
            _auditoria.Exitoso = exitoso;
            _auditoria.MensajeResultado = mensaje;
            return this;
        }

        /// <summary>
        /// LetraFila and NumeroOrden feed the DirigirFila description and the summary's queue
        /// fields.
        /// </summary>
        public AuditoriaBuilder ConFila(string letra, int? numeroOrden, int? idRecepcion = null, string descripcion = null)
        {
            _auditoria.LetraFila = letra;
            _auditoria.NumeroOrden = numeroOrden;
            _auditoria.IdRecepcion = idRecepcion;
            _auditoria.RecepcionDescripcion = descripcion;
            return this;
        }

        /// <summary>
        /// Appends, so repeated calls build up a list of rules. Descripcion is set to the enum
        /// name, the same text BuildResumen falls back to.
        /// </summary>
        public AuditoriaBuilder ConRegla(EReglaTipo tipo, string valorConfigurado, string valorEvaluado, bool? resultado, string detalle = null)
        {
            _auditoria.ReglasEvaluadas.Add(new AuditoriaRegla
            {
                TipoRegla = tipo,
                Descripcion = tipo.ToString(),
                ValorConfigurado = valorConfigurado,
                ValorEvaluado = valorEvaluado,
                Resultado = resultado,
                Detalle = detalle
            });
            return this;
        }

        /// <summary>
        /// Returns the same instance rather than a copy, so later builder calls keep changing an
        /// Auditoria already handed out.
        /// </summary>
        public Auditoria Build()
        {
            return _auditoria;
        }
    }
}
