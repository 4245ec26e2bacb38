/*
 * Exposes contract operations (extend, close, cancel a close, update, archive, set expected client
 * action, change client, set client comment, save) as integration API entry points over
 * XPContractProcessors. Every entry point except CancelClosedContract first calls Validate, which
 * dispatches on parameters.OperationCode to XPContractProcessors.Validate. It then reads typed
 * values out of the returned ValidationSummary by key and hands them to a static
 * XPContractProcessors method. Four entry points send a client notification after the main work; a
 * failure there is caught and returned as warning text instead of an error. The codes in
 * Validate's switch and in GetValidationProcessors must stay in step.
 */
using A2.Libs;
using Atis.KORM;
using System;
using System.Collections.Generic;
using XL.Base.AddServices;
using XL.Base.Classes;
using XL.Base.Clients;
using XL.Base.Common.Core;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Transactions;
using XL.Base.Common.Utils.Exceptions;
using XL.Base.Common.Utils.Json;
using static XL.Base.Config;
using XL.Base.Contracts;
using XL.Base.Metrics.Periods;
using XL.Base.Users;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Dto.Params;
using XL.Validator.Validation;
using MELVANOR.Common.ClientNotifications;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Contracts.Processor;
using MELVANOR.Common.Contracts.Processor.Money;
using MELVANOR.Common.IntegrationApi.V100.Dto;
using MELVANOR.Common.Money;
using MELVANOR.Common.Tarifs;

namespace MELVANOR.Common.IntegrationApi.V100.Contracts
{
    /// <summary>
    /// Holds no fields, so each call works only from the ValidateObjectInputParams it is given.
    /// </summary>
    public class XPContractApi
    {
        /// <summary>
        /// Extends contract ObjectId over the dateReservedBegin..dateReservedEnd period taken from
        /// the validation results. Returns the created operation's id together with any
        /// notification warning.
        /// </summary>
        public ExtendContractOutputDto ExtendContract(ValidateObjectInputParams parameters)
        {
            // The user check runs before the id check, so an anonymous call with id 0 gets
            // UnauthorizedAccessException rather than the parameter error; the same order holds in
            // every entry point.
            if (parameters.CurrentUser == null) throw new UnauthorizedAccessException("пользователь не авторизован");
            if (parameters.ObjectId <= 0) throw new InteractionApiException(ErrorCodes.METHOD_PARAMETR_TYPE_ERROR, "код договора должен быть > 0");

            // Validate dispatches on parameters.OperationCode, not on this method's name, so the
            // result keys read below are those produced for whatever code the caller sent; nothing
            // here checks that it is XPContractApi.ExtendContract.
            var summary = Validate(parameters);   
            if (!summary.TotalOk) throw new Exception("Объект не прошёл валидацию");

            // Values read with .Value throw InvalidOperationException when the result is null, so
            // these fields must be filled by validation even when TotalOk is true.
            var dateFrom = summary.Results["dateReservedBegin"].DateTimeValue.Value;
            var dateTo = summary.Results["dateReservedEnd"].DateTimeValue.Value;

            var externalDiscount = summary.Results["txtExternalDiscount"].LongValue.Value;
            var ignoreOperationExchange = summary.Results["ignoreOperationExchange"].BoolValue.Value;

            var needResetNotSyncDeliveries = summary.Results["needResetNotSyncDeliveries"].BoolValue.Value;

            // CalcResult, ctrlAddServices and tarifDto arrive as JSON strings in the results and
            // are deserialized with the shared JsonDateFormatSettings from Config.
            var calcResult = summary.Results["CalcResult"].StringValue.Deserialize<RentCalculatorResult>(JsonDateFormatSettings);
            var ctrlAddServices = summary.Results["ctrlAddServices"].StringValue.Deserialize<List<ServicePriceItem>>(JsonDateFormatSettings);
            var tarifDto = summary.Results["tarifDto"].StringValue.Deserialize<TarifDto>(JsonDateFormatSettings);

            // Declared outside the lambda so that the transaction body can assign them and the
            // code after the transaction can read the operation id and the new contract.
            XL.Base.Operations.Operation operation = null;
            XPContract newContract = null;
            XL.Base.Common.Transactions.TransactionHelper.InTransaction(t =>
            {
                operation = XPContractProcessors.ExtendContract(
                    parameters.CurrentUser.ID,
                    parameters.CurrentUser.FIO,
                    ignoreOperationExchange,
                    parameters.ObjectId,
                    calcResult, ctrlAddServices,
                    dateFrom, dateTo, externalDiscount,
                    needResetNotSyncDeliveries,
                    tarifDto, t,
                    out newContract);
            });

            string warningMessage = "";
            Exception ex;
            // Runs after InTransaction has returned, for the contract handed back through the out
            // parameter. TryCallDefault returns any exception in ex instead of throwing, so a
            // failed send cannot affect the completed extension call and is only reported.
            ExceptionsEater.TryCallDefault(()=> ClientNotificationsFactory.Send(parameters.CurrentUser.ID, parameters.CurrentUser.FIO, newContract, newContract.FromFilial, ClientNotificationOperationsTypes.Prolongation), out ex);
            if (ex != null)
            {
                // Example: if sending throws with Message "timeout", the caller gets OperationId
                // plus a WarningMessageText ending in ": timeout". An empty string means the send
                // raised nothing.
                warningMessage = "Договор был успешно продлен, но при отправке уведомления клиенту произошли ошибки: " + ex.Message;
            }

            return new ExtendContractOutputDto
            {
                OperationId = operation.Id,
                WarningMessageText = warningMessage
            };
        }

