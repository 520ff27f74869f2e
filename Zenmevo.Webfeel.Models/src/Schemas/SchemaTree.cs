/*
 * Base for schema trees; each instance starts with its own empty root item, which cannot be
 * replaced.
 */
namespace Zenmevo.Webfeel.Models.Schemas
{
    public abstract class SchemaTree
    {
        private SchemaTreeItem _root;
        public SchemaTreeItem  Root => _root;

        public SchemaTree()
        {
            _root = new SchemaTreeItem();
        }
    }
}
