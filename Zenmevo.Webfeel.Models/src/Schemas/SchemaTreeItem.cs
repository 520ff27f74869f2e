/*
 * A node of a schema tree that is also a schema item, with a name, a parent and a child list.
 */
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Schemas
{
    public class SchemaTreeItem : SchemaItem, INodo
    {
        private List<INodo> _children;

        public string Name { get; set; }

        public INodo Parent { get; set; }

        public List<INodo> Children => _children;

        public SchemaTreeItem()
        {
            _children = new List<INodo>();
        }

        public void AddChild(INodo child)
        {
            // Only appends; the child's Parent is not set here and must be assigned separately.
            _children.Add(child);
        }
    }
}
