/*
 * Answers pre-save checks for a contract form. These checks cover conflicting contracts for a
 * vehicle and reservation window, conflicting contracts at close, save warnings, contracts whose
 * return date was changed by hand, and a rent calculation. Each validated method checks the user
 * and runs Validate, which sends the operation code and raw field values to a new
 * XPContractUtilsProcessor. It then reads typed form fields by control name and calls the matching
 * static processor method. GetValidationProcessors registers the four validated codes, and
 * GetVoidValidationProcessors lists the one that skips validation.
 */
using System;
using System.Collections.Generic;
using XL.Base.AddServices;
using XL.Base.Modules.DtoFactory;
using XL.Base.Money;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Dto.Params;
using XL.Validator.Validation;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts.Processor;
using MELVANOR.Common.IntegrationApi.V100.Dto;
using MELVANOR.Common.Money;
using MELVANOR.Common.Tarifs;

namespace MELVANOR.Common.IntegrationApi.V100.Contracts
{
    /// <summary>
    /// Апи разных предварительных проверок по договорам
    /// </summary>
    public class XPContractUtilsApi
    {
        /// <summary>
        /// Получает договора, которые будут конфликтовать с текущим
        /// </summary>
        public GetConflictedContractsOutputDto GetConflictedContracts(ValidateObjectInputParams parameters)
        {
            // ObjectId is passed through without a range check, as the current contract's id.
            if (parameters.CurrentUser == null)
                throw new UnauthorizedAccessException("пользователь не авторизован");
            
            var validationResult = Validate(parameters);

            if (!validationResult.TotalOk)
                throw new Exception("Объект не прошёл валидацию");

            // The field names here ("autoId", "dateReservedBegin") differ from those read in
            // GetRentCalculation ("infoAuto", "infoDates_StartDate"), so each operation expects
            // its own set of form fields.
            var autoId = validationResult.Results["autoId"].LongValue.Value;
            var dateReservedBegin = validationResult.Results["dateReservedBegin"].DateTimeValue.Value;
            var dateReservedEnd = validationResult.Results["dateReservedEnd"].DateTimeValue.Value;
            // The processor also returns usage intervals through an out parameter; this method
            // discards them and returns only the contract ids.
            List<AutoUsingInterval> intervals;
            var conflictedContracts = XPContractUtilsProcessor.GetConflictContracts(autoId, parameters.ObjectId,
                dateReservedBegin, dateReservedEnd, out intervals);

            return new GetConflictedContractsOutputDto() { Ids = conflictedContracts };
        }

        /// <summary>
        /// Follows the same flow as GetConflictedContracts, but the lookup is keyed on the contract
        /// id, its start date and the filial in "ddlFromFilial" rather than a vehicle and a
        /// reservation window.
        /// </summary>
        public GetConflictedContractsOutputDto GetConfilctedCloseContracts(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null)
                throw new UnauthorizedAccessException("пользователь не авторизован");

            var validationResult = Validate(parameters);

            if (!validationResult.TotalOk)
                throw new Exception("Объект не прошёл валидацию");

            var fromFilial = validationResult.Results["ddlFromFilial"].LongValue.Value;
            var dateReservedBegin = validationResult.Results["infoDates_StartDate"].DateTimeValue.Value;

            var conflictedContracts = XPContractUtilsProcessor.GetConfilctedCloseContracts(parameters.ObjectId, dateReservedBegin, fromFilial);

            return new GetConflictedContractsOutputDto() { Ids = conflictedContracts };
        }

        /// <summary>
        /// последний метод для сохранения договора
        /// </summary>
        public GetSaveContractWarningsDto GetSaveContractWarnings(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null)
                throw new UnauthorizedAccessException("пользователь не авторизован");

            var validationResult = Validate(parameters);

            if (!validationResult.TotalOk)
                throw new Exception("Объект не прошёл валидацию");

            var autoId = validationResult.Results["infoAuto"].LongValue.Value;
            var clientId = validationResult.Results["infoClient_Client"].LongValue.Value;

