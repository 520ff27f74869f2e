/*
 * Holds a schedule rule for an Agenda: a DiaSemana number, a HoraDesde to HoraHasta window as
 * TimeSpans, optional DateFrom and DateTo bounds, and optional EspacioFisico, Frecuencia,
 * Sobreturnos and FormaAtencion values, with no logic of its own. It implements IEsquema, and
 * EsquemaJsonConverter deserializes IEsquema values into this class.
 */
using System;
using Zenmevo.Webfeel.Models.DTO;
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models.Turnos
{
    public class Esquema: IEsquema
    {
   
        public int ID { get; set; }
        public int AgendaID { get; set; }
        public Agenda Agenda { get; set; }
        
        /// <summary>
        /// Nothing here checks the range of this number or that HoraDesde precedes HoraHasta.
        /// </summary>
        public int DiaSemana { get; set; }
        public int? Frecuencia { get; set; }
        public int? EspacioFisicoID { get; set; }
        public EspacioFisico EspacioFisico { get; set; }
        public TimeSpan HoraDesde { get; set; }
        public TimeSpan HoraHasta { get; set; }
        public DateTime? DateFrom { get; set; }  //arranca desde
        public DateTime? DateTo { get; set; }    //finaliza en
        public DateTime? HoraFromConsultorio { get; set; }
        public DateTime? HoraToConsultorio { get; set; }
        public int? Sobreturnos { get; set; }

        public int? FormaAtencion { get; set; }



        public Esquema()
        {

        }

    }


    /// <summary>
    /// Internal to the assembly, unlike Esquema, so it cannot appear in public signatures.
    /// </summary>
    class FormasAtencion
    {
        public int Id { get;set; }
        public string Descripcion { get; set; }
    }

}
