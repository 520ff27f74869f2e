/*
 * Nursing control records for one day: a date with a list of checks, each holding vital readings
 * as strings, three boolean flags, and who recorded it and when.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models
{
    public class ControlEnfermeria
    {
        public DateTime Dia { get; set; }
        /// <summary>
        /// Not initialized, so it is null until assigned.
        /// </summary>
        public List<ChequeoEnfermeria> Chequeos { get; set; }
    }

    public class ChequeoEnfermeria
    {
        public string Diastolica { get; set; }
        public string Sistolica { get; set; }
        public string F1card { get; set; }
        public string Temp { get; set; }
        public string Altura { get; set; }
        public string Peso { get; set; }
        public bool Banom { get; set; }
        public bool Banot { get; set; }
        public bool Banon { get; set; }
        public string User { get; set; }
        public string Time { get; set; }
    }
}
