/*
 * Wraps a value with a validity window in minutes; each assignment through Item restamps
 * CreationDate with local time, and IsExpired compares the current time to CreationDate plus that
 * window.
 */
using System;

namespace Zenmevo.ValdeRix
{
    public class AppCacheItem<T>
    {
        private T _item;
        private readonly int _minutesValidity;

        /// <summary>
        /// Leaves CreationDate at the default DateTime, so the item reports expired until Item is
        /// first set.
        /// </summary>
        public AppCacheItem(int minutesValidity)
        {
            _minutesValidity = minutesValidity;
        }

        public AppCacheItem(T item, int minutesValidity)
        {
            _item = item;
            _minutesValidity = minutesValidity;
            CreationDate = DateTime.Now;
        }

        public T Item
        {
            get { return _item; }
            set
            {
                _item = value;
                CreationDate = DateTime.Now;
            }
        }

        public DateTime CreationDate { get; private set; }

        public DateTime ExpirationDate
        {
            get { return CreationDate.AddMinutes(_minutesValidity); }
        }

        public bool IsExpired
        {
            // Strict comparison: with a five-minute window and CreationDate at 10:00, the item is
            // still valid at exactly 10:05 and expired just after.
            get { return ExpirationDate < DateTime.Now; }
        }
    }
}
