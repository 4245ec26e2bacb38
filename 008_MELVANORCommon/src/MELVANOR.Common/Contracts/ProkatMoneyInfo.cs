/*
 * Breaks a contract's money figures down by service type: category ids of calculations (charges)
 * and payments are mapped to rent, additional services, vehicle fines, other and deposit groups,
 * and each group's signed totals are reported side by side. The static GetCalculationsByType,
 * GetPaymentsByType and GetServicesTypeForCategory share the same category sets, read from
 * payment-category and vehicle-fines configuration on every call, so a category change has to be
 * made in all three to keep them in step. GetServicesSumBalances feeds ToDto, which also copies
 * the base class's aggregate figures and picks per-group entries out of the balance list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Data;
using System.Linq;
using A2.Libs;
using XL.Base;
using XL.Base.Calculations;
using XL.Base.CategoryAccounting;
using XL.Base.Contracts;
using XL.Base.Modules.Configs.VehicleFines;
using XL.Base.Money;
using XL.Base.MyImpressionsManager;
using XL.Base.Payments;
using XL.Base.PaymentSystems;
using XL.Base.Sectors;
using XL.Base.UtilsContainer;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.BaseContracts;
using MELVANOR.Common.Contracts.Base;
using XL.Modules.Base.Payments.Comparers;
using XL.Base.WebHelpers.CompressedJsonRpc;
using XL.Base.PaymentCategories;
using MELVANOR.Common.IntegrationApi.V0.Dto;
using MELVANOR.Common.IntegrationApi.V100.Contracts;
using PaymentCategories = XL.Base.PaymentCategories;
using Geovisor = XL.Base.Geovisor;
using Utils = XL.Base.Utils;

namespace MELVANOR.Common.Contracts
{
    /// <summary>
    /// Информация по деньгам договора(расширенный вид дефолтной версии. Добавляется разделение сумм и оплат по типам услуг.
    /// </summary>
    public class ProkatMoneyInfo : ContractMoneyInfo
    {
        /// <summary>
        /// Passes everything through to the base constructor with an extra true flag;
        /// ClientCalculations, ClientPayments and ServicesPayments, used below, are not declared in
        /// this class.
        /// </summary>
        public ProkatMoneyInfo(BaseXPContractModuleDto contract, long clientId, bool withotParentContracts,
            IDbTransaction transaction)
            : base(contract, clientId, withotParentContracts, transaction, true)
        {
        }

        /// <summary>
        /// Signed total of payments: Payment-direction entries add, any other direction subtracts.
        /// For example 100 as Payment and 30 in the other direction give 70; an empty list gives 0.
        /// </summary>
        private double GetSum(List<PayTask> pays)
        {
            var retVal = pays
                .Sum(x => ((x.Direction == MoneyDirection.Payment) ? x.Sum : -1 * x.Sum));

            return retVal;
        }

        /// <summary>
        /// Same signed rule for calculations, so both halves of a service balance are measured the
        /// same way.
        /// </summary>
        private double GetSum(List<CalculationInfo> pays)
        {
            var retVal = pays
                .Sum(x => ((x.Direction == MoneyDirection.Payment) ? x.Sum : -1 * x.Sum));

            return retVal;
        }

        /// <summary>
        /// Builds one balance per service group in a fixed order: rent, additional services, fines,
        /// other, then deposit. The first four pair calculations from ClientCalculations with
        /// payments from ClientPayments of the same group, each summed with GetSum.
        /// </summary>
        public List<ContractServiceBalance> GetServicesSumBalances()
        {
            var retVal = new List<ContractServiceBalance>();

            var sum = GetSum(GetCalculationsByType(ContractServiceTypes.DefaultServices));
            var pays = GetSum(GetPaymentsByType(ContractServiceTypes.DefaultServices));
            retVal.Add(new ContractServiceBalance()
            {
                ServiceType = ContractServiceTypes.DefaultServices,
                CalculatedSum = sum,
                PaydSum = pays
            });

            sum = GetSum(GetCalculationsByType(ContractServiceTypes.AddServices));
            pays = GetSum(GetPaymentsByType(ContractServiceTypes.AddServices));
            retVal.Add(new ContractServiceBalance()
            {
                ServiceType = ContractServiceTypes.AddServices,
                CalculatedSum = sum,
                PaydSum = pays
            });

            sum = GetSum(GetCalculationsByType(ContractServiceTypes.VehicleFines));
            pays = GetSum(GetPaymentsByType(ContractServiceTypes.VehicleFines));
            retVal.Add(new ContractServiceBalance()
            {
                ServiceType = ContractServiceTypes.VehicleFines,
                CalculatedSum = sum,
                PaydSum = pays
            });

            sum = GetSum(GetCalculationsByType(ContractServiceTypes.Other));
            pays = GetSum(GetPaymentsByType(ContractServiceTypes.Other));
            retVal.Add(new ContractServiceBalance()
            {
                ServiceType = ContractServiceTypes.Other,
                CalculatedSum = sum,
                PaydSum = pays
            });

            // The deposit entry is not computed from categories but from the deposit figures:
            // PaydSum is DepositBalance plus DepositSumm, so with DepositSumm 500 and
            // DepositBalance -200 it is 300.
            retVal.Add(new ContractServiceBalance()
            {
                ServiceType = ContractServiceTypes.Deposit,
                CalculatedSum = DepositSumm,
                PaydSum = DepositBalance + DepositSumm
            });

            return retVal;
        }

        /// <summary>
        /// Each property read here is evaluated at this moment, so the lists behind the fines
        /// figures and the service balances are filtered again on every call.
        /// </summary>
        public override ContractMoneyInfoDto ToDto()
        {
            // FirstDebtDate is sent as UTC only when it is later than MinSystemDate; when no debt
            // is found the getter returns MaxSystemDate, which passes this check and is converted
            // as well.
            var retVal = new ProkatMoneyInfoDto()
            {
                ContractPrePaymentsSum = ContractPrePaymentsSum,
                NotPaydCalculationsSumTotal = NotPaydCalculationsSumTotal,
                NotPaydCalculationsSumCurrent = NotPaydCalculationsSumCurrent,
                ServicesTotalSum = ServicesTotalSum,
                ServicesTotalPaydPaysSum = ServicesTotalPaydPaysSum,
                ServicesPaymentState = ServicesPaymentState,
                DepositBalance = DepositBalance,
                PaydDepositSum = PaydDepositSumm,
                AviableDepositSum = AviableDepositSum,
                DepositOverSum = DepositOverSum,
                DepositState = DepositState,
                DepositSum = DepositSumm,
                DepositIsPayd = DepositIsPayd,
                PaymentsBalance = PaymentsBalance,
                PaymentsBalanceIn = PaymentsBalanceIn,
                PaymentsBalanceOut = PaymentsBalanceOut,
                FinesCalculationsSum = FinesCalculationsSum,
                FinesPaymentsSum = FinesPaymentsSum,
                FinesBalance = FinesBalance,
                FirstDebtDate = ((FirstDebtDate > DateTime2.MinSystemDate) ? FirstDebtDate.ToUniversalTime() : DateTime2.MinSystemDate),
                ServiceBalances = GetServicesSumBalances().Select(x => x.ToDto()).ToList()
            };

            // выделяем отдельно
            retVal.RentSumInfo = retVal.ServiceBalances?.FirstOrDefault(x => x.ServiceType == ContractServiceTypes.DefaultServices);
            // These lookups, together with the rent one just above, take entries from the list
            // built by GetServicesSumBalances, which adds each of these four types once, so each
            // lookup finds exactly one entry.
            retVal.AddServicesSumInfo = retVal.ServiceBalances?.FirstOrDefault(x => x.ServiceType == ContractServiceTypes.AddServices);
            retVal.FinesSumInfo = retVal.ServiceBalances?.FirstOrDefault(x => x.ServiceType == ContractServiceTypes.VehicleFines);
            retVal.OtherSumInfo = retVal.ServiceBalances?.FirstOrDefault(x => x.ServiceType == ContractServiceTypes.Other);
            // The deposit summary is rebuilt from DTO fields instead of reusing the list's deposit
            // entry, so its PaydSum is PaydDepositSumm rather than DepositBalance plus
            // DepositSumm. Balance is the negated shortfall: DepositSum 500 and PaydDepositSum 300
            // give -200, and a fully paid deposit gives 0.
            retVal.DepositSumInfo = new ContractServiceBalanceDto()
            {
                ServiceType = ContractServiceTypes.Deposit,
                CalculatedSum = retVal.DepositSum,
                PaydSum = retVal.PaydDepositSum,
                Balance = -1 * (retVal.DepositSum - retVal.PaydDepositSum)
            };

            return retVal;
        }

        /// <summary>
        /// Filters calculations to one service group by category id and returns a new list; the
        /// input list itself is not changed. A group without a case here, such as Untyped, yields
        /// an empty list.
        /// </summary>
        public static List<CalculationInfo> GetCalculationsByType(List<CalculationInfo> paymentObjects, ContractServiceTypes servicesType)
        {
            // Without a configured geovisor category the id stays long.MaxValue; a configured
            // value is parsed with GetLong. Geovisor charges are counted as fines and kept out of
            // Other.
            long geovisorCategoryId = long.MaxValue;
            if (string.IsNullOrEmpty(Geovisor.Config.PaymentCategoryId) == false)
            {
                geovisorCategoryId = geovisorCategoryId = Utils.CommonTools.GetLong(Geovisor.Config.PaymentCategoryId, 0);
            }

            var retVal = new List<CalculationInfo>();

            switch (servicesType)
            {
                // AllServices is the union of rent and additional services, with client discounts
                // included.
                case ContractServiceTypes.AllServices:
                    // услуги
                    retVal = paymentObjects.Where(x
                        => x.CategoryId == PaymentCategories.Config.PaysCategoryDefaultServices
                        || x.CategoryId == PaymentCategories.Config.PaysCategoryAddServices
                        || x.CategoryId == PaymentCategories.PaysStandartCategories.ClientDiscount)
                        .ToList();
                    break;
                // Client discounts are grouped with rent, so they are summed into the rent total
                // rather than into Other.
                case ContractServiceTypes.DefaultServices:
                    // основные услуги
                    retVal = paymentObjects.Where(x
                        => x.CategoryId == XL.Base.PaymentCategories.Config.PaysCategoryDefaultServices
                        || x.CategoryId == XL.Base.PaymentCategories.PaysStandartCategories.ClientDiscount)
                        .ToList();
                    break;
                case ContractServiceTypes.AddServices:
                    // доп. услуги
                    retVal = paymentObjects.Where(x
                        => x.CategoryId == XL.Base.PaymentCategories.Config.PaysCategoryAddServices)
                        .ToList();
                    break;
                // Other is defined by exclusion: any category not in this list lands here.
                // Prepayments, client balance flow, client deposits and client bonuses are
                // excluded without belonging to any named group.
                case ContractServiceTypes.Other:
                    // всё, кроме 
                    retVal = paymentObjects.Where(x
                        => x.CategoryId != PaymentCategories.PaysStandartCategories.ContractPrepayment
                        && x.CategoryId != PaymentCategories.Config.PaysCategoryAddServices
                        && x.CategoryId != PaymentCategories.PaysStandartCategories.DogovorDeposit
                        && x.CategoryId != PaymentCategories.Config.PaysCategoryDefaultServices
                        && x.CategoryId != PaymentCategories.PaysStandartCategories.ClientBalanceFlow
                        && x.CategoryId != PaymentCategories.Config.PaysCategoryClientsDeposit
                        && x.CategoryId != PaymentCategories.PaysStandartCategories.ClientDiscount
                        && x.CategoryId != PaymentCategories.Config.PaysCategoryClientBonus
                        && x.CategoryId != geovisorCategoryId
                        && x.CategoryId != VehicleFinesConfig.Instance.CalculationCategoryId
                        && x.CategoryId != VehicleFinesConfig.Instance.PaidTravelsCalculationCategoryId)
                        .ToList();
                    break;
                // Fines cover both fine categories from VehicleFinesConfig plus the geovisor
                // category.
                case ContractServiceTypes.VehicleFines:
                    // штрафы
                    retVal = paymentObjects.Where(x
                        => x.CategoryId == VehicleFinesConfig.Instance.CalculationCategoryId
                        || x.CategoryId == VehicleFinesConfig.Instance.PaidTravelsCalculationCategoryId
                        || x.CategoryId == geovisorCategoryId)
                        .ToList();
                    break;
                case ContractServiceTypes.Deposit:
                    // предоплата
                    retVal = paymentObjects.Where(x
                        => x.CategoryId == PaymentCategories.PaysStandartCategories.DogovorDeposit)
                        .ToList();
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Maps one category id to its group using the same sets as the filters; checks run top to
        /// bottom and the first match wins. Example: ClientDiscount returns DefaultServices, while
        /// ContractPrepayment matches no branch and stays Untyped.
        /// </summary>
        public static ContractServiceTypes GetServicesTypeForCategory(long categoryId, string categoryTitle)
        {
            long geovisorCategoryId = long.MaxValue;
            if (string.IsNullOrEmpty(Geovisor.Config.PaymentCategoryId) == false)
            {
                geovisorCategoryId = geovisorCategoryId = Utils.CommonTools.GetLong(Geovisor.Config.PaymentCategoryId, 0);
            }

            // Untyped is what remains for categories excluded from Other but not claimed by a
            // named group: prepayment, client balance flow, client deposit and client bonus.
            ContractServiceTypes retVal = ContractServiceTypes.Untyped;

            if (categoryId == PaymentCategories.Config.PaysCategoryDefaultServices
                || categoryId == PaymentCategories.PaysStandartCategories.ClientDiscount)
            {
                // использование ТС
                retVal = ContractServiceTypes.DefaultServices;
            }
            else if (categoryId == PaymentCategories.Config.PaysCategoryAddServices)
            {
                // доп. услуги
                retVal = ContractServiceTypes.AddServices;
            }
            else if (categoryId == VehicleFinesConfig.Instance.CalculationCategoryId
                || categoryId == VehicleFinesConfig.Instance.PaidTravelsCalculationCategoryId
                || categoryId == geovisorCategoryId)
            {
                // штрафы
                retVal = ContractServiceTypes.VehicleFines;
            }
            else if (categoryId == PaymentCategories.PaysStandartCategories.DogovorDeposit)
            {
                // предоплата
                retVal = ContractServiceTypes.Deposit;
            }
            else if (categoryId != PaymentCategories.Config.PaysCategoryAddServices
                    && categoryId != PaymentCategories.PaysStandartCategories.ContractPrepayment
                    && categoryId != PaymentCategories.PaysStandartCategories.DogovorDeposit
                    && categoryId != PaymentCategories.Config.PaysCategoryDefaultServices
                    && categoryId != PaymentCategories.PaysStandartCategories.ClientBalanceFlow
                    && categoryId != PaymentCategories.Config.PaysCategoryClientsDeposit
                    && categoryId != PaymentCategories.PaysStandartCategories.ClientDiscount
                    && categoryId != PaymentCategories.Config.PaysCategoryClientBonus
                    && categoryId != geovisorCategoryId
                    && categoryId != VehicleFinesConfig.Instance.CalculationCategoryId
                    && categoryId != VehicleFinesConfig.Instance.PaidTravelsCalculationCategoryId)
            {
                // всё, кроме основных услуг, доп. услуг, штрафов и предоплат
                retVal = ContractServiceTypes.Other;
            }

            return retVal;
        }

        /// <summary>
        /// Payment counterpart of GetCalculationsByType with identical category sets per group; the
        /// two switch statements must stay in step so a group's charges and payments line up.
        /// </summary>
        public static List<PayTask> GetPaymentsByType(List<PayTask> paymentObjects, ContractServiceTypes servicesType)
        {
            long geovisorCategoryId = long.MaxValue;
            if (string.IsNullOrEmpty(Geovisor.Config.PaymentCategoryId) == false)
            {
                geovisorCategoryId = geovisorCategoryId = Utils.CommonTools.GetLong(Geovisor.Config.PaymentCategoryId, 0);
            }

            var retVal = new List<PayTask>();

            switch (servicesType)
            {
                case ContractServiceTypes.AllServices:
                    // услуги
                    retVal = paymentObjects.Where(x
                        => x.CategoryId == PaymentCategories.Config.PaysCategoryDefaultServices
                        || x.CategoryId == PaymentCategories.Config.PaysCategoryAddServices
                        || x.CategoryId == PaymentCategories.PaysStandartCategories.ClientDiscount)
                        .ToList();
                    break;
                case ContractServiceTypes.DefaultServices:
                    // основные услуги
                    retVal = paymentObjects.Where(x
                        => x.CategoryId == PaymentCategories.Config.PaysCategoryDefaultServices
                        || x.CategoryId == PaymentCategories.PaysStandartCategories.ClientDiscount)
                        .ToList();
                    break;
                case ContractServiceTypes.AddServices:
                    // доп. услуги
                    retVal = paymentObjects.Where(x
                        => x.CategoryId == PaymentCategories.Config.PaysCategoryAddServices)
                        .ToList();
                    break;
                case ContractServiceTypes.Other:
                    // всё, кроме 
                    retVal = paymentObjects.Where(x
                        => x.CategoryId != PaymentCategories.PaysStandartCategories.ContractPrepayment
                        && x.CategoryId != PaymentCategories.Config.PaysCategoryAddServices
                        && x.CategoryId != PaymentCategories.PaysStandartCategories.DogovorDeposit
                        && x.CategoryId != PaymentCategories.Config.PaysCategoryDefaultServices
                        && x.CategoryId != PaymentCategories.PaysStandartCategories.ClientBalanceFlow
                        && x.CategoryId != PaymentCategories.Config.PaysCategoryClientsDeposit
                        && x.CategoryId != PaymentCategories.PaysStandartCategories.ClientDiscount
                        && x.CategoryId != PaymentCategories.Config.PaysCategoryClientBonus
                        && x.CategoryId != geovisorCategoryId
                        && x.CategoryId != VehicleFinesConfig.Instance.CalculationCategoryId
                        && x.CategoryId != VehicleFinesConfig.Instance.PaidTravelsCalculationCategoryId)
                        .ToList();
                    break;
                case ContractServiceTypes.VehicleFines:
                    // штрафы
                    retVal = paymentObjects.Where(x
                        => x.CategoryId == VehicleFinesConfig.Instance.CalculationCategoryId
                        || x.CategoryId == VehicleFinesConfig.Instance.PaidTravelsCalculationCategoryId
                        || x.CategoryId == geovisorCategoryId)
                        .ToList();
                    break;
                case ContractServiceTypes.Deposit:
                    // предоплата
                    retVal = paymentObjects.Where(x
                        => x.CategoryId == PaymentCategories.PaysStandartCategories.DogovorDeposit)
                        .ToList();
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Обертка над GetPaymentsByType(List<PayTask> paymentObjects, ContractServiceTypes servicesType)
        /// </summary>
        public List<PayTask> GetPaymentsByType(ContractServiceTypes servicesType)
        {
            // Reads ClientPayments, the same list GetServicesSumBalances pairs with calculations.
            return GetPaymentsByType(ClientPayments, servicesType);
        }

        /// <summary>
        /// Обертка над GetCalculationsByType(List<CalculationInfo> paymentObjects, ContractServiceTypes servicesType)
        /// </summary>
        public List<CalculationInfo> GetCalculationsByType(ContractServiceTypes servicesType)
        {
            // Reads ClientCalculations; FinesCalculations below filters the same list, and
            // FinesCalculationsSum and FinesBalance build on it.
            return GetCalculationsByType(ClientCalculations, servicesType);
        }

        /// <summary>
        /// Начисления типа Штраф
        /// </summary>
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public List<CalculationInfo> FinesCalculations => GetCalculationsByType(ClientCalculations, ContractServiceTypes.VehicleFines);

        /// <summary>
        /// Сумма начислений(штрафов)
        /// </summary>
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public decimal FinesCalculationsSum => Convert.ToDecimal(FinesCalculations.CalculationsSum());

        /// <summary>
        /// Платежи типа Штраф
        /// </summary>
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public List<PayTask> FinesPayments
        {
            // Fines payments come from ServicesPayments, not ClientPayments as in the wrapper
            // above, so FinesPaymentsSum and the fines entry of GetServicesSumBalances can draw on
            // different payment lists. FinesBalance subtracts this sum from the fines charges:
            // 1500 charged and 1000 paid give 500.
            get { return GetPaymentsByType(ServicesPayments, ContractServiceTypes.VehicleFines); }
        }

        /// <summary>
        /// Сумма платежей по штрафам
        /// </summary>
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public decimal FinesPaymentsSum => Convert.ToDecimal(FinesPayments.PaymentsSum());

        /// <summary>
        /// Долг по штрафам(разница между суммой начислений и суммой платежей)
        /// </summary>
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public decimal FinesBalance => FinesCalculationsSum - FinesPaymentsSum;

        /// <summary> 
        /// Дата первой задолженности 
        /// </summary> 
        public DateTime FirstDebtDate
        {
            get
            {
                // Debts are Payment-direction charges dated today or earlier, compared by local
                // date without time, that are not paid or only partly paid; future-dated charges
                // don't count yet.
                var firstDebtPay = ClientCalculations.Where(calc => (calc.Direction == MoneyDirection.Payment) &&
                                                                    (calc.AccountingDate.Date <= DateTime.Now.Date) &&
                                                                    ((calc.PaymentResultState == PaymentResultStates.NotPayd) || (calc.PaymentResultState == PaymentResultStates.PartiallyPayd)))
                                                      .OrderBy(calc => calc.AccountingDate)
                                                      .ToList();
                // With no overdue charge the result is MaxSystemDate rather than an empty value.
                if(!firstDebtPay.Any())
                    return DateTime2.MaxSystemDate;

                // After ordering by AccountingDate the first item is the oldest debt; its full
                // date and time are returned.
                return firstDebtPay.First().AccountingDate;
            } 
        }



    }
}
