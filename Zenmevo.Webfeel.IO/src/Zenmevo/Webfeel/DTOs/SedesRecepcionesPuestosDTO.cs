/*
 * Carries flat rows, each pairing a site with one of its receptions and one of that reception's
 * service points, and turns a set of them into a three-level tree of EspacioFisico nodes. The
 * conversion groups rows by numeric ID only, so rows sharing an ID merge into one node, and the
 * first row of each group supplies its descriptive fields. Each child node holds its parent's ID
 * and a reference to the parent, and each parent holds its list of children, so the tree can be
 * walked both ways. The EntityId fields take no part in the conversion.
 */
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.DTOs
{
    /// <summary>
    /// Flat row of a site, one of its receptions and one of that reception's service points.
    /// </summary>
    public class SedesRecepcionesPuestosDTO
    {
        public int SedeId { get; set; }
        public string SedeEntityId { get; set; }
        public string SedeDescrip { get; set; }
        public int RecepId { get; set; }
        public string RecepEntityId { get; set; }
        public string RecepDescrip { get; set; }
        public string RecepTipo { get; set; }
        public string RecepUbicacion { get; set; }
        public int PuestoId { get; set; }
        public string PuestoEntityId { get; set; }
        public string PuestoDescrip { get; set; }
        public string PuestoTipo { get; set; }
        public string PuestoUbicacion { get; set; }

        /// <summary>
        /// Builds the site -> reception -> service point tree by grouping the rows by site, then
        /// reception, then point, taking each level's fields from the first row of its group.
        /// </summary>
        public static IEnumerable<EspacioFisico> ToEspacioFisico(IEnumerable<SedesRecepcionesPuestosDTO> DTOs)
        {
            var model = new List<EspacioFisico>();
            // GroupBy keeps groups in the order their first rows appear, so sites, receptions and
            // points come out in input order.
            foreach (var sedeGroup in DTOs.GroupBy(s => s.SedeId))
            {
                // A site node gets only ID and Descripcion; its Tipo, Ubicacion and parent stay
                // unset.
                var sede = new EspacioFisico() { ID = sedeGroup.Key, Descripcion = sedeGroup.First().SedeDescrip };
                var lRecepciones = new List<EspacioFisico>();
                foreach (var recepGroup in sedeGroup.GroupBy(s => s.RecepId))
                {
                    var recep = new EspacioFisico()
                    {
                        ID = recepGroup.Key,
                        Descripcion = recepGroup.First().RecepDescrip,
                        Tipo = recepGroup.First().RecepTipo,
                        Ubicacion = recepGroup.First().RecepUbicacion,
                        IdPadre = sede.ID,
                        Padre = sede
                    };
                    var lPuestos = new List<EspacioFisico>();
                    // Rows repeating a point ID within the reception give one node. For example,
                    // rows (site 1, reception 5, point 7), (1, 5, 7) and (1, 5, 8) yield site 1
                    // with reception 5 holding points 7 and 8.
                    foreach (var puestoGroup in recepGroup.GroupBy(r => r.PuestoId))
                    {
                        lPuestos.Add(new EspacioFisico()
                        {
                            ID = puestoGroup.Key,
                            Descripcion = puestoGroup.First().PuestoDescrip,
                            Tipo = puestoGroup.First().PuestoTipo,
                            Ubicacion = puestoGroup.First().PuestoUbicacion,
                            IdPadre = recep.ID,
                            Padre = recep
                        });
                    }
                    recep.Hijos = lPuestos;
                    lRecepciones.Add(recep);
                }
                sede.Hijos = lRecepciones;
                model.Add(sede);
            }
            // Empty input gives an empty list.
            return model;
        }
    }
}
