/*
 * Sorts a sequence by a property named at runtime, then optionally cuts out one page, and returns
 * that page together with the count of the whole sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.Webfeel.Models.General
{
	public class PagedList<T>
	{
		public int Total { get; set; }

		public IList<T> Items { get; set; }

		public static PagedList<T> GetPagedResult(IEnumerable<T> data, int? start = null, int? limit = null, string sort = null, string dir = null)
		{
            if (!string.IsNullOrWhiteSpace(sort))
            {
                // Looks up a public instance property by exact, case-sensitive name; an unknown
                // name throws ArgumentException.
                var prop = typeof(T).GetProperty(sort);

                if (prop == null)
                    throw new ArgumentException("sort");

                // Only "d" sorts descending; any other value, including null or "desc", sorts
                // ascending.
                if (dir != null && dir == "d")
                {
                    data = data.OrderByDescending(d => prop.GetValue(d, null));
                }
                else
                {
                    data = data.OrderBy(d => prop.GetValue(d, null));
                }
            }

            var pagedList = new PagedList<T>();

		    // start is a 1-based page number and limit must then be set: start 3 with limit 10
		    // skips 20 items and takes 10.
		    if (start != null)
		    {
                pagedList.Items = data.Skip((start.Value - 1) * limit.Value).Take(limit.Value).ToList();
            }
		    else
		    {
                pagedList.Items = data.ToList();
            }

            // Counts the full sorted sequence, not the page, and enumerates data again, so the
            // sort runs a second time.
            pagedList.Total = data.Count();

            return pagedList;
		}
	}
}
