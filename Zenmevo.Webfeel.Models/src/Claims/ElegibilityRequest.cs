/*
 * Adds no members to BaseRequest. Its type alone marks an eligibility request.
 */
namespace Zenmevo.Webfeel.Models.Claims
{
    public class ElegibilityRequest : BaseRequest
    {

    }
}
