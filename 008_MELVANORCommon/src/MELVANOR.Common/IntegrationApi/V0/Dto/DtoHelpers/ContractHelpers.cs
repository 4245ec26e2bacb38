/*
 * Converts a stored contract into the ContractDto sent through the integration API. ToDto copies
 * identity, vehicle, address, state and balance fields, flips the sign of the debt balances and
 * derives the amount to pay. It then clears balances for cancelled or declined contracts and fills
 * in dates only when they are set. ToFullDto runs ToDto first, then adds the last opened info and
 * the vehicle data, loading both with the caller's transaction.
 */
using System.Linq;
using A2.Libs;
using XL.Base.Classes;
using XL.Base.Contracts.Interface;
using XL.Base.Dogovors;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.DtoHelpers;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.IntegrationApi.V0.Dto.Helpers;
using MELVANOR.Common.IntegrationApi.V500.Dto.Helpers;

namespace MELVANOR.Common.IntegrationApi.V0.Dto.DtoHelpers
{
    public static class ContractHelpers
    {
       
        /// <summary>
        /// Получить Dto
        /// </summary>
        /// <param name="instance"></param>
        /// <returns></returns>
        public static ContractDto ToDto(this BaseXPContract instance)
        {
            if (instance == null)
                return null;

            // Dates start at MinSystemDate and are replaced below. Fines, rent, additional service
            // and other balances are negated, so a stored rent of -2000 is sent as 2000, while
            // deposit and prepayment keep their sign. NeedToPaymentSum adds the deposit only when
            // it is negative, plus the negated debts and the prepayment: deposit -1000, rent
            // -2000, other -300 and prepayment 500 give -1000 + 2000 + 300 + 500 = 1800.
            var c = new ContractDto
            {
                ID = instance.ID,
                DateFrom = DateTime2.MinSystemDate,
                DateTo = DateTime2.MinSystemDate,
                Vehicle = instance.AutoTitle,
                VehicleId = instance.AutoId,
                AllowedLocation = instance.UsingTerritory,
                DeliveryAddress = instance.DeliveryAddressValue?.ToDto(),
                ReturnAddress = instance.ReturnAddressValue?.ToDto(),
                ContractNumber = instance.StringNumber,
                ContractState = (DogovorState)instance.State,
                CustomContractState = instance.ContractCustomState,
                ContractType = (int)instance.XPContractType,
                TotalBalanceSum = instance.TotalBalanceSumSt,
                FinesGBDDBalance = -1 * instance.FinesGBDDBalanceSt,
                DepositBalance = (decimal)instance.DepositBalanceSt,
                RentBalance = -1 * (decimal)instance.RentBalanceSt,
                AddServicesBalance = -1 * (decimal)instance.AddServicesBalanceSt,
                OtherBalance = -1 * (decimal)instance.OtherBalanceSt,
                PrePaymentBalance = (decimal)instance.PrePaymentBalanceSt,
                NeedToPaymentSum = ((decimal)instance.DepositBalanceSt < 0M ? (decimal)instance.DepositBalanceSt : 0)
                                   + (-1 * instance.FinesGBDDBalanceSt)
                                   + (-1 * (decimal)instance.RentBalanceSt)
                                   + (-1 * (decimal)instance.AddServicesBalanceSt)
                                   + (-1 * (decimal)instance.OtherBalanceSt)
                                   + (decimal)instance.PrePaymentBalanceSt,
                PaymentBeforeDate = DateTime2.MinSystemDate,
                ReturnDepositDateTime = DateTime2.MinSystemDate,
                ESigns = instance.ESigns.Select(x => x.GetDto()).ToList(),
                OpenedInfo = instance.OpenedInfo?.ToDto()
            };
            
            // Cancelled and declined contracts report zero debts, deposit and amount to pay, but
            // TotalBalanceSum and PrePaymentBalance keep their values.
            if ( (instance.State == DogovorState.Cancel) 
                    || (instance.State == DogovorState.Decline) )
            {
                c.FinesGBDDBalance = 0;
                c.RentBalance = 0;
                c.AddServicesBalance = 0;
                c.OtherBalance = 0;
                c.DepositBalance = 0;
                c.NeedToPaymentSum = 0;
            }

            // Dates are sent in UTC, and each MSK field is that UTC time plus a fixed three hours.
            // When the source date is not after MinSystemDate, both fields keep the values they
            // were initialised with.
            if (instance.DateTimeFrom > DateTime2.MinSystemDate)
            {
                c.DateFrom = instance.DateTimeFrom.ToUniversalTime();
                c.DateFromMSK = c.DateFrom.AddHours(3);
            }
            if (instance.DateTimeTo > DateTime2.MinSystemDate)
            {
                c.DateTo = instance.DateTimeTo.ToUniversalTime();
                c.DateToMSK = c.DateTo.AddHours(3);
            }
            // Payment and deposit return dates are converted to UTC only when set; otherwise
            // MinSystemDate remains.
            if (instance.PaymentBeforeDate > DateTime2.MinSystemDate)
                c.PaymentBeforeDate = instance.PaymentBeforeDate.ToUniversalTime();
            if (instance.ReturnDepositDateTime > DateTime2.MinSystemDate)
                c.ReturnDepositDateTime = instance.ReturnDepositDateTime.ToUniversalTime();

            return c;
        }
        /// <summary>
        /// Получить Dto полное
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public static ContractDto ToFullDto( this BaseXPContract instance, System.Data.IDbTransaction transaction)
        {
            // Base fields come from ToDto, and the two lookups below are passed the caller's
            // transaction.
            var c = instance.ToDto();
            var lastOpenInfo = instance.GetLastOpenedInfo(null, transaction);
            c.LastOpenedInfo = lastOpenInfo.ToDto();
            c.Auto = instance.GetAuto(transaction).ToDto(false);
            return c;
        }
    }
}
