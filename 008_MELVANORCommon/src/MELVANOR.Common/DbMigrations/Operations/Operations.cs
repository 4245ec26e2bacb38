/*
 * Rewrites stored operation data during a database migration: it corrects task rows with direct
 * SQL, reloads operations through OperationItemsFactory to recalculate or rewrite their sums and
 * amount intervals, and then recalculates contract balances. Every routine runs its whole body
 * inside TransactionHelper.InTransaction and passes on the caller's optional transaction, so the
 * SQL updates and the object-level saves share one transaction t. The raw SqlCommand calls cast t
 * and its connection to SqlClient types, so t must be a SQL Server transaction. In the deposit
 * move, the SQL fixes run before the recalculation so that the recalculated operations read the
 * corrected task links.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using A2.Libs;
using XL.Base.Common.Core;
using XL.Base.Common.OldTasks;
using XL.Base.Common.Transactions;
using XL.Base.Dogovors;
using XL.Base.Money;
using XL.Base.Operations;
using XL.Base.PaymentCategories;
using XL.Base.Payments;
using XL.Base.Sources;
using MELVANOR.Common.Contracts;

namespace MELVANOR.Common.DbMigrations.Operations
{
    using Config = XL.Base.PaymentCategories.Config;
    public class Actual
    {
        /// <summary>
        /// Links client-deposit tasks to their contracts, fills in missing document numbers, then
        /// recalculates every loaded operation and every contract balance, with errors collecting
        /// the ids of operations that failed and contracts whose total changed.
        /// </summary>
        public static void MoveClientAccountSumToContractAndRebuildOperations(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t =>
            {
                var errors = "";

                //установка корректного типа операции (у задач была операция счета по умолчанию) 
                const string sql2 = @"declare @categoryId bigint
select @categoryId = Items_17.Id from items_17 where Alias = 'paysCategoryClientsDeposit'
update a2_tasks
set dogId = d.Id
  , baseObjectType = 2
  , dogovorStringNumber = d.property_1_133
  , familyTypeCode = d.property_1_70
  , docPackTypeCode = d.Description_1
from (a2_tasks p
         left join dog_operations o on (p.docNumber = o.id)) left join Items_16 d on (o.objectid_2 = d.Id)
where docNumber > 0 and p.objectid_1 = @categoryId and d.id is not null";
                // For tasks in the category with alias paysCategoryClientsDeposit whose docNumber
                // matches a dog_operations row that resolves to an Items_16 row, this sets dogId
                // and baseObjectType 2 and copies three contract fields; the d.id is not null test
                // leaves unmatched tasks untouched.
                new SqlCommand(sql2, (SqlConnection)t.Connection) { Transaction = (SqlTransaction)t }.ExecuteNonQuery();

                // Runs after the statement above, so a task that only gets a positive docNumber
                // here was not eligible for that statement in this pass. Example: a task with
                // docNumber 0, objectType 0 and calcOperationId 57 ends with docNumber 57.
                var sql = @"update a2_tasks set docNumber = calcOperationId where docNumber <= 0 and objectType = 0 and calcOperationId > 0";
                new SqlCommand(sql, (SqlConnection)t.Connection) { Transaction = (SqlTransaction)t }.ExecuteNonQuery();

                //пересчет всех операций
                var filter = new OperationItemsFactory().GetOperationsFilter(default(MoneyDirection),
                   DateTime2.MinSystemDate, DateTime2.MinSystemDate, null, null, null, null, null, null, null,
                   null, null, null, null);
                foreach (var operation in new OperationItemsFactory().GetByFilter(filter, t))
                {
                    try
                    {
                        operation.RecalcOperation(t);
                    }
                    catch (Exception ex)
                    {
                        // A failure with any other message only records the operation id, and the
                        // loop continues; that one message is rethrown as a new exception, which
                        // stops the loop and leaves the outcome to InTransaction.
                        if (ex.Message != "ошибка сохранения операции")
                        {
                            errors += "operation: " + operation.Id + Environment.NewLine;
                        }
                        else
                        {
                            throw new Exception(ex.Message);
                        }
                    }
                }

                //пересчитаем договора
                foreach (var contract in new ContractItemsFactory().GetAll(t))
                {
                    // The old total is rounded to two decimals but the new one is not, so a
                    // contract is recorded whenever the recalculated total differs from the
                    // rounded value. For example, a total of 100.004 both before and after is
                    // compared as 100.00 against 100.004 and is recorded.
                    var oldSumSt = Math.Round(contract.TotalBalanceSumSt, 2);
                    contract.RecalcCurrentBalance(t, true, false);
                    if (contract.TotalBalanceSumSt != oldSumSt)
                    {
                        errors += contract.StringNumber + ":" + contract.ID + Environment.NewLine;
                    }
                }
            }, transaction);
        }

        /// <summary>
        /// Перерасчет сумм для внутренних переводов
        /// </summary>
        /// <param name="transaction"></param>
        public static void UpdateInnerSumOperations(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t =>
            {
                //пересчет операций внутреннего перевода
                var fl = new OperationItemsFactory().GetOperationsFilter(default(MoneyDirection),
                    DateTime2.MinSystemDate, DateTime2.MinSystemDate, new[] { SourcesManager.InnerSource.Code }, null, null, null, null, null, null, null, null, null, null);
                foreach (Operation o in new OperationItemsFactory().GetByFilter(fl, t))
                {
                    var payTasks = o.GetPayments(t);
                    // Only inbound payments count: payments of 300 IN, 200 IN and 500 OUT give Sum
                    // 500.
                    o.Sum = payTasks.Sum(x => x.Direction == MoneyDirection.IN ? x.Sum : 0);

                    o.Direction = MoneyDirection.ANY;
                    o.Update(t);
                }
            }, transaction);
        }

        /// <summary>
        /// Перерасчет интервалов расчета
        /// </summary>
        /// <param name="transaction"></param>
        public static void InitAmountPeriods(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t =>
            {
                //пересчет операций
                var fl = new OperationItemsFactory().GetOperationsFilter(default(MoneyDirection),
                    DateTime2.MinSystemDate, DateTime2.MinSystemDate, null,
                    new System.Collections.Generic.List<OperationTypes>
                    {
                    OperationTypes.SERVICES_WITH_READY_PAYMENTS,
                    OperationTypes.SERVICES_WITH_ADDITIONAL_COST
                    }, null, null, null, null, null, null, null, null, null);


                // Only operations of the two service types are loaded, and each one's period is
                // read from its current data object. That object may be an OpenedInfo or an
                // XPContractOperationState, and an operation holding any other kind is skipped
                // unchanged.
                foreach (Operation o in new OperationItemsFactory().GetByFilter(fl, t))
                {
                    if (o.CurrentDataObject is OpenedInfo)
                    {
                        var open = (OpenedInfo)o.CurrentDataObject;
                        o.AmountIntervalBegin = open.DateTimeFrom;
                        o.AmountIntervalEnd = open.DateTimeTo;
                        // Amount is the interval length in days, including fractions, so a 36-hour
                        // interval gives 1.5.
                        o.Amount = (decimal)(open.DateTimeTo -
                                             open.DateTimeFrom).TotalDays;
                        o.AmountTitle = open.ContractIntervalString;

                        // Only calculations in the default services category receive the
                        // operation's interval, amount and title; calculations in other categories
                        // keep their values.
                        foreach (var calculationInfo in o.GetCalculations(t).Where(c => c.CategoryId == Config.PaysCategoryDefaultServices))
                        {
                            calculationInfo.AmountIntervalBegin =
                                o.AmountIntervalBegin;
                            calculationInfo.AmountIntervalEnd =
                                o.AmountIntervalEnd;
                            calculationInfo.Amount =
                                o.Amount;
                            calculationInfo.AmountTitle =
                                o.AmountTitle;

                            // A false return from Update throws, which ends the loop and leaves
                            // the operations already handled in this run to however InTransaction
                            // deals with the exception.
                            if (!calculationInfo.Update(t)) throw new Exception("FAIL");
                        }


                        if (!o.Update(t)) throw new Exception("FAIL");
                    }
                    else
                    {
                        //пересчет операций
                        if (o.CurrentDataObject is XPContractOperationState)
                        {
                            var open = (XPContractOperationState)o.CurrentDataObject;
                            o.AmountIntervalBegin = open.DogovorTimeFrom;
                            o.AmountIntervalEnd = open.DogovorTimeTo;
                            // Uses the same derivation as the OpenedInfo branch, taking the
                            // contract operation state's period bounds and using
                            // PeriodLengthString as the title.
                            o.Amount = (decimal)(open.DogovorTimeTo -
                                                 open.DogovorTimeFrom).TotalDays;
                            o.AmountTitle = open.PeriodLengthString;

                            foreach (var calculationInfo in o.GetCalculations(t).Where(c => c.CategoryId == Config.PaysCategoryDefaultServices))
                            {
                                calculationInfo.AmountIntervalBegin =
                                    o.AmountIntervalBegin;
                                calculationInfo.AmountIntervalEnd =
                                    o.AmountIntervalEnd;
                                calculationInfo.Amount =
                                    o.Amount;
                                calculationInfo.AmountTitle =
                                    o.AmountTitle;

                                if (!calculationInfo.Update(t)) throw new Exception("FAIL");
                            }

                            if (!o.Update(t)) throw new Exception("FAIL");
                        }
                    }
                }
            }, transaction);
        }
    }
}
