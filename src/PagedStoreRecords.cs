/*
 * One page of store entries, with the total count, page index and page size it was cut with.
 */
using System.Collections.Generic;
using System.Linq;

namespace StorePlugin
{
    public class PagedStoreRecords
    {
        public PagedStoreRecords(int totalCount, int page, int pageSize, IEnumerable<IStoreEntry> records)
        {
            TotalCount = totalCount;
            Page = page;
            PageSize = pageSize;
            Records = records;
        }

        public int TotalCount { get; }
        public int Page { get; }
        public int PageSize { get; }
        public IEnumerable<IStoreEntry> Records { get; }

        public static PagedStoreRecords Empty => new(0, 0, 0, System.Array.Empty<IStoreEntry>());

        /// <summary>
        /// Lists all entries once, so TotalCount is the full count; page is zero-based. With 6
        /// entries, pageSize 2 and page 1, it skips 2 and takes 2. A page past the end gives an
        /// empty list but keeps the total.
        /// </summary>
        public static PagedStoreRecords From(IEnumerable<IStoreEntry> all, int pageSize, int page)
        {
            var list = all.ToList();
            return new(list.Count, page, pageSize, list.Skip(page * pageSize).Take(pageSize).ToList());
        }
    }
}
