/*
 * A data record for one message: time, user, type, channel, direction, origin, destination,
 * content, result and success flag, with no logic.
 */
using System;

namespace Zenmevo.Webfeel.Models.Turnos
{
    public class MensajeCita
    {
        /// <summary>
        /// ENTRANTE is 0, so a new MensajeCita has Sentido ENTRANTE until it is set.
        /// </summary>
        public enum Sentidos { ENTRANTE, SALIENTE }
        public DateTime FechaHora { get; set; }
        public string UserID { get; set; }
        public string TipoMensaje { get; set; }
        public string Via { get; set; }
        public Sentidos Sentido { get; set; }
        public string Origen { get; set; }
        public string Destino { get; set; }
        public string Contenido { get; set; }
        public string Resultado { get; set; }
        public bool Success { get; set; }
    }
}
