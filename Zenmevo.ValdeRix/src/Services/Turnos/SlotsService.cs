/*
 * Books appointments on agenda slots and finds the schedule block a slot belongs to. Ocupar builds
 * a Cita from a slot, resolves its block through BuscarEsquema, and rejects it when a matching
 * appointment already exists. It then inserts the appointment inside a transaction on the shared
 * DB context. A static list of companies with their branches is reloaded from a separate context
 * each time the service is constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Repositories.Turnos;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Services.Turnos
{
    public class SlotsService : ServiceWithDbContext
    {
        /// <summary>
        /// Static, so it is shared by all instances and overwritten by every constructor call.
        /// </summary>
        private static IEnumerable<Empresa> _empresas;

        public SlotsService(DBContext dBContext, bool useCollate = false) : base(dBContext)
        {
            // The company load uses its own DBContext, which is disposed before the constructor
            // returns and is independent of dBContext.
            using (var dbContextEmpresa = new DBContext())
            {
                var repoSede = new EmpresaSedeRepository(dbContextEmpresa, 10);
                _empresas = repoSede.GetAll(useCollate);
            }
        }

        public Cita Ocupar(Slot slot, string usuarioAlias, string observacion = null, string origen = null)
        {
            // New appointments start in state "O" and take one slot. They stamp today's date, the
            // current time and the state-change time from the local clock.
            var cita = new Cita()
            {
                Agenda = slot.Agenda,
                AgendaId = slot.Agenda?.ID ?? slot.AgendaId,
                Fecha = slot.Fecha,
                Hora = slot.Hora,
                Estado = "O",
                Fecha_Real = DateTime.Today,
                Hora_Real = DateTime.Now.TimeOfDay,
                FechaHora_Estado = DateTime.Now,
                Usuario = usuarioAlias,
                CantSlots = 1,
                Origen = origen
            };
            if (observacion != null)
            {
                cita.Observacion = formatearObservacion(usuarioAlias, DateTime.Now.ToString(), observacion);
            }

            #region Chequea que quede en un esquema, que no tenga ya un esquema asignado o lo inserta
            // Constructing a second service reloads the static company list. With the default
            // flags, BuscarEsquema returns null when no block covers the hour, and the dereference
            // that follows then throws before anything is written.
            var service = new SlotsService(_dbContext);
            var citaRepo = new CitasRepository(_dbContext);
            var esquemaCita = service.BuscarEsquema(cita);
            cita.Agenda = esquemaCita.Agenda;
            cita.AgendaId = esquemaCita.Agenda.ID;
            cita.Esquema = esquemaCita;
            // The duplicate check runs before the transaction starts. It matches agenda, date and
            // time, the block's frequency and the patient if one is attached, and ignores
            // appointments in the states listed in Cita.EstadosCitaInvalidas.
            var cantCitasDadas = citaRepo.GetCitasFiltered(new CriterioBuscaCitasDTO()
            {
                idAgenda = cita.AgendaId,
                fechaHora = cita.FechaHora,
                frecuencia = esquemaCita.FrecuenciaDefinida,
                idPaciente = cita.Pacientes?.SingleOrDefault()?.EntRoleID,
                excluirEstadosCita = Cita.EstadosCitaInvalidas,
                cantSlots = cita.CantSlots
            });
            if (cantCitasDadas.Any())
            {
                throw new BusinessException(Textos.TurnoYaEstabaAsignado);
            }
            // Only the insert and the company lookup run inside the transaction; any exception
            // rolls them back and is rethrown.
            _dbContext.BeginTransaction();
            try
            {
            citaRepo.Insert(cita);
            #endregion

            // Companies are looked up by the branch of the agenda, and a missing Sede throws here;
            // the insert is then rolled back.
            var empresa = _empresas.FirstOrDefault(e => e.Sedes.Any(s => s.EntRoleID == cita.Agenda.Sede.EntRoleID));
            _dbContext.CommitTransaction();
            }
            catch
            {
                _dbContext.RollbackTransaction();
                throw;
            }

            return cita;
        }

        public AgendaEsquema BuscarEsquema(Slot slot, bool esSobreTurno = false, bool esTurnoAsignado = false)
        {
            var agendaIO = new AgendaIO(_dbContext.Connection, _dbContext.Transaction);
            var slotAgendaId = (int?)(slot.Agenda?.ID ?? slot.AgendaId);
            // Both date bounds equal the slot date, so only blocks in force on that day are
            // returned, and the weekday is DayOfWeek + 1, making Sunday 1.
            var esquemas = agendaIO.GetAgendaEsquemaFiltrado(
                AgendaId: slotAgendaId,
                DiaSem: (int)slot.Fecha.DayOfWeek + 1,
                Hasta: slot.Fecha,
                Desde: slot.Fecha);

            // Containment is inclusive at both ends: 09:00 fits a 09:00–12:00 block, and so does
            // 12:00.
            var esquemasValidos = esquemas.Where(ae => ae.HoraDesde <= slot.Hora && ae.HoraHasta >= slot.Hora);

            // Overlapping blocks that cover the same hour are treated as an error rather than a
            // choice.
            if (esquemasValidos.Count() > 1)
            {
                throw new BusinessException(Textos.Turnos_HayMasDeUnaAgenda);
            }
            AgendaEsquema esquema;
            if (esquemasValidos.Any())
            {
                esquema = esquemasValidos.First();
            }
            else
            if (esSobreTurno)
            {
                if (slot.Esquema != null)
                {
                    // A slot already tied to a block reuses that block by ID, or gets null if that
                    // block is not among the day's blocks.
                    esquema = esquemas.Where(ae => ae.Esquema.ID == slot.Esquema.ID).FirstOrDefault();
                }
                else
                {
                    var sobreCupos = esquemas.Where(ae => ae.HoraDesde.CompareTo(slot.Hora) < 0 && ae.HoraHasta.CompareTo(slot.Hora) > 0);
                    esquema = sobreCupos.FirstOrDefault();

                    if (esquema == null && esquemas.Any())
                    {
                        // Falls back to the nearest block. esquemasDesdeMayor holds blocks that
                        // start after the hour and esquemasHastaMayor those that ended before it,
                        // each ordered by how far its end is from the hour.
                        var esquemasDesdeMayor = esquemas.Where(ae => ae.HoraDesde.CompareTo(slot.Hora) > 0 && ae.HoraHasta.CompareTo(slot.Hora) > 0).OrderBy(ae => Math.Abs((ae.HoraHasta - slot.Hora).TotalMinutes));
                        var esquemasHastaMayor = esquemas.Where(ae => ae.HoraHasta.CompareTo(slot.Hora) < 0 && ae.HoraDesde.CompareTo(slot.Hora) < 0).OrderBy(ae => Math.Abs((ae.HoraHasta - slot.Hora).TotalMinutes));

                        // If only one side has blocks, the block whose end is nearest the hour
                        // wins.
                        if (!esquemasHastaMayor.Any() || !esquemasDesdeMayor.Any())
                        {
                            esquema = esquemas.OrderBy(ae => Math.Abs((ae.HoraHasta - slot.Hora).TotalMinutes)).FirstOrDefault();
                        }
                        else
                        {
                            // Example: for 12:00, with 08:00–11:30 before and 14:00–18:00 after,
                            // diferenciaHasta is 30 and diferenciaDesde is 120, so the earlier
                            // block is chosen; on a tie the earlier block also wins.
                            var diferenciaHasta = Math.Abs((esquemasHastaMayor.FirstOrDefault().HoraHasta - slot.Hora).TotalMinutes);
                            var diferenciaDesde = Math.Abs((esquemasDesdeMayor.FirstOrDefault().HoraDesde - slot.Hora).TotalMinutes);

                            if (diferenciaHasta > diferenciaDesde)
                            {
                                esquema = esquemasDesdeMayor.FirstOrDefault();
                            }
                            else if (diferenciaHasta < diferenciaDesde)
                            {
                                esquema = esquemasHastaMayor.FirstOrDefault();
                            }
                            else // la diferencia es igual
                            {
                                esquema = esquemasHastaMayor.FirstOrDefault();
                            }
                        }
                    }
                }
            }
            else
            {
                return null;
            }

            return esquema;
        }

        private string formatearObservacion(string usuario, string dateTime, string observacion)
        {
            // Builds "( user, dateTime ) observacion", or "( dateTime ) observacion" when usuario
            // is null.
            string text = "( ";

            if (usuario != null)
            {
                text += usuario + ", ";
            }

            text += dateTime + " ) " + observacion;

            return text;
        }
    }
}
