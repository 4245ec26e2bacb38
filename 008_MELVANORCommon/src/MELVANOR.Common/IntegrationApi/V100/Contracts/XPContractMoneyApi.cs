/*
 * Moves a sum between two inner sources of a contract. Move checks the user and a positive
 * contract id, then validates through ContractMoneyMove, chosen by operation code. It reads the
 * source, target, sum and filial from the results and passes them to the static
 * ContractMoneyMove.Execute. GetValidationProcessors registers the single operation code with that
 * type.
 */
using System;
using System.Collections.Generic;
using XL.Base.Modules.DtoFactory;
using XL.Base.Money;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Dto.Params;
using XL.Validator.Validation;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts.Processor.Money;

namespace MELVANOR.Common.IntegrationApi.V100.Contracts
{
    /// <summary>
    /// апи по суммам договаора
    /// </summary>
    public class XPContractMoneyApi
    {
        /// <summary>
        /// перемещение денег
        /// </summary>
        public VoidRequestParams Move(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null)
                throw new UnauthorizedAccessException("пользователь не авторизован");

            // A non-positive contract id fails with InvalidParams before any validation runs.
            if (parameters.ObjectId <= 0)
                throw new InteractionApiException(ErrorCodes.InvalidParams, "код договора должен быть > 0");

            var validationResult = Validate(parameters);

            if (!validationResult.TotalOk)
                throw new Exception("Объект не прошёл валидацию");

            //параметры
            InnerSourceTypes fromSource;
            InnerSourceTypes toSource;
            int sum;
            long filial;

            DtoUtils.TryParseEnum(validationResult.Results["_fromSource"].IntValue.Value, out fromSource);
            DtoUtils.TryParseEnum(validationResult.Results["_toSource"].IntValue.Value, out toSource);
            // The sum is read as an int, so only whole amounts are moved. The filial comes from
            // the "CurrentFilial" field, not from the contract.
            sum = validationResult.Results["CurrentSum"].IntValue.Value;
            filial = validationResult.Results["CurrentFilial"].LongValue.Value;

            //перемещение
            ContractMoneyMove.Execute(parameters.CurrentUser.ID, parameters.CurrentUser.FIO, filial, parameters.ObjectId,
                fromSource, toSource, sum);

            // An empty reply means success; a failed move surfaces only as an exception from
            // Execute.
            return new VoidRequestParams();
        }

        /// <summary>
        /// A missing user or null Vals is rejected before the processor is built. Only
        /// "XPContractMoneyApi.Move" is accepted; any other code throws NotImplementedException.
        /// </summary>
        public ValidationSummary Validate(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null)
                throw new UnauthorizedAccessException("пользователь не авторизован");

            if (parameters.Vals == null)
                throw new ArgumentNullException(nameof(parameters.Vals), "Входные значения полей не заданы");

            switch (parameters.OperationCode)
            {
                case "XPContractMoneyApi.Move":
                    var summary =
                        new ContractMoneyMove().Validate(
                            parameters.OperationCode, parameters.Vals);
                    return summary;

                default:
                    throw new NotImplementedException("Не найдена реализация для проверки: " + parameters.OperationCode);
            }
        }

        /// <summary>
        /// The code registered here must equal the case label in Validate, or validation for it
        /// would throw.
        /// </summary>
        public static List<Tuple<string, string, Type>> GetValidationProcessors()
        {
            return new List<Tuple<string, string, Type>>
            {
                Tuple.Create("XPContractMoneyApi.Move", "XPContractMoneyApi.Move",
                    typeof(ContractMoneyMove)),
            };
        }
    }
}
