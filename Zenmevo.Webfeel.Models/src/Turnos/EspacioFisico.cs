/*
 * A tree node: IdPadre and Padre point to the parent, with a null IdPadre allowing a node without
 * one, and Hijos lists children; nothing here keeps these three consistent.
 */
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Turnos
{
    public class EspacioFisico
    {
        public int ID { get; set; }
        public string Descripcion { get; set; }
        public string Codigo { get; set; }
        public string Tipo { get; set; }
        public string Ubicacion { get; set; }

        public int? IdPadre { get; set; }
        public EspacioFisico Padre { get; set; }
        public IEnumerable<EspacioFisico> Hijos { get; set; }
        public bool EsGuardia { get; set; }
    }
}
