/*
 * Builds and merges name-to-value dictionaries used to bind the @column parameters produced by
 * SqlBuilderHelper. Keys are compared with the default case-sensitive comparer, so "Id" and "id"
 * are separate entries.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace MELVANOR.Common.Database.Helpers
{
    /// <summary>
    /// SQLite参数构建 - 通用工具类（主键/非主键通用）
    /// 核心作用：统一SQL参数字典的构建与合并
    /// 设计原则：无状态静态工具类，全项目复用
    /// </summary>
    public static class SqliteParameterHelper
    {
        /// <summary>
        /// 构建参数字典
        /// 核心作用：传任意键值对，按原样放入字典，兼容主键/非主键/多条件
        /// </summary>
        /// <param name="keyValues">键值对参数</param>
        /// <returns>参数字典</returns>
        public static Dictionary<string, object> CreateParameters(params (string key, object value)[] keyValues)
        {
            var paramDict = new Dictionary<string, object>();
            foreach (var (key, value) in keyValues)
            {
                // Dictionary.Add throws ArgumentException when the same key is passed twice in one
                // call and ArgumentNullException for a null key. Calling with no pairs returns an
                // empty dictionary.
                paramDict.Add(key, value);
            }
            return paramDict;
        }

        /// <summary>
        /// 合并多个参数字典 - 通用扩展，适配多条件/多参数合并
        /// 核心作用：解决事务内多参数合并场景，无需手动建Dictionary（重复键保留首次出现的值）
        /// </summary>
        /// <param name="paramLists">多个参数字典</param>
        /// <returns>合并后的参数字典</returns>
        public static Dictionary<string, object> MergeParameters(params Dictionary<string, object>[] paramLists)
        {
            var mergedDict = new Dictionary<string, object>();
            // Later dictionaries cannot override earlier ones, so the order of arguments decides
            // which value wins. A null entry in the array throws when it is enumerated.
            foreach (var paramList in paramLists)
            {
                foreach (var (key, value) in paramList)
                {
                    // The first value wins. For example, merging {id:1} with {id:2, name:"a"}
                    // gives {id:1, name:"a"}.
                    if (!mergedDict.ContainsKey(key))
                    {
                        mergedDict.Add(key, value);
                    }
                }
            }
            return mergedDict;
        }
    }
}
