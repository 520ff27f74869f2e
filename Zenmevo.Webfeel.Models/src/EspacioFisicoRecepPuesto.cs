/*
 * Reception desk or physical space as an entity role, with type, floor, code, location and a
 * parent-child tree through Padre, Hijos and Consultorios. GenerateConsolidatedXml stores only
 * description, type and floor in an EspacioFisico document.
 */
using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.Webfeel.Models
{
    using Zenmevo.Webfeel.Models.Entities;

    using AutoMapper;

    using System.Collections.Generic;
    using System.Xml.XPath;
    using System.Xml.Linq;

    /// <summary>
    /// Roles Dinamicos de tipo EspacioFisico tipo (Puesto de Recepcion (Botonera))
    /// </summary>
    public class EspacioFisicoRecepPuesto : EntityRole
    { 
        public string EspacioFisicoDescription { get; set; }
        
        public string Tipo { get; set; }

        /// <summary>
        /// Non-nullable, so an unset floor is 0 and is written as PISO 0.
        /// </summary>
        public int Piso { get; set; }

        public string Codigo { get; set; }

        public string Ubicacion { get; set; }

        /// <summary>
        /// IdPadre is the numeric parent link; Padre holds the loaded object when available.
        /// </summary>
        public int? IdPadre { get; set; }

        public int? idRelation { get; set; }

        public EspacioFisicoRecepPuesto Padre { get; set; }

        public IEnumerable<EspacioFisicoRecepPuesto> Hijos { get; set; }

        public IEnumerable<EspacioFisicoRecepPuesto> Consultorios { get; set; }

        public string GenerateConsolidatedXml()
        {
            // Codigo, Ubicacion and the parent and child links are not included in the XML.
            var xml = new XElement("EspacioFisico",
                new XElement("DESCRIPCION", this.EspacioFisicoDescription),
                new XElement("TIPO", this.Tipo),
                new XElement("UBICACION", new XElement("PISO", this.Piso))
                );

            return xml.ToString();
        }
    }

    
}
