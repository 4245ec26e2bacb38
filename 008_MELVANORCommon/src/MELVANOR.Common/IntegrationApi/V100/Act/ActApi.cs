/*
 * Serves the JSON-RPC operations for inspection acts and pre-release preparation acts. The save,
 * draft, clear and prepare-save calls share one order: check the current user, check ObjectId, run
 * Validate, then stop unless TotalOk is set. Validate picks the rules by the request's
 * OperationCode and hands the field values to ActProcessor. The save calls then read the validated
 * field results into a parameter container for an ActProcessor save method, while the create calls
 * load a contract or vehicle and create the act inside a transaction. The two static lists tell
 * the API generator which operation codes have a validation processor and which take parameters
 * without one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Atis.Aquilon2.Core;
using Atis.Aquilon2.Utils.Serializie;
using BD.Fields;
using XL.Base.Acts;
using XL.Base.Auto;
using XL.Base.Common;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Transactions;
using XL.Base.Common.Utils.Json;
using static XL.Base.Config;
using XL.Base.Contracts.Base;
using XL.Base.Modules.DtoFactory;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Dto.Params;
using XL.Spec.Common.Commands;
using XL.Validator.Validation;
using MELVANOR.Common.Acts;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Helpers;
using MELVANOR.Common.IntegrationApi.V100.Docs;
using MELVANOR.Common.Journal;
using IllegalAccessException = XL.Base.WebHelpers.IntegrationApi.JsonRpc.IllegalAccessException;

namespace MELVANOR.Common.IntegrationApi.V100.Act
{
    /// <summary>
    /// Интеграцонное API
    /// </summary>
    public class ActApi
    {
        /// <summary>
        /// Сохранение акта
        /// </summary>
        public Dto.SaveActOutputDto SaveAct(ValidateObjectInputParams parameters)
        {
            // The user check comes before the ObjectId check, so an anonymous call with a bad id
            // is reported as unauthorized.
            if (parameters.CurrentUser == null)
            {
                throw new UnauthorizedAccessException("пользователь не авторизован");
            }

            // ObjectId is the act id here; zero or a negative value fails with the IllegalParams
            // code, unlike failed validation, which throws a plain Exception.
            if (parameters.ObjectId <= 0)
            {
                throw new InteractionApiException (ErrorCodes.IllegalParams, "код акта должен быть > 0" );
            }

            // Validate chooses its rules from parameters.OperationCode, not from this method, so
            // the request must carry one of the four codes listed there or a
            // NotImplementedException is thrown.
            var sum = Validate(parameters);

            // Only the overall flag is checked; the per-field results inside sum are not passed
            // back to the caller when it is false.
            if (!sum.TotalOk)
            {
                throw new Exception("Объект не прошёл валидацию");
            }

            // Results are looked up by form field name. Every .Value on a nullable below throws
            // InvalidOperationException when that field has no value, so validation must guarantee
            // those fields are filled.
            var res = sum.Results;


            XL.Base.Acts.ActTypes actType;
            // The integer in the ActType field is mapped onto the ActTypes enum, which decides
            // which checks and save rules apply.
            DtoUtils.TryParseEnum(res["ActType"].IntValue.Value, out actType);

            // Pre-save checks run before anything is written; a missing AutoId or ClientId is
            // passed as -1. The messages they return start the warning list.
            var retWarnMsgs = ActProcessor.ChecksOnSaveAct(
                actType, 
                res["AutoId"].LongValue ?? -1,
                res["ClientId"].LongValue ?? -1
                ).ToList();
            // The ContractType field is mapped the same way, onto the contract base type enum.
            MELVANOR.Common.Contracts.Base.XPContractBaseTypes ty;
            DtoUtils.TryParseEnum(res["ContractType"].IntValue.Value, out ty);

            // ContractId and AutoId are sent only when their field state is Ok, otherwise null.
            // Each "...Enabled" flag decides whether its companion value is sent at all: with
            // ddlBodyStateEnabled false, BodyStatus is null whatever ddlBodyState holds.
            // cbNewDamage is an integer, and only 1 gives true, so 0 or 2 both give false. The
            // expected client action arrives as JSON and is read with JsonDateFormatSettings.
            var p = new SaveActParamsContainer()
            {
                ActId = parameters.ObjectId,
                ActType = actType,
                ContractId = (res["ContractId"].State == XL.Validator.Validation.FieldValidStates.Ok) ? res["ContractId"].LongValue : null,
                ContractType = ty,
                AutoId = (res["AutoId"].State == XL.Validator.Validation.FieldValidStates.Ok) ? res["AutoId"].LongValue : null,
                Mileage = res["txtMilliage"].LongValue.Value,
                FuelCount = (res["txtFuelCountEnabled"].BoolValue.Value) ? res["txtFuelCount"].LongValue : null,
                BodyStatus = (res["ddlBodyStateEnabled"].BoolValue.Value) ? DtoUtils.ParseEnum<AutoCleanStatus>(res["ddlBodyState"].IntValue.Value): (AutoCleanStatus?)null,
                SalonStatus = (res["ddlSalonStateEnabled"].BoolValue.Value) ? DtoUtils.ParseEnum<AutoCleanStatus>(res["ddlSalonState"].IntValue.Value) : (AutoCleanStatus?)null,
                TruncStatus = (res["ddlTruncStateEnabled"].BoolValue.Value) ? DtoUtils.ParseEnum<AutoCleanStatus>(res["ddlTruncState"].IntValue.Value) : (AutoCleanStatus?)null,
                HasNewDamages = (res["cbNewDamageEnabled"].BoolValue.Value) ? (res["cbNewDamage"].IntValue.Value == 1) : (bool?)null,
                SetRepairState = (res["chbSetRepairStateEnabled"].BoolValue.Value) ? (res["chbSetRepairState"].BoolValue.Value) : (bool?)null,
                ResponsibleUserId = res["ddlUsersId"].LongValue.Value,
                ResponsibleUserName = res["ddlUsersFio"].Value,
                ClientTime = res["dateClientDate"].DateTimeValue.Value,
                ExpectedClientAction = res["infoExpectedClientAction"].Value.Deserialize<XL.Base.Dictionaries.SimpleEvent>(JsonDateFormatSettings),
                ReturnFilialId = res["ddlReturnedFilial"].LongValue.Value,
                ActSignState = DtoUtils.ParseEnum<ActSignState>(res["ddlActSignState"].IntValue.Value),
            };

            List<string> newWarnMsgs;
            // Saves the act and accepts it in one call, with the current user's ID and FIO as the
            // actor; warnings from the save come back through the out list.
            ActProcessor.SaveDraftAndAcceptAct(parameters.CurrentUser.ID, parameters.CurrentUser.FIO, p, out newWarnMsgs);

            // Check warnings come first and save warnings after them: one check warning plus two
            // save warnings returns an array of three in that order.
            retWarnMsgs.AddRange(newWarnMsgs);

            return new Dto.SaveActOutputDto()
            {
                WarningMessages = retWarnMsgs.ToArray()
            };
        }

        /// <summary>
        /// Сохранение черновика акта
        /// </summary>
        public Dto.SaveActOutputDto SaveDraftAct(ValidateObjectInputParams parameters)
        {
            // The same guards as SaveAct; the request's OperationCode must still be one that
            // Validate accepts.
            if (parameters.CurrentUser == null)
            {
                throw new UnauthorizedAccessException("пользователь не авторизован");
            }

            if (parameters.ObjectId <= 0)
            {
                throw new InteractionApiException(ErrorCodes.IllegalParams, "код акта должен быть > 0");
            }

            var sum = Validate(parameters);

            if (!sum.TotalOk)
            {
                throw new Exception("Объект не прошёл валидацию");
            }

            var res = sum.Results;


            XL.Base.Acts.ActTypes actType;
            DtoUtils.TryParseEnum(res["ActType"].IntValue.Value, out actType);

            var retWarnMsgs = ActProcessor.ChecksOnSaveAct(
                actType,
                res["AutoId"].LongValue ?? -1,
                res["ClientId"].LongValue ?? -1
                ).ToList();
            MELVANOR.Common.Contracts.Base.XPContractBaseTypes ty;
            DtoUtils.TryParseEnum(res["ContractType"].IntValue.Value, out ty);

            // This mapping is identical to the one in SaveAct, field by field; a change to the
            // form fields must be made in both places.
            var p = new SaveActParamsContainer()
            {
                ActId = parameters.ObjectId,
                ActType = actType,
                ContractId = (res["ContractId"].State == XL.Validator.Validation.FieldValidStates.Ok) ? res["ContractId"].LongValue : null,
                ContractType = ty,
                AutoId = (res["AutoId"].State == XL.Validator.Validation.FieldValidStates.Ok) ? res["AutoId"].LongValue : null,
                Mileage = res["txtMilliage"].LongValue.Value,
                FuelCount = (res["txtFuelCountEnabled"].BoolValue.Value) ? res["txtFuelCount"].LongValue : null,
                BodyStatus = (res["ddlBodyStateEnabled"].BoolValue.Value) ? DtoUtils.ParseEnum<AutoCleanStatus>(res["ddlBodyState"].IntValue.Value) : (AutoCleanStatus?)null,
                SalonStatus = (res["ddlSalonStateEnabled"].BoolValue.Value) ? DtoUtils.ParseEnum<AutoCleanStatus>(res["ddlSalonState"].IntValue.Value) : (AutoCleanStatus?)null,
                TruncStatus = (res["ddlTruncStateEnabled"].BoolValue.Value) ? DtoUtils.ParseEnum<AutoCleanStatus>(res["ddlTruncState"].IntValue.Value) : (AutoCleanStatus?)null,
                HasNewDamages = (res["cbNewDamageEnabled"].BoolValue.Value) ? (res["cbNewDamage"].IntValue.Value == 1) : (bool?)null,
                SetRepairState = (res["chbSetRepairStateEnabled"].BoolValue.Value) ? (res["chbSetRepairState"].BoolValue.Value) : (bool?)null,
                ResponsibleUserId = res["ddlUsersId"].LongValue.Value,
                ResponsibleUserName = res["ddlUsersFio"].Value,
                ClientTime = res["dateClientDate"].DateTimeValue.Value,
                ExpectedClientAction = res["infoExpectedClientAction"].Value.Deserialize<XL.Base.Dictionaries.SimpleEvent>(JsonDateFormatSettings),
                ReturnFilialId = res["ddlReturnedFilial"].LongValue.Value,
                ActSignState = DtoUtils.ParseEnum<ActSignState>(res["ddlActSignState"].IntValue.Value),
            };

            List<string> newWarnMsgs;
            // This is the only step that differs from SaveAct: the act is saved as a draft and not
            // accepted.
            ActProcessor.SaveDraftAct(parameters.CurrentUser.ID, parameters.CurrentUser.FIO, p, out newWarnMsgs);

            retWarnMsgs.AddRange(newWarnMsgs);

            return new Dto.SaveActOutputDto()
            {
                WarningMessages = retWarnMsgs.ToArray()
            };
        }

        /// <summary>
        /// Очистка акта
        /// </summary>
        public VoidRequestParams ClearAct(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null)
            {
                throw new UnauthorizedAccessException("пользователь не авторизован");
            }

            if (parameters.ObjectId <= 0)
            {
                throw new InteractionApiException (ErrorCodes.IllegalParams, "код акта должен быть > 0" );
            }

            // ClearAct still needs the full validation to pass, although it only reads ContractId
            // from the results.
            var sum = Validate(parameters);

            if (!sum.TotalOk)
            {
                throw new Exception("Объект не прошёл валидацию");
            }

            var res = sum.Results;
            // When the ContractId field is not in the Ok state, -1 is passed in place of a
            // contract id.
            var contractId = (res["ContractId"].State == XL.Validator.Validation.FieldValidStates.Ok) ? res["ContractId"].LongValue.Value : -1;

            ActProcessor.ClearAct(parameters.CurrentUser.ID, parameters.CurrentUser.FIO, parameters.ObjectId, contractId);

            // An empty VoidRequestParams is the reply when the operation returns no data.
            return new VoidRequestParams();
        }

        /// <summary>
        /// Создание акта периодического осмотра ТС, переданного клиенту
        /// </summary>
        public string CreatePeriodicAct(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null)
            {
                throw new UnauthorizedAccessException("пользователь не авторизован");
            }

            // Here ObjectId is a contract id, not an act id.
            if (parameters.ObjectId <= 0)
            {
                throw new InteractionApiException(ErrorCodes.IllegalParams, "код договора должен быть > 0");
            }

            BaseXPContract contract = new BaseXPContractItemsFactory().GetById(parameters.ObjectId);

            // A periodic act is allowed only while the contract is in the TransferToClient state;
            // every other state is rejected before any transaction starts.
            if (contract.ProkatContractState != XPContractStates.TransferToClient)
            {
                throw new Exception("Создать акт можно только для ТС переданного клиенту");
            }

            var retval = "";
            // The act is created inside the transaction t; retval is captured by the lambda and
            // read once InTransaction returns.
            TransactionHelper.InTransaction(t =>
                {
                    // Contract, client, vehicle and branch data are copied from the loaded
                    // contract. The contract type is always Regular, and the act time is the
                    // server's local DateTime.Now.
                    var act1 = new XPActItemsFactory()
                                   .CreateAct(
                                       ActTypes.PeriodicExamination,
                                       contract.ID,
                                       contract.StringNumber,
                                       XPContractBaseTypes.Regular,
                                       contract.ClientId,
                                       contract.ClientFIO,
                                       contract.AutoId,                                      
                                       contract.AutoTitle,
                                       DateTime.Now,
                                       contract.FilialId,
                                       t) ?? throw new Exception("Не удалось создать акт периодического осмотра");
                    // The new act's ItemID is returned as a string.
                    retval = act1.ItemID.ToString();
                });

            return retval;
        }

        /// <summary>
        /// Создание акта подготовки ТС к передаче клиенту.
        /// </summary>
        public string CreatePrepareAct(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null)
            {
                throw new UnauthorizedAccessException("пользователь не авторизован");
            }

            if (parameters.ObjectId <= 0)
            {
                // Here ObjectId is a vehicle id.
                throw new InteractionApiException(ErrorCodes.IllegalParams, "код авто должен быть > 0");
            }

            // The cast throws InvalidCastException if the factory returns an object that is not an
            // XPAuto.
            XPAuto auto = (XPAuto)new VehicleItemsFactory().GetById(parameters.ObjectId);

            // A positive CurrentDogovorId means the vehicle is on a contract, so a preparation act
            // is refused.
            if (auto.CurrentDogovorId > 0)
            {
                throw new Exception("Для ТС задан договор. Создать акт подготовки можно только для ТС не переданного клиенту");
            }

            // The last closed contract only supplies reference data; the null-conditional uses
            // below allow it to be null.
            BaseXPContract lastContract = new BaseXPContractItemsFactory().GetById(auto.LastClosedContractId);
            
            var retval = "";
            TransactionHelper.InTransaction(t =>
            {
                // With no last contract, the contract and client ids become 0 and the number and
                // name become empty strings. Vehicle id and title always come from the vehicle
                // itself.
                var act1 = new XPActItemsFactory()
                               .CreateAct(
                                   ActTypes.PreParationToRelease,
                                   lastContract?.ID ?? 0,
                                   lastContract?.StringNumber ?? "",
                                   XPContractBaseTypes.Regular,
                                   lastContract?.ClientId ?? 0,
                                   lastContract?.ClientFIO ?? "",
                                   auto.ItemID,
                                   auto.TitleSt,
                                   DateTime.Now,
                                   lastContract?.FilialId ?? 0,
                                   t) ?? throw new Exception("Не удалось создать акт подготовки");
                retval = act1.ItemID.ToString();
            });

            return retval;
        }

        /// <summary>
        /// Сохранение акта подготовки ТС к передаче клиенту.
        /// </summary>
        public VoidRequestParams SavePrepareAct(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null)
            {
                throw new UnauthorizedAccessException("пользователь не авторизован");
            }

            if (parameters.ObjectId <= 0)
            {
                throw new InteractionApiException(ErrorCodes.IllegalParams, "код акта должен быть > 0");
            }

            // Validation follows the "ActApi.SavePrepareAct" rules when the request carries that
            // code.
            var sum = Validate(parameters);

            if (!sum.TotalOk)
            {
                throw new Exception("Объект не прошёл валидацию");
            }

            var res = sum.Results;
            
            // Reads fewer fields than SaveAct: the date comes from dateFactDate, and the
            // preparation steps are deserialized from the stepsPanel_Groups JSON into a list of
            // FieldGroup.
            var p = new SavePrepareActParamsContainer()
            {
                ActId = parameters.ObjectId,
                AutoId = res["AutoId"].LongValue.Value,
                ResponsibleUserId = res["ddlUsersId"].LongValue.Value,
                ResponsibleUserName = res["ddlUsersFio"].Value,
                ClientTime = res["dateFactDate"].DateTimeValue.Value,
                ReturnFilialId = res["ddlReturnedFilial"].LongValue.Value,
                Steps = res["stepsPanel_Groups"].Value.Deserialize<List<FieldGroup>>(JsonDateFormatSettings),
            };

            // No warnings come back from this save, so the reply is empty.
            ActProcessor.SavePrepareAct(parameters.CurrentUser.ID, parameters.CurrentUser.FIO, p);

            return new VoidRequestParams();
        }

        /// <summary>
        /// Удаление акта
        /// </summary>
        public VoidRequestParams DeleteAct(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null)
            {
                throw new UnauthorizedAccessException("пользователь не авторизован");
            }

            // DeleteAct skips Validate, so its OperationCode is never checked; it is listed among
            // the operations without a validation processor.
            if (parameters.ObjectId <= 0)
            {
                throw new InteractionApiException(ErrorCodes.IllegalParams, "код акта должен быть > 0");
            }

            // The act is loaded by id and its underlying DBItem is deleted; a false result becomes
            // an exception.
            bool del = CoreValues.DeleteCoreItem(new XPActItemsFactory().GetById(parameters.ObjectId).DBItem);
            if (!del)
            {
                throw new Exception("ошибка удаления акта осмотра");
            }

            return new VoidRequestParams();
        }

        /// <summary>
        /// Валидация входных параметров
        /// </summary>
        public XL.Validator.Validation.ValidationSummary Validate(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null)
            {
                throw new UnauthorizedAccessException("пользователь не авторизован");
            }

            // Vals holds the raw field values; when it is null, ArgumentNullException is thrown
            // with "Vals" as the parameter name.
            if (parameters.Vals == null)
            {
                throw new ArgumentNullException("Vals", "Входные значения полей не заданы");
            }

            // Each of the four accepted codes is routed to a new ActProcessor, which receives the
            // code and so can apply the rules of that operation. Any other code, including the
            // three in GetVoidValidationProcessors, throws NotImplementedException with the code
            // in the message. This switch must match GetValidationProcessors.
            switch (parameters.OperationCode)
            {
                case "ActApi.SaveAct":
                case "ActApi.SaveDraftAct":
                case "ActApi.ClearAct":
                case "ActApi.SavePrepareAct":
                    return new ActProcessor().Validate(parameters.OperationCode, parameters.Vals);
                default:
                    throw new NotImplementedException("Не найдена реализация для проверки: " + parameters.OperationCode);
            }
        }

        #region аттрибутное обозначение обработчиков

        /// <summary>
        /// Возвращает список обработчиков методов
        /// Используется автогенератером API для списка обработчиков
        /// </summary>
        public static List<Tuple<string, string, Type>> GetValidationProcessors()
        {
            // Each tuple holds the operation code twice plus the processor type; the set must stay
            // equal to the codes handled by the switch in Validate.
            return new List<Tuple<string, string, Type>>
                   {
                       Tuple.Create("ActApi.SaveAct", "ActApi.SaveAct", typeof(ActProcessor)),
                       Tuple.Create("ActApi.SaveDraftAct", "ActApi.SaveDraftAct", typeof(ActProcessor)),
                       Tuple.Create("ActApi.ClearAct", "ActApi.ClearAct", typeof(ActProcessor)),
                       Tuple.Create("ActApi.SavePrepareAct", "ActApi.SavePrepareAct", typeof(ActProcessor)),
                   };
        }


        /// <summary>
        /// Возвращает список методов с параметрами, но без обработчиков
        /// Используется автогенератером API
        /// </summary>
        public static List<string> GetVoidValidationProcessors()
        {
            // These three operations take parameters but never call Validate, so they need no
            // processor type.
            return new List<string>
                   {
                       "ActApi.DeleteAct",
                       "ActApi.CreatePeriodicAct",
                       "ActApi.CreatePrepareAct"
                   };
        }

        #endregion

    }
}
