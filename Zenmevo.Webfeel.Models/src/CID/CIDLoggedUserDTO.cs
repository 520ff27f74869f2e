/*
 * Holds the logged-in user's token and organization, and the organization's locations with their
 * consent type IDs. Locations starts empty rather than null, but ConsentTypeIds has no default.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.Webfeel.Models.CID
{
    public class CIDLoggedUserDTO
    {
        public string Token { get; set; }
        public CIDOrganizationDTO Organization { get; set; }
    }

    public class CIDOrganizationDTO
    {
        public IEnumerable<CIDLocationDTO> Locations { get; set; } = Enumerable.Empty<CIDLocationDTO>();
    }

    public class CIDLocationDTO
    {
        public string LocationId { get; set; }
        public IEnumerable<string> ConsentTypeIds { get; set; }
    }
}
