/*
 * Pays a set of fine calculations automatically from the client's account and the contract
 * deposit, when configuration allows it. Execute loads the calculations and requires that they
 * share one client and one contract. It checks that the enabled sources' balances cover the total
 * due, splits that sum across the sources with MoneyHelpers.GetInnerSources, and records a single
 * payment through AddPaymentOperation. Every read and the write run in the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using XL.Base.Calculations;
using XL.Base.Clients;
using XL.Base.Common.Core;
using XL.Base.Common.DB;
using XL.Base.Common.Transactions;
using XL.Base.Money;
using XL.Base.Money.Processor;
using XL.Base.Modules.Configs.VehicleFines;

using MELVANOR.Common.Contracts;

namespace MELVANOR.Common.Fines.Processor
{
    public class AutoPaymentFine
    {
        /// <summary>
        /// Throws on a null transaction or when the calculations mix clients or contracts. Returns
        /// without paying when auto payment is off, no calculations are found, or the balances fall
        /// short.
        /// </summary>
        public static void Execute(List<long> fineCalculationIds, IDbTransaction transaction)
        {
            if (transaction == null)
                throw new Exception("для совершения операции необходимо задать транзакцию");

            if (!VehicleFinesConfig.Instance.AutoPaymentEnabled)
                return;

            List<CalculationInfo> fines = new CalculationItemsFactory().GetByIdsList(fineCalculationIds, transaction);
            // An empty id list, or ids that match nothing, end here without a payment.
            if (fines.Count <= 0)
                return;

            if (fines.Select(x => x.CalculationClientId).Distinct().Count() != 1)
                throw new Exception("начисления принадлежат разным клиентам");

            if (fines.Select(x => x.ContractId).Distinct().Count() != 1)
                throw new Exception("начисления принадлежат разным договорам");

            // Filial and company come from the first calculation. Only client and contract are
            // checked for sameness above.
            long filialId = fines.First().FilialId;
            long companyId = fines.First().CompanyId;

            ClientInfo client = new ClientItemsFactory().GetById(fines.First().CalculationClientId, transaction);
            XPContract contract = new XPContractItemsFactory().GetById(fines.First().ContractId, transaction);

            List<InnerSumInfo> paymentSources = new List<InnerSumInfo>();

            // Example: calculations owing 300 and 200 give 500. With an account balance of 400 and
            // a deposit of 150, both enabled, the total is 550 and the payment proceeds. With only
            // the account enabled, 500 > 400 and the method returns.
            double allowPaymentSum = fines.Sum(x => x.ToPaymentSum);
            double allowPaymentSum_total = 0;
            // Closed and terminated contracts use the ClosedState flags, and every other state
            // uses the OpenedState flags. The same split picks the sources below.
            if (contract.ProkatContractState == XPContractStates.Closed || contract.ProkatContractState == XPContractStates.Terminated)
            {
                if (VehicleFinesConfig.Instance.AutoPaymentClosedState_FromClientAccount)
                    allowPaymentSum_total += Convert.ToDouble(client.ClientAccountBalanceSumSt);
                if (VehicleFinesConfig.Instance.AutoPaymentClosedState_FromDeposit)
                    allowPaymentSum_total += contract.DepositBalanceSt;
            }
            else
            {
                if (VehicleFinesConfig.Instance.AutoPaymentOpenedState_FromClientAccount)
                    allowPaymentSum_total += Convert.ToDouble(client.ClientAccountBalanceSumSt);
                if (VehicleFinesConfig.Instance.AutoPaymentOpenedState_FromDeposit)
                    allowPaymentSum_total += contract.DepositBalanceSt;
            }
            if (allowPaymentSum > allowPaymentSum_total)
                return;

            // The account balance is read for the contract's company only when
            // SplitClientAccountForCompany is "1". Otherwise 0 is passed.
            long clientAccountSavings = contract.CompanyId;
            if (XL.Base.Money.Config.SplitClientAccountForCompany != "1")
                clientAccountSavings = 0;

            // The split uses these computed balances, which may differ from the St values used in
            // the coverage check.
            decimal clientAvailableSum_clientAccount = client.GetClientAccountCurrentBalance(clientAccountSavings, transaction);
            double clientAvailableSum_deposit = contract.GetMoneyInfo(transaction).AviableDepositSum;

            if (contract.ProkatContractState == XPContractStates.Closed || contract.ProkatContractState == XPContractStates.Terminated)
            {
                paymentSources = MoneyHelpers.GetInnerSources(
                    allowPaymentSum,
                    0,
                    Convert.ToDouble(clientAvailableSum_clientAccount),
                    0,
                    VehicleFinesConfig.Instance.AutoPaymentClosedState_FromClientAccount,
                    clientAvailableSum_deposit,
                    0,
                    VehicleFinesConfig.Instance.AutoPaymentClosedState_FromDeposit);
            }
            else
            {
                paymentSources = MoneyHelpers.GetInnerSources(
                    allowPaymentSum,
                    0,
                    Convert.ToDouble(clientAvailableSum_clientAccount),
                    0,
                    VehicleFinesConfig.Instance.AutoPaymentOpenedState_FromClientAccount,
                    clientAvailableSum_deposit,
                    0,
                    VehicleFinesConfig.Instance.AutoPaymentOpenedState_FromDeposit);
            }

            // A payment is recorded only if at least one source received a positive maximum sum.
            if (paymentSources.Count(x => x.ToPaymentMaxSum > 0) > 0)
            {
                string paymentInfo;

                // Passes -1 as both payment ids, "system" as the author, the current time, and the
                // whole id list as given.
                AddPaymentOperation.Execute(
                    paymentId: -1,
                    author: "system",
                    calculationIds: fineCalculationIds,
                    filialId: filialId,
                    companyId: companyId,
                    dogovor: contract, 
                    client: client,
                    firm: "Автоматическая оплата штрафов", 
                    description: "", 
                    source: null, 
                    sourceTransportNum: 0,
                    date: DateTime.Now, 
                    sources: paymentSources, 
                    source_create_new_board_document: true,
                    originalPaymentId: -1, 
                    pens: null, 
                    transaction: transaction, 
                    paymentInfo: out paymentInfo);
            }
        }

    }
}
