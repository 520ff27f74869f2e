namespace Zenmevo.Webfeel.Models
{
    public class Problem
    {
        /// <summary>
        /// This is an ID, not the patient, who is given by EntRoleID.
        /// </summary>
        public string EntityID { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Fecha desde en que se observó el problema
        /// </summary>
        public string ProblemDateFrom { get; set; }
        /// <summary>
        /// Fecha en que se dió vuelta. De started=F pasó a completed=T
        /// </summary>
        public string ProblemDateTo { get; set; }

        /// <summary>
        /// Entrole para el paciente
        /// </summary>
        public int EntRoleID { get; set; }
        /// <summary>
        /// Acto en que se diagnoció el problema
        /// </summary>
        public string ActIDInit { get; set; }
        /// <summary>
        /// Acto en que se dió vuelta
        /// </summary>
        public string ActIDEnd { get; set; }
        public string CE_ClassCode { get; set; }
        public string CE_CodeValue { get; set; }
        /// <summary>
        /// Nullable, so it may be unset.
        /// </summary>
        public int? State { get; set; }
    }
}
