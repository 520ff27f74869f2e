/*
 * Models a repeating booking for one patient: weekday, start time, an occurrence pattern, and the
 * site, specialty and Efector it belongs to. AfectaEsquema tests whether a scheme's agenda matches
 * the session's Efector, specialty and site. The GetCita overloads turn the session into a Cita,
 * either fully populated for a given day or as a temporary one built around a scheme; the
 * three-argument overload reuses the one-argument version and then sets date and time.
 * CorrespondePeriodicidad decides from the Ocurrencia text whether a date fits the pattern. Each
 * generated Cita keeps a reference back to this session.
 */
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Zenmevo.Webfeel.Models.Turnos
{
    public class Sesion
    {
        public int IdSesion { get; set; }
        public int IdCita { get; set; }
        public int Paciente { get; set; }
        public string PacienteEntityID { get; set; }
        public DateTime VigenciaDesde { get; set; }
        public DateTime VigenciaHasta { get; set; }
        public int DiaSemana { get; set; }
        public TimeSpan HoraInicio { get; set; }
        public string IdTipoPeriodicidad { get; set; }
        public int? Especialidad { get; set; }
        public int? Subespecialidad { get; set; }
        public int? Sede { get; set; }
        public int? Efector { get; set; }
        public DateTime FechaNovedad { get; set; }
        public string Usuario { get; set; }
        public int? CantidadABrindar { get; set; }
        public string Observaciones { get; set; }
        public bool? Confirmado { get; set; }
        public DateTime? VigenciaDesdeReserva { get; set; }
        public DateTime? VigenciaHastaReserva { get; set; }
        public string Ocurrencia { get; set; }
        public int FormaDeAtencion { get; set; }
        public IEnumerable<SesionExcepcion> Excepciones { get; set; }
        public string SurnamesPaciente { get; set; }
        public string NamesPaciente { get; set; }
        public string DescripPaciente { get; set; }
        public string DescripSede { get; set; }
        public string DescripEspecialidadCita { get; set; }
        public string SurNamesAgendable { get; set; }
        public string NamesAgendable { get; set; }
        public int IdEsquema { get; set; }
        public int? Frecuencia { get; set; }
        public DateTime? HoraDesde { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public int Sobreturnos { get; set; }
        public DateTime? HoraHasta { get; set; }
        public int IdAgendaNum { get; set; }
        public IEnumerable<CitaPrestacion> Prestaciones { get; set; }

        /// <summary>
        /// Throws ArgumentNullException for a null scheme. Matches only when Efector equals the
        /// first agendable of the agenda, some agenda specialty equals Especialidad, and Sede
        /// equals the agenda's site; a null Efector, Especialidad or Sede never equals an int ID,
        /// so it gives false. First throws if the agenda has no agendables.
        /// </summary>
        public bool AfectaEsquema(IEsquema esquema)
        {
            if (esquema == null)
                throw new ArgumentNullException(nameof(esquema));

            return Efector == esquema.Agenda.Agendables.First().EntRoleID &&
                   esquema.Agenda.Especialidades.Any(e => e.EntRoleID == Especialidad) &&
                   Sede == esquema.Agenda.Sede.EntRoleID;
        }

        /// <summary>
        /// Builds a fully populated appointment on the given day: Fecha and Fecha_Real are both
        /// dia, and Hora and Hora_Real are both HoraInicio. FechaHora_Estado is the date of the
        /// call, and a missing Especialidad, Sede or Efector becomes ID 0.
        /// </summary>
        public Cita GetCita(DateTime dia, string origen = "")
        {
            // A FormaDeAtencion of 0 becomes FormaAtencionId 1; other values pass through. A null
            // HoraDesde or HoraHasta becomes midnight, since only the TimeOfDay of
            // Convert.ToDateTime("00:00:00") is kept. The scheme's Sobreturnos is always 0, and
            // Prestaciones refers to the session's same sequence.
            return new Cita()
            {
                ID = IdCita,
                Pacientes = new List<Paciente>() {
                                    new Paciente(Enums.Roles.Paciente)
                                    {
                                        EntRoleID = Paciente,
                                        EntityID = PacienteEntityID,
                                        Names = NamesPaciente,
                                        SurNames = SurnamesPaciente,
                                    }
                                },
                Especialidad = new Especialidad { EntRoleID = Especialidad ?? 0, RoleID=(int)Enums.Roles.Especialidad , Description = DescripEspecialidadCita },
                Fecha = dia,
                FechaHora_Estado = DateTime.Today,
                Fecha_Real = dia,
                Hora_Real = HoraInicio,
                Espontanea = false,
                Usuario = this.Usuario,
                CantSlots = 1,
                Observacion = Observaciones,
                Sobreturno = false,
                Origen = origen,
                FormaAtencionId = FormaDeAtencion == 0 ? 1 : FormaDeAtencion,
                AgendaId = IdAgendaNum,
                Agenda = new Agenda
                {
                    ID = IdAgendaNum,
                    Sede = new Sede { EntRoleID = Sede ?? 0, RoleID=(int)Enums.Roles.Sede },
                    Agendables = new List<Agendable>() { new Agendable { EntRoleID = Efector ?? 0, Names=NamesAgendable, SurNames=SurNamesAgendable, RoleID=(int)Enums.Roles.Profesional } },
                    Especialidades = new List<Especialidad>() { new Especialidad { EntRoleID = Especialidad ?? 0, RoleID=(int)Enums.Roles.Especialidad } },
                },
                Hora = this.HoraInicio,
                Esquema = new Esquema()
                {
                    ID = IdEsquema,
                    DiaSemana = DiaSemana,
                    Frecuencia = Frecuencia,
                    HoraDesde = (HoraDesde ?? Convert.ToDateTime("00:00:00")).TimeOfDay,
                    HoraHasta = (HoraHasta ?? Convert.ToDateTime("00:00:00")).TimeOfDay,
                    DateFrom = DateFrom,
                    DateTo = DateTo,
                    Sobreturnos = 0
                },
                Sesion_ = this,
                Prestaciones = Prestaciones
            };
        }
        /// <summary>
        /// Genera una cita "temporal" con los datos de la sesión, pero sin hora ni fecha determinada.
        /// </summary>
        /// <param name="esquema"></param>
        /// <returns></returns>
        public Cita GetCita(IEsquema esquema)
        {
            // esquema must not be null, since it is read through esquema.Agenda. Fecha stays at
            // its default, the patient carries only its role ID and an empty name, and the scheme
            // is a new AgendaEsquema built from the one given.
            return new Cita()
            {
                Pacientes = new List<Paciente>() { new Paciente(Enums.Roles.Paciente){ EntRoleID = Paciente, Names="" } },
                Agenda=esquema.Agenda,
                Esquema = new AgendaEsquema(esquema),
                Hora = HoraInicio,
                Sesion_ = this,
            };
        }
        /// <summary>
        /// Genera una cita "temporal" con los datos de la sesión, usando la hora y fecha indicadas en los parámetros.
        /// </summary>
        /// <param name="esquema"></param>
        public Cita GetCita(IEsquema esquema, DateTime fecha, TimeSpan hora)
        {
            // Reuses the one-argument overload, then replaces its default date and its HoraInicio
            // time with the given ones.
            var cita = GetCita(esquema);
            cita.Fecha = fecha;
            cita.Hora = hora;
            return cita;
        }

        public List<DateTime> Fechas = new List<DateTime>();
        public bool CorrespondePeriodicidad(DateTime fecha, char periodicidad)
        {
            // Week of the month by integer division: day 1 to 7 gives S1, day 8 to 14 gives S2,
            // day 29 to 31 gives S5.
            double fechaMask = (fecha.Day - 1) / 7 + 1;
            // fechaMask holds a whole number, so ToString gives for example "2" and the test looks
            // for "S2" anywhere in Ocurrencia; Ocurrencia must not be null.
            var mesOcurrencia = (Ocurrencia.IndexOf($"S{fechaMask.ToString()}") >= 0);

            var primeraSemanaAnio = new DateTime(fecha.Year, 1, 1);
            // Weeks start on Sunday and week 1 is the partial week holding 1 January: if that day
            // is a Wednesday (DayOfWeek 3), 1 January gives (1+3-1)/7+1 = 1 and Sunday 5 January
            // gives (5+3-1)/7+1 = 2.
            var nroSemanaAnual = (fecha.DayOfYear + ((int)primeraSemanaAnio.DayOfWeek) - 1) / 7 + 1;
            var esSemanaPar = (nroSemanaAnual / 2) * 2 == nroSemanaAnual;
            // Even weeks match the token "SP", odd weeks "SI"; week 2 in the example above is
            // even.
            var anioOcurrencia = (Ocurrencia.IndexOf($"S{(esSemanaPar ? "P" : "I")}") >= 0);

            // The month filter applies only when an 'M' occurs after the first character; the test
            // is > 0, so an 'M' at index 0 does not count.
            if (Ocurrencia.IndexOf('M') > 0)
            {
                // Looks for M plus the two-digit month, for example "M03" for March, also only
                // past index 0.
                var mesBuscado = Ocurrencia.IndexOf($"M{fecha.Month.ToString("00")}") > 0;
                // A date passes when either week test matches and its month is listed: 10 March
                // has fechaMask 2, so an Ocurrencia holding both "S2" and "M03" gives true, while
                // 10 April with the same text gives false.
                return (mesOcurrencia | anioOcurrencia) & mesBuscado;
            }
            // Without a month filter, the week tests alone decide and any month matches.
            return (mesOcurrencia | anioOcurrencia);
        }
    }
}
