/*
 * Defines the data shared by every order kind and converts any order to and from XML by its
 * runtime type. ToXML and FromXML here only choose a branch; each branch calls the extension
 * method of the matching subtype, which does the element mapping. That subtype method is chosen at
 * compile time from the pattern variable's static type, so these calls reach the specific
 * overloads and do not recurse back into this class.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Zenmevo.Webfeel.Models.Models;
using Zenmevo.Webfeel.Models.DTO;
using Zenmevo.Webfeel.Models.Turnos.Orders;
using System.Xml.Linq;

namespace Zenmevo.Webfeel.Models.Turnos
{
    /// <summary>
    /// OrderLaboratorio and Receta set Type in their constructors, so Type follows the concrete
    /// class rather than any input.
    /// </summary>
    public abstract class Order
    {
        public string ActID { get; set; }
        public Enums.OrderType Type { get; set; }
        public string PDFPath { get; set; }
        public int AgendableID { get; set; }
        public Agendable Agendable { get; set; }
        public int PacienteID { get; set; }
        public Paciente Paciente { get; set; }
       
        //Campo Para generar el pdf
        public List<MedicationIndication> Medicamentos { get; set; }
        public PacienteExterno PacienteExterno { get; set; }
        public string NroOrden { get; set; }
        public string Base64Pdf { get; set; }
        /// <summary>
        /// The ToXML methods of OrderLaboratorio and Receta write the current time, not this value;
        /// their FromXML methods fill it from the Fecha element.
        /// </summary>
        public DateTime? Fecha { get; set; }
        public DateTime? Vencimiento { get; set; }
        public string Observacion { get; set; }
        public string Diagnostico { get; set; }
        public bool? CodificarDatosPersonales { get; set; }
    }
    public static class OrderExtensionClass
    {
        public static XDocument ToXML(this Order order)
        {
            XDocument xml = new XDocument();

            // Cases are tested in order, so an object matching more than one pattern takes the
            // first; a null or unmatched order returns the empty document created above.
            switch (order)
            {
                case OrderLaboratorio laboratorio:
                    xml = laboratorio.ToXML();
                    break;

                case GenericOrder generic:
                    xml = generic.ToXML();
                    break;
                case Derivacion derivacion:
                    xml = derivacion.ToXML();
                    break;
                case Receta receta:
                    xml = receta.ToXML();
                    break;
                case Models.Indicacion indicacion:
                    xml = indicacion.ToXML();
                    break;
            }
            return xml;
        }
        public static Order FromXML(this Order order, XDocument xml)
        {
            switch (order)
            {
                case OrderLaboratorio laboratorio:
                    return laboratorio.FromXML(xml);

                case GenericOrder generic:
                    return generic.FromXML(xml);                  
                case Derivacion derivacion:
                    return derivacion.FromXML(xml);    
                case Receta receta:
                    return receta.FromXML(xml);                  
                case Models.Indicacion indicacion:
                    return indicacion.FromXML(xml);
                default:
                    break;
            }
            // Reached for a null or unmatched order; the XML is then not read at all.
            return null;
        }
    }
}
