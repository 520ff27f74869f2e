/*
 * An Order subtype whose constructor fixes Type to OrderType.Derivacion and which adds a date, a
 * specialty, an optional target Agendable, Motivo text and a session count.
 */
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;
using System;

namespace Zenmevo.Webfeel.Models.Models
{
    public class Derivacion : Order
    {
        public Derivacion()
        {
            Type = OrderType.Derivacion;
        }
        public DateTime FechaDerivacion { get; set; }

        public int EspecialidadID { get; set; }

        public Especialidad Especialidad { get; set; }

        /// <summary>
        /// Nullable, so an order can have no target; DerivacionExtension neither writes nor reads
        /// this pair.
        /// </summary>
        public int? AgendableDerivadoID { get; set; }

        public Agendable AgendableDerivado { get; set; }

        public string Motivo { get; set; }

        public int Sesiones { get; set; }
    }

}
