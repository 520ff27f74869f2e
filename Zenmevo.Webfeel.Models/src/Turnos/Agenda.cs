using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Turnos
{
	public class Agenda
	{
		/// <summary>
		/// Every list starts empty, never null, so callers can add to them straight away.
		/// </summary>
		public Agenda()
		{
			Agendables = new List<Agendable>();
			Especialidades = new List<Especialidad>();
			Esquemas = new List<Esquema>();
			Prestaciones = new List<Prestacion>();
		}
		
		public int ID { get; set; }

		public Sede Sede { get; set; }
		
		/// <summary>
		/// Vínculos con recursos
		/// </summary>
		public List<Agendable> Agendables { get; set; }

		/// <summary>
		/// Especialidades admitidas por esta agenda
		/// </summary>
		public List<Especialidad> Especialidades { get; set; }
		
		/// <summary>
		/// Prestaciones asociadas a esta agenda
		/// </summary>
		public List<Prestacion> Prestaciones { get; set; }

		/// <summary>
		/// Default slot length in minutes. A scheme uses it when it defines no frequency of its
		/// own.
		/// </summary>
		public int Frecuencia { get; set; }

		public List<Esquema> Esquemas { get; set; }

		public DateTime? DateFrom { get; set; }
		public DateTime? DateTo { get; set; }
	}
}
