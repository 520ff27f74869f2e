/*
 * Holds the search criteria for a quick slot search and its result. The criteria cover schedule,
 * site, service, date range, time band, slot counts, coverage and rule overrides. The result holds
 * the slots found and the ones excluded, along with the schedules, rules, holidays, sessions,
 * breaks and bookable resources involved.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Turnos
{
	public class CriterioExpresoDTO
	{
		public int? AgendaId { get; set; }
		public int? AgendableId { get; set; }
		public int? EspecialidadId { get; set; }
		public int? SedeId { get; set; }
		public List<int> Sedes { get; set; }
		public string PrestacionId { get; set; }
		public DateTime Desde { get; set; }
		public DateTime Hasta { get; set; }
		/// <summary>
		/// Formato:
		/// string[] {"8:00","12:00"}
		/// </summary>
		public string FranjaHora { get; set; }
		public int? TipoAtencion { get; set; }
		public int? CantDias { get; set; }
		public int? CantSlots { get; set; }
		/// <summary>
		/// Defaults to 1, a single slot per appointment, when the caller does not set it.
		/// </summary>
		public int SlotsConsecutivos { get; set; } = 1;
		public int? Cobertura { get; set; }
		public int? Plan { get; set; }
		public int? Paciente { get; set; }
		public IEnumerable<Empresa> Empresas { get; set; }
		public bool ParaWeb { get; set; }
		public int[] ForzarReglas { get; set; }
		public bool DatosCompletos { get; set; }
		public bool IncluirRecesos { get; set; }
		public bool IncluirFeriado { get; set; }
	}

	public class ExpresoResultadoDTO
	{
		public List<Cita> Excluidos { get; set; }
		/// <summary>
		/// Only Slots is pre-created. Excluidos and the other collections stay null until they are
		/// assigned.
		/// </summary>
		public List<Cita> Slots { get; set; } = new List<Cita>();
		public IEnumerable<IEsquema> Esquemas { get; set; }
		public IEnumerable<IEsquema> EsquemasExcluidos { get; set; }
		public IEnumerable<Regla> Mensajes { get; set; }
		public HashSet<Regla> ReglasAplicadas { get; set; }
		public IEnumerable<Feriado> Feriados { get; set; }
		public IEnumerable<Sesion> Sesiones { get; set; }
		public IEnumerable<Receso> Recesos { get; set; }
		public List<Agendable> Agendables { get; set; }
	}
}
