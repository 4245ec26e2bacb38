/*
 * Maps geovisor records and vehicle fines into the DTOs returned by the integration API. The
 * KenejdaSrv mapping copies fields one to one and takes the address and link from the stored JSON
 * response. The VehicleFine mapping first resolves the linked calculation by payment code to get
 * the calculated and payable sums and a discount title with the days left. It then builds the
 * FineDto with the contract DTO and optional client supplied by the caller, and finally fills in
 * the dates that are set.
 */
using System;
using System.Data;
using System.Linq;
using A2.Libs;
using XL.Base.Calculations;
using XL.Base.Common.Utils.Enumerable;
using XL.Base.Common.Utils.Json;
using XL.Base.Geovisor.Kenejda;
using XL.Base.Services.VehicleFinesServices.Shtrafovnet.Dto;
using XL.Base.VehicleFines;

namespace MELVANOR.Common.IntegrationApi.V0.Dto.DtoHelpers
{
    public static class FineHelpers
    {
        /// <summary>
        /// Получить Dto
        /// </summary>
        /// <param name="instance"></param>
        /// <returns></returns>
        public static GeoVisorDto ToDto(this KenejdaSrv instance)
        {
            if (instance == null)
                return null;

            var g = new GeoVisorDto();
            g.AutoId = instance.AutoId;
            g.AutoTitle = instance.AutoTitle;
            g.BeginTime = instance.BeginTime;
            g.CalculationId = instance.CalculationId;
            g.ClientPoint = instance.ClientPoint;
            g.ContractClientFio = instance.ContractClientFio;
            g.ContractClientId = instance.ContractClientId;
            g.ContractId = instance.ContractId;
            g.ContractTitle = instance.ContractTitle;
            g.DifferenceSpeed = instance.DifferenceSpeed;
            g.Id = instance.Id;
            g.IsInCity = instance.IsInCity;
            g.IsSetBinding = instance.IsSetBinding;
            g.MaxLimitSpeed = instance.MaxLimitSpeed;
            g.MaxSpeed = instance.MaxSpeed;
            g.MonitoringId = instance.MonitoringId;
            g.PaymentInternalStatus = instance.PaymentInternalStatus;
            g.Title = instance.Title;
            g.CalculationSum = instance.CalculationSum;
            // The record's PaymentSum becomes ToPaymentSum in the DTO.
            g.ToPaymentSum = instance.PaymentSum;

            // Address and Url come only from the parsed response body. When parsing yields null,
            // they keep the DTO's empty-string defaults.
            var jsonObj = instance.JsonBodyResponse.Deserialize<KenejdaJObject>();
            if (jsonObj != null)
            {
                g.Address = jsonObj.Address;
                g.Url = jsonObj.Url;
            }

            return g;
        }
        /// <summary>
        /// Получить штраф Dto
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="bindedContract">Договор Dto</param>
        /// <param name="client">Клиент</param>
        /// <returns></returns>
        public static FineDto ToDto(this VehicleFine instance, ContractDto bindedContract, XL.Base.Clients.ClientInfo client = null)
        {
            if (instance == null)
                return null;

            // These defaults apply when the fine has no calculation: zero sums, the no-discount
            // title and zero days.
            decimal calculationSum = 0;
            decimal toPaymentSum = 0;
            int discountEffectCountDays = 0;
            string discountEffectTitle = "Без скидки";
            CalculationInfo calc = null;

            // A positive PaymentCode links the fine to a calculation. A code that resolves to
            // nothing throws instead of producing a DTO with zero sums.
            if (instance.PaymentCode > 0)
            {
                calc = new CalculationItemsFactory().GetById(instance.PaymentCode, null);

                if (calc == null)
                    throw new Exception("не удалось получить начисление по его коду");
            }
            if (calc != null)
            {
                calculationSum = Convert.ToDecimal(calc.DirectionSum);
                toPaymentSum = Convert.ToDecimal(calc.ToPaymentSum);

                // Discount text is produced only when a discount date is set and an amount is
                // still payable.
                if (calc.DiscountDate > DateTime2.MinSystemDate && calc.ToPaymentSum > 0)
                {
                    if (!calc.DiscountCanceled)
                    {
                        discountEffectTitle = "Скидка до " + calc.DiscountDate.ToString(XL.Base.Config.DefaultDateFormat);
                        // Days left are counted from today's date. A discount date ten days ahead
                        // at midnight gives 10, and yesterday gives -1. Convert.ToInt32 rounds
                        // fractional days to the nearest whole number, with ties going to the even
                        // number.
                        var discountEffectCountDaysSpan = calc.DiscountDate - DateTime.Now.Date;
                        discountEffectCountDays = Convert.ToInt32(discountEffectCountDaysSpan.TotalDays);
                    }
                    else
                    {
                        // A cancelled discount keeps its date in the title but reports zero days.
                        discountEffectTitle = "Скидка закончилась " + calc.DiscountDate.ToString(XL.Base.Config.DefaultDateFormat);
                        discountEffectCountDays = 0;
                    }
                }
            }



            // GibddStatus uses the enum default when PaidStatus is null. CalculationCode is null
            // for codes of zero or below, so code 0 gives null and 157 gives "157". When FineData
            // or Pictures is null, AttachedImageUris receives null and the FineDto setter stores
            // an empty list.
            var fineDto = new FineDto
            {
                Id = instance.Id,
                CreationDate = DateTime2.MinSystemDate,
                ViolationDate = DateTime2.MinSystemDate,
                VehicleGibddNumber = instance.ExternalGosNumberString,
                DocumentType = instance.DocumentType,
                DocumentNumber = instance.DocumentNumberString,
                Sum = (decimal)instance.FineTotalAmount,
                GibddStatus = instance.PaidStatus.GetValueOrDefault(),
                Vehicle = instance.VehicleName,
                ContractNumber = instance.ContractName,
                Client = instance.ClientName,
                CalculationSum = calculationSum,
                ToPaymentSum = toPaymentSum,
                CalculationCode = 0 >= instance.PaymentCode ? null : instance.PaymentCode.ToString(),
                CalculationStatus = instance.PaymentInternalStatus,
                CompanyPayment = instance.IsCompanyPaid,
                PayToDueDate = DateTime2.MinSystemDate,
                KoapEntityId = instance.FineData?.KoapCode,
                KoapEntityDescription = instance.FineData?.KoapText,
                AttachedImageUris = instance.FineData?.Pictures?.Select(p => p?.Url).NotNull(),
                Contract = bindedContract,
                UniqueFineId = instance.UniqueFineIdString,
                DiscountEffectTitle = discountEffectTitle,
                DiscountEffectCountDays = discountEffectCountDays,
                Location = instance.FineData?.LocationDescription
            };
            
            // ClientIntegrationId is filled only when a client is passed.
            if (client != null)
                fineDto.ClientIntegrationId = client.WebUiIntegrationCodeRedundancy;
            // Creation and due dates are converted to UTC, while the violation date is copied as
            // it is. Each is applied only when present and after MinSystemDate.
            if (instance.ExternalCreationDateTime != null)
                if (instance.ExternalCreationDateTime > DateTime2.MinSystemDate)
                    fineDto.CreationDate = instance.ExternalCreationDateTime.Value.ToUniversalTime();
            if (instance.ExternalFoundationDateTime != null)
                if (instance.ExternalFoundationDateTime > DateTime2.MinSystemDate)
                    fineDto.ViolationDate = instance.ExternalFoundationDateTime.Value;
            if (instance.ExternalPaymentDueDateTime != null)
                if (instance.ExternalPaymentDueDateTime > DateTime2.MinSystemDate)
                    fineDto.PayToDueDate = instance.ExternalPaymentDueDateTime.Value.ToUniversalTime();
            return fineDto;
        }
    }
}
