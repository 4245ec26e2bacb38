/*
 * Immutable result of a database call. The private init setters mean values are set only through
 * Success or Fail; both record a message and a row count, and Fail also carries the exception,
 * which may be null.
 */
using MELVANOR.Common.Database.Interfaces;

namespace MELVANOR.Common.Database.Implementations
{
    /// <summary>
    /// 数据库操作结果
    /// </summary>
    public sealed class DbExecuteResult : IDbExecuteResult
    {
        public bool IsSuccess { get; private init; }
        public string Message { get; private init; } = string.Empty;
        public Exception? Exception { get; private init; }
        public int RowsAffected { get; private init; }

        public static DbExecuteResult Success(string message, int rowsAffected)
            => new() { IsSuccess = true, Message = message, RowsAffected = rowsAffected };

        public static DbExecuteResult Fail(string message, Exception? ex, int rowsAffected)
            => new() { IsSuccess = false, Message = message, Exception = ex, RowsAffected = rowsAffected };
    }
}
