/*
 * One page of items with a separately set Total; Items is fixed at construction, either as a new
 * empty list or as the caller's list.
 */
using System.Collections.Generic;

namespace Zenmevo.NoPos.Models
{
    public class PagedList<T>
    {
        public int Total { get; set; }
        public IList<T> Items { get; }

        public PagedList()
        {
            Items = new List<T>();
        }

        public PagedList(IList<T> items)
        {
            Items = items;
        }
    }
}