            // The warnings DTO comes straight from the processor and depends only on the vehicle
            // and the client, not on the contract id.
            return XPContractUtilsProcessor.GetSaveContractWarnings(autoId, clientId);
        }

        /// <summary>
        /// Получает договора, у которых вручную поменяли дату возврата техники
        /// </summary>
        public GetManuallyChangedDeliveryContractsOutputDto GetManuallyChangedDeliveryContracts(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null)
                throw new UnauthorizedAccessException("пользователь не авторизован");

            // No Validate call is made, matching this operation's entry in
            // GetVoidValidationProcessors. Only the contract id is used, so a null Vals does not
            // fail here.
            var contracts = XPContractUtilsProcessor.GetManuallyChangedDeliveryContracts(parameters.ObjectId);

            return new GetManuallyChangedDeliveryContractsOutputDto()
            {
                ChangedContracts = contracts
            };
        }
        
        /// <summary>
        /// Осуществляет расчет аренды
        /// </summary>
        public RentCalculatorResult GetRentCalculation(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null)
                throw new UnauthorizedAccessException("пользователь не авторизован");

            var validationResult = Validate(parameters);

            if (!validationResult.TotalOk)
                throw new Exception("Объект не прошёл валидацию");

            //подулучаем входные параметры для калькулятора
            var dateBegin = validationResult.Results["infoDates_StartDate"].DateTimeValue.Value;
            // The start and end dates, client, filial and vehicle are read with .Value and must be
            // present; an empty one throws here despite TotalOk.
            var dateEnd = validationResult.Results["infoDates_EndDate"].DateTimeValue.Value;
            var clientId = validationResult.Results["infoClient_Client"].LongValue.Value;
            var currentFilial = validationResult.Results["ddlFromFilial"].LongValue.Value;
            var autoId = validationResult.Results["infoAuto"].LongValue.Value;
            // Territories, insurances and tariff arrive as serialized values. They are
            // deserialized into a string dictionary, a ServicePriceItemDto list and a TarifDto
            // before being passed on.
            var dicTerritories = validationResult.Results["ddlUsingTerritory"].DeserializeValue<Dictionary<string, string>>(); //территории
            var lstInsurances = validationResult.Results["ctrlAddServices"].DeserializeValue<List<ServicePriceItemDto>>();    //страховки
            var tarif = validationResult.Results["ddlTarifs"].DeserializeValue<TarifDto>();   //тариф
            // The two custom-price flags must be present, but the prices default to 0 when empty.
            // A checked flag with an empty price field therefore reaches the calculator as a price
            // of 0.
            var isCustomBasePrice = validationResult.Results["chbCustomBasePrice"].BoolValue.Value;
            var customBasePrice = validationResult.Results["txtBasePrice"].DoubleValue ?? 0;
            var isCustomCurrentPrice = validationResult.Results["chbCustomCurrentPrice"].BoolValue.Value;
            var customCurrentPrice = validationResult.Results["txtCurrentPrice"].DoubleValue ?? 0;
            var clientDiscount = validationResult.Results["txtClientDiscount"].DoubleValue ?? 0;
            // An empty txtTransferCountDays yields 0 transfer days rather than an error.
            var transferCountDays = validationResult.Results["txtTransferCountDays"].IntValue ?? 0; //кол-во дней перегона
            var autoDiscountPercent = validationResult.Results["txtAutoDiscountPercent"].DoubleValue ?? 0; //скидка на транспортное средство

            // Fifteen arguments are passed by position, so their order must match the processor
            // signature. Swapping two doubles such as clientDiscount and autoDiscountPercent would
            // still compile.
            var result = XPContractUtilsProcessor.GetRentCalculation(dateBegin, dateEnd, clientId, currentFilial, autoId,
                dicTerritories, lstInsurances, tarif, isCustomBasePrice, customBasePrice, isCustomCurrentPrice, customCurrentPrice,
                clientDiscount, transferCountDays, autoDiscountPercent);

            return result;
        }

        /// <summary>
        /// Accepts the four codes below. GetManuallyChangedDeliveryContracts is absent, so calling
        /// Validate with its code throws NotImplementedException.
        /// </summary>
        public ValidationSummary Validate(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null)
                throw new UnauthorizedAccessException("пользователь не авторизован");

            if (parameters.Vals == null)
                throw new ArgumentNullException(nameof(parameters.Vals), "Входные значения полей не заданы");

            switch (parameters.OperationCode)
            {
                case "XPContractUtilsApi.GetConflictedContracts":
                case "XPContractUtilsApi.GetConfilctedCloseContracts":
                case "XPContractUtilsApi.GetSaveContractWarnings":
                case "XPContractUtilsApi.GetRentCalculation":
                    var summary =
                        new XPContractUtilsProcessor().Validate(
                            parameters.OperationCode, parameters.Vals);
                    return summary;

                default:
                    throw new NotImplementedException("Не найдена реализация для проверки: " + parameters.OperationCode);
            }
        }

        /// <summary>
        /// Registers each validated operation code with XPContractUtilsProcessor; every code must
        /// also appear as a case label in Validate.
        /// </summary>
        public static List<Tuple<string, string, Type>> GetValidationProcessors()
        {
            return new List<Tuple<string, string, Type>>
            {
                Tuple.Create("XPContractUtilsApi.GetConflictedContracts", "XPContractUtilsApi.GetConflictedContracts",
                    typeof(XPContractUtilsProcessor)),
                Tuple.Create("XPContractUtilsApi.GetConfilctedCloseContracts", "XPContractUtilsApi.GetConfilctedCloseContracts",
                    typeof(XPContractUtilsProcessor)),
                Tuple.Create("XPContractUtilsApi.GetSaveContractWarnings", "XPContractUtilsApi.GetSaveContractWarnings",
                    typeof(XPContractUtilsProcessor)),
                Tuple.Create("XPContractUtilsApi.GetRentCalculation", "XPContractUtilsApi.GetRentCalculation",
                    typeof(XPContractUtilsProcessor)),
            };
        }

        /// <summary>
        /// Lists operation codes that take no validation processor. The single entry matches the
        /// one method here that never calls Validate.
        /// </summary>
        public static List<string> GetVoidValidationProcessors()
        {
            return new List<string>
            {
                "XPContractUtilsApi.GetManuallyChangedDeliveryContracts",
            };
        }
    }
}
