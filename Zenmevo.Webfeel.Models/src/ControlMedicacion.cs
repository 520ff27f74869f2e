/*
 * Medication control for one day: each medicament carries four report lists, one per dose slot at
 * 8, 12, 16 and 20 hours, each report noting check, adherence, observation, time and user.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models
{
    public class ControlMedicacion
    {
        public DateTime Dia { get; set; }
        public List<Medicamento> Medicamentos { get; set; }
    }

    public class Medicamento
    {
        public string MedicamentID { get; set; }
        public string Medicament { get; set; }
        public string Mg { get; set; }
        public List<Report> Data8hrs { get; set; }
        public List<Report> Data12hrs { get; set; }
        public List<Report> Data16hrs { get; set; }
        public List<Report> Data20hrs { get; set; }
    }

    public class Report
    {
        /// <summary>
        /// Nullable, so a report can leave the check unanswered while Adherence is always true or
        /// false.
        /// </summary>
        public bool? Check { get; set; }
        public bool Adherence { get; set; }
        public string Obs { get; set; }
        public string Time { get; set; }
        public string User { get; set; }
        
    }
}
