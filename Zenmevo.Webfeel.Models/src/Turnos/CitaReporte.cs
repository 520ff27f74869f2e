/*
 * A flat reporting row for one appointment: its id, appointment and creation dates, and display
 * strings for patient, document number, coverage, plan, specialty and site.
 */
using Zenmevo.Webfeel.Models.Claims;
using System;

namespace Zenmevo.Webfeel.Models.Turnos
{
	public class CitaReporte
	{
		public int IdCita { get; set; }
		public DateTime FechaTurno { get; set; }
		public DateTime FechaCreacionTurno { get; set; }
		public string Paciente { get; set; }
		public string Dni { get; set; }
		public string Cobertura { get; set; }
		public string Plan { get; set; }
		public string Especialidad { get; set; }
		public string Sede { get; set; }
	}
}
