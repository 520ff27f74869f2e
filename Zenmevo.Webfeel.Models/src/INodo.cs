/*
 * Tree node contract: Children is get-only, so callers add nodes through AddChild, while Parent
 * can be set.
 */
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models
{
    /// <summary>
    /// Representa un Nodo
    /// </summary>
    public interface INodo
    {
        string Name { get; set; }
        List<INodo> Children { get;}
        INodo Parent { get; set; }
        void AddChild(INodo child);
    }
}