        /// <summary>
        /// Closes contract ObjectId by packing validated amounts, comments and recalculation data
        /// into a CloseContractContainer for XPContractProcessors.CloseContract, then notifies the
        /// client. Returns only the warning text.
        /// </summary>
        public CloseContractOutputDto CloseContract(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null) throw new UnauthorizedAccessException("пользователь не авторизован");
            if (parameters.ObjectId <= 0) throw new InteractionApiException(ErrorCodes.METHOD_PARAMETR_TYPE_ERROR, "код договора должен быть > 0");

            var summary = Validate(parameters);
            if (!summary.TotalOk) throw new Exception("Объект не прошёл валидацию");

            // Optional values fall back through ??. For example, a missing chbNonAutoCalc gives
            // createRecalcOperations false, and an empty txtUpBaseSum gives UpBaseSum 0, so the
            // container always carries numbers and flags; the two JSON fields are deserialized as
            // in ExtendContract.
            var container = new CloseContractContainer
            {
                UserId = parameters.CurrentUser.ID,
                UserName = parameters.CurrentUser.FIO,
                ContractId = parameters.ObjectId,

                createRecalcOperations = summary.Results["chbNonAutoCalc"].BoolValue ?? false,

                UpBaseSum = summary.Results["txtUpBaseSum"].DoubleValue ?? 0,
                txtUpBaseSumComment = summary.Results["txtUpBaseSumComment"].StringValue,

                UpAddServicesSum = summary.Results["txtUpAddServicesSum"].DoubleValue ?? 0,
                Summ_AddServices = summary.Results["txtAddServicesSum"].DoubleValue ?? 0,
                txtUpAddServicesSumComment = summary.Results["txtUpAddServicesSumComment"].StringValue,

                Summ_Result = summary.Results["infoResultSumm"].DoubleValue ?? 0,

                _deltaIntervalString = summary.Results["_deltaIntervalString"].StringValue,
                _closedMilleageLimit = summary.Results["_closedMilleageLimit"].LongValue ?? 0,
                _recalcResult = summary.Results["_recalcResult"].StringValue.Deserialize<RentCalculatorResult>(JsonDateFormatSettings),
                ctrlAddServices = summary.Results["ctrlAddServices"].StringValue.Deserialize<List<ServicePriceItem>>(JsonDateFormatSettings)
            };

            // No InTransaction wrapper is used here, unlike ExtendContract and MoveToArchiv; the
            // container carries no transaction object.
            XPContractProcessors.CloseContract(container);

