/*
 * One page of items plus the total count across pages.
 */
namespace Backoffice.Application.Common;

public sealed record PagedResult<T>(
    IReadOnlyList<T> Items,
    int TotalCount,
    int Page,
    int PageSize)
{
    /// <summary>
    /// Zero items and total count, keeping the requested page and size.
    /// </summary>
    public static PagedResult<T> Empty(int page, int pageSize)
        => new([], 0, page, pageSize);
}
