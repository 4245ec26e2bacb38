/*
 * Corrects page parameters and turns them into a SQL OFFSET. CalculateOffset fixes the object it
 * is given in place and sets no upper limit on page size. ValidateAndFix leaves its input
 * unchanged, returns a new object and caps PageSize at 1000. Passing the result of ValidateAndFix
 * to CalculateOffset gives an offset based on the capped size.
 */
using MELVANOR.Common.Database.Models;

namespace MELVANOR.Common.Database.Helpers
{
    /// <summary>
    /// 数据库分页通用工具类
    /// 核心作用：计算分页偏移量，校验并修正分页参数，保证分页逻辑全局统一
    /// 设计思路：静态工具类 + 无状态，适配任意分页场景，无需依赖具体数据库实现
    /// </summary>
    public static class PaginationHelper
    {
        /// <summary>
        /// 计算分页偏移量（SQL 分页核心参数：OFFSET）
        /// </summary>
        /// <param name="pagination">分页请求参数</param>
        /// <returns>分页查询的偏移量值</returns>
        public static int CalculateOffset(PaginationRequest pagination)
        {
            // 分页参数兜底：页码小于1时取1，每页条数小于1时取20，防止逻辑异常
            if (pagination.PageIndex < 1) pagination.PageIndex = 1;
            // The corrected values are written back into the caller's object. For example,
            // PageIndex 0 and PageSize 0 become 1 and 20 and give offset 0, while PageIndex 3 and
            // PageSize 20 give (3-1)*20 = 40.
            if (pagination.PageSize < 1) pagination.PageSize = 20;
            // 偏移量计算公式：(页码 - 1) * 每页条数
            return (pagination.PageIndex - 1) * pagination.PageSize;
        }

        /// <summary>
        /// 1. 核心校验+修正方法：兜底分页参数，返回合法的分页实体
        /// 2. 排序字段为空时置为空字符串
        /// </summary>
        /// <param name="pagination">外部传入的原始分页实体</param>
        /// <returns>校验修正后的合法分页实体</returns>
        public static PaginationRequest ValidateAndFix(PaginationRequest pagination)
        {
            // For example, PageSize 5000 becomes 1000, -1 becomes 20, and PageIndex 0 becomes 1. A
            // null OrderBy becomes an empty string, which BuildSelectSql treats as having no ORDER
            // BY.
            return new PaginationRequest
            {
                // 页码兜底：最小为1
                PageIndex = pagination.PageIndex < 1 ? 1 : pagination.PageIndex,
                // 每页条数兜底：小于1时取20，最大为1000（防止大批量一次性查询打挂数据库）
                PageSize = pagination.PageSize < 1 ? 20 : (pagination.PageSize > 1000 ? 1000 : pagination.PageSize),
                // 排序字段兜底：null 转为空字符串
                OrderBy = pagination.OrderBy ?? string.Empty
            };
        }
    }
}
