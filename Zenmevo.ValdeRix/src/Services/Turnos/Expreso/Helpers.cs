using log4net;
using Zenmevo.ValdeRix.Repositories.Turnos;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Globalization;

namespace Zenmevo.ValdeRix.Services.Turnos.Expreso
{
    internal class Helpers
    {
        /// <summary>
        /// Lee el rango horario de una cadena que tenga el siguiente formato:
        /// 0800-1100 o 08:00-11:00
        /// </summary>
        /// <param name="franjaHora">La franja horaria en formato de texto</param>
        /// <param name="franjaDesde">La hora desde</param>
        /// <param name="franjaHasta">La hora hasta</param>
        /// <returns>Si tuvo éxito la operación.</returns>
        public static bool LeeFranjaHoraria(string franjaHora, ref TimeSpan franjaDesde, ref TimeSpan franjaHasta) { 
           
            string HoraD;
            string HoraH;

            // A length of 9 means "0800-1100", so colons are inserted, for example "08:00" and
            // "11:00". A length of 11 means "08:00-11:00". Any other length fails, and a null
            // string throws.
            if (franjaHora.Length == 9)
            {
                HoraD = franjaHora.Substring(0, 2) + ":" + franjaHora.Substring(2, 2);
                HoraH = franjaHora.Substring(5, 2) + ":" + franjaHora.Substring(7, 2);
            }
            else if (franjaHora.Length == 11)
            {
                HoraD = franjaHora.Substring(0, 5);
                HoraH = franjaHora.Substring(6, 5);
            }
            else
            {
                return false;
            }

            // A reversed range fails, while equal start and end are accepted. On failure, the ref
            // values may already have been overwritten by the parse.
            if (!TimeSpan.TryParse(HoraD, CultureInfo.InvariantCulture, out franjaDesde) ||
                !TimeSpan.TryParse(HoraH, CultureInfo.InvariantCulture, out franjaHasta) ||
                franjaHasta < franjaDesde)
            {
                return false;
            }

            return true;
        }
    }
}
