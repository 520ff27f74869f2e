/*
 * Holiday record: id, date and description.
 */
using System;

namespace Zenmevo.Webfeel.Models
{
    public class Feriado
    {
        public int Id { get; set; }
        public DateTime Fecha { get; set; }
        public string Descripcion { get; set; }
    }
}
