/*
 * Wraps a Microsoft.Data.Sqlite transaction behind IDbTransaction. Commit and rollback outcomes
 * are returned as DbExecuteResult values instead of being thrown, and each is logged under the
 * "Sqlite.Transaction" module. Both results always report 0 affected rows. Dispose releases the
 * inner transaction once, and later calls do nothing.
 */
using System;
using Microsoft.Data.Sqlite;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Common.Database.Interfaces;

namespace MELVANOR.Common.Database.Implementations
{
    /// <summary>
    /// SQLite数据库事务封装类
    /// 统一实现IDbTransaction接口，规范事务提交/回滚操作
    /// </summary>
    public class SqliteTransaction : IDbTransaction
    {
        /// <summary>
        /// 原生SQLite事务对象（内部依赖）
        /// </summary>
        private readonly Microsoft.Data.Sqlite.SqliteTransaction _innerTransaction;

        /// <summary>
        /// 日志服务（统一规范日志输出）
        /// </summary>
        private readonly ILoggerService _logger;

        /// <summary>
        /// 事务资源释放标识（防止重复释放）
        /// </summary>
        private bool _isDisposed = false;

        /// <summary>
        /// 构造函数 - 初始化事务封装
        /// </summary>
        /// <param name="innerTrans">原生SQLite事务对象</param>
        /// <param name="logger">日志服务实例</param>
        public SqliteTransaction(Microsoft.Data.Sqlite.SqliteTransaction innerTrans, ILoggerService logger)
        {
            // A null inner transaction is rejected here, so the later calls never see it as null.
            _innerTransaction = innerTrans ?? throw new ArgumentNullException(nameof(innerTrans));
            // Every message from this instance carries the module tag set here.
            _logger = logger.ForModule("Sqlite.Transaction");
        }

        /// <summary>
        /// 提交事务（保存事务内的所有数据操作）
        /// </summary>
        public IDbExecuteResult Commit()
        {
            try
            {
                // Any exception from the inner Commit is caught below and returned as a failed
                // result. Callers must check the result rather than rely on try/catch.
                _innerTransaction.Commit();
                _logger.Debug($"SQLite事务提交成功");
                return DbExecuteResult.Success("事务提交成功", 0);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"SQLite事务提交失败");
                return DbExecuteResult.Fail("事务提交失败", ex, 0);
            }
        }

        /// <summary>
        /// 回滚事务（撤销事务内的所有数据操作）
        /// </summary>
        public IDbExecuteResult Rollback()
        {
            try
            {
                // Failures are handled the same way as in Commit: logged and returned as a failed
                // result.
                _innerTransaction.Rollback();
                _logger.Debug($"SQLite事务回滚成功");
                return DbExecuteResult.Success("事务回滚成功", 0);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"SQLite事务回滚失败");
                return DbExecuteResult.Fail("事务回滚失败", ex, 0);
            }
        }

        /// <summary>
        /// 释放事务资源（防止内存泄漏）
        /// </summary>
        public void Dispose()
        {
            // This guard makes repeated Dispose calls, for example from nested using blocks, do
            // nothing.
            if (_isDisposed) return;

            _innerTransaction.Dispose();
            // The flag is set only after the inner Dispose returns. If that call throws, a later
            // Dispose will try again.
            _isDisposed = true;
            _logger.Debug($"SQLite事务资源已释放");
        }
    }
}
