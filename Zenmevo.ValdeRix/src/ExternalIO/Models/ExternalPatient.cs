/*
 * Abstract base for a patient read from an external system, with names, birth date, sex, company
 * ID and a coverage list. FullName derives a normalized display name from the names.
 */
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    public abstract class ExternalPatient
    {
        public Object ID { get; set; }
        public string Names { get; set; }
        public string SurNames { get; set; }
        public DateTime DOB { get; set; }
        public string Sexo { get; set; }
        /// <summary>
        /// Puts the surname first, trims it and upper-cases it with the invariant culture. For
        /// example, SurNames ' Perez ' and Names 'ana' give PEREZ ANA, and a null Names gives just
        /// PEREZ.
        /// </summary>
        public string FullName => (SurNames?.Trim() + " " + Names?.Trim()).Trim().ToUpper(CultureInfo.InvariantCulture);
        public string EmpresaID { get; set; }
        public IEnumerable<ExternalCobertura> Coberturas { get; set; }

    }
}
