using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Collections.Concurrent;

namespace Zenmevo.Webfeel.Models.Turnos
{
	public class AgendaEsquema : IEsquema
	{
		/// <summary>
		/// Wraps a scheme and passes its data through. It adds overrides for a single day:
		/// overbooking and disabled specialties.
		/// </summary>
		private protected readonly IEsquema _esquema;
		private protected int? _sobreturnos;

		[JsonIgnore]
		public HashSet<int> EspecialidadesInhabilitadas { get; set; } = new HashSet<int>();

		public AgendaEsquema(IEsquema esquema)
		{
			// A scheme with no Agenda is refused too, because FrecuenciaDefinida and the specialty
			// members read from it.
			if (esquema == null || esquema.Agenda == null)
			{
				throw new ArgumentNullException(nameof(esquema));
			}

			_esquema = esquema;
		}

		public IEsquema Esquema
		{
			get => _esquema;
		}
		public int ID
		{
			get => _esquema.ID;
		}
		public Agenda Agenda
		{
			get => _esquema.Agenda;
		}
		public int DiaSemana
		{
			get => _esquema.DiaSemana;
		}
		public int? Frecuencia
		{
			get => _esquema.Frecuencia;
		}
		public EspacioFisico EspacioFisico
		{
			get => _esquema.EspacioFisico;
		}
		public TimeSpan HoraDesde
		{
			get => _esquema.HoraDesde;
		}
		public TimeSpan HoraHasta
		{
			get => _esquema.HoraHasta;
		}
		public DateTime? DateFrom
		{
			get => _esquema.DateFrom;
		}
		public DateTime? DateTo
		{
			get => _esquema.DateTo;
		}
		public int? Sobreturnos
		{
			get => _esquema.Sobreturnos;
		}
		public int? FormaAtencion
		{
			get => _esquema.FormaAtencion;
		}

		/// <summary>
		/// Como puede que en un dia en particular la cantidad de sobreturnos
		/// actual sea diferente a la definida en el esquema de la agenda,
		/// aquí se le da el valor actual.
		/// En caso de no tener valor definido, heredará el valor del esquema.
		/// </summary>
		public int? SobreturnosDefinidos { get => _sobreturnos ?? _esquema.Sobreturnos; set => _sobreturnos = value; }

		/// <summary>
		/// Frecuencia en minutos de cada slot a generar
		/// </summary>
		public int FrecuenciaDefinida => _esquema.Frecuencia > 0 ? _esquema.Frecuencia.Value : _esquema.Agenda.Frecuencia;

		public void InhabilitarEspecialidad(int entRoleId)
		{
			// Only specialties that the agenda admits can be disabled.
			if (!Agenda.Especialidades.Any(e => e.EntRoleID == entRoleId))
				throw new BusinessException("Se intenta inhabilitar una especialidad inexistente");
			EspecialidadesInhabilitadas.Add(entRoleId);
		}

		public IEnumerable<Especialidad> EspecialidadesHabilitadas
			=> Agenda.Especialidades.Where(e => !EspecialidadesInhabilitadas.Contains(e.EntRoleID));

		public DateTime VigenciaDesde
		{
			get
			{
				// The later of the two start dates wins. A missing date counts as MinValue, so it
				// never narrows the range.
				var desdeAgenda = Agenda?.DateFrom ?? DateTime.MinValue;
				var desdeEsquema = DateFrom ?? DateTime.MinValue;
				return DateTime.Compare(desdeAgenda, desdeEsquema) >= 0 ? desdeAgenda : desdeEsquema;
			}
		}

		public DateTime VigenciaHasta
		{
			get
			{
				// The earlier of the two end dates wins. A missing date counts as MaxValue.
				var desdeAgenda = Agenda?.DateTo ?? DateTime.MaxValue;
				var desdeEsquema = DateTo ?? DateTime.MaxValue;
				return DateTime.Compare(desdeAgenda, desdeEsquema) <= 0 ? desdeAgenda : desdeEsquema;
			}
		}
	}

	/// <summary>
	/// A scheme tied to one concrete day, with its given overbookings, recess flag and statistics.
	/// </summary>
	public class AgendaEsquemaDia : AgendaEsquema
	{
		public AgendaEsquemaDia(IEsquema esquema) : base(esquema)
		{
		}

		public int? SobreturnosOtorgados { get; set; }
		
		/// <summary>
		/// Define si el día representado por el esquema tiene o no receso de algun recurso/es
		/// </summary>
		public bool HayReceso { get; set; }
		public Dictionary<string, object> Estadistica { get; set; }
	}
}
