/*
 * Migrations over VehicleFine rows, each run as one SQL statement on the transaction passed
 * through TransactionHelper.InTransaction. One stamps the GIBDD provider value into SourceString.
 * The other two copy a filial id and a method of use from the matching contract row in Items_16.
 * The contract column is named from the property id that CoreValues resolves for the contract
 * table, and only fines whose target is still unset are filled.
 */
using System.Data;
using System.Data.SqlClient;
using XL.Base.Common.Core;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Transactions;
using XL.Base.Dogovors;
using XL.Base.Services.Interaction.VehicleFines;
using MELVANOR.Common.Contracts.Base;

namespace MELVANOR.Common.DbMigrations.VehicleFines
{
    public class Actual
    {
        public static void InitSourceString(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction((t) =>
            {
                // There is no WHERE clause, so every fine is overwritten, including any already
                // tagged with another provider.
                var script = $"update VehicleFine set SourceString = '{FinesProviderTypes.GIBDD}'";

                using (var cmd = new SqlCommand(script, (SqlConnection)t.Connection, (SqlTransaction)t))
                {
                    cmd.ExecuteNonQuery();
                }
            }, transaction);
        }

        public static void BindFilialIdFromContracts(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction((t) =>
            {
                var itemsFactory = new BaseXPContractItemsFactory();
                var tableId = itemsFactory.TableId;
                // Contract properties live in columns named Property_1_<id>; if GetPropertyId
                // returned 42, the SET target would be c.Property_1_42.
                var field = $"Property_1_{CoreValues.GetPropertyId(tableId, "fromFilialId")}";

                // The LEFT JOIN together with c.Id is not null behaves as an inner join: fines
                // without a matching contract keep FilialId -1.
                var script =
                    @"UPDATE VehicleFine
                                SET FilialId = c." +
                    field + @"
                                FROM VehicleFine as v
                                LEFT JOIN Items_16 as c ON c.Id = v.ContractCode
                                WHERE v.FilialId = -1 AND v.ContractCode > 0 AND c.Id is not null;";

                new SqlCommand(script, (SqlConnection)t.Connection, (SqlTransaction)t).ExecuteNonQuery();

            }, transaction);
        }

        public static void BindMethodOfUseFromContracts(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction((t) =>
            {
                var itemsFactory = new BaseXPContractItemsFactory();
                var tableId = itemsFactory.TableId;
                var field = $"Property_1_{CoreValues.GetPropertyId(tableId, "ContractMethodOfUse")}";

                // Uses the same join as the filial binding; rows whose VehicleMethodOfUse is NULL
                // do not match '' and stay untouched.
                var script =
                    @"UPDATE VehicleFine
                                SET VehicleMethodOfUse = c." +
                    field + @"
                                FROM VehicleFine as v
                                LEFT JOIN Items_16 as c ON c.Id = v.ContractCode
                                WHERE v.VehicleMethodOfUse = '' AND v.ContractCode > 0 AND c.Id is not null;";

                new SqlCommand(script, (SqlConnection)t.Connection, (SqlTransaction)t).ExecuteNonQuery();

            }, transaction);
        }
    }
}
