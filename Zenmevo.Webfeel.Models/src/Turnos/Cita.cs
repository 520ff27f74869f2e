using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Zenmevo.Webfeel.Models.DTO;
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models.Turnos
{
	public class Cita : Slot
	{
		public int ID { get; set; }
		public Sesion Sesion_ { get; set; }
		/// <summary>
		/// Reads 0 when there is no session.
		/// </summary>
		public int IdSesion { get => Sesion_?.IdSesion ?? 0; }
		public IEnumerable<Paciente> Pacientes { get; set; }
		public int? Interconsulta { get; set; }
		public Especialidad Especialidad { get; set; }
		public bool PrimeraVez { get; set; }
		public string Estado { get; set; }
		public DateTime? FechaHora_Estado { get; set; }
		public DateTime? Fecha_Real { get; set; }
		public TimeSpan? Hora_Real { get; set; }
		public TimeSpan? HoraLlegada { get; set; }
		public bool Espontanea { get; set; }
		public string Origen { get; set; }
		public string Procede { get; set; }
		public string Observacion { get; set; }
		public bool Sobreturno { get; set; }
		public bool TurnoAcordado { get; set; }
		public string Usuario { get; set; }
		public string UsuarioNombre { get; set; }
		public string UsuarioCancelacion { get; set; }
		public string UsuarioNombreCancelacion { get; set; }
		public string MotivoCancelacion { get; set; }
		public DateTime? FechaHoraCancelacion { get; set; }
		public int CantSlots { get; set; }
		public IEnumerable<CitaPrestacion> Prestaciones { get; set; }
		public int? IDCitaRelated { get; set; }
		public string ExternalID { get; set; }
		public XDocument XMLData { get; set; }
		public IEnumerable<MensajeCita> Mensajeria { get; set; }
		public IEnumerable<Act> Actos { get; set; }
		/// <summary>
		/// Defaults to false.
		/// </summary>
		public bool TotemProcesamientoAutomatico { get; set; } = false;

		/// <summary>
		/// States that count as an appointment no longer in force.
		/// </summary>
		public static List<string> EstadosCitaInvalidas { get; } = new List<string>{ CitaEstados.Cancelado, CitaEstados.Transferido };

		/// <summary>
		/// States whose appointments are treated one by one.
		/// </summary>
		public static List<string> EstadosCitasUnicas { get; } = new List<string>
		{
			CitaEstados.Cancelado,
			CitaEstados.Transferido,
			CitaEstados.Multiple,
			CitaEstados.Anulado,
			CitaEstados.Ocupado
		};

		/// <summary>
		/// Asignado is null, so this list holds a null entry. Matching must compare with null-aware
		/// equality.
		/// </summary>
		public static List<string> EstadosCitasParaRecepcionar { get; } = new List<string>
		{
			CitaEstados.Asignado,
			CitaEstados.Preconfirmado
		};

		public static List<string> EstadosCitasPresentes { get; } = new List<string>
		{
			CitaEstados.EnAtencion,
			CitaEstados.ConfirmadoEnEspera,
			CitaEstados.Atendido,
			CitaEstados.Pendiente
		};

		public static List<string> EstadosCitasAtendidas { get; } = new List<string>
		{
			CitaEstados.EnAtencion,
			CitaEstados.Atendido,
			CitaEstados.Pendiente
		};

		/// <summary>
		/// Fecha y hora en las que la recepción del efector comunica que el paciente se encuentra presente.
		/// </summary>
		public DateTime? HoraPreconfirmado { get; set; }
		/// <summary>
		/// Fecha y hora en las que la recepción del efector notifica que el paciente está en sala de espera.
		/// </summary>
		public DateTime? HoraPresente { get; set; }
		/// <summary>
		/// Fecha y hora en las que la recepción del efector notifica que el paciente está en atención.
		/// </summary>
		public DateTime? HoraEnAtencion { get; set; }
		/// <summary>
		/// Fecha y hora en las que la recepción del efector notifica que el paciente ya fue atendido.
		/// </summary>
		public DateTime? HoraAtendido { get; set; }
		public int? DemoraPaciente { get; set; }
		public int? TiempoEspera { get; set; }
		public int? TiempoConsulta { get; set; }
		public int? TiempoTotal { get; set; }
	}

	/// <summary>
	/// State codes kept in Cita.Estado. An assigned appointment has no code (null).
	/// </summary>
	public static class CitaEstados
	{
		/// <summary>
		/// El estado del turno puede variar, asignado, atendido, anulado, cancelado
		/// </summary>
		public static string Ocupado => "O";
		public static string Anulado => "X";
		public static string Cancelado => "N";
		public static string Transferido => "T";
		public static string Reservado => "R";
		public static string Multiple => "M";
		public static string Asignado => null;
		public static string Preconfirmado => "K";
		public static string EnValidacion => "V";
		public static string ConfirmadoEnEspera => "C";
		public static string Pendiente => "P";
		public static string EnAtencion => "E";
		public static string Atendido => "A";

		/// <summary>
		/// An IDCita of 0 means an empty slot and wins over any state. Codes ER, LR and LC have
		/// descriptions here but no constant. Unknown codes return null.
		/// </summary>
		public static string GetDescription(string estado, int IDCita = 1)
		{
			if (IDCita == 0)
				return "Vacio";
			switch (estado)
			{
				case "O":
					return "Ocupado";
				case "X":
					return "Anulado";
				case "N":
					return "Cancelado";
				case "T":
					return "Transferido";
				case "R":
					return "Reservado";
				case "M":
					return "Multiple";
				case null:
					return "Asignado";
				case "K":
					return "Preconfirmado";
				case "V":
					return "EnValidacion";
				case "ER":
					return "EnEsperaRecepcion";
				case "LR":
					return "LlamadoRecepcion";
				case "C":
					return "ConfirmadoEnEspera";
				case "LC":
					return "LlamadoConsultorio";
				case "P":
					return "Pendiente";
				case "E":
					return "EnAtencion";
				case "A":
					return "Atendido";
				default:
					return null;
			}
		}
	}
}
