/*
 * Service row with entity ID, code, description and XML data, plus a specialty type ID and an
 * odontogram flag, both held as strings.
 */
namespace Zenmevo.Webfeel.Models.DTO
{
    public class ServiceConEspecialidadDTO
    {
        public string EntityID { get; set; }

        public string Code { get; set; }

        public string Description { get; set; }
        public string XMLData { get; set; }
        public string EspecialidadTipoId { get; set; }
        public string ApareceEnOdontograma { get; set; }

    }
}
