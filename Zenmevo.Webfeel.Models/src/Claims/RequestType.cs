/*
 * Tells authorization requests apart from eligibility requests.
 */
namespace Zenmevo.Webfeel.Models.Claims
{
    public enum RequestType
    {
        AUTHORIZATION,
        ELEGIBILITY
    }
}
