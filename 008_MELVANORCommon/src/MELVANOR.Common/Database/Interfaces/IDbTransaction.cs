/*
 * A disposable transaction whose commit and rollback report their outcome as results.
 */
namespace MELVANOR.Common.Database.Interfaces
{
    /// <summary>
    /// 数据库事务接口
    /// </summary>
    public interface IDbTransaction : IDisposable
    {
        IDbExecuteResult Commit();
        IDbExecuteResult Rollback();
    }
}
