/*
 * A schema tree tied to an act by its type ID and act ID.
 */
namespace Zenmevo.Webfeel.Models.Schemas
{
    public class ActSchemaTree: SchemaTree
    {
        public int ActTypeID { get; set; }
        public string ActID { get; set; }
    }
}
