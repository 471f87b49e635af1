namespace VelraTro.DataAccess
{
    /// <summary>
    /// One page of rows together with the total number of matching rows, the page size and the
    /// page number (from 1).
    /// </summary>
    public class PagedList<T>
    {
        public PagedList(IEnumerable<T> items, int totalCount, int pageSize, int pageIndex)
        {
            Items = items.ToList();
            TotalCount = totalCount;
            PageSize = pageSize;
            PageIndex = pageIndex;
        }

        public IReadOnlyList<T> Items { get; }

        public int TotalCount { get; }

        public int PageSize { get; }

        public int PageIndex { get; }
    }
}
