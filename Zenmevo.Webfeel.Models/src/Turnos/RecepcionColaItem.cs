/*
 * Describes one entry in a reception queue, identified by site, letter and number, whose progress
 * is a short status code in Estado. RecepcionColaEstado supplies the recognized codes, and
 * IsActive compares Estado against three of them to separate finished or held entries from live
 * ones. The remaining members are plain data, with three rule-type defaults set at construction.
 */
using System;

using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models.Turnos
{
    public class RecepcionColaItem
    {
        public int Id { get; set; }
        public DateTime FechaGenerado { get; set; }
        public int IdSede { get; set; }
        public string Servicio { get; set; }
        public int? IdRecepcion { get; set; }
        public string RecepcionDescrip { get; set; }
        public string Letra { get; set; }
        public int NroOrden { get; set; }
        public string Estado { get; set; }
        public DateTime FechaEstado { get; set; }
        public int? IdPuesto { get; set; }
        public int? IdPaciente { get; set; }
        public string PacienteDescrip { get; set; }
        public string PacienteNames { get; set; }
        public string PacienteSurNames { get; set; }
        public string PacienteSexo { get; set; }
        public DateTime? PacienteDOB { get; set; }
        public string PacienteEntityID { get; set; }
        public int? IdCita { get; set; }
        public Cita Cita { get; set; }
        public string ExtraInfo { get; set; }
        public string Comentarios { get; set; }

        public string AtentionCode { get; set; }

        /// <summary>
        /// False only for "OK", "CAN" and "VAL"; any other value, including null, an unknown code
        /// or a lowercase "ok", counts as active. E.g. Estado "LLM" gives true.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return Estado != RecepcionColaEstado.AtendidoOK && Estado != RecepcionColaEstado.Cancelado && Estado != RecepcionColaEstado.Validando;
            }
        }
        public bool HasToSign { get; set; }
        public bool CanBeUpdateStatus { get; set; }
        public int AuthStage { get; set; }
        public int ScheduleCode { get; set; }
        public string PacienteNaturalPerson { get; set; }
        public int CoberturaId { get; set; }
        public int? EspecialidadId { get; set; }
        public int DepartamentCode { get; set; }
        public string RoomDescription { get; set; }
        public string SedeDescription { get; set; }
        public bool EsCopago { get; set; }
        public bool EsPlanCopago { get; set; }

        /// <summary>
        /// These initial values stay unless a caller assigns others; nothing in this class reads
        /// them or OverrideDefaultsReglasTipo.
        /// </summary>
        public EReglaTipo DefaultCopago { get; set; } = EReglaTipo.RecepcionCaja;
        public EReglaTipo DefaultFallo { get; set; } = EReglaTipo.Recepcion;

        public EReglaTipo DefaultEsperado { get; set; } = EReglaTipo.Consultorio;
        public bool NoTieneIVA { get; set; }

        public bool UsaFilaExterna { get; set; }
        public bool EsFila { get; set; }

        public bool OverrideDefaultsReglasTipo { get; set; }
    }
    /// <summary>
    /// Each property returns a fixed code string; comparisons with Estado use ordinal,
    /// case-sensitive string equality.
    /// </summary>
    public static class RecepcionColaEstado
    {
        public static string EnCola { get { return "EC"; } }
        public static string Llamado { get { return "LL"; } }
        public static string EnAtencion { get { return "EA"; } }
        public static string AtendidoOK { get { return "OK"; } }
        public static string Cancelado { get { return "CAN"; } }
        public static string Validando { get { return "VAL"; } }

        public static string LlamadoPorMedico { get { return "LLM"; } }
        public static string RecibidoPorMedico{ get { return "RM"; } }
        
    }
}
