/*
 * Static helpers behind the contract-editing API, each reading through item factories with an
 * optional transaction. They cover: finding other bookings of a vehicle that overlap a period;
 * finding contracts issued from the same filial that start near a given time; building pre-save
 * warnings about mileage, client balance and bans; computing a rent price through RentCalculator;
 * and listing child delivery contracts flagged as changed by hand. Thresholds and switches come
 * from Config settings read on each call; the helpers keep no state of their own. GetFormFields
 * and ComplexValidation describe and cross-check the inputs for the API entry points.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Atis.Aquilon2.Core;
using XL.Base.Auto;
using XL.Base.BusinessTasks;
using XL.Base.Clients;
using XL.Base.Common.Core;
using XL.Base.Common.Transactions;
using XL.Base.Common.Utils.Exceptions;
using XL.Base.Dictionaries;
using XL.Base.Filials;
using XL.Base.Modules.DtoFactory;
using XL.Base.Utils;
using XL.Base.Validation;
using XL.Validator.Validation;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Contracts.Delivery;
using MELVANOR.Common.Contracts.ProkatContract;
using MELVANOR.Common.IntegrationApi.V100.Contracts;
using MELVANOR.Common.IntegrationApi.V100.Dto;
using MELVANOR.Common.Money;
using MELVANOR.Common.Tarifs;

namespace MELVANOR.Common.Contracts.Processor
{
    public class XPContractUtilsProcessor : ValidationProcessor
    {
        /// <summary>
        /// The range passed to GetUsingIntervals is shrunk by one minute at each end. For example,
        /// dateFrom 10:00 and dateTo 18:00 query 10:01–17:59.
        /// </summary>
        public static List<long> GetConflictContracts(long autoId, long excludeContractId, DateTime dateFrom, DateTime dateTo, out List<MELVANOR.Common.Auto.AutoUsingInterval> intervals, IDbTransaction tran = null)
        {
            var conflictContractIds = new List<long>();
            intervals = XPAutoFactory.GetUsingIntervals(autoId,
                dateFrom.AddMinutes(1),
                dateTo.AddMinutes(-1),
                tran);
            // When GetUsingIntervals returns null, the result is an empty id list and the out
            // intervals stays null.
            if (intervals != null)
            {
                // This keeps only intervals of other contracts that are not delivery contracts and
                // whose state ranks below Order.Active in the enum's integer order. The out list
                // is replaced by this filtered list, so it matches the returned ids.
                intervals = intervals.Where(i =>
                     i.ContractId != excludeContractId &&
                     i.ContractType != XPContractBaseTypes.Delivery &&
                     (int)i.ContractCustomState < (int)Order.Active
                 ).ToList();

                // One id is produced per interval with no Distinct, so a contract with two kept
                // intervals appears twice.
                conflictContractIds = intervals.Select(i => i.ContractId).ToList();
            }
            return conflictContractIds;
        }



        public static List<long> GetConfilctedCloseContracts(long currentContractId,
            DateTime dateTimeStart,
            long filialId,
            IDbTransaction tran = null)
        {
            var resultIds = new List<long>();
            // The neighbourhood width in minutes comes from
            // Config.TimeNotifyCloseContactStartTime.
            var notifyTimeIntervalMinutes = XL.Base.Utils.CommonTools.GetInt(Config.TimeNotifyCloseContactStartTime, false);

            // A zero or negative setting turns the check off and returns an empty list.
            if (notifyTimeIntervalMinutes <= 0)
                return resultIds;

            // A start time already in the past also returns an empty list, so only future starts
            // are checked.
            if (dateTimeStart < DateTime.Now)
                return resultIds;

            var factory = new XPContractItemsFactory();
            var filter = factory.CreateNewFilter();
            // This matches contracts other than the current one that share the issuing filial and
            // have DateTimeFrom inside an inclusive window around dateTimeStart.
            filter.Condition(DbItemField._ContractID_, SearchSign.NotEqual, currentContractId);
            filter.Condition("fromFilialId", SearchSign.Equal, filialId);
            //Берем окрестность дат +- заданное количество минут
            filter.Condition("DateTimeFrom", SearchSign.BiggerOrEqual, dateTimeStart.AddMinutes(-notifyTimeIntervalMinutes));
            filter.Condition("DateTimeFrom", SearchSign.LessOrEqual, dateTimeStart.AddMinutes(notifyTimeIntervalMinutes));


            resultIds = factory.GetByFilter(filter, tran)
                .Select(x => x.ID)
                .ToList();
          
            return resultIds;
        }


        public static GetSaveContractWarningsDto GetSaveContractWarnings(long autoId,
            long clientId,
            IDbTransaction tran = null)
        {
            // Each warning string stays unset unless its condition below holds.
            var result = new GetSaveContractWarningsDto();

            //Предупреждение о превышении пробега до ТО
            var mileageBeforeTOLimit = XL.Base.Utils.CommonTools.GetDecimal(Config.BlockCreateContractWithExcessMileageForTOValue, 0);
            // The limits are positive km values, while MilleageBeforeNextTO goes negative once the
            // vehicle is past its limit, so they are compared as negatives.
            var mileageBeforeTOLimitNegative = mileageBeforeTOLimit * (-1);

            var mileageBeforeTOWarning = XL.Base.Utils.CommonTools.GetDecimal(Config.ShowWarningCreateContractWithExcessMileageForTOValue, 0);
            var mileageBeforeTOWarningNegative = mileageBeforeTOWarning * (-1);

            var auto = (MELVANOR.Common.Auto.XPAuto)new VehicleItemsFactory().GetById(autoId, tran);

            //Вычисление сообщения блокирующего заключения договора
            if ((Config.BlockCreateContractWithExcessMileageForTO == "1" && mileageBeforeTOLimit > 0 && auto != null && Convert.ToDecimal(auto.MilleageBeforeNextTO) < mileageBeforeTOLimitNegative) ||
               (Config.ShowWarningCreateContractWithExcessMileageForTO == "1" && mileageBeforeTOWarning > 0 && auto != null && Convert.ToDecimal(auto.MilleageBeforeNextTO) < mileageBeforeTOWarningNegative))
            {
                result.MileageLimitWarning = "Внимание, ТС превысило допустимый пробег до ТО на " + XL.Base.Utils.CommonTools.FormatSumm(Math.Abs(auto.MilleageBeforeNextTO)) + " км.";
            }




            //Отрицательный баланс у клиента
            var blockCreateContractWithClientNegativeBalanceSetting = Config.BlockCreateContractWithClientNegativeBalance == "1";
            // A positive setting is flipped to negative, so 1000 and -1000 both mean -1000. A
            // value of 0 means any negative balance meets the condition.
            var blockCreateContractWithClientNegativeBalance = XL.Base.Utils.CommonTools.GetDecimal(Config.BlockCreateContractWithNegativeBalanceFrom, 0);
            if (blockCreateContractWithClientNegativeBalance > 0)
                blockCreateContractWithClientNegativeBalance = -1 * blockCreateContractWithClientNegativeBalance;


            var showWarningWithNegativeClientBalanceSetting = Config.ShowWarningWithNegativeClientBalance == "1";
            var showWarningWithNegativeClientBalance = XL.Base.Utils.CommonTools.GetDecimal(Config.ShowWarningWithNegativeCLientBalanceFrom, 0);
            if (showWarningWithNegativeClientBalance > 0)
                showWarningWithNegativeClientBalance = -1 * showWarningWithNegativeClientBalance;


            var client = (ClientInfo)new ClientItemsFactory().GetById(clientId, tran);

            if (client != null)
            {
                // With a threshold of -1000 and a balance of -1500, the warning is set and shows
                // the balance rounded to two places. Either switched-on rule is enough.
                if ((blockCreateContractWithClientNegativeBalanceSetting && client.TotalBalanceSumSt < blockCreateContractWithClientNegativeBalance)
                    || (showWarningWithNegativeClientBalanceSetting && client.TotalBalanceSumSt < showWarningWithNegativeClientBalance))
                {
                    result.ClientNegativeBalanceWarning = "Отрицательный баланс у клиента. Текущий баланс клиента: " + Math.Round(client.TotalBalanceSumSt, 2);
                }
            }

            // The ban warning is independent of the balance check, and it needs the client to have
            // loaded.
            if (client != null && client.IsBanned)
            {
                result.ClientIsBannedWarning = "У выбранного клиента установлен флаг запрета заключения договора.\n\nВы хотите продолжить?";
            }

            return result;
        }


        /// <summary>
        /// Builds a CreateRentContractInfo from the form inputs and returns
        /// RentCalculator.Calculate's result. Nothing is read back or saved.
        /// </summary>
        public static RentCalculatorResult GetRentCalculation(DateTime startDate,
            DateTime endDate,
            long clientId,
            long filialId,
            long autoId,
            Dictionary<string, string> usingTerritory,
            List<XL.Base.AddServices.ServicePriceItemDto> addServicesDto,
            MELVANOR.Common.Tarifs.TarifDto tarif,
            bool customBasePrice,
            double basePrice,
            bool customCurrentPrice,
            double currentPrice,
            double clientDiscount,
            int transferCountDays,
            double autoDiscountPercent,
            IDbTransaction tran = null)
        {
            var territoryCodes = new List<DictValue>();
            var territoryDictionary = XL.Base.Dictionaries.Config.GetDictionary("auto_usingTerritory");
            // Only the dictionary values are looked up in auto_usingTerritory, inactive entries
            // included. Values with no match are skipped silently.
            foreach (var item in usingTerritory)
            {
                var territoryDictValue = XL.Base.Dictionaries.Config.GetValue(territoryDictionary.Code, item.Value, ignoreActive: false);
                if (territoryDictValue != null)
                    territoryCodes.Add(territoryDictValue);
            }
            var addServices = addServicesDto.Select(x => XL.Base.AddServices.ServicePriceItem.FromDto(x)).ToList();


            // The vehicle must exist, and the tariff must be one of that vehicle's own tariffs
            // with the same Id. Otherwise a SimpleErrorMessageException is thrown.
            var auto = (MELVANOR.Common.Auto.XPAuto)new VehicleItemsFactory().GetById(autoId, tran)
                ?? throw new SimpleErrorMessageException("переданный авто не найден");
            var tarifInfo = (TarifInfo)auto.Tarifs.FirstOrDefault(x => x.TarifId == tarif.Id)
                ?? throw new SimpleErrorMessageException("переданный тариф не найден");
            


            // OpenedDate and DateFrom both take startDate, and CustomDiscountSum is always 0 here.
            var createContractInfo = new CreateRentContractInfo
            {
                OpenedDate = startDate,
                DateFrom = startDate,
                TransferCountDays = transferCountDays,
                DateTo = endDate,
                Tarif = tarifInfo,
                AddServices = addServices,
                UsingTerritoryCodes = territoryCodes.Select(x => x.Code).ToList(),
                AutoDiscountPercent = autoDiscountPercent,
                ClientDiscount = clientDiscount,
                ClientId = clientId,
                CustomDiscountSum = 0,
                FilialFromId = filialId,
            };
            // Custom prices are copied only when their checkbox flag is true. Otherwise basePrice
            // and currentPrice are ignored and the fields keep their defaults.
            if (customBasePrice)
                createContractInfo.CustomBasePrice = basePrice;

            if (customCurrentPrice)
                createContractInfo.CustomCurrentPrice = currentPrice;


            return RentCalculator.Calculate(createContractInfo);
        }

        /// <summary>
        /// Вытаскиваем НЕротмененные доставки доставки в обоих направлениях (To / From ), которые были
        /// помечены как NotSincronizeWithParent
        /// </summary>
        public static List<BaseXPContractModuleDto> GetManuallyChangedDeliveryContracts(long contractId, IDbTransaction tran = null)
        {
            // A missing parent gives an empty list instead of an exception.
            var parentContract = new XPContractItemsFactory().GetById(contractId, tran);
            if (parentContract == null)
            {
                return new List<BaseXPContractModuleDto>();
            }

            var resultList = new List<BaseXPContractModuleDto>();
            // Each direction is checked only when the parent holds a positive child id.
            if (parentContract.DeliveryToContractId > 0)
            {
                var dContract = parentContract.GetDeliveryToContract();
                // A child is included only when it is flagged NotSynchonizeWithParent (as
                // AddDelivery sets it) and its state is at or below CustomContractState.Reserved
                // in integer order.
                if (dContract.NotSynchonizeWithParent == true && (int)dContract.ProkatContractState <= (int)CustomContractState.Reserved)
                {
                    resultList.Add(dContract.ToModuleDto());
                }
            }

            if (parentContract.DeliveryFromContractId > 0)
            {
                var dContract = parentContract.GetDeliveryFromContract();
                if (dContract.NotSynchonizeWithParent == true && (int)dContract.ProkatContractState <= (int)CustomContractState.Reserved)
                {
                    resultList.Add(dContract.ToModuleDto());
                }
            }

            return resultList;
        }



        /// <summary>
        /// Returns the field rules for an exact function-name key, so the key spellings must match
        /// the API names as written. Any other name throws NotImplementedException.
        /// </summary>
        public override List<FieldValidResult> GetFormFields(string functionName)
        {
            var fieldValidateData = new List<FieldValidResult>();
            switch (functionName)
            {
                case "XPContractUtilsApi.GetConflictedContracts":
                    fieldValidateData = new List<FieldValidResult>
                    {
                        new FieldValidResult
                        {
                            FieldCode = "dateReservedBegin",
                            FieldTitle = "Начало периода",
                            FieldType = FieldType.DateAndTime,
                        },
                        new FieldValidResult
                        {
                            FieldCode = "dateReservedEnd",
                            FieldTitle = "Конец периода",
                            FieldType = FieldType.DateAndTime,
                        },
                        new FieldValidResult
                        {
                            FieldCode = "autoId",
                            FieldTitle = "Код ТС",
                            FieldType = FieldType.Combobox,
                            ValidationValueType = ValidationValueType.NotEmptyAndIntMoreZero,
                        }
                    };
                    break;
                case "XPContractUtilsApi.GetConfilctedCloseContracts":
                    fieldValidateData = new List<FieldValidResult>
                    {
                        new FieldValidResult
                        {
                            // The close-contract check accepts an empty filial through
                            // ValidateFilialWithEmpty, while the rent calculation below uses
                            // ValidateFilial.
                            FieldCode = "infoDates_StartDate",
                            FieldTitle = "Начало периода",
                            FieldType = FieldType.DateAndTime,
                        },
                        new FieldValidResult
                        {
                            FieldCode = "ddlFromFilial",
                            FieldTitle = "Филиал",
                            FieldType = FieldType.Combobox,
                            ValidationValueType = ValidationValueType.NotEmpty,
                            Validator = CommonValidator.ValidateFilialWithEmpty,
                        }
                    };
                    break;
                case "XPContractUtilsApi.GetSaveContractWarnings":
                    fieldValidateData = new List<FieldValidResult>
                    {
                        new FieldValidResult
                        {
                            // Both ids must be integers above zero.
                            FieldCode = "infoAuto",
                            FieldTitle = "Авто",
                            FieldType = FieldType.Combobox,
                            ValidationValueType = ValidationValueType.NotEmptyAndIntMoreZero,
                        },
                        new FieldValidResult
                        {
                            FieldCode = "infoClient_Client",
                            FieldTitle = "Клиент",
                            FieldType = FieldType.Combobox,
                            ValidationValueType = ValidationValueType.NotEmptyAndIntMoreZero,
                        },
                    };
                    break;
                case "XPContractUtilsApi.GetRentCalculation":
                    fieldValidateData = new List<FieldValidResult>
                    {
                        new FieldValidResult
                        {
                            // The price, discount and transfer fields are optional (IsRequired =
                            // false) but must be money values when given. Territory, services and
                            // tariff must deserialize from JSON to the types GetRentCalculation
                            // expects.
                            FieldCode = "infoDates_StartDate",
                            FieldTitle = "Начало периода",
                            FieldType = FieldType.DateAndTime,
                        },
                        new FieldValidResult
                        {
                            FieldCode = "infoDates_EndDate",
                            FieldTitle = "Конец периода",
                            FieldType = FieldType.DateAndTime,
                        },
                        new FieldValidResult
                        {
                            FieldCode = "infoClient_Client",
                            FieldTitle = "Клиент",
                            FieldType = FieldType.Combobox,
                            ValidationValueType = ValidationValueType.NotEmptyAndIntMoreZero,
                        },
                        new FieldValidResult
                        {
                            FieldCode = "ddlFromFilial",
                            FieldTitle = "Филиал передачи ТС",
                            FieldType = FieldType.Combobox,
                            ValidationValueType = ValidationValueType.NotEmpty,
                            Validator = CommonValidator.ValidateFilial,
                        },
                        new FieldValidResult
                        {
                            FieldCode = "ddlUsingTerritory",
                            FieldTitle = "территория эксплуатации",
                            FieldType = FieldType.OnlyJsonValidation,
                            ValidationValueType = ValidationValueType.NotEmpty,
                            Validator = DtoUtils.ValidateDeserializeObject<Dictionary<string, string>>,
                        },
                        new FieldValidResult
                        {
                            FieldCode = "chbCustomBasePrice",
                            FieldTitle = "Собственная базовая цена (Расчет по договору)",
                            FieldType = FieldType.Checkbox,
                        },
                        new FieldValidResult
                        {
                            FieldCode = "txtBasePrice",
                            FieldTitle = "Базовая цена (Расчет по договору)",
                            FieldType = FieldType.Combobox,
                            ValidationValueType = ValidationValueType.MoneyNotEmpty,
                            IsRequired = false,
                        },
                        new FieldValidResult
                        {
                            FieldCode = "chbCustomCurrentPrice",
                            FieldTitle = "Собственная текущая цена (Расчет по договору)",
                            FieldType = FieldType.Checkbox,
                        },
                        new FieldValidResult
                        {
                            FieldCode = "txtCurrentPrice",
                            FieldTitle = "Текущая цена (Расчет по договору)",
                            FieldType = FieldType.Combobox,
                            ValidationValueType = ValidationValueType.MoneyNotEmpty,
                            IsRequired = false,
                        },
                        new FieldValidResult
                        {
                            FieldCode = "txtClientDiscount",
                            FieldTitle = "Клиент, % (Скидки по договору)",
                            FieldType = FieldType.Combobox,
                            ValidationValueType = ValidationValueType.MoneyNotEmpty,
                            IsRequired = false
                        },
                        new FieldValidResult
                        {
                            FieldCode = "ctrlAddServices",
                            FieldTitle = "Дополнительные услуги",
                            FieldType = FieldType.OnlyJsonValidation,
                            ValidationValueType = ValidationValueType.NotEmpty,
                            Validator = DtoUtils.ValidateDeserializeObject<List<XL.Base.AddServices.ServicePriceItemDto>>,
                        },
                        new FieldValidResult
                        {
                            FieldCode = "txtTransferCountDays",
                            FieldTitle = "Перенос, дней (Дополнительные условия)",
                            FieldType = FieldType.Combobox,
                            ValidationValueType = ValidationValueType.MoneyNotEmpty,
                            IsRequired = false
                        },
                        new FieldValidResult
                        {
                            FieldCode = "txtAutoDiscountPercent",
                            FieldTitle = "Авто, % (Скидки по договору)",
                            ValidationValueType = ValidationValueType.MoneyNotEmpty,
                            FieldType = FieldType.Combobox,
                            IsRequired = false
                        },
                        new FieldValidResult
                        {
                            FieldCode = "infoAuto",
                            FieldTitle = "Авто",
                            FieldType = FieldType.Combobox,
                            ValidationValueType = ValidationValueType.NotEmptyAndIntMoreZero,
                        },
                        new FieldValidResult
                        {
                            FieldCode = "ddlTarifs",
                            FieldTitle = "Тариф",
                            FieldType = FieldType.OnlyJsonValidation,
                            ValidationValueType = ValidationValueType.NotEmpty,
                            Validator = DtoUtils.ValidateDeserializeObject<MELVANOR.Common.Tarifs.TarifDto>,
                        },
                    };
                    break;
                default:
                    throw new NotImplementedException("Не найдена реализация для проверки: " + functionName);
            }
            return fieldValidateData;
        }



        /// <summary>
        /// Only GetConflictedContracts gets a cross-field check; every other function name passes
        /// through without one.
        /// </summary>
        public override void ComplexValidation(string functionName, Dictionary<string, FieldValidResult> fields)
        {
            if (functionName == "XPContractUtilsApi.GetConflictedContracts")
            {
                ComplexValidationExtendContract(fields);
            }
            
        }

        /// <summary>
        /// The dates are read with .Value, so both fields must already hold parsed dates when this
        /// runs. When GetStrictDaysBeetwenDates returns zero or less, both date fields are marked
        /// invalid with the same message.
        /// </summary>
        private void ComplexValidationExtendContract(Dictionary<string, FieldValidResult> fields)
        {
            //Проверяем сроки
            if (XL.Base.Utils.DateTools.GetStrictDaysBeetwenDates(fields["dateReservedBegin"].DateTimeValue.Value, fields["dateReservedEnd"].DateTimeValue.Value) <= 0)
            {
                fields["dateReservedBegin"].State = FieldValidStates.Invalid;
                fields["dateReservedBegin"].ErrorCode = ValidErrorCodes.WrongVal;
                fields["dateReservedBegin"].ErrorDesription = "Некорректно указан диапазон продления договора";

                fields["dateReservedEnd"].State = FieldValidStates.Invalid;
                fields["dateReservedEnd"].ErrorCode = ValidErrorCodes.WrongVal;
                fields["dateReservedEnd"].ErrorDesription = "Некорректно указан диапазон продления договора";
            }
        }
    }
}
