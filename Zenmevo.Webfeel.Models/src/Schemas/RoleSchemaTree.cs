namespace Zenmevo.Webfeel.Models.Schemas
{
    /// <summary>
    /// Schema tree bound to a role ID.
    /// </summary>
    public class RoleSchemaTree: SchemaTree
    {
        public int RoleID { get; set; }
    }
}
