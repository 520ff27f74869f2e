/*
 * Optional date range, where a null bound leaves that side open.
 */
using System;

namespace Zenmevo.Webfeel.Models
{
    public class RangoFechas
    {
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }

        /// <summary>
        /// With ignoreDate set, returns a range with both bounds null. Otherwise returns null when
        /// both inputs are null; if either has a value, returns a range holding both as given.
        /// </summary>
        static public RangoFechas GenerateRangoFechas(DateTime? desde, DateTime? hasta, bool ignoreDate)
        {
            if(ignoreDate)
            {
                return new RangoFechas();
            }
            else
            {
                RangoFechas rangoFechas = null;
                if (desde.HasValue || hasta.HasValue)
                {
                    rangoFechas = new RangoFechas { DateFrom = desde, DateTo = hasta };
                }
                return rangoFechas;
            }
        }

    }
}
