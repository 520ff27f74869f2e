/*
 * Rules for an appointment: messages to show, and a set of applied rules whose HashSet drops
 * duplicates by Regla's equality.
 */
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Turnos.DTOs
{
    public class ReglasCitaDTO
    {
       public IEnumerable<Regla> Mensajes { get; set; }

       public HashSet<Regla> ReglasAplicadas { get; set; }
    }
}
