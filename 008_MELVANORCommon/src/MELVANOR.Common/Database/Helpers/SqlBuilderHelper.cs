/*
 * Builds INSERT, UPDATE, DELETE and SELECT text. Table and column names go in as given, and each
 * value becomes a parameter named "@" plus the column name. Callers must bind parameters with
 * exactly those names, for example through SqliteParameterHelper.CreateParameters. Names must
 * therefore be usable both as SQL identifiers and as parameter names. UPDATE and DELETE require at
 * least one WHERE column. SELECT turns an empty column list into "*" and treats WHERE and ORDER BY
 * as optional.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MELVANOR.Common.Database.Helpers
{
    /// <summary>
    /// SQL拼接通用辅助类
    /// 核心作用：统一SQL语句拼接规范，值一律以 @列名 参数形式绑定
    /// 设计原则：无状态的静态工具类，专注解决SQL拼接合规性问题，不耦合业务逻辑
    /// </summary>
    public static class SqlBuilderHelper
    {
        /// <summary>
        /// 构建插入SQL
        /// 核心作用：INSERT语句拼接，值使用 @列名 参数
        /// </summary>
        /// <param name="tableName">原始表名（如user）</param>
        /// <param name="columns">原始列名集合（支持id/username）</param>
        /// <returns>合规的INSERT SQL语句</returns>
        public static string BuildInsertSql(string tableName, IEnumerable<string> columns)
        {
            // 入参校验，杜绝空指针/空集合异常
            if (string.IsNullOrEmpty(tableName)) throw new ArgumentNullException(nameof(tableName));
            if (columns == null) throw new ArgumentNullException(nameof(columns));
            // The list is built once, so the sequence is enumerated a single time for both the
            // count check and the two joins.
            var columnList = columns.ToList();
            // An empty list would produce "() VALUES ()", so it is rejected before any text is
            // built.
            if (columnList.Count == 0) throw new ArgumentException("列名集合不能为空");

            // 列名按原样拼接
            string columnsClause = string.Join(", ", columnList);
            // 参数化匹配：@列名（拼接后的列名即为实际参数名）
            string valuesClause = string.Join(", ", columnList.Select(c => $"@{c}"));
            // For example, table "user" with columns id and username gives "INSERT INTO user (id,
            // username) VALUES (@id, @username)".
            return $"INSERT INTO {tableName} ({columnsClause}) VALUES ({valuesClause})";
        }

        /// <summary>
        /// 构建更新SQL - where条件
        /// 核心作用：UPDATE语句拼接，适配主键/非主键更新场景
        /// </summary>
        /// <param name="tableName">原始表名</param>
        /// <param name="updateColumns">更新字段集合</param>
        /// <param name="whereColumns">更新条件字段集合（如ID/主键）</param>
        /// <returns>合规的UPDATE SQL语句</returns>
        public static string BuildUpdateSql(string tableName, IEnumerable<string> updateColumns, IEnumerable<string> whereColumns)
        {
            // 入参全维度校验
            if (string.IsNullOrEmpty(tableName)) throw new ArgumentNullException(nameof(tableName));
            if (updateColumns == null) throw new ArgumentNullException(nameof(updateColumns));
            if (whereColumns == null) throw new ArgumentNullException(nameof(whereColumns));
            var updateList = updateColumns.ToList();
            var whereList = whereColumns.ToList();
            if (updateList.Count == 0) throw new ArgumentException("更新列名集合不能为空");
            // Requiring a WHERE column means this method cannot produce an UPDATE that changes
            // every row.
            if (whereList.Count == 0) throw new ArgumentException("条件列名集合不能为空");

            // SET拼接：列名 = @列名
            string setClause = string.Join(", ", updateList.Select(c => $"{c}=@{c}"));
            // WHERE拼接：列名 = @列名 AND 列名 = @列名
            string whereClause = string.Join(" AND ", whereList.Select(c => $"{c}=@{c}"));
            // For example, update [name] where [id] gives "UPDATE user SET name=@name WHERE
            // id=@id". A column in both lists maps to one @column parameter, so SET and WHERE
            // share the same bound value.
            return $"UPDATE {tableName} SET {setClause} WHERE {whereClause}";
        }

        /// <summary>
        /// 构建删除SQL
        /// 核心作用：DELETE语句拼接，适配主键/非主键删除场景
        /// </summary>
        /// <param name="tableName">原始表名</param>
        /// <param name="whereColumns">删除条件字段集合</param>
        /// <returns>合规的DELETE SQL语句</returns>
        public static string BuildDeleteSql(string tableName, IEnumerable<string> whereColumns)
        {
            // 入参校验
            if (string.IsNullOrEmpty(tableName)) throw new ArgumentNullException(nameof(tableName));
            if (whereColumns == null) throw new ArgumentNullException(nameof(whereColumns));
            var whereList = whereColumns.ToList();
            // Requiring a WHERE column means this method cannot produce a DELETE that removes
            // every row.
            if (whereList.Count == 0) throw new ArgumentException("条件列名集合不能为空");

            string whereClause = string.Join(" AND ", whereList.Select(c => $"{c}=@{c}"));
            // For example, where [id, type] gives "DELETE FROM user WHERE id=@id AND type=@type".
            return $"DELETE FROM {tableName} WHERE {whereClause}";
        }

        /// <summary>
        /// 构建查询SQL - 可选where/order by
        /// 核心作用：SELECT语句拼接，兼容自定义列/条件/排序场景
        /// </summary>
        /// <param name="tableName">原始表名</param>
        /// <param name="columns">查询列名集合（为空则查全部）</param>
        /// <param name="whereColumns">查询条件字段集合（空则无where）</param>
        /// <param name="orderBy">排序条件（空则无order by）</param>
        /// <returns>合规的SELECT SQL语句</returns>
        public static string BuildSelectSql(
            string tableName,
            IEnumerable<string> columns,
            IEnumerable<string>? whereColumns = null,
            string orderBy = "")
        {
            // 入参校验
            if (string.IsNullOrEmpty(tableName)) throw new ArgumentNullException(nameof(tableName));
            if (columns == null) throw new ArgumentNullException(nameof(columns));
            var columnList = columns.ToList();
            // This applies only to an empty, non-null list. A null list throws just above.
            if (columnList.Count == 0) columnList.Add("*"); // 兼容查询全部字段

            // SELECT 列名/* 
            string columnsClause = string.Join(", ", columnList);
            // 构建SELECT基础语句
            var sqlBuilder = new StringBuilder($"SELECT {columnsClause} FROM {tableName}");

            // 拼接WHERE条件（空则跳过）
            if (whereColumns != null && whereColumns.Any())
            {
                // Conditions are always equalities joined with AND. For example, [a, b] appends "
                // WHERE a=@a AND b=@b".
                string whereClause = string.Join(" AND ", whereColumns.Select(c => $"{c}=@{c}"));
                sqlBuilder.Append($" WHERE {whereClause}");
            }

            // 拼接ORDER BY排序（空则跳过）
            if (!string.IsNullOrEmpty(orderBy))
            {
                // orderBy is appended exactly as given, for example "id DESC".
                sqlBuilder.Append($" ORDER BY {orderBy}");
            }

            // For example, columns [id], where [name] and orderBy "id" give "SELECT id FROM user
            // WHERE name=@name ORDER BY id".
            return sqlBuilder.ToString();
        }
    }
}
