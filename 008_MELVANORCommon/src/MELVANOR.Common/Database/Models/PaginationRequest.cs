/*
 * A page request: the index defaults to 1, the size defaults to 20, and the sort text is optional.
 */
namespace MELVANOR.Common.Database.Models
{
    /// <summary>
    /// 分页请求
    /// </summary>
    public class PaginationRequest
    {
        public int PageIndex { get; set; } = 1;
        public int PageSize { get; set; } = 20;
        public string? OrderBy { get; set; }
    }
}
