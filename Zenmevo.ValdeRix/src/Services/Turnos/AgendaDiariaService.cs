/*
 * Builds a one-day agenda view by turning a date and an optional direction into a date window and
 * passing it to ExpresoService.GetAgendaConCitas. One overload selects by agenda id, fills in each
 * slot's patients in one batch through CitasService and returns the slots ordered by date and
 * time. The other selects by agendable, specialty and site and returns the Expreso result as it
 * comes.
 */
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Linq;
using Zenmevo.ValdeRix.Services.Turnos.Expreso;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Services.Turnos;

public class AgendaDiariaService : ServiceWithDbContext
    {
        public AgendaDiariaService(DBContext dBContext) : base(dBContext)
        {
        }

        /// <summary>
        /// Builds the criteria, queries Expreso, then fills patients and sorts the slots. The
        /// optional flags are passed straight through to the criteria, to Expreso or to
        /// CitasService.
        /// </summary>
        public ExpresoResultadoDTO GetAgendaDiaria(int agenda, DateTime fecha, string direccion = null, bool datosCompletos = false,
           bool useCollate = false, bool castEntroleString = false, bool incluirLlegada = false, 
            bool incluirFeriado = false, bool incluirRecesos = false)
        {
            DateTime fechaDesde = fecha.Date;
            DateTime fechaHasta;

            // Null or empty direction gives a one-day window. "a" puts Hasta 60 days after Desde,
            // and "d" puts it 60 days before: for a fecha at 15:30 with "d", Desde is midnight
            // that day and Hasta is midnight 60 days earlier. Any other value throws
            // BusinessException.
            switch (direccion)
            {
                case null:
                case "":
                    fechaHasta = fecha.Date;
                    break;
                case "a":
                    fechaHasta = fechaDesde.AddDays(60);
                    break;
                case "d":
                    fechaHasta = fechaDesde.AddDays(-60);
                    break;
                default:
                    throw new BusinessException(Textos.ParametrosIncorrectos);
            }


            // CantDias stays 1 for every direction; only Desde and Hasta change.
            CriterioExpresoDTO criterioExpreso = new()
            {
                AgendaId = agenda,
                Desde = fechaDesde,
                Hasta = fechaHasta,
                CantDias = 1,
                DatosCompletos = datosCompletos,
                IncluirRecesos = incluirRecesos
            };
            ExpresoService expreso = new(_dbContext);

            var result = expreso.GetAgendaConCitas(criterioExpreso, useCollate, incluirLlegada, incluirFeriado);
            //Los pacientes asociados a las citas los completamos aca ya que es una forma mucho mas performante de hacerlo
            //que llamando N veces a paciente service.
            CitasService citasService = new(_dbContext);
            // result.Slots must not be null here. Patients are filled before sorting.
            citasService.CompletarPaciente(result.Slots, castEntroleString);
            // Replaces Slots with a new list ordered by FechaHora. OrderBy is stable, so slots
            // with the same time keep Expreso's order.
            result.Slots = result.Slots.OrderBy(s => s.FechaHora).ToList();
            return result;
        }

        /// <summary>
        /// Uses the same window rules as the agenda overload. It always passes false for collation,
        /// arrival and holiday, and leaves patients and slot order as Expreso returns them.
        /// </summary>
        public ExpresoResultadoDTO GetAgendaDiaria(int agendable, int especialidad, int sede, DateTime fecha, string direccion = null)
        {
            DateTime fechaDesde = fecha.Date;
            DateTime fechaHasta;

            switch (direccion)
            {
                case null:
                case "":
                    fechaHasta = fecha.Date;
                    break;
                case "a":
                    fechaHasta = fechaDesde.AddDays(60);
                    break;
                case "d":
                    fechaHasta = fechaDesde.AddDays(-60);
                    break;
                default:
                    throw new BusinessException(Textos.ParametrosIncorrectos);
            }


            CriterioExpresoDTO criterioExpreso = new()
            {
                AgendableId = agendable,
                EspecialidadId = especialidad,
                SedeId = sede,
                Desde = fechaDesde,
                Hasta = fechaHasta,
                CantDias = 1,
            };
            ExpresoService expreso = new(_dbContext);

            return expreso.GetAgendaConCitas(criterioExpreso, false, false, false);
        }
    }
