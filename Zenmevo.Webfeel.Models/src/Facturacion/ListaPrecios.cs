/*
 * A price list is an entity role that also carries its Prestacion items.
 */
using System.Collections.Generic;
using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.Webfeel.Models.Facturacion
{
    public class ListaPrecios : EntityRole
    {
        public IEnumerable<Prestacion> Prestaciones { get; set; }
    }
}
