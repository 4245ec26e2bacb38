/*
 * The outcome of a database call: a success flag, a message, an optional exception and the
 * affected row count.
 */
namespace MELVANOR.Common.Database.Interfaces
{
    /// <summary>
    /// 数据库操作结果（错误以结果返回，不抛出）
    /// </summary>
    public interface IDbExecuteResult
    {
        bool IsSuccess { get; }
        string Message { get; }
        Exception? Exception { get; }
        int RowsAffected { get; }
    }
}
