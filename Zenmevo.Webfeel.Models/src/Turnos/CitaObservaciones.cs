/*
 * Holds optional text notes, one for each reason an appointment step may have failed.
 */
namespace Zenmevo.Webfeel.Models.Turnos
{
    public class CitaObservaciones
    {
        public string NoEsAutocheckeable { get; set; }
        public string FalloCitaUpdateProvider { get; set; }
        public string FalloExternalServicePreCheckin { get; set; }
        public string NoHayAgendaHabilitada { get; set; }
        public string NoTieneElegibilidad { get; set; }
    }
}
