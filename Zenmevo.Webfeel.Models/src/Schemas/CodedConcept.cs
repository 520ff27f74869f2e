/*
 * Identifies a coded concept by code type, name, identifier and URL.
 */
namespace Zenmevo.Webfeel.Models.Schemas
{
    public class CodedConcept
    {
        public CodeType CodeType { get; set; }

        public string CodeName { get; set; }

        public string CodeId { get; set; }

        public string Url { get; set; }
    }
}
