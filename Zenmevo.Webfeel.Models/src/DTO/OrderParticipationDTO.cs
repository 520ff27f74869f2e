/*
 * Groups the participants of an order, as used by PDFOrderDTO: agendable and patient entities plus
 * email, coverage, plan, member number and patient name.
 */
namespace Zenmevo.Webfeel.Models.DTO
{
    public class OrderParticipationDTO
    {
        public Agendable Agendable { get; set; }
        public Paciente Paciente { get; set; }
        public string Email { get; set; }
        public string ObraSocial { get; set; }
        public string Plan { get; set; }
        public string NroAfiliado { get; set; }
        public string NombrePaciente { get; set; }
    }
}
