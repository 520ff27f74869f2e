namespace Zenmevo.Webfeel.Models.Schemas
{
    /// <summary>
    /// Name and value pair from schema app info.
    /// </summary>
    public class SchemaAppInfo
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
