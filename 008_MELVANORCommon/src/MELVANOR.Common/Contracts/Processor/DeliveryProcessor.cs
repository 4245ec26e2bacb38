/*
 * Changes the delivery-to or return side of a parent contract, and supplies the field rules that
 * check the API calls doing so. AddDelivery and ClearDelivery each run in a single transaction,
 * and every read and write inside uses that transaction. AddDelivery does several things: it sets
 * the address and filial for the chosen direction, logs any filial change, and saves the parent.
 * If the date has changed, it also moves the child delivery contract to the new time and re-times
 * the linked business task. During that re-timing the parent's own date is swapped in briefly and
 * then put back before the final save. GetFormFields holds the per-field rules for both API entry
 * points.
 */
using System;
using System.Collections.Generic;
using System.Data;
using XL.Base.BusinessTasks;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.Transactions;
using XL.Base.Contracts;
using XL.Base.Dictionaries;
using XL.Base.Modules.DtoFactory;
using XL.Base.Utils;
using XL.Base.Validation;
using XL.Validator.Validation;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Contracts.Delivery;

namespace MELVANOR.Common.Contracts.Processor
{
    public class DeliveryProcessor : ValidationProcessor
    {
        public static void AddDelivery(long userId, string userName, long parentContractId, DeliveryContractType DeliveryType, XL.Base.Classes.Address address, System.DateTime dateTime, long filialId, IDbTransaction transaction = null)
        {
            // The caller's optional transaction goes to TransactionHelper.InTransaction, and every
            // factory call and save below receives the transaction t that it supplies.
            TransactionHelper.InTransaction((t) => {
                
                // A missing contract throws before any field is changed, so nothing is saved.
                var parentContract = new XPContractItemsFactory().GetById(parentContractId, t) ?? throw new Exception("переданный договор не найден");
                var oldfilialname = "";
                var newfilialname = "";

                // DeliveryTo sets the delivery address and FromFilialId. Every other type sets the
                // return address and FilialId.
                if (DeliveryType == DeliveryContractType.DeliveryTo)
                {
                    parentContract.DeliveryAddressValue = address;
                    if (parentContract.FromFilialId != filialId)
                    {
                        // The old filial title must be read before the assignment on the next
                        // line, or the log would record the new title twice. A log entry is
                        // written only when the filial really changes.
                        oldfilialname += "Филиал выдачи:" + XL.Base.Filials.Config.FilialsBuffer[parentContract.FromFilialId].Title + "\r\n";
                        parentContract.FromFilialId = filialId;
                        newfilialname += "Филиал выдачи:" + XL.Base.Filials.Config.FilialsBuffer[filialId].Title + "\r\n";
                        XL.Base.UserLogs.UserLogManager.Instance.AddLogAction(XL.Base.UserLogs.UserEventTypes.Dogovor, XL.Base.UserLogs.UserActionType.Edit, "Изменение параметров договора при редактировании доставки", parentContract, "", userId, userName, oldfilialname, newfilialname, "", t);
                    }
                }
                else
                {
                    parentContract.ReturnAddressValue = address;
                    if (parentContract.FilialId != filialId)
                    {
                        // Same order as the delivery branch: the old return filial title is read,
                        // then FilialId is overwritten, then the change is logged with both
                        // titles.
                        oldfilialname += "Филиал возврата:" + XL.Base.Filials.Config.FilialsBuffer[parentContract.FilialId].Title + "\r\n";
                        parentContract.FilialId = filialId;
                        newfilialname += "Филиал возврата:" + XL.Base.Filials.Config.FilialsBuffer[filialId].Title + "\r\n";
                        XL.Base.UserLogs.UserLogManager.Instance.AddLogAction(XL.Base.UserLogs.UserEventTypes.Dogovor, XL.Base.UserLogs.UserActionType.Edit, "Изменение параметров договора при редактировании забора", parentContract, "", userId, userName, oldfilialname, newfilialname, "", t);
                    }
                }


                // A false result from Update becomes an exception, so the delivery and task steps
                // never run against a parent that was not saved.
                if (parentContract.Update(t) == false)
                {
                    throw new Exception("Ошибка обновления родительского договора");
                }

                DeliveryContract delivery;

                // The child delivery contract is fetched for the same direction that was edited
                // above.
                if (DeliveryType == DeliveryContractType.DeliveryTo)
                {
                    delivery = parentContract.GetDeliveryToContract(t);
                    
                }
                else
                {
                    delivery = parentContract.GetDeliveryFromContract(t);
                }
                //Если дата/время доставки/забора/возврата/выдачи изменились.
                if (delivery.DeadlineTime != dateTime)
                {
                    // All four time fields on the delivery get the same instant.
                    // NotSynchonizeWithParent marks the delivery as edited by hand, which is the
                    // flag GetManuallyChangedDeliveryContracts filters on.
                    delivery.DateTimeFrom = dateTime;
                    delivery.DateTimeTo = dateTime;
                    delivery.ContractDateTimeTo = dateTime;
                    delivery.DeadlineTime = dateTime;
                    delivery.NotSynchonizeWithParent = true;
                    // Acts are rebuilt from the new times before the delivery is saved with
                    // Modify.
                    delivery.CreateOrUpdateActs(t);
                    new DeliveryContractItemsFactory().Modify(delivery, t);


                    //Заменяем дату/время технически, чтоб заведомо заработало корректное сохранение
                    //Тут нет никакого умысла, сохранено и оставлено, как было реализовано ранее
                    System.DateTime watcherDate = DateTime.Now;
                    // The parent's DateTimeFrom (delivery) or DateTimeTo (return) is replaced by
                    // the new time, and the old value is kept in watcherDate. The DateTime.Now
                    // start value is always overwritten in one of the two branches.
                    if (DeliveryType == DeliveryContractType.DeliveryTo)
                    {
                        watcherDate = parentContract.DateTimeFrom;
                        parentContract.DateTimeFrom = dateTime;
                    }
                    else
                    {
                        watcherDate = parentContract.DateTimeTo;
                        parentContract.DateTimeTo = dateTime;
                    }

                    //Изменяем задачу
                    var businessTask = delivery.GetLinkedTask(t);
                    //Ручной ввод времени = false
                    businessTask.ChangeTimeManually = false;
                    // The linked task is saved with manual time switched off before
                    // FixAutoBusinessTasks runs on the parent, whose date field holds dateTime at
                    // this point.
                    new BusinessTaskItemsFactory().Modify(businessTask, t);
                    //Меняем задачи в родительском договоре
                    parentContract.FixAutoBusinessTasks(t);

                    // The task is loaded again after FixAutoBusinessTasks instead of reusing the
                    // earlier object. The manual-time flag is then set back on and saved against
                    // the stored state.
                    businessTask = delivery.GetLinkedTask(t);
                    //Обратно ручной ввод времени = true
                    businessTask.ChangeTimeManually = true;
                    new BusinessTaskItemsFactory().Modify(businessTask, t);

                    //Возвращаем
                    if (DeliveryType == DeliveryContractType.DeliveryTo)
                    {
                        // The original parent date is restored before the next Update. That way
                        // the temporary value is never saved on the parent; only the delivery and
                        // its task keep dateTime.
                        parentContract.DateTimeFrom = watcherDate;
                    }
                    else
                    {
                        parentContract.DateTimeTo = watcherDate;
                    }
                    if (parentContract.Update(t) == false)
                    {
                        throw new Exception("Ошибка обновления родительского договора");
                    }
                }

            }, transaction);
        }