            string warningMessage = "";
            Exception ex;
            ExceptionsEater.TryCallDefault(() =>
            {
                // The contract is reloaded by id inside the swallowed block, so a failed load is
                // reported through the warning text just like a failed send.
                var contract = new XPContractItemsFactory().GetById(parameters.ObjectId);
                ClientNotificationsFactory.Send(parameters.CurrentUser.ID, parameters.CurrentUser.FIO, contract, contract.FromFilial, ClientNotificationOperationsTypes.CloseContract);
            }, out ex);
            if (ex != null)
            {
                warningMessage = "Договор был успешно закрыт, но при отправке уведомления клиенту произошли ошибки: " + ex.Message;
            }

            return new CloseContractOutputDto
            {
                WarningMessageText = warningMessage
            };
        }

        /// <summary>
        /// Cancels an earlier close of contract ObjectId without calling Validate; its code is
        /// listed in GetVoidValidationProcessors rather than in GetValidationProcessors. Returns an
        /// empty VoidRequestParams.
        /// </summary>
        public VoidRequestParams CancelClosedContract(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null) throw new UnauthorizedAccessException("пользователь не авторизован");
            if (parameters.ObjectId <= 0) throw new InteractionApiException(ErrorCodes.METHOD_PARAMETR_TYPE_ERROR, "код договора должен быть > 0");

