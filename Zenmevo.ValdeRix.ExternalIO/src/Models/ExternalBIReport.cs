/*
 * Holds one flat report row as auto-properties with no logic of its own, so any formatting or
 * arithmetic behind its values happens wherever it is filled. Dates, clock times and the two
 * Diferencia fields are all kept as text, so ordering or subtracting them needs parsing first.
 * Integer values that may be absent are nullable, and two flags are plain booleans that default to
 * false.
 */
namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    public class ExternalBIReport
    {
        public int ID { get; set; }
        /// <summary>
        /// Text rather than DateTime, so sorting by this field compares strings, not dates.
        /// </summary>
        public string Fecha { get; set; }
        public string CoberturaID { get; set; }
        public string CoberturaID_SGH { get; set; }
        public string Financiador { get; set; }
        public string Plan { get; set; }
        public string NroAfiliado { get; set; }
        public string Especialidad { get; set; }
        public string ExternalConceptID { get; set; }
        public string TermExternalID { get; set; }
        public string CirujanoID { get; set; }
        public string Cirujano { get; set; }
        public string Anestesista { get; set; }
        public string Instrumentador { get; set; }
        public string InstrumentadorCirculante { get; set; }
        /// <summary>
        /// The only collection-valued field, so one row can carry several entries here, or null
        /// when nothing was set.
        /// </summary>
        public string[] Anestesia { get; set; }
        public string IDProcedimiento { get; set; }
        public string Procedimiento { get; set; }
        public string INT_AMB { get; set; }
        public string Estado { get; set; }
        /// <summary>
        /// Nullable, so an absent value stays null instead of becoming zero; Limpieza and Edad
        /// follow the same rule.
        /// </summary>
        public int? N_Ingreso { get; set; }
        public string HC { get; set; }
        public string Hora_Ingreso_a_QX { get; set; }
        public string Hora_Salida_de_QX { get; set; }
        public string Diferencia_Ingreso_Salida { get; set; }
        public string Hora_Primera_Incision { get; set; }
        public string Hora_de_cierre_de_incision { get; set; }
        public string Diferencia_Primera_incision_cierre { get; set; }
        public string Lugar { get; set; }
        /// <summary>
        /// Held as text even though it names a count, so sums need parsing.
        /// </summary>
        public string Cant_Minutos { get; set; }
        public string Matricula { get; set; }
        public string Sede { get; set; }
        public bool Particular { get; set; }
        public bool EsUrgente { get; set; }
        public string TipoPaciente { get; set; }
        public int? Limpieza { get; set; }
        public string NombreCompleto { get; set; }
        public string Sexo { get; set; }
        public string EIDPaciente { get; set; }
        public string EIDSede { get; set; }
        public int? Edad { get; set; }
        public string FechaNacimiento { get; set; }
        public string Dispositivos { get; set; }
        public string Consumibles { get; set; }
        public string Destino { get; set; }
    }
}
