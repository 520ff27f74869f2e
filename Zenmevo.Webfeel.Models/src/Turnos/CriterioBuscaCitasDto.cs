using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Turnos
{
	public class CriterioBuscaCitasDTO
	{
		/// <summary>
		/// Criteria for searching appointments. Null fields apply no filter.
		/// </summary>
		public DateTime? desde { get; set; }

		public DateTime? hasta { get; set; }

		public DateTime? fechaHora { get; set; }

		public int? idAgenda { get; set; }

		/// <summary>
		/// Identificador del APU
		/// </summary>
		public int? idAgendable { get; set; }

		public int? idEspecialidad { get; set; }

		public int? idSede { get; set; }
		public List<int> Sedes { get; set; }
		public List<string> Empresas { get; set; }
		public int? idCita { get; set; }

		public int? idPaciente { get; set; }
		public IEnumerable<int> pacientes { get; set; }

		public string hora { get; set; }

		/// <summary>
		/// -1 in start or limit means no paging.
		/// </summary>
		public int start { get; set; } = -1;
		public int limit { get; set; } = -1;

		public IEnumerable<string> estados { get; set; }

		public int? idCitaExterna { get; set; }
		public string Cobertura { get; set; }
		public string GrupoCobertura { get; set; }
		public string Plan { get; set; }

		/// <summary>
		/// Appointments in these states are left out of the results.
		/// </summary>
		public IEnumerable<string> excluirEstadosCita { get; set; }
		public int? excluirCita { get; set; }
		public string origen { get; set; }

		public bool? sobreturno { get; set; }

		public bool? demandaEspontanea { get; set; }

		public bool? primeraVez { get; set; }

		public int? cantSlots { get; set; }

		public int? frecuencia { get; set; }

		/// <summary>
		/// Identifica que rango de turnos se quiere buscar
		/// </summary>
		public FueraRango FueraRango { get; set; }

		public TraerDatos TraerDatos { get; set; }

		public bool orderDescending { get; set; }
		public int? CitaFormaAtencion { get; set; }
		public int? EsquemaFormaAtencion { get; set; }

		public bool incluirLlegada { get; set; }
		public bool incluirHistorialCitas { get; set; }
		/// <summary>
		/// Id de la prestación/tipos de Acto
		/// </summary>
		public string idPrestacion { get; set; }

	}

	/// <summary>
	/// SoloFueraRango switches between out-of-range appointments and ordinary ones.
	/// </summary>
	public class CriterioBuscaCitasFueraRangoDTO
	{
		/// <summary>
		/// target start date
		/// </summary>
		public DateTime? Desde { get; set; }

		/// <summary>
		/// target end date
		/// </summary>
		public DateTime? Hasta { get; set; }

		public int? AgendaID { get; set; }

		/// <summary>
		/// Identificador del APU
		/// </summary>
		public int? AgendableID { get; set; }

		public int? EspecialidadID { get; set; }

		public int? SedeID { get; set; }

		public int? PacienteID { get; set; }
		public List<string> Empresas { get; set; }
		
		/// <summary>
		/// True = busca sólo fuera de rango
		/// False = busca turnos comunes
		/// </summary>
		public bool SoloFueraRango { get; set; }
	}
}
