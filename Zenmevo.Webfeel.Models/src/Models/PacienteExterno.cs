/*
 * External patient data: names, insurer and plan as text and as optional numeric IDs, member
 * number and mail.
 */
namespace Zenmevo.Webfeel.Models.Models
{
    public class PacienteExterno
    {
        public string Name { get; set; }

        public string SurNames { get; set; }

        public string ObraSocial { get; set; }

        public int? ObraSocialID { get; set; }

        public string Plan { get; set; }

        public int? PlanID { get; set; }

        public string NroAfiliado { get; set; }

        public string Mail { get; set; }
    }
}
