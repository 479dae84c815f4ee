using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.Extensions
{
    /// <summary>
    /// Sorts a stored list and a new list into added, updated and removed entries. areEquals(old, new, false)
    /// tells that both stand for the same item; areEquals(old, new, true) that it is the same item, changed.
    /// </summary>
    public class ChangesTracker<TOld, TNew>
    {
        public ChangesTracker(IEnumerable<TOld> oldItems, IEnumerable<TNew> newItems, Func<TOld, TNew, bool, bool> areEquals)
        {
            var olds = oldItems?.ToList() ?? new List<TOld>();
            var news = newItems?.ToList() ?? new List<TNew>();
            AddedItems = news.Where(n => !olds.Any(o => areEquals(o, n, false))).ToList();
            RemovedItems = olds.Where(o => !news.Any(n => areEquals(o, n, false))).ToList();
            UpdatedItems = news.Where(n => olds.Any(o => areEquals(o, n, true))).ToList();
            UpdatedItemsOld = olds.Where(o => news.Any(n => areEquals(o, n, true))).ToList();
        }

        /// <summary>New entries that match no old one.</summary>
        public List<TNew> AddedItems { get; }

        /// <summary>Old entries that match no new one.</summary>
        public List<TOld> RemovedItems { get; }

        /// <summary>New entries of changed items.</summary>
        public List<TNew> UpdatedItems { get; }

        /// <summary>Old entries of changed items.</summary>
        public List<TOld> UpdatedItemsOld { get; }
    }
}
