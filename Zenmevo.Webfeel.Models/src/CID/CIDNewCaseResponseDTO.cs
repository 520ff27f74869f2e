/*
 * Returns the URL produced for a newly created case.
 */
namespace Zenmevo.Webfeel.Models.CID
{
    public class CIDNewCaseResponseDTO
    {
        public string ConsentUrl { get; set; }
    }
}
