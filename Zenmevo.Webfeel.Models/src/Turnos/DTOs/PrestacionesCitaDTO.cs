/*
 * Lists the services of one appointment, grouped by coverage and plan. PrestacionesCitaDTO holds
 * the appointment ID and its groups, each PrestacionesGroup names a coverage and a plan, and each
 * PrestacionDTO gives a service with an optional copay price and quantity.
 */
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Turnos.DTOs
{
    public class PrestacionesCitaDTO
    {
        public int CitaID { get; set; }
        public List<PrestacionesGroup> PrestacionesGroup { get; set; }
    }

    public class PrestacionesGroup
    {
        public int CoberturaID { get; set; }
        public int PlanID { get; set; }
        public string CoberturaDescription { get; set; }
        public string PlanDescription { get; set; }
        public List<PrestacionDTO> Prestaciones { get; set; }
    }

    public class PrestacionDTO
    {
        public string Description { get; set; }
        public string EntityID { get; set; }
        public decimal? PrecioCopago { get; set; }
        public int? Quantity { get; set; }
    }
}
