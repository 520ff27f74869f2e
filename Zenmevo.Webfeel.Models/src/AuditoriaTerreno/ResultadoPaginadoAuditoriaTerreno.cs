/*
 * Pairs a list of T items with a separate count, Cantidad, which is stored independently of the
 * list.
 */
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.AuditoriaTerreno
{
    public class ResultadoPaginadoAuditoriaTerreno<T>
    {
        public int Cantidad { get; set; }
        public List<T> Items { get; set; }
    }
}
