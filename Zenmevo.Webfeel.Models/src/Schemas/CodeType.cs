/*
 * Categories of code, numbered in steps of ten.
 */
namespace Zenmevo.Webfeel.Models.Schemas
{
    public enum CodeType
    {
        Generic = 0,
        WebfeelEntityRole = 10,
        HealthStandard = 20,
        External = 30
    }
}