            XPContractProcessors.CancelClosedContract(parameters.ObjectId);
            return new VoidRequestParams();
        }

        /// <summary>
        /// Updates contract ObjectId from validated form fields passed positionally to
        /// XPContractProcessors.UpdateContract. Many neighbouring arguments share a type (ten
        /// string attributes, several bools), so a swapped pair would still compile; the order must
        /// match that signature exactly.
        /// </summary>
        public VoidRequestParams UpdateContract(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null) throw new UnauthorizedAccessException("пользователь не авторизован");
            if (parameters.ObjectId <= 0) throw new InteractionApiException(ErrorCodes.METHOD_PARAMETR_TYPE_ERROR, "код договора должен быть > 0");

            var summary = Validate(parameters);
            if (!summary.TotalOk) throw new Exception("Объект не прошёл валидацию");

            var BeginDate = summary.Results["infoDates_StartDate"].DateTimeValue.Value;
            var EndDate = summary.Results["infoDates_EndDate"].DateTimeValue.Value;
            // Fields read with .Value (the dates, the flags and the ddl values) must be present,
            // while those read with ?? default to 0, 0.0 or 0.0M.
            var needResetNotSyncDeliveries = summary.Results["needResetNotSyncDeliveries"].BoolValue.Value;       

            var RentWithBuyCountMonth = summary.Results["txtRentWithBuyCountMonth"].LongValue ?? 0;
            var txtRentWithBuyTotalContractSum = summary.Results["txtRentWithBuyTotalContractSum"].DecimalValue ?? 0.0M;
            var txtInformPhoneNumber = summary.Results["txtInformPhoneNumber"].StringValue;
            var txtReturnDepositDaysCount = summary.Results["txtReturnDepositDaysCount"].LongValue ?? 0;
            var txtZalogSumm = summary.Results["txtZalogSumm"].DoubleValue ?? 0.0;
            // The long is cast straight to TimeSpanPeriodType, and C# does not check that the
            // number is a defined member. For example, 2 becomes (TimeSpanPeriodType)2 whether or
            // not such a member exists.
            var ddlSpliPeriodType = (TimeSpanPeriodType)summary.Results["ddlSpliPeriodType"].LongValue.Value;
            var chbAutoPayment = summary.Results["chbAutoPayment"].BoolValue.Value;
            var chbAutomaticVehicleDisable = summary.Results["chbAutomaticVehicleDisable"].BoolValue.Value;
            var checkBox1 = summary.Results["checkBox1"].BoolValue.Value;
            var ddlContractMethodOfUse = summary.Results["ddlContractMethodOfUse"].StringValue;
            var txtAttr1 = summary.Results["txtAttr1"].StringValue;
            var txtAttr2 = summary.Results["txtAttr2"].StringValue;
            var txtAttr3 = summary.Results["txtAttr3"].StringValue;
            var txtAttr4 = summary.Results["txtAttr4"].StringValue;
            var txtAttr5 = summary.Results["txtAttr5"].StringValue;
            var txtAttr6 = summary.Results["txtAttr6"].StringValue;
            var txtAttr7 = summary.Results["txtAttr7"].StringValue;
            var txtAttr8 = summary.Results["txtAttr8"].StringValue;
            var txtAttr9 = summary.Results["txtAttr9"].StringValue;
            var txtAttr10 = summary.Results["txtAttr10"].StringValue;
            var ddlTarifs = summary.Results["ddlTarifs"].DeserializeValue<TarifDto>();
            var ddlReturnedFilial = summary.Results["ddlReturnedFilial"].LongValue.Value;
            // The ctrlReturnAddress_Checked flag is stored in chbReturnDeposit and passed in that
            // slot, next to the address deserialized from ctrlReturnAddress_AddressInfo.
            var chbReturnDeposit = summary.Results["ctrlReturnAddress_Checked"].BoolValue.Value;
            var ctrlReturnAddress = summary.Results["ctrlReturnAddress_AddressInfo"].DeserializeValue<Address>();
            // The explicit cast succeeds for a List<long> or null and throws InvalidCastException
            // for any other runtime type held in LstLongValue.
            var txtDriversCollection = (List<long>)summary.Results["driversCollection"].LstLongValue;

            var ddlUsingTerritory = summary.Results["ddlUsingTerritory"].DeserializeValue<Dictionary<string, string>>();
            var ddlCompanies = summary.Results["ddlCompanies"].LongValue.Value;

            XPContractProcessors.UpdateContract(
                parameters.CurrentUser,
                parameters.ObjectId,
                BeginDate, EndDate, needResetNotSyncDeliveries, RentWithBuyCountMonth, txtRentWithBuyTotalContractSum, txtInformPhoneNumber, txtReturnDepositDaysCount,
                txtZalogSumm, ddlSpliPeriodType, chbAutoPayment, chbAutomaticVehicleDisable, checkBox1, ddlContractMethodOfUse, txtAttr1, txtAttr2, txtAttr3, txtAttr4,
                txtAttr5, txtAttr6, txtAttr7, txtAttr8, txtAttr9, txtAttr10, ddlTarifs, ddlReturnedFilial, chbReturnDeposit, ctrlReturnAddress, txtDriversCollection,
                ddlUsingTerritory, ddlCompanies);

            return new VoidRequestParams();
        }

        /// <summary>
        /// Archives contract ObjectId with the user's comment and removes its partner calculations,
        /// all within one transaction. It then pushes the contract to external services and sends a
        /// CancelContract notification, returning the warning text in a CloseContractOutputDto.
        /// </summary>
        public CloseContractOutputDto MoveToArchiv(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null) throw new UnauthorizedAccessException("пользователь не авторизован");
            if (parameters.ObjectId <= 0) throw new InteractionApiException(ErrorCodes.METHOD_PARAMETR_TYPE_ERROR, "код договора должен быть > 0");

            var summary = Validate(parameters);
            if (!summary.TotalOk) throw new Exception("Объект не прошёл валидацию");

            var comment = summary.Results["userComment"].StringValue;

            XPContract contract = null;
            XL.Base.Common.Transactions.TransactionHelper.InTransaction(t =>
            {
                // Loaded with the transaction t so the read and the archive changes share one
                // transaction. A missing contract throws before either processor call in this
                // block runs.
                contract = new XPContractItemsFactory().GetById(parameters.ObjectId, t);
                if (contract == null) throw new Exception("переданный договор не найден");

                // The filial is the current user's filial, not the contract's FromFilial; its ID
                // and Title are what the archive step records.
                var filial = new XL.Base.Filials.Filial(parameters.CurrentUser.GetUserFilial());

                XPContractProcessors.MoveToArchiv(
                    parameters.CurrentUser.ID,
                    parameters.CurrentUser.FIO,
                    filial.ID,
                    filial.Title,
                    contract, contract.Client,
                    comment, t);

                // Runs in the same transaction after the archive step, for contract.ID with a
                // literal true flag.
                PartnerRemoveCalculationsBySheme.Execute(parameters.CurrentUser.ID, parameters.CurrentUser.FIO, contract.ID, true, t);
            });

            // Runs after the transaction block and is not wrapped in ExceptionsEater. An exception
            // here reaches the caller, and the notification below is then not sent.
            ContractsHelper.SendObjectToExternalServices(contract, contract.Client);

            string warningMessage = "";
            Exception ex;
            ExceptionsEater.TryCallDefault(() =>
                ClientNotificationsFactory.Send(parameters.CurrentUser.ID, parameters.CurrentUser.FIO, contract, contract.FromFilial, ClientNotificationOperationsTypes.CancelContract), out ex);
            if (ex != null)
            {
                warningMessage = "Договор был успешно отменен, но при отправке уведомления клиенту произошли ошибки: " + ex.Message;
            }

            return new CloseContractOutputDto
            {
                WarningMessageText = warningMessage
            };
        }

        /// <summary>
        /// Stores an expected client action for contract ObjectId. The SimpleEvent is deserialized
        /// from the raw Value of infoExpectedClientAction, not from StringValue as the other JSON
        /// fields are.
        /// </summary>
        public VoidRequestParams SetExpectedClientAction(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null) throw new UnauthorizedAccessException("пользователь не авторизован");
            if (parameters.ObjectId <= 0) throw new InteractionApiException(ErrorCodes.METHOD_PARAMETR_TYPE_ERROR, "код договора должен быть > 0");

            var summary = Validate(parameters);
            if (!summary.TotalOk) throw new Exception("Объект не прошёл валидацию");

            var se = summary.Results["infoExpectedClientAction"].Value.Deserialize<XL.Base.Dictionaries.SimpleEvent>(JsonDateFormatSettings);

            XPContractProcessors.SetExpectedClientAction(
                parameters.CurrentUser.ID,
                parameters.CurrentUser.FIO,
                parameters.ObjectId,
                se);

            return new VoidRequestParams();
        }

        /// <summary>
        /// Replaces the client of contract ObjectId with the clientId from validation; clientId is
        /// read with .Value, so it must be present.
        /// </summary>
        public VoidRequestParams ChangeClient(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null) throw new UnauthorizedAccessException("пользователь не авторизован");
            if (parameters.ObjectId <= 0) throw new InteractionApiException(ErrorCodes.METHOD_PARAMETR_TYPE_ERROR, "код договора должен быть > 0");

            var summary = Validate(parameters);
            if (!summary.TotalOk) throw new Exception("Объект не прошёл валидацию");

            var newClientId = summary.Results["clientId"].LongValue.Value;

            XPContractProcessors.ChangeClientInContract(
                parameters.CurrentUser.ID,
                parameters.CurrentUser.FIO,
                parameters.ObjectId,
                newClientId);

            return new VoidRequestParams();
        }

        /// <summary>
        /// Writes txtClientComment into the contract's ClientPrimaryComment inside one transaction,
        /// without going through XPContractProcessors.
        /// </summary>
        public VoidRequestParams SetClientComment(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null) throw new UnauthorizedAccessException("пользователь не авторизован");
            if (parameters.ObjectId <= 0) throw new InteractionApiException(ErrorCodes.METHOD_PARAMETR_TYPE_ERROR, "код договора должен быть > 0");

            var summary = Validate(parameters);
            if (!summary.TotalOk) throw new Exception("Объект не прошёл валидацию");

            var comment = summary.Results["txtClientComment"].StringValue;

            XL.Base.Common.Transactions.TransactionHelper.InTransaction(t =>
            {
                // Uses the base ContractItemsFactory from XL.Base.Dogovors rather than
                // XPContractItemsFactory, and loads within t so that the read and the update share
                // the transaction.
                var dog = new XL.Base.Dogovors.ContractItemsFactory().GetById(parameters.ObjectId, t);
                // The comment is assigned exactly as received, null included.
                dog.ClientPrimaryComment = comment;
                // Update signals failure by returning false; the explicit throw turns that into an
                // exception leaving the InTransaction lambda.
                if (!dog.DBItem.Update(t)) throw new Exception("ошибка сохранения договора");
            });

            return new VoidRequestParams();
        }

        /// <summary>
        /// Saves contract ObjectId from validated fields through XPContractProcessors.SaveContract,
        /// sends an OpenContract notification, and returns the saved contract's identity with any
        /// warning in StringParamValue. Unlike the other entry points, ObjectId is not checked to
        /// be positive here, so 0 reaches Validate and the processor unchanged.
        /// </summary>
        public ExtendBaseObjectDto SaveContract(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null) throw new UnauthorizedAccessException("пользователь не авторизован");

            var summary = Validate(parameters);
            if (!summary.TotalOk) throw new Exception("Объект не прошёл валидацию");

            var Client = summary.Results["infoClient_Client"].LongValue.Value;
            var Request = summary.Results["Request"].LongValue.Value;
            var BeginDate = summary.Results["infoDates_StartDate"].DateTimeValue.Value;
            var EndDate = summary.Results["infoDates_EndDate"].DateTimeValue.Value;
            var ddlFromFilial = summary.Results["ddlFromFilial"].LongValue.Value;
            var ddlReturnedFilial = summary.Results["ddlReturnedFilial"].LongValue.Value;
            // A null promo code becomes "" before it is passed on.
            var ctrlPromoCode1 = summary.Results["ctrlPromoCode1"].StringValue ?? "";
            var ddlCompanies = summary.Results["ddlCompanies"].LongValue.Value;
            var chbCustomBasePrice = summary.Results["chbCustomBasePrice"].BoolValue.Value;
            var chbCustomCurrentPrice = summary.Results["chbCustomCurrentPrice"].BoolValue.Value;
            var txtRentWithBuyCountMonth = summary.Results["txtRentWithBuyCountMonth"].LongValue ?? 0;
            var txtRentWithBuyTotalContractSum = summary.Results["txtRentWithBuyTotalContractSum"].DecimalValue ?? 0.0M;
            var txtInformPhoneNumber = summary.Results["txtInformPhoneNumber"].StringValue;
            var txtCurrentCalculatedBonusPercent = summary.Results["txtCurrentCalculatedBonusPercent"].DecimalValue ?? 0.0M;
            // A missing date defaults to DateTime2.MinSystemDate rather than null, matching the 0
            // percent default read just above.
            var txtCurrentCalculatedBonusPercentBeforeDate = summary.Results["txtCurrentCalculatedBonusPercentBeforeDate"].DateTimeValue ?? DateTime2.MinSystemDate;
            var dogNumber = summary.Results["infoDogNumber"].StringValue;
            var VehicleId = summary.Results["infoAuto"].LongValue.Value;
            var ddlContractMethodOfUse = summary.Results["ddlContractMethodOfUse"].StringValue;
            var infoClient_CurrentSignInfo = summary.Results["infoClient_CurrentSignInfo"].DeserializeValue<ContractSignInfoDto>();
            var txtAttr1 = summary.Results["txtAttr1"].StringValue;
            var txtAttr2 = summary.Results["txtAttr2"].StringValue;
            var txtAttr3 = summary.Results["txtAttr3"].StringValue;
            var txtAttr4 = summary.Results["txtAttr4"].StringValue;
            var txtAttr5 = summary.Results["txtAttr5"].StringValue;
            var txtAttr6 = summary.Results["txtAttr6"].StringValue;
            var txtAttr7 = summary.Results["txtAttr7"].StringValue;
            var txtAttr8 = summary.Results["txtAttr8"].StringValue;
            var txtAttr9 = summary.Results["txtAttr9"].StringValue;
            var txtAttr10 = summary.Results["txtAttr10"].StringValue;
            var checkBox1 = summary.Results["checkBox1"].BoolValue.Value;
            var chbAutomaticVehicleDisable = summary.Results["chbAutomaticVehicleDisable"].BoolValue.Value;
            var chbAutoPayment = summary.Results["chbAutoPayment"].BoolValue.Value;
            var ddlPartnerShemeTypes = (XL.Base.Money.PartnerShemeTypes)summary.Results["ddlPartnerShemeTypes"].LongValue.Value;
            var ddlPartnerPeriodTypes = (XL.Base.Money.PartnerPeriodTypes)summary.Results["ddlPartnerPeriodTypes"].LongValue.Value;
            // Only this lookup uses ?. on the result entry, so a null entry yields 0.0M here. The
            // other lookups dereference their entry directly.
            var txtPartnerShemeValue = summary.Results["txtPartnerShemeValue"]?.DecimalValue ?? 0.0M;
            var txtPartnerShemeValue2 = summary.Results["txtPartnerShemeValue2"].DecimalValue ?? 0.0M;
            var txtPartnerShemePaymentReceiver = summary.Results["txtPartnerShemePaymentReceiver"].StringValue;
            var txtReturnDepositDaysCount = summary.Results["txtReturnDepositDaysCount"].LongValue ?? 0;
            var ddlTarifs = summary.Results["ddlTarifs"].DeserializeValue<TarifDto>();
            var chbDeliveryAddress = summary.Results["ctrlDeliveryAddress_Checked"].BoolValue.Value;
            var ctrlDeliveryAddress = summary.Results["ctrlDeliveryAddress_AddressInfo"].DeserializeValue<Address>();
            var chbReturnAddress = summary.Results["ctrlReturnAddress_Checked"].BoolValue.Value;
            var ctrlReturnAddress = summary.Results["ctrlReturnAddress_AddressInfo"].DeserializeValue<Address>();
            var SourceId = summary.Results["ddlSources"].LongValue.Value;
            var ddlSpliPeriodType = (TimeSpanPeriodType)summary.Results["ddlSpliPeriodType"].LongValue.Value;
            var txtZalogSumm = summary.Results["txtZalogSumm"].DoubleValue ?? 0.0;
            var txtExternalDiscount = summary.Results["txtExternalDiscount"].LongValue ?? 0;
            var txtCOntractPlannedBonus = summary.Results["txtCOntractPlannedBonus"].DecimalValue ?? 0.0M;
            var ddlUsingTerritory = summary.Results["ddlUsingTerritory"].DeserializeValue<Dictionary<string, string>>();
            var CalcResult = summary.Results["CalcResult"].DeserializeValue<RentCalculatorResult>();
            var txtAddDriversCollection = (List<long>)summary.Results["lstAddDrivers"].LstLongValue;
            var needResetNotSyncDeliveries = summary.Results["needResetNotSyncDeliveries"].BoolValue.Value;

            var txtTransferCountDays = summary.Results["txtTransferCountDays"].IntValue ?? 0;
            // Deserialized as List<ServicePriceItemDto>, whereas ExtendContract and CloseContract
            // read the same key as List<ServicePriceItem>.
            var ctrlAddServices = summary.Results["ctrlAddServices"].DeserializeValue<List<ServicePriceItemDto>>();
      
            // The arguments are positional and many share a type (the attribute strings, the
            // bools, the decimals), so their order must match the processor's signature exactly.
            // The returned contract is what the notification and the result below use.
            var contract = XPContractProcessors.SaveContract(
                parameters.CurrentUser, parameters.ObjectId,
                Client, Request, BeginDate, EndDate, ddlFromFilial, ddlReturnedFilial, ctrlPromoCode1, ddlCompanies,
                chbCustomBasePrice, chbCustomCurrentPrice, txtRentWithBuyCountMonth, txtRentWithBuyTotalContractSum, txtInformPhoneNumber, txtCurrentCalculatedBonusPercent,
                txtCurrentCalculatedBonusPercentBeforeDate, dogNumber, VehicleId, ddlContractMethodOfUse, infoClient_CurrentSignInfo, txtAttr1, txtAttr2, txtAttr3, txtAttr4, txtAttr5, 
                txtAttr6, txtAttr7, txtAttr8, txtAttr9, txtAttr10,checkBox1, chbAutomaticVehicleDisable, chbAutoPayment, ddlPartnerShemeTypes,
                ddlPartnerPeriodTypes, txtPartnerShemeValue, txtPartnerShemeValue2, txtPartnerShemePaymentReceiver, txtReturnDepositDaysCount, ddlTarifs, 
                chbDeliveryAddress, ctrlDeliveryAddress,chbReturnAddress, ctrlReturnAddress, SourceId, ddlSpliPeriodType, txtZalogSumm, txtExternalDiscount, txtCOntractPlannedBonus, 
                ddlUsingTerritory, CalcResult, txtAddDriversCollection,txtTransferCountDays, ctrlAddServices, needResetNotSyncDeliveries);

            string warningMessage = "";
            Exception ex;
            ExceptionsEater.TryCallDefault(() =>
                ClientNotificationsFactory.Send(parameters.CurrentUser.ID, parameters.CurrentUser.FIO, contract, contract.FromFilial, ClientNotificationOperationsTypes.OpenContract), out ex);
            if (ex != null)
            {
                warningMessage = "Договор был успешно создан, но при отправке уведомления клиенту произошли ошибки: " + ex.Message;
            }

            // The identity fields come from the contract returned by SaveContract, not from
            // parameters.ObjectId. The notification warning travels in StringParamValue.
            return new ExtendBaseObjectDto()
            {
                BaseObjectId = contract.ID,
                BaseObjectType = contract.BaseObjectType,
                BaseObjectName = contract.BaseObjectName,
                BaseObjectDate = contract.BaseObjectDate,
                StringParamValue = warningMessage
            };
        }

        /// <summary>
        /// Runs the field validation for one operation code and returns the summary whose TotalOk
        /// and Results the entry points read. Requires a current user and non-null Vals.
        /// </summary>
        public ValidationSummary Validate(ValidateObjectInputParams parameters)
        {
            if (parameters.CurrentUser == null) throw new UnauthorizedAccessException("пользователь не авторизован");
            if (parameters.Vals == null) throw new ArgumentNullException(nameof(parameters.Vals), "Входные значения полей не заданы");

            switch (parameters.OperationCode)
            {
                case "XPContractApi.ExtendContract":
                case "XPContractApi.CloseContract":
                case "XPContractApi.UpdateContract":
                case "XPContractApi.MoveToArchiv":
                case "XPContractApi.SetExpectedClientAction":
                case "XPContractApi.ChangeClient":
                case "XPContractApi.SetClientComment":
                case "XPContractApi.SaveContract":
                    // Adds the contract id under the key "ObjectId" (from nameof) into the
                    // caller's own Vals so that validation can see it. For example, ObjectId 42
                    // adds "ObjectId" with the value "42".
                    parameters.Vals.Add(nameof(parameters.ObjectId), parameters.ObjectId.ToString());
                    // A new XPContractProcessors is created for each call and receives the
                    // operation code unchanged.
                    return new XPContractProcessors().Validate(parameters.OperationCode, parameters.Vals);
                default:
                    // Any code not listed above ends here, XPContractApi.CancelClosedContract
                    // included.
                    throw new NotImplementedException("Не найдена реализация для проверки: " + parameters.OperationCode);
            }
        }

        /// <summary>
        /// Registers the eight codes handled by Validate, with XPContractProcessors as the type for
        /// each; both strings in every tuple carry the same code. A code registered here but
        /// missing from Validate's switch would reach NotImplementedException there.
        /// </summary>
        public static List<Tuple<string, string, Type>> GetValidationProcessors()
        {
            return new List<Tuple<string, string, Type>>()
            {
                Tuple.Create("XPContractApi.ExtendContract", "XPContractApi.ExtendContract", typeof(XPContractProcessors)),
                Tuple.Create("XPContractApi.CloseContract", "XPContractApi.CloseContract", typeof(XPContractProcessors)),
                Tuple.Create("XPContractApi.UpdateContract", "XPContractApi.UpdateContract", typeof(XPContractProcessors)),
                Tuple.Create("XPContractApi.MoveToArchiv", "XPContractApi.MoveToArchiv", typeof(XPContractProcessors)),
                Tuple.Create("XPContractApi.SetExpectedClientAction", "XPContractApi.SetExpectedClientAction", typeof(XPContractProcessors)),
                Tuple.Create("XPContractApi.ChangeClient", "XPContractApi.ChangeClient", typeof(XPContractProcessors)),
                Tuple.Create("XPContractApi.SetClientComment", "XPContractApi.SetClientComment", typeof(XPContractProcessors)),
                Tuple.Create("XPContractApi.SaveContract", "XPContractApi.SaveContract", typeof(XPContractProcessors))
            };
        }

        /// <summary>
        /// Lists the codes whose entry point needs no field validation. CancelClosedContract is the
        /// only one, and its method never calls Validate.
        /// </summary>
        public static List<string> GetVoidValidationProcessors()
        {
            return new List<string>()
            {
                "XPContractApi.CancelClosedContract"
            };
        }
    }
}
