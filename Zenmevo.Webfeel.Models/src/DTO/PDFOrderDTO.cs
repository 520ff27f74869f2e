/*
 * Data for rendering an order: order type, participants, observation, derivacionData and diagnosis
 * text, a barcode64 string, act ID and an optional creation date.
 */
using System;

namespace Zenmevo.Webfeel.Models.DTO
{
    public class PDFOrderDTO
    {
        public Enums.OrderType tipoOrden { get; set; }
        public OrderParticipationDTO participantes { get; set; }
        public string observacion { get; set; }
        public string derivacionData { get; set; }
        public string diagnostico { get; set; }
        public string barcode64 { get; set; }
        public string actID { get; set; }
        public DateTime? FechaCreacion { get; set; }
    }
}
