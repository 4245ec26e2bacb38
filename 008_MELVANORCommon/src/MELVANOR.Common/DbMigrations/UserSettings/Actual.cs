/*
 * Renames the module identifier 'ContractsModule' to 'BaseXPContractModule' in stored table view
 * settings, module view settings and module filters. It does this by running three UPDATE
 * statements in turn on the transaction handed to the lambda by TransactionHelper.InTransaction.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using XL.Base.Common.Transactions;

namespace MELVANOR.Common.DbMigrations.UserSettings
{
    public class Actual
    {
        public static void UpdateXPContractsModule(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction((t) =>
            {
                var scripts = new List<string>();

                scripts.Add(
                    "update TableViewSettings set ModuleId = 'BaseXPContractModule' where ModuleId = 'ContractsModule'");

                scripts.Add(
                    "update ModuleViewSettings set BaseModuleId = 'BaseXPContractModule' where BaseModuleId = 'ContractsModule'");

                scripts.Add(
                    "update ModuleFilters set ModuleId = 'BaseXPContractModule' where ModuleId = 'ContractsModule'");

                foreach (var script in scripts)
                {
                    // The casts require t to be a SqlTransaction on a SqlConnection; any other
                    // IDbTransaction implementation throws InvalidCastException here.
                    using (var cmd = new SqlCommand(script, (SqlConnection)t.Connection, (SqlTransaction)t))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }, transaction);
        }
    }
}
