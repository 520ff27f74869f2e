/*
 * An Order subtype whose constructor sets Type to OrderType.GenericOrder and starts Practicas as
 * an empty list, to which GenericOrderExtension.FromXML appends parsed entries.
 */
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Models
{
    public class GenericOrder : Order
    {
        public List<Service> Practicas { get; set; }

        public GenericOrder()
        {
            Type = OrderType.GenericOrder;
            Practicas = new List<Service>();

        }
    }

}
