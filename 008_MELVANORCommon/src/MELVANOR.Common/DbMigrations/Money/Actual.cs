/*
 * Holds three one-off data fixes, each run through TransactionHelper.InTransaction with the
 * caller's optional transaction. Two of them run a raw SQL update on that transaction's
 * connection. The third gives every money import payment rule a new identifier and saves the rules
 * back, throwing if the save fails.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using XL.Base.Common.Transactions;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Models.CoreLink;
using XL.Base.Common;
using MELVANOR.Projects.Common.XtraPayment;
using XL.Base.Common.Models.CoreLink.Query;
using XL.Base.Erp.Common.WinFormsHelper;
using XL.SQL.Fields;
using XL.Base.Common.Utils;

namespace MELVANOR.Common.DbMigrations.Money
{
    public class Actual
    {
        public static void FixCompanyIdInMoney(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t => {
                // The returned id becomes part of a column name, so an id of 42 makes the query
                // read d.property_1_42.
                var companyIdPropId = CoreValues.GetPropertyId(
                    16L, 
                    "companyId");
                // Only rows with baseObjectType 2, a positive dogId and a companyId of zero or
                // less are touched. Because of the left join, a row with no matching items_16
                // record is set to NULL.
                var q = $"update m set m.companyId = d.property_1_{companyIdPropId} from a2_tasks m left join items_16 d on (m.dogId = d.id) where m.baseObjectType = 2 and m.dogId > 0 and m.companyId <= 0";
                // The command must be enlisted in the open transaction, because ADO.NET rejects a
                // command on a connection that has a pending transaction it is not part of.
                var cmd = new SqlCommand(q, t.Connection as SqlConnection)
                {
                    Transaction = t as SqlTransaction
                };
                cmd.ExecuteNonQuery();
            }, transaction);
        }

        public static void FixFineCalculationSum(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t => {
                // The "calculation.id is not null" filter turns the left join into a match-only
                // update, so fines without a matching a2_tasks row keep their CalculationSum.
                var q = "update VehicleFine set VehicleFine.CalculationSum = calculation.floatSumm from VehicleFine fine left join a2_tasks calculation on (fine.PaymentCode = calculation.id) where fine.PaymentCode > 0 and calculation.id is not null";
                var cmd = new SqlCommand(q, t.Connection as SqlConnection)
                {
                    Transaction = t as SqlTransaction
                };
                cmd.ExecuteNonQuery();
            }, transaction);
        }

        public static void FixImportPaymentsRuleId(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t =>
            {
                foreach (XL.Base.Money.ImportPaymentRule rule in XL.Base.Money.Config.MoneyImportPaymentsRules)
                {
                    // Every rule is given a new GUID string on each run, including rules that
                    // already had an id.
                    rule.RuleId = Guid.NewGuid().ToString();
                }
                var error = "";
                if (!XL.Base.Money.Config.UpdateImportPaymentsRules(XL.Base.Money.Config.MoneyImportPaymentsRules, out error))
                {
                    throw new Exception("ошибка обновления конфигурации: " + error);
                };
            }, transaction);
        }
    }
}
