/*
 * Handles two contract operations: loading equipment onto a contract and clearing its on-site
 * information. Each operation checks that the caller is authorized and that the contract id is
 * positive. It then runs Validate, which picks a DeliveryProcessor by operation code. Finally it
 * reads typed values from the validation results and hands them to static DeliveryProcessor
 * methods. GetValidationProcessors lists the operation codes with the processor type that
 * validates them.
 */
using System;
using System.Collections.Generic;
using XL.Base.Classes;
using XL.Base.Common.Utils.Json;
using XL.Base.Modules.DtoFactory;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Dto.Params;
using XL.Validator.Validation;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts.Delivery;
using MELVANOR.Common.Contracts.Processor;
using MELVANOR.Common.IntegrationApi.V100.Dto;

namespace MELVANOR.Common.IntegrationApi.V100.Contracts
{
    /// <summary>
    /// Апи загрузки и выгрузки техники
    /// </summary>
    public class DeliveryApi
    {
        /// <summary>
        /// Загрузка техники
        /// </summary>
        public VoidRequestParams AddDelivery(ValidateObjectInputParams parameters)
        {
            // The user check comes first, so no validation or processor work runs for an anonymous
            // call. Validate repeats the check because it can also be called on its own.
            if (parameters.CurrentUser == null)
                throw new UnauthorizedAccessException("пользователь не авторизован");

            // A zero or negative ObjectId is rejected with an InvalidParams code before validation
            // runs, so a bad contract id reports as a parameter error rather than a validation
            // failure.
            if (parameters.ObjectId <= 0)
                throw new InteractionApiException(ErrorCodes.InvalidParams, "код договора должен быть > 0");

            // The processor is chosen by parameters.OperationCode, so the caller must set it to
            // "DeliveryApi.AddDelivery"; any other code throws NotImplementedException.
            var validationResult = Validate(parameters);

            // The .Value reads below throw if a field came back without a value, so they are only
            // reached once the summary reports TotalOk.
            if (!validationResult.TotalOk)
                throw new Exception("Объект не прошёл валидацию");
            
            // A C# enum cast does no range check, so any integer in "DeliveryType" becomes a
            // DeliveryContractType unchanged.
            var type = (DeliveryContractType)validationResult.Results["DeliveryType"].IntValue.Value;
            // The raw "address" value is deserialized into Address with the JSON date settings
            // from XL.Base.Config, so dates inside it must match that format.
            var address = validationResult.Results["address"].Value.Deserialize<Address>(XL.Base.Config.JsonDateFormatSettings);
            var dateTime = validationResult.Results["dateTime"].DateTimeValue.Value;
            var filialId = validationResult.Results["filialId"].LongValue.Value;

            //загружаем технику по договору
            DeliveryProcessor.AddDelivery(parameters.CurrentUser.ID, parameters.CurrentUser.FIO, parameters.ObjectId, type, address, dateTime, filialId);

            // An empty VoidRequestParams is the success reply; failures reach the caller only as
            // exceptions.
            return new VoidRequestParams();
        }

        /// <summary>
        /// Очищает инф-ю о нахождении техники на территории
        /// </summary>
        public VoidRequestParams ClearDelivery(ValidateObjectInputParams parameters)
        {
            // The guards and validation match AddDelivery, but only "DeliveryType" is read from
            // the results, so no address, date or filial is needed.
            if (parameters.CurrentUser == null)
                throw new UnauthorizedAccessException("пользователь не авторизован");

            if (parameters.ObjectId <= 0)
                throw new InteractionApiException(ErrorCodes.InvalidParams, "код договора должен быть > 0");

            var validationResult = Validate(parameters);

            if (!validationResult.TotalOk)
                throw new Exception("Объект не прошёл валидацию");
            var type = (DeliveryContractType)validationResult.Results["DeliveryType"].IntValue.Value;
            
            //очищаем информацию о технике по договору
            DeliveryProcessor.ClearDelivery(parameters.CurrentUser.ID, parameters.CurrentUser.FIO, parameters.ObjectId, type);

            return new VoidRequestParams();
        }

        /// <summary>
        /// Rejects a missing user or a null Vals, then passes the operation code and raw values to
        /// a new DeliveryProcessor and returns its summary as is.
        /// </summary>
        public ValidationSummary Validate(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null)
                throw new UnauthorizedAccessException("пользователь не авторизован");

            if (parameters.Vals == null)
                throw new ArgumentNullException(nameof(parameters.Vals), "Входные значения полей не заданы");

            switch (parameters.OperationCode)
            {

                // Both codes share one processor, which receives the code and so can apply
                // separate field rules to each operation.
                case "DeliveryApi.AddDelivery":
                case "DeliveryApi.ClearDelivery":
                    var summary =
                        new DeliveryProcessor().Validate(
                            parameters.OperationCode, parameters.Vals);
                    return summary;

                default:
                    throw new NotImplementedException("Не найдена реализация для проверки: " + parameters.OperationCode);
            }
        }

        /// <summary>
        /// Each tuple pairs an operation code, given twice, with its validating processor type.
        /// These codes must match the case labels in Validate, or a registered operation would fall
        /// into the NotImplementedException branch.
        /// </summary>
        public static List<Tuple<string, string, Type>> GetValidationProcessors()
        {
            return new List<Tuple<string, string, Type>>
            {
                Tuple.Create("DeliveryApi.AddDelivery", "DeliveryApi.AddDelivery",
                    typeof(DeliveryProcessor)),
                Tuple.Create("DeliveryApi.ClearDelivery", "DeliveryApi.ClearDelivery",
                    typeof(DeliveryProcessor)),
            };
        }
    }
}