        public static void ClearDelivery(long userId, string userName, long parentContractId, DeliveryContractType DeliveryType, IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction((t) => {
                
                // ClearDelivery only nulls the address for the chosen direction. Filials, the
                // child delivery contract and tasks are not touched.
                var parentContract = new XPContractItemsFactory().GetById(parentContractId, t) ?? throw new Exception("переданный договор не найден");

                if (DeliveryType == DeliveryContractType.DeliveryTo)
                {
                    parentContract.DeliveryAddressValue = null;
                }
                else
                {
                    parentContract.ReturnAddressValue = null;
                }

                if (parentContract.Update(t) == false)
                {
                    throw new Exception("Ошибка обновления родительского договора");
                }

            }, transaction);

        }


        /// <summary>
        /// Returns the field rules for an exact function-name key; any other name throws
        /// NotImplementedException. For AddDelivery, the address must deserialize as an Address,
        /// filialId must be an integer above zero, and dateTime has only a type check.
        /// </summary>
        public override List<FieldValidResult> GetFormFields(string functionName)
        {
            var fieldValidateData = new List<FieldValidResult>();
            switch (functionName)
            {
                case "DeliveryApi.AddDelivery":
                    fieldValidateData = new List<FieldValidResult>
                    {
                        new FieldValidResult
                        {
                            FieldCode = "DeliveryType",
                            FieldTitle = "Тип доставки",
                            FieldType = FieldType.Combobox,
                            ValidationValueType = ValidationValueType.NotEmpty,
                            Validator = DtoUtils.ValidateEnum<DeliveryContractType>,

                        },
                        new FieldValidResult
                        {
                            FieldCode = "address",
                            FieldTitle = "Адрес",
                            FieldType = FieldType.OnlyJsonValidation,
                            ValidationValueType = ValidationValueType.NotEmpty,
                            Validator = DtoUtils.ValidateDeserializeObject<XL.Base.Classes.Address>,
                        },
                        new FieldValidResult
                        {
                            FieldCode = "dateTime",
                            FieldTitle = "Дата-время",
                            FieldType = FieldType.DateAndTime,
                        },
                        new FieldValidResult
                        {
                            FieldCode = "filialId",
                            FieldTitle = "Код филиала",
                            FieldType = FieldType.Combobox,
                            ValidationValueType = ValidationValueType.NotEmptyAndIntMoreZero,
                        },
                    };
                    break;
                // ClearDelivery is checked only on DeliveryType, which must be a valid
                // DeliveryContractType value.
                case "DeliveryApi.ClearDelivery":
                    fieldValidateData = new List<FieldValidResult>
                    {
                        new FieldValidResult
                        {
                            FieldCode = "DeliveryType",
                            FieldTitle = "Тип доставки",
                            FieldType = FieldType.Combobox,
                            ValidationValueType = ValidationValueType.NotEmpty,
                            Validator = DtoUtils.ValidateEnum<DeliveryContractType>,

                        },
                    };
                    break;
                default:
                    throw new NotImplementedException("Не найдена реализация для проверки: " + functionName);
            }
            return fieldValidateData;
        }
    }
}
