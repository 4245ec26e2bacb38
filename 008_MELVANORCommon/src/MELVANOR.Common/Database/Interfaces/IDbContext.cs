/*
 * Declares the database calls. Each returns an IDbExecuteResult, and the scalar and table forms
 * also return a value that may be null.
 */
using System.Data;

namespace MELVANOR.Common.Database.Interfaces
{
    /// <summary>
    /// 数据库上下文接口（参数字典的键不带@，SQL中写作 @键名）
    /// </summary>
    public interface IDbContext
    {
        IDbExecuteResult ExecuteNonQuery(string sql, Dictionary<string, object>? parameters = null);
        (IDbExecuteResult Result, T? Value) ExecuteScalar<T>(string sql, Dictionary<string, object>? parameters = null);
        (IDbExecuteResult Result, DataTable? Data) ExecuteDataTable(string sql, Dictionary<string, object>? parameters = null);
    }
}
