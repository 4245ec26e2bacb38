/*
 * Runs SQL against a SQLite file, opening and disposing a fresh connection on every call, so no
 * connection state survives between calls. The constructor builds the connection string and the
 * folder once from SqliteConfig. Each public method then goes through Open, which applies WAL if
 * enabled, then CreateCommand, which handles optional SQL logging and parameter binding, then
 * executes. Exceptions inside the execute methods are logged with the SQL and returned as a failed
 * IDbExecuteResult instead of being thrown.
 */
using System.IO;
using System.Data;
using MELVANOR.Common.Configs;
using MELVANOR.Common.Database.Interfaces;
using MELVANOR.Common.Logging.Interfaces;
using Microsoft.Data.Sqlite;

namespace MELVANOR.Common.Database.Implementations
{
    /// <summary>
    /// SQLite数据库上下文：每次操作打开一个连接，按SqliteConfig创建文件、启用WAL、记录SQL
    /// </summary>
    public class SqliteContext : IDbContext
    {
        private readonly SqliteConfig _config;
        private readonly ILoggerService _logger;
        private readonly string _connectionString;

        public SqliteContext(SqliteConfig config, ILoggerService logger)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = logger.ForModule("Sqlite.Context");

            // ReadWriteCreate lets opening create a missing database file; with plain ReadWrite,
            // Open fails when the file is absent.
            var builder = new SqliteConnectionStringBuilder(config.GetConnectionString())
            {
                Mode = config.CreateIfNotExists ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite
            };
            _connectionString = builder.ToString();

            // Only the folder is created here; the file itself is left to the ReadWriteCreate
            // open.
            var folder = Path.GetDirectoryName(Path.GetFullPath(config.DbFilePath));
            if (config.CreateIfNotExists && !string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
        }

        public IDbExecuteResult ExecuteNonQuery(string sql, Dictionary<string, object>? parameters = null)
        {
            try
            {
                using var connection = Open();
                using var command = CreateCommand(connection, sql, parameters);
                var rows = command.ExecuteNonQuery();
                return DbExecuteResult.Success("执行成功", rows);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SQL执行失败: {Sql}", sql);
                return DbExecuteResult.Fail($"SQL执行失败: {ex.Message}", ex, 0);
            }
        }

        public (IDbExecuteResult Result, T? Value) ExecuteScalar<T>(string sql, Dictionary<string, object>? parameters = null)
        {
            try
            {
                using var connection = Open();
                using var command = CreateCommand(connection, sql, parameters);
                var value = command.ExecuteScalar();
                // No row or a NULL value still counts as success, with 0 rows and default(T).
                if (value == null || value == DBNull.Value)
                    return (DbExecuteResult.Success("查询成功(无结果)", 0), default);
                // Unwraps Nullable so conversion targets the underlying type. SQLite returns
                // integers as long, so for T = int? a value of 5L becomes Convert.ChangeType(5L,
                // int) = 5. A failing conversion lands in the catch.
                var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (DbExecuteResult.Success("查询成功", 1), (T)Convert.ChangeType(value, target));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SQL查询失败: {Sql}", sql);
                return (DbExecuteResult.Fail($"SQL查询失败: {ex.Message}", ex, 0), default);
            }
        }

        public (IDbExecuteResult Result, DataTable? Data) ExecuteDataTable(string sql, Dictionary<string, object>? parameters = null)
        {
            try
            {
                using var connection = Open();
                using var command = CreateCommand(connection, sql, parameters);
                using var reader = command.ExecuteReader();
                var table = new DataTable();
                table.Load(reader);
                // RowsAffected here is the number of rows loaded into the table.
                return (DbExecuteResult.Success("查询成功", table.Rows.Count), table);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SQL查询失败: {Sql}", sql);
                return (DbExecuteResult.Fail($"SQL查询失败: {ex.Message}", ex, 0), null);
            }
        }

        private SqliteConnection Open()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            if (_config.EnableWalMode)
            {
                using var pragma = connection.CreateCommand();
                pragma.CommandText = "PRAGMA journal_mode=WAL;";
                pragma.ExecuteNonQuery();
            }
            return connection;
        }

        private SqliteCommand CreateCommand(SqliteConnection connection, string sql, Dictionary<string, object>? parameters)
        {
            if (_config.EnableSqlLogging)
                _logger.Debug("SQL: {Sql}", sql);
            var command = connection.CreateCommand();
            command.CommandText = sql;
            if (parameters != null)
                foreach (var (key, value) in parameters)
                    command.Parameters.AddWithValue(key.StartsWith('@') ? key : "@" + key, value ?? DBNull.Value);
            return command;
        }
    }
}
