/*
 * Applies rental-contract lifecycle changes: saving a new or edited contract, editing a saved one,
 * extending, closing, cancelling a close, archiving, swapping the client, auto-paying due charges
 * and setting the expected client action. Each step loads the contract through the item factories
 * and changes its fields. Money steps record an Operation, attach calculations (charges) to it,
 * recalculate the contract balance and post a change-history event to the contract feed. Six
 * public methods wrap their work in TransactionHelper.InTransaction with an optional outer
 * transaction, while ExtendContract, MoveToArchiv, the three-argument UpdateContract and
 * CreateAutoPayment take the caller's transaction directly. GetFormFields supplies the field lists
 * that the ValidationProcessor base checks for each API call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Atis.Aquilon2.Core;
using A2.Libs;
using A2.Libs.DB;
using A2.Libs.Services.Tasks;
using XL.Base;
using XL.Base.AddServices;
using XL.Base.Acts;
using XL.Base.Auto;
using XL.Base.Calculations;
using XL.Base.Classes;
using XL.Base.Clients;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.Core;
using XL.Base.Common.CoreLink;
using XL.Base.Common.OldTasks;
using XL.Base.Common.Transactions;
using XL.Base.Common.Utils.Exceptions;
using XL.Base.Contacts;
using XL.Base.Contracts;
using XL.Base.Dictionaries;
using XL.Base.Dogovors;
using XL.Base.Events;
using XL.Base.Filials;
using XL.Base.Invoices;
using XL.Base.Metrics.Periods;
using XL.Base.Modules;
using XL.Base.Modules.Configs.Requests;
using XL.Base.Modules.DtoFactory;
using XL.Base.Money;
using XL.Base.Money.Processor;
using XL.Base.Money.PromoCode;
using XL.Base.Operations;
using XL.Base.PaymentCategories;
using XL.Base.Payments;
using XL.Base.Requests;
using XL.Base.Sources;
using XL.Base.Strategy;
using XL.Base.UserLogs;
using XL.Base.Users.Dto;
using XL.Base.Utils;
using XL.Base.Validation;
using XL.Base.VehicleFines;
using XL.Base.WPF.Utils.Annotations;
using XL.Validator.Validation;
using MELVANOR.Common.Acts;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Dogs;
using MELVANOR.Common.Money;
using MELVANOR.Common.Tarifs;
using ProkatContractState = MELVANOR.Common.Contracts.XPContractStates;

namespace MELVANOR.Common.Contracts.Processor
{
    /// <summary>
    /// Mixes static workflow methods, which share no state and are called with ids and a
    /// transaction, with the instance override GetFormFields and its validator helper. The instance
    /// part serves the ValidationProcessor base; the static part is reached from API handlers and
    /// from each other, for example SaveContract ending in UpdateContract(contract, oldClientId,
    /// t).
    /// </summary>
    public class XPContractProcessors: ValidationProcessor
    {
		#region 26.Продлить договор
		/// <summary>
		/// Reloads the contract inside the caller's transaction and applies the new period and
		/// tariff. It records a SimpleExtendingContract operation for calcResult.TotalSumm minus
		/// externalDiscount and adds calculations for the new period. It then merges the passed
		/// services into the opened list, moves the inspection act's planned time and recalculates
		/// the balance. The changed contract object comes back through newContract and the
		/// operation is the return value.
		/// </summary>
		public static Operation ExtendContract
        (
            long userId,  //код юзера
            string userName,  //имя юзера

            //бизнес данные
            bool ignoreOperationExchange,
            long contractId, //код договора
            RentCalculatorResult calcResult,
            List<XL.Base.AddServices.ServicePriceItem> services,
            DateTime dateFrom,
            DateTime dateTo,
            long externalDiscount,
            bool needResetNotSyncDeliveries,
            TarifDto tarif,
            [NotNull] IDbTransaction transaction,
            out XPContract newContract)
        {
            // C# requires an out parameter to be assigned before use; the loaded contract is only
            // handed over at the very end, after every step below has succeeded.
            newContract = null;
            // The result is used without a null check, so contractId must name an existing
            // contract. Reading through the transaction lets this see changes made earlier in the
            // same transaction.
            XPContract contract = new XPContractItemsFactory().GetById(contractId, transaction); //текущие данные договора

            //текущая информация для открытия из объекта прокат
            OpenedInfo info = new OpenedInfo
            {
                DepositSum = contract.OpenedInfo.DepositSum, //сумма залога
                BasePrice = calcResult.BasePrice, //Базовая цена
                IsCustomBasePrice = calcResult.IsCustomBasePrice, //Флаг того, что базовая цена скорректирована
                CurrentPrice = calcResult.CurrentPrice, //Текущая цена
                IsCustomCurrentPrice = calcResult.IsCustomCurrentPrice, //Флаг того, что текущая цена скорректирована
                ServicesSum = calcResult.TotalSumm - externalDiscount, //Сумма договора с учетом доп.услуг и скидок
                AddServices = calcResult.AddServicesSumm, //Сумма доп.услуг
                AddServicesList = services, //список доп.услуг
                Discount = calcResult.DiscountSumm, //Общая сумма скидки
                ExternalDiscountSum = externalDiscount, //Сумма внешней скидки
                ResultDiscountPercent = Math.Round(calcResult.DiscountPercent, 2, MidpointRounding.AwayFromZero), //Результирующий процент скидки
                ClientDiscountPercent = calcResult.ClientDiscount,  //процент скидки по карте лояльности клиента
                TarifDiscountPercent = calcResult.TarifDiscount,  // процент скидки по тарифу
                AutoDiscountPercent = Math.Round(calcResult.AutoDiscount, 2, MidpointRounding.AwayFromZero),  //процент скидки по Авто
                TransferCountDays = 0, //дни переноса срока аренды
                DateTimeFrom = dateFrom, //дата начала аренды
                DateTimeTo = dateTo, //дата окончания аренды
                LiabilityLimit = contract.OpenedInfo.LiabilityLimit,
                //не записываемые поля
                TarifValue = calcResult.TarifValue, //значение изделия (на дату)
                EstimatedDaysCount = calcResult.EstimatedDaysCount, //расчетное количество дней проката
                IsUpperMilleageLimit = calcResult.IsUpperMilleageLimit, //флаг того, что используется вышестоящее ограничение по расчетному лимиту
                DayHoursePart = calcResult.DayHoursePart, //часовая доля от суток
                Tarif = tarif //Тариф
            };

            // The OpenedInfo built above keeps the deposit and liability limit already on the
            // contract and takes prices, discounts and dates from calcResult. ServicesSum is
            // TotalSumm minus the external discount, for example 10000 − 500 = 9500. Here it is
            // only serialized as the operation's extra data and used for CurrentDayPrice; it is
            // not assigned to contract.OpenedInfo.
            Operation extendOperation = null;

            //инфо по операции в объекте договор
            XPContractOperationState operState = new XPContractOperationState
            {
                Id = Guid.NewGuid().ToString(),
                UserId = userId,
                UserName = userName,
                DogovorTimeFrom = contract.DateTimeFrom,
                DogovorTimeTo = contract.DateTimeTo,
                PreviousState = contract.State,
                AddServices = contract.OpenedServicesList.Select(x => x.Clone()).ToList()
            };

            // The operState snapshot above must be built before any contract field is changed
            // below, because its JSON is passed to AddOperation as the state before the operation.
            // Its services are cloned so the snapshot holds its own objects, apart from the Count
            // increments made to OpenedServicesList later.
            contract.CurrentDayPrice = Convert.ToDecimal(info.CurrentPrice);
            // Only stored on the contract here; the flag is passed straight through from the
            // caller.
            contract.NeedToResetNotSyncDeliveries = needResetNotSyncDeliveries;

            //статус договора
            contract.State = DogovorState.Resused;

            // The old title and id are read before TarifId and TarifString are overwritten,
            // because the history entry below compares them with the new tariff.
            string lastTarif = contract.TarifTitle;
            var prevTarifId = contract.TarifId;
            contract.TarifId = tarif.Id;
            // The whole tariff DTO is stored as JSON using the shared date format settings, so
            // later readers of TarifString get the same date representation as elsewhere.
            contract.TarifString = Newtonsoft.Json.JsonConvert.SerializeObject(tarif, XL.Base.Config.JsonDateFormatSettings);

            // Collects FieldChange entries for the contract feed. In this method only a tariff
            // change can add one, so an extension that keeps the tariff posts no history event.
            var changesHistory = new List<FieldChange>();

            //добавляем инфо об измениях общих данных
            if (prevTarifId != tarif.Id)
            {
                // Added only when the tariff id differs; the same id with a changed title adds
                // nothing.
                changesHistory.Add(new FieldChange
                {
                    FiledGroupName = "Условия проката",
                    FiledName = "Тариф",
                    NewValue = tarif.Title,
                    OldValue = lastTarif,
                    NewShortValue = tarif.Title,
                    OldShortValue = lastTarif,
                });
            }

            //время конца аренды
            contract.DateTimeTo = dateTo;

            // Both end fields get dateTo. CloseContract later uses ContractDateTimeTo as the start
            // of the service intervals, so the extension moves that boundary too.
            contract.ContractDateTimeTo = dateTo;

            // Snapshot of the state after the operation: the full TotalSumm (before the external
            // discount is taken off) and the new period. Its JSON becomes the operation's "after"
            // data, and its dates feed the calculations and the operation's amount interval below.
            XPContractOperationState operStateExently = new XPContractOperationState
            {
                Id = Guid.NewGuid().ToString(),
                UserId = userId,
                UserName = userName,
                Summ = calcResult.TotalSumm, //Результирующая сумма договора
                DogovorTimeFrom = dateFrom, //дата начала аренды
                DogovorTimeTo = dateTo, //дата окончания аренды
            };

            //новые интервалы договора для переданных параметров
            TimeSpan contractPeriod = operStateExently.DogovorTimeTo - operStateExently.DogovorTimeFrom;

            // Loaded once and reused for the operation and for every calculation, so all of them
            // name the same client.
            var clientInfoOper = contract.GetClient(transaction);

            // One timestamp is shared by the operation and by calculations without their own
            // accounting date, so they land on the same moment.
            var operationTime = DateTime.Now;
            // Cast to Operation because the amount interval fields and RecalcOperation are used
            // further down. The sum passed is TotalSumm minus externalDiscount, for example 12000
            // − 1000 = 11000, while operStateExently keeps 12000. The cash place is -1 and the
            // extra-money-flows switch is false; ignoreOperationExchange is passed through.
            extendOperation = (Operation)new OperationItemsFactory().AddOperation(userId, userName, //код юзера, имя юзера
                operationTime, //время проведения по кассе
                MoneyDirection.Income, SourcesManager.KassaSource, OperationTypes.SimpleExtendingContract, //категория операции, движение, источник, тип операции
                contract.FromFilialId, contract.FromFilial.Title, contract.CompanyId, userId, //филиал, название, код компании, код менеджера
                contract.ItemID, contract.ItemID, //код объекта, код инкремента
                contract.StringNumber, contract.FamilyCode, contract.ContractTypeName, //номер договора, код типа договора, тип договора
                clientInfoOper, //клиент
                calcResult.TotalSumm - externalDiscount, //Вычетаем сумму внешней скидки
                "Продление договора " + contract.StringNumber, "", //основание, комментарий
                (int)operState.PreviousState, operState.Json, operStateExently.Json, //предыдущее состояние, json до операции, json после операции
                -1, //кассовое место, не используется
                ignoreOperationExchange, //Флаг того, что в кассе обмен по операции выключен
                null, //объект настроек кассового обмена данными
                false, //Выключить создание дополнительных денежных потоков (комиссии, скидки)
                info.Json, //Json доп.данных
                transaction);

            // The contract's vehicle, passed to each calculation as decorationVehicle.
            var contractDecor = new VehicleItemsFactory().GetById(contract.AutoId, transaction);

            //перерасчет начислений -------------------------------------------------------------
            if (calcResult.TotalSumm != 0)
            {
                //начисления
                var calculations = XpContractsHelper.CreateCalculations(
                    calcResult,
                    operationTime,
                    contract,
                    operStateExently.DogovorTimeFrom,
                    operStateExently.DogovorTimeTo,
                    contract.SplitPeriodType, 0, externalDiscount, services);

                // данные партнера для начислений если нужно
                ClientInfo owner = null;
                // Partner data is filled only for the ProcentFromDogovor scheme with a partner
                // set. In every other case owner stays null and the percentage 0, so the
                // calculations get partner id -1 and an empty name.
                var partnerSchemeValue = 0d;
                if (contract.PartnerId > 0 && contract.PartnerShemeType == PartnerShemeTypes.ProcentFromDogovor)
                {
                    // The scheme value is a decimal on the contract, while AddCalculation takes a
                    // double percentage.
                    partnerSchemeValue = Convert.ToDouble(contract.PartnerShemeValue);
                    owner = new ClientItemsFactory().GetById(contract.PartnerId, transaction);
                }

                // Skipped when TotalSumm is 0, so a zero-priced extension records the operation
                // but no period calculations. Each item from CreateCalculations becomes one stored
                // calculation linked to the operation by its Id and type.
                foreach (var calculation in calculations)
                {
                    // A calculation keeps its own AccountingDate only if it is later than
                    // DateTime2.MinSystemDate; otherwise operationTime is used. For example, a
                    // default-dated split part is booked at the extension time.
                    new CalculationItemsFactory().AddCalculation(contract.FromFilialId, contract.CompanyId, calculation.Direction, "",
                        contract, decorationVehicle: contractDecor, client: clientInfoOper,
                        accountingDate: calculation.AccountingDate > DateTime2.MinSystemDate ? calculation.AccountingDate : operationTime,
                        dontChangeAccountDateWithOperation: calculation.DontChangeAccountDateWithOperation, userTypes: contract?.GetUserTypes(transaction), categoryId: calculation.CategoryId, subCategory: calculation.SubCategory, workerId: userId, workerName: userName,
                        calculationDescription: calculation.MoneyDescription, calculationNote: "",
                        sumForOperation: calculation.Sum, amount: calculation.Amount, amountTitle: calculation.AmountTitle,
                        amountIntervalBegin: calculation.AmountIntervalBegin, amountIntervalEnd: calculation.AmountIntervalEnd,
                        idPartner: owner == null ? -1 : owner.ID, partnerName: owner == null ? "" : owner.DisplayName, partnerShemeValue: partnerSchemeValue,
                        operationId: ((Task)extendOperation).Id, operationType: extendOperation.OperationType,
                        calculationTransaction: transaction);
                }
            }
            //добавляем начисления по доп.услугам
            if (calcResult.AddServicesSumm > 0)
            {
                // Runs only when calcResult.AddServicesSumm is positive. A passed service whose
                // ServiceId is already on the contract raises that entry's Count, for example 2 +
                // 3 = 5. A new ServiceId is appended.
                foreach (var addService in services)
                {
                    // Matching is by ServiceId, and only the first entry with that id is updated.
                    var serviceExisted = contract.OpenedServicesList.FirstOrDefault(x => x.ServiceId == addService.ServiceId);

                    if (serviceExisted != null)
                    {
                        serviceExisted.Count += addService.Count; //тут обновляем только кол-во услуг, потенциленое расхождение с суммами из перерасчета
                    }
                    else
                    {
                        // The passed ServicePriceItem instance itself is appended, not a copy, so
                        // the caller's services list and the contract now share that object.
                        contract.OpenedServicesList.Add(addService);
                    }
                }

                contract.OpenedServicesList = contract.OpenedServicesList; //что бы обновился json в объекте
            }

            // The operation's amount interval is the new period, not the old end to the new end.
            extendOperation.AmountIntervalBegin = operStateExently.DogovorTimeFrom;
            extendOperation.AmountIntervalEnd = operStateExently.DogovorTimeTo;
            // The amount is the period in fractional days, for example 1 March 10:00 to 4 March
            // 22:00 gives 3.5.
            extendOperation.Amount = (decimal)contractPeriod.TotalDays;
            // Builds the readable interval text from the same TimeSpan; MoveToArchiv passes false
            // as the first flag where this passes true.
            extendOperation.AmountTitle = CommonTools.GetTimeIntervalString(contractPeriod, true, true, true);
            // Called after the four amount fields are set so the recalculation stores them with
            // the operation's sums.
            extendOperation.RecalcOperation(transaction);

            // An extension clears any pending expected client action.
            contract.ExpectedClientAction = null;

            //обновляем объект акта
            if (contract.InActInfo != null && contract.InActInfo.State != ActStates.Removed)
            {
                // Runs only when the contract has act info that is not in the Removed state. A
                // missing act (null) is skipped silently, while a failed update throws and aborts
                // the transaction.
                var actPiJson = new XPActItemsFactory().GetById(contract.InActInfo.ObjectId, transaction);
                if (actPiJson != null)
                {
                    actPiJson.PlannedTime = contract.DateTimeTo;
                    // The act's planned time follows the new DateTimeTo. On success the act's JSON
                    // info is copied back so the contract's embedded copy matches the stored act.
                    if (actPiJson.Update(transaction))
                    {
                        contract.InActInfo = actPiJson.JsonInfo;
                    }
                    else throw new SimpleErrorMessageException("ошибка обновления акта осмотра");
                }
            }

            // Runs after the operation and calculations exist so the recalculated balance includes
            // the extension charges.
            contract.RecalcCurrentBalance(transaction, oneQuery: true);

            //создаем запись в системной ленте
            if (changesHistory.Count > 0)
            {
                // The event is posted only when a field changed and the message reports itself
                // active.
                var msg = new ChangesHistoryItemMessage { Changes = changesHistory };
                if (msg.IsActive)
                {
                    Exception error = null;

                    var eventItem = EventsFactory.AddEvent(0, BaseObjectTypes.Contract, contract.ItemID, EventSlaveObjectType.ChildObject, "",
                        "изменение договора", Newtonsoft.Json.JsonConvert.SerializeObject(msg), DateTime.Now, out error, transaction);

                    // AddEvent signals failure by returning null. The returned error is rethrown
                    // when present, otherwise a generic message is thrown.
                    if (eventItem == null)
                    {
                        if (error == null)
                        {
                            throw new SimpleErrorMessageException("ошибка добавления события в ленту");
                        }
                        else
                        {
                            throw error;
                        }
                    }
                }
            }

            // Assigned only after every step has succeeded.
            newContract = contract;

            // The caller gets the operation for further use, for example to show its sums.
            return extendOperation;
        }
        #endregion

        /// <summary>
        /// Archives a contract. It nets all payments to pick a direction and makes sure a single
        /// zero-sum DogovorArchive operation exists. It then marks every calculation as not needing
        /// payment, sets the Archiv state, refreshes acts, runs the client-neutral UpdateContract
        /// and posts userComment to the contract feed.
        /// </summary>
        public static void MoveToArchiv(long userId, string userName, long filialId, string filialTitle, XPContract contract, ClientInfo client, string userComment,
            [NotNull] IDbTransaction t)
        {
            // An explicit guard, because the annotation alone does not stop a null transaction at
            // run time.
            if (t == null)
            {
                throw new ArgumentNullException(nameof(t));
            }
            // GetAllContractPayments is called with true here, the same flag used everywhere else
            // in this class when loading payments or calculations.
            var contractContractPayments = contract.GetAllContractPayments(true, t);
            // Incoming payments add and outgoing ones subtract. For example, 5000 in and 1500 out
            // give 3500, which selects Expense. A net of 0 or less selects Income.
            var debt = contractContractPayments.Sum(x => x.Direction == MoneyDirection.Income ? x.Sum : -1d * x.Sum);
            MoneyDirection dir = MoneyDirection.Undefined;
            if (debt > 0)
            {
                dir = MoneyDirection.Expense;
            }
            else
            {
                dir = MoneyDirection.Income;
            }

            //добавление операции.
            var operation = new OperationItemsFactory().GetContractOperations(contract.ItemID, transaction: t).FirstOrDefault(x => x.OperationType == OperationTypes.DogovorArchive);
            // An existing DogovorArchive operation is reused, so archiving twice adds no second
            // operation. Its interval and amount are set only when it is first created.
            if (operation == null)
            {
                // A zero-sum operation from the inner source with empty before/after JSON; only
                // its direction reflects the payment balance.
                operation = (Operation)new OperationItemsFactory().AddOperation(userId, userName, //код юзера, имя юзера
                    DateTime.Now,
                    dir, //категория операции, движение
                    SourcesManager.InnerSource, OperationTypes.DogovorArchive, //источник, тип операции
                    filialId, filialTitle, contract.CompanyId, userId, //филиал, название, код компании, код менеджера
                    contract.ItemID, contract.ItemID, //код объекта, код инкремента
                    contract.StringNumber, contract.FamilyCode, contract.ContractTypeName, //номер договора, код типа договора, тип договора
                    client, //клиент
                    0, "Расторжение договора " + contract.StringNumber, "", //сумма операции, основание, комментарий
                    (int)contract.State, "", "",
                    -1, false, null, //касса, флаг отключения обработки данных по операции в кассе, объект касовых данных из кассы
                    false, "", t);

                // Uses the contract's own period, so the amount is the full rental length in days,
                // for example 10 days.
                operation.AmountIntervalBegin = contract.DateTimeFrom;
                operation.AmountIntervalEnd = contract.DateTimeTo;
                operation.Amount = (decimal)contract.ContractPeriod.TotalDays;
                operation.AmountTitle = CommonTools.GetTimeIntervalString(contract.ContractPeriod, false, true, true);
                // The cast lets the operation be saved through SmartTask.Update; a false result
                // aborts with an exception.
                if (((SmartTask)operation).Update(t) == false)
                {
                    throw new Exception("ошибка обновления операции");
                }
            }

            //получить все начисления и сделать их нежелающими оплаты
            var calculationInfos = contract.GetAllContractCalculations(true, t);
            // Every calculation is flagged and recalculated one by one, so archived contracts stop
            // showing amounts as due.
            foreach (var calc in calculationInfos)
            {
                calc.NotNeedPay = true;       //нежелателен к оплате
                calc.RecalcCalculation(t);
            }

            //смена статуса и прочего
            contract.State = DogovorState.Archiv;

            // Called after State becomes Archiv so the act handling sees the archived state.
            contract.CreateOrUpdateActs(t); //устанавливает доступность акта осмотра

            //сервисная часть обновления договора
            UpdateContract(contract, -1, t);

            //событие

            Exception error = null;
            // Posts the user's reason as a message event. A null result throws the returned error,
            // or a generic one if none was returned.
            var ev2 = EventsFactory.AddEvent(0, BaseObjectTypes.Contract, contract.ItemID, EventSlaveObjectType.Message, "", userId, userName, "", userComment, DateTime.Now, out error, true, t);
            if (ev2 == null)
            {
                if (error == null)
                {
                    throw new SimpleErrorMessageException("ошибка добавления события в ленту");
                }
                else
                {
                    throw error;
                }
            }
        }

        /// <summary>
        /// Propagates a client swap and refreshes balances. If oldClientId and the contract's
        /// ClientId are both positive and differ, calculations and payments that still name another
        /// client are moved to the new one. The contract balance is then recalculated, and the old
        /// client's values after that. Passing -1 skips both client branches.
        /// </summary>
        public static void UpdateContract(XPContract contract, long oldClientId, [NotNull] IDbTransaction transaction)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException(nameof(transaction));
            }
            // For example, oldClientId 17 with contract.ClientId 42 rewrites records; oldClientId
            // -1 or equal ids do not.
            if (oldClientId > 0 && contract.ClientId > 0 && contract.ClientId != oldClientId)
            {
                // значит подменили клиента в договоре. и нужно сменить во всех связанных услугах.
                var newClient = new ClientItemsFactory().GetById(contract.ClientId, transaction);
                // The new client must load; otherwise an exception aborts before any record is
                // changed.
                if (newClient != null)
                {
                    // Only calculations with a positive client id that differs from the contract's
                    // are rewritten; ones without a client are left alone. Each failed save
                    // throws.
                    foreach (var calculationInfo in contract.GetAllContractCalculations(true, transaction))
                    {
                        if (calculationInfo.CalculationClientId > 0 && calculationInfo.CalculationClientId != contract.ClientId)
                        {
                            calculationInfo.CalculationClientId = newClient.ID;
                            calculationInfo.CalculationClientFio = newClient.DisplayName;

                            if (calculationInfo.Update(transaction) == false)
                            {
                                throw new Exception("ошибка обновления клиента в начислении");
                            }
                        }
                    }

                    // Same rule for payments: a positive PaymentClientId that differs is replaced
                    // with the new id and name, and a failed save throws.
                    foreach (var payDoc in contract.GetAllContractPayments(true, transaction))
                    {
                        if (payDoc.PaymentClientId > 0 && payDoc.PaymentClientId != contract.ClientId)
                        {
                            payDoc.PaymentClientId = newClient.ID;
                            payDoc.PaymentClientFio = newClient.DisplayName;

                            if (payDoc.Update(transaction) == false)
                            {
                                throw new Exception("ошибка обновления клиента в платежа клиента");
                            }
                        }
                    }
                }
                else
                {
                    throw new Exception("ошибка получения объекта текущего клиента");
                }
            }

            //сервисная часть обновления договора
            contract.RecalcCurrentBalance(transaction, oneQuery: true);

            // Unlike the first branch, this does not require contract.ClientId to be positive, so
            // clearing the client still triggers a recalculation of the previous client. A missing
            // previous client throws.
            if (oldClientId > 0 && oldClientId != contract.ClientId)
            {
                var oldClient = new ClientItemsFactory().GetById(oldClientId, transaction);

                if (oldClient != null)
                {
                    oldClient.RecalcClientValues(transaction, false);
                }
                else
                {
                    throw new Exception("ошибка получения объекта предыдущего клиента");
                }
            }
        }

        /// <summary>
        /// Pays due charges from money the client already has. Returns false at once if
        /// auto-payment is off, there is no client or the contract is not Regular. Otherwise it
        /// selects due income charges and pays whole accounting days while the client account plus
        /// contract prepayments cover them. It returns true when at least one payment was created.
        /// </summary>
        public static bool CreateAutoPayment(XPContract contract, [NotNull] IDbTransaction transaction)
        {
            if (transaction == null)
            {
                // A null transaction raises NullReferenceException here, not ArgumentNullException
                // as in the other methods.
                throw new NullReferenceException("транзакция не задана");
            }
            if (contract.AutoPaymentAviable == false)
            {
                return false;
            }
            if (contract.ClientId <= 0)
            {
                return false;
            }
            if (contract.XPContractType != XPContractBaseTypes.Regular)
            {
                return false;
            }
            var periodIsChanged = false;
            // Picks income calculations in the default-services or add-services category whose
            // interval has started by today and that still have a positive ToPaymentSum. They are
            // ordered by accounting date, so older charges are paid first.
            var calculationsForAutoPayment = contract.GetAllContractCalculations(true, transaction).Where(x => x.Direction == MoneyDirection.Income && (x.CategoryId == XL.Base.PaymentCategories.Config.PaysCategoryDefaultServices || x.CategoryId == XL.Base.PaymentCategories.Config.PaysCategoryAddServices)
                                                                                                                     && x.AmountIntervalBegin.Date <= DateTime.Now.Date && x.ToPaymentSum > 0).OrderBy(x => x.AccountingDate).ToList();
            // With nothing due, the method returns false without loading the client.
            if (calculationsForAutoPayment.Count > 0)
            {
                var calculationsForPayment = new List<CalculationInfo>();
                var sumToPaySum = 0d;
                // The client is loaded without a null check; ClientId was checked to be positive
                // above.
                var client = new ClientItemsFactory().GetById(contract.ClientId, transaction);
                var contrAccId = 0L;
                // With the split setting "1" the client's balance is read for the contract's
                // company; otherwise the account id stays 0.
                if (XL.Base.Money.Config.SplitClientAccountForCompany == "1")
                {
                    contrAccId = contract.CompanyId;
                }

                //данные счетов клиента
                var clientAccountBeforeSum = Convert.ToDouble(client.GetClientAccountCurrentBalance(contrAccId, transaction));

                //данные сопутствующих оплат по договору
                var contractMoneyInfo = contract.GetMoneyInfo(transaction);


                // Available money is the account balance plus the contract's prepayments, for
                // example 3000 + 1000 = 4000.
                var contractCurrentAccountSumm = clientAccountBeforeSum + contractMoneyInfo.ContractPrePaymentsSum;
                // Whole calendar days are taken greedily in date order and the loop stops at the
                // first day that does not fit. For example, with 4000 available and days of 1500,
                // 2000 and 1000: 1500 fits, 3500 fits, 4500 does not, so only the first two days
                // are paid. A later smaller day is not tried.
                foreach (var calculationsByConvractDate in calculationsForAutoPayment.GroupBy(x => x.AccountingDate.Date))
                {
                    var calculationsGroupSumm = calculationsByConvractDate.CalculationsSum();
                    // Uses the group total from CalculationsSum; a day is never paid in part.
                    if (sumToPaySum + calculationsGroupSumm > contractCurrentAccountSumm)
                    {
                        break;
                    }

                    sumToPaySum += calculationsGroupSumm;
                    calculationsForPayment.AddRange(calculationsByConvractDate);
                }

                // If not even the first day fits, no payment is created and false is returned.
                if (calculationsForPayment.Count > 0)
                {
                    // With setting "1" one payment operation is made per AccountingDate. The
                    // grouping here uses the full DateTime, while the budget loop above grouped by
                    // calendar date, so two charges on one day at different times get separate
                    // operations.
                    if (XL.Base.Money.Config.DivideAutoPaymentsForPeriods == "1") //если надо групировать автоплатежи по дате
                    {
                        // Running balances carry what earlier operations used into later calls, so
                        // each operation's source split sees what is left.
                        var curCliAccountBalance = clientAccountBeforeSum;
                        var curContrAccountBalance = contractMoneyInfo.ContractPrePaymentsSum;

                        List<InnerSumInfo> innerSumInfo = null;
                        // Each group's operation gets that group's AccountingDate as its
                        // accounting date.
                        foreach (var calsForPaym in calculationsForPayment.GroupBy(x => x.AccountingDate))
                        {
                            innerSumInfo = CreatePaymentOperationForAutoPayment(calsForPaym.CalculationsSum(),
                                curCliAccountBalance, curContrAccountBalance, calsForPaym.ToList(), contract, client, calsForPaym.First().AccountingDate, transaction);

                            // The balance becomes balance plus the ClientAccount FlowSum (a
                            // missing entry counts as 0). For example, 3000 with a FlowSum of
                            // -1500 leaves 1500 for the next group.
                            var clAccSpent = (-1d) * (innerSumInfo.FirstOrDefault(x => x.SourceType == InnerSourceTypes.ClientAccount)?.FlowSum ?? 0);
                            curCliAccountBalance = curCliAccountBalance - (clAccSpent);

                            // Same update for the contract prepayment source.
                            var conrAccSpent = (-1d) * (innerSumInfo.FirstOrDefault(x => x.SourceType == InnerSourceTypes.ContractAccount)?.FlowSum ?? 0);
                            curContrAccountBalance = curContrAccountBalance - (conrAccSpent);
                        }

                        // In this branch the balance is recalculated once after all per-date
                        // operations.
                        contract.RecalcCurrentBalance(transaction);
                    }
                    else
                    {
                        // A single operation covers all chosen charges, with no accounting-date
                        // change.
                        CreatePaymentOperationForAutoPayment(sumToPaySum,
                            clientAccountBeforeSum, contractMoneyInfo.ContractPrePaymentsSum, calculationsForPayment, contract, client, transaction: transaction);
                    }

                    // Set whenever some charges were chosen for payment, in either branch.
                    periodIsChanged = true;
                }
            }
            return periodIsChanged;
        }

        /// <summary>
        /// Works out how the payment is split over inner money sources from the amount, the client
        /// account balance and the prepayment. It creates one payment operation as user -1 "system"
        /// for the given calculation ids and optionally moves its accounting date. The source list
        /// is returned so the caller can subtract what was used.
        /// </summary>
        private static List<InnerSumInfo> CreatePaymentOperationForAutoPayment(double sumToPayment, double clientAccountBeforeSumm, double prePaymentSum,
            List<CalculationInfo> calculationsForPayment, XPContract contract, ClientInfo client,
            DateTime? operationAccountDate = null, IDbTransaction transaction = null)
        {
            // Only the payment amount, the client account balance and the prepayment sum come from
            // the caller; the other positional arguments are fixed.
            var innerFlowSum = MoneyHelpers.GetInnerSources(sumToPayment, 0, clientAccountBeforeSumm, 0, true, 0, 0, false, prePaymentSum, 0, true, 0, 0, false);
            // Clones are passed, so the list returned to the caller stays separate from the
            // objects the operation keeps.
            Operation operation = AddPaymentOperation.Execute(-1, "system",
                calculationsForPayment.Select(x => x.ID).ToList(), contract.FilialId, contract.CompanyId, contract, client, "", "", null, 0, DateTime.Now,
                innerFlowSum.Select(x => x.Clone()).ToList(), true, -1, null, transaction, out var executeMessage);
            // Only the per-date mode passes a date; the operation is then re-dated from the time
            // of creation to that accounting date.
            if (operationAccountDate != null)
            {
                new OperationItemsFactory().ChangeOperationAccountDate(-1, "system", operation, operationAccountDate.Value, transaction);
            }

            // The returned entries carry FlowSum per source type, which CreateAutoPayment uses to
            // track running balances.
            return innerFlowSum;
        }

        /// <summary>
        /// Moves a contract to another client inside a transaction. Raw SQL first retags operation
        /// and task rows from the old to the new client. Then the contract's client fields are
        /// rewritten and saved, balances recalculated, and a feed event and a user log entry record
        /// the change.
        /// </summary>
        public static void ChangeClientInContract(long userId, string userName, long contractId, long newClientId, IDbTransaction transaction = null)
        {
            // Runs in the given transaction or a new one, so the SQL updates and the contract save
            // commit or roll back together.
            TransactionHelper.InTransaction(t =>
                {
                    // Neither the contract nor the new client is null-checked before use.
                    var contract = new XPContractItemsFactory().GetById(contractId, t);

                    var oldClientId = contract.ClientId;
                    var newClient = new ClientItemsFactory().GetById(newClientId, t);

                    var opers = new Operation();
                    var pays = new PayTask();

                    // Only operation rows still tagged with the old client and linked to this
                    // contract through objectid_2 or objectid_3 change. Values are passed as
                    // parameters, and the command joins the ambient SQL transaction through the
                    // cast.
                    var operationsCommand = new SqlCommand("update dog_operations set dogovorClientId = @newClientId where dogovorClientId = @oldClientId and (objectid_2 = @contractId or objectid_3 = @contractId)",
                        t.Connection as SqlConnection) { Transaction = t as SqlTransaction };
                    operationsCommand.Parameters.AddWithValue("@newClientId", newClientId);
                    operationsCommand.Parameters.AddWithValue("@oldClientId", oldClientId);
                    operationsCommand.Parameters.AddWithValue("@contractId", contract.ID);
                    operationsCommand.ExecuteNonQuery();

                    // Same retagging for task rows whose dogId is this contract.
                    var tasksCommand = new SqlCommand("update a2_tasks set dogovorClientId = @newClientId where dogovorClientId = @oldClientId and " +
                                                 "(" +
                                                            "dogId = @contractId " + //договор
                                                 ")", t.Connection as SqlConnection) { Transaction = t as SqlTransaction };
                    tasksCommand.Parameters.AddWithValue("@newClientId", newClientId);
                    tasksCommand.Parameters.AddWithValue("@oldClientId", oldClientId);
                    tasksCommand.Parameters.AddWithValue("@contractId", contract.ID);
                    tasksCommand.ExecuteNonQuery();

                    // Legal and loyalty status are copied with the id so contract lists reflect
                    // the new client without reloading it.
                    contract.ClientId = newClient.ID;
                    contract.ClientLegalStatus = newClient.ClientLegalStatus;
                    contract.ClientLoyaltyStatus = newClient.ClientLoyaltyStatus;

                    // Birthday and gender are kept only for Person and Ip clients. Other legal
                    // statuses get MinSystemDate and Undefined, so a previous person's data does
                    // not remain.
                    if (newClient.ClientLegalStatus == ClientLegalStatusTypes.Person || newClient.ClientLegalStatus == ClientLegalStatusTypes.Ip) //водитель (Person)
                    {
                        contract.ClientBirthday = newClient.Birthday.Date;
                        contract.ClientGender = newClient.Sex;
                    }
                    else //не человeк
                    {
                        contract.ClientBirthday = DateTime2.MinSystemDate;
                        contract.ClientGender = Gender.Undefined;
                    }
                    // A null display name becomes an empty string; the phone is the first phone
                    // formatted, or empty when there is none.
                    contract.ClientFIO = newClient.DisplayName ?? "";
                    contract.MainClientPhone = newClient.Phones.FirstPhone != null ? newClient.Phones.FirstPhone.FormattedPhone : "";

                    // A failed save throws and rolls the transaction back.
                    if (contract.DBItem.Update(t) == false)
                    {
                        throw new Exception("ошибка сохранения договора");
                    }

                    // Recalculated after the save and after the SQL retagging.
                    contract.RecalcCurrentBalance(t);
                    // The previous client is reloaded and its values reset with SetClientValues;
                    // UpdateContract uses RecalcClientValues for the same purpose.
                    var oldClient = new ClientItemsFactory().GetById(oldClientId, t);
                    oldClient.SetClientValues(t, false);

                    Exception err = null;
                    // The message gives old and new display names with their ids, for example
                    // "Was: A (17), now: B (42)".
                    var eventItem = EventsFactory.AddEvent(0, BaseObjectTypes.Contract, contract.ItemID, EventSlaveObjectType.Message, "",
                        userId, userName, "изменение клиента в договоре", "Было: " + oldClient.DisplayName + " (" + oldClient.ID + "), стало: " +
                            newClient.DisplayName + " (" + newClient.ID + ")", DateTime.Now, out err, true, t);
                    // A null event with no error object throws a new exception, otherwise the
                    // returned error is rethrown.
                    if (eventItem == null)
                    {
                        if (err == null)
                        {
                            throw new Exception("ошибка добавления события в ленту: " + err);
                        }
                        throw err;
                    }
                    // The Safe logging variant returns its error through error1 instead of
                    // throwing.
                    UserLogManager.Instance.AddLogActionSafe(UserEventTypes.ClientMakeInAction, UserActionType.Update, "изменение клиента в договоре", contract, "",
                        userId, userName, oldClient.DisplayName + " (" + oldClient.ID + ")", newClient.DisplayName + " (" + newClient.ID + ")", "", out var error1, t);

                }, transaction);
        }

        /// <summary>
        /// Closes a contract. It picks the partner percentage, records a DogovorClose operation for
        /// container.Summ_Result and sets the ContractClosed state. It then adds adjustment
        /// calculations, optional recalculated rent and service charges, and priced extra services.
        /// Finally it stores the closing mileage limit and closed services, recalculates the
        /// balance, marks fines and reruns the partner calculations.
        /// </summary>
        public static void CloseContract(CloseContractContainer container, IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t =>
            {
                var contract = new XPContractItemsFactory().GetById(container.ContractId, t);

                // The partner percentage comes from PartnerShemeValue for ProcentFromDogovor and
                // from PartnerShemeValue2 for DoublePercentFromContractSum, each only when
                // positive. The partner client is loaded only if that gives a positive percentage.
                ClientInfo owner = null;
                var ownerSchemePercent = 0d;
                if (contract.PartnerId > 0)
                {
                    if (contract.PartnerShemeType == PartnerShemeTypes.ProcentFromDogovor && contract.PartnerShemeValue > 0)
                    {
                        ownerSchemePercent = Convert.ToDouble(contract.PartnerShemeValue);
                    }

                    else if (contract.PartnerShemeType == PartnerShemeTypes.DoublePercentFromContractSum && contract.PartnerShemeValue2 > 0)
                    {
                        ownerSchemePercent = Convert.ToDouble(contract.PartnerShemeValue2);
                    }
                    // With no positive percentage, owner stays null and every calculation gets
                    // partner id -1.
                    if (ownerSchemePercent > 0)
                    {
                        owner = new ClientItemsFactory().GetById(contract.PartnerId, t);
                    }
                }

                //инфо по операции в объекте договор
                var operState = new XPContractOperationState
                {
                    Id = Guid.NewGuid().ToString(),
                    UserId = container.UserId,
                    UserName = container.UserName,
                    DogovorTimeFrom = contract.DateTimeFrom,
                    DogovorTimeTo = contract.DateTimeTo,
                    PreviousState = contract.State,
                    AddServices = contract.OpenedServicesList.Select(x => x.Clone()).ToList() //снимок значений для закрытия доп.услуг
                };

                //статус договора
                contract.State = DogovorState.ContractClosed;

                // The closing user is stored with the new state.
                contract.CloseContractUserId = container.UserId;

                // Loaded once and passed to the operation and every calculation.
                ClientInfo clientInfoOper = contract.GetClient(t);

                // Always recorded with Income direction, whatever the sign of the sums; the state
                // before closing goes in as the previous state.
                var operation = new OperationItemsFactory().AddOperation(container.UserId, container.UserName, //код юзера, имя юзера
                    DateTime.Now,
                    MoneyDirection.Income, //категория операции, движение
                    SourcesManager.KassaSource, OperationTypes.DogovorClose, //источник, тип операции
                    contract.FilialId, contract.Filial.Title, contract.CompanyId, container.UserId, //филиал, название, код компании, код менеджера
                    contract.ItemID, contract.ItemID, //код объекта, код инкремента
                    contract.StringNumber, contract.FamilyCode, contract.ContractTypeName, //номер договора, код типа договора, тип договора
                    clientInfoOper, //клиент
                    container.Summ_Result, "Закрытие договора " + contract.StringNumber, "", //сумма операции, основание, комментарий
                    (int)operState.PreviousState, "", "", -1, false, null,
                    false, "", transaction: t); //касса, флаг отключения обработки данных по операции в кассе, объект касовых данных из кассы

                // The vehicle is passed to every calculation made during the close.
                var contractDecor = new VehicleItemsFactory().GetById(contract.AutoId, t);

                //перерасчет начислений -------------------------------------------------------------

                //отдельное начисление по суммe изменения аренды
                if (container.UpBaseSum != 0)
                {
                    //другая сумма счита
                    var dir = container.UpBaseSum > 0 ? MoneyDirection.Income : MoneyDirection.Expense;

                    // Sign chooses the direction and the stored sum is the absolute value. For
                    // example, UpBaseSum -700 gives an Expense of 700 in the default-services
                    // category.
                    new CalculationItemsFactory().AddCalculation(contract.FilialId, contract.CompanyId, dir, "",
                        contract, decorationVehicle: contractDecor, client: clientInfoOper, userTypes: contract?.GetUserTypes(t), categoryId: XL.Base.PaymentCategories.Config.PaysCategoryDefaultServices, subCategory: "", workerId: container.UserId, workerName: container.UserName,
                        calculationDescription: container.txtUpBaseSumComment, calculationNote: "",
                        sumForOperation: Math.Abs(container.UpBaseSum), amount: 1,
                        idPartner: owner == null ? -1 : owner.ID, partnerName: owner == null ? "" : owner.DisplayName, partnerShemeValue: ownerSchemePercent,
                        operationId: operation.Id, operationType: operation.OperationType,
                        calculationTransaction: t);
                }

                // Same rule for the add-services adjustment, with its own comment text.
                if (container.UpAddServicesSum != 0)
                {
                    //другая сумма счита
                    var dir = container.UpAddServicesSum > 0 ? MoneyDirection.Income : MoneyDirection.Expense;

                    new CalculationItemsFactory().AddCalculation(contract.FilialId, contract.CompanyId, dir, "",
                        contract, decorationVehicle: contractDecor, client: clientInfoOper, userTypes: contract?.GetUserTypes(t), categoryId: XL.Base.PaymentCategories.Config.PaysCategoryAddServices, subCategory: "", workerId: container.UserId, workerName: container.UserName,
                        calculationDescription: container.txtUpAddServicesSumComment, calculationNote: "",
                        sumForOperation: Math.Abs(container.UpAddServicesSum), amount: 1,
                        idPartner: owner == null ? -1 : owner.ID, partnerName: owner == null ? "" : owner.DisplayName, partnerShemeValue: ownerSchemePercent,
                        operationId: operation.Id, operationType: operation.OperationType,
                        calculationTransaction: t);
                }

                // Rent and services from the recalculation are charged only if the caller asked
                // for it and the recalculated total is non-zero.
                if (container.createRecalcOperations && container._recalcResult.TotalSumm != 0)
                {
                    //начисления за аренду (изначльная сумма)
                    var summOfContractServices = container._recalcResult.DogovorSumm - container._recalcResult.DiscountSumm;

                    // Rent is DogovorSumm minus DiscountSumm, for example 12000 − 1500 = 10500 as
                    // Income; a negative result becomes an Expense of its absolute value.
                    if (summOfContractServices != 0)
                    {
                        var dir = summOfContractServices > 0 ? MoneyDirection.Income : MoneyDirection.Expense;
                        new CalculationItemsFactory().AddCalculation(contract.FilialId, contract.CompanyId, dir, "",
                            contract, decorationVehicle: contractDecor, client: clientInfoOper, userTypes: contract?.GetUserTypes(t), categoryId: XL.Base.PaymentCategories.Config.PaysCategoryDefaultServices, subCategory: "",
                            workerId: container.UserId, workerName: container.UserName,
                            calculationDescription: "Аренда", calculationNote: "",
                            sumForOperation: Math.Abs(summOfContractServices), amount: 1,
                            amountTitle: container._deltaIntervalString,
                            idPartner: owner == null ? -1 : owner.ID, partnerName: owner == null ? "" : owner.DisplayName, partnerShemeValue: ownerSchemePercent,
                            operationId: operation.Id, operationType: operation.OperationType,
                            calculationTransaction: t);
                    }

                    //доп.услуги (изначальная сумма)
                    foreach (var service in container._recalcResult.ServicesList)
                    {
                        // Each service with a non-zero sum gets its own calculation with the
                        // service title as subcategory.
                        var serviceSumm = service.Summ;

                        // The interval runs from ContractDateTimeTo to InActInfo.ClientTime, so
                        // InActInfo must be present on the contract at this point.
                        if (serviceSumm != 0)
                        {
                            var dir = serviceSumm > 0 ? MoneyDirection.Income : MoneyDirection.Expense;
                            new CalculationItemsFactory().AddCalculation(contract.FilialId, contract.CompanyId, dir, "",
                                contract, decorationVehicle: contractDecor, client: clientInfoOper, userTypes: contract?.GetUserTypes(t), categoryId: XL.Base.PaymentCategories.Config.PaysCategoryAddServices, subCategory: service.ServiceTitle, workerId: container.UserId, workerName: container.UserName,
                                calculationDescription: service.ServiceTitle, calculationNote: "",
                                sumForOperation: Math.Abs(serviceSumm), amount: service.Count,
                                amountTitle: container._deltaIntervalString,
                                amountIntervalBegin: contract.ContractDateTimeTo,
                                amountIntervalEnd: contract.InActInfo.ClientTime,
                                idPartner: owner == null ? -1 : owner.ID, partnerName: owner == null ? "" : owner.DisplayName, partnerShemeValue: ownerSchemePercent,
                                operationId: operation.Id, operationType: operation.OperationType,
                                calculationTransaction: t);
                        }
                    }
                }

                //доп.услуги расчетом
                var closedServices = new List<XL.Base.AddServices.ServicePriceItem>();

                //доп.услуги расчетом
                if (container.Summ_AddServices > 0)
                {
                    // The manual service list is read only when Summ_AddServices is positive.
                    // Services with a sum of 0 or less are skipped and are not kept as closed
                    // services.
                    foreach (var addedService in container.ctrlAddServices)
                    {
                        // Each kept service is charged as Income with an amount title of count and
                        // unit, for example "3 days".
                        if (addedService.Summ > 0)
                        {
                            closedServices.Add(addedService);
                            new CalculationItemsFactory().AddCalculation(contract.FilialId, contract.CompanyId, MoneyDirection.Income, "",
                                contract, decorationVehicle: contractDecor, client: clientInfoOper, userTypes: contract?.GetUserTypes(t), categoryId: XL.Base.PaymentCategories.Config.PaysCategoryAddServices, subCategory: addedService.ServiceTitle,
                                workerId: container.UserId, workerName: container.UserName,
                                calculationDescription: addedService.ServiceTitle, calculationNote: "",
                                sumForOperation: addedService.Summ, amount: addedService.Count, amountTitle: $"{addedService.Count} {addedService.UnitType}",
                                idPartner: owner == null ? -1 : owner.ID, partnerName: owner == null ? "" : owner.DisplayName, partnerShemeValue: ownerSchemePercent,
                                operationId: operation.Id, operationType: operation.OperationType,
                                calculationTransaction: t);
                        }
                    }
                }

                //на какой сумме закрывается лимит
                contract.ClosedMilleageLimit = container._closedMilleageLimit;

                // Only the services actually charged above are stored as closed services.
                contract.ClosedServicesList = closedServices;

                // Closing clears any pending expected client action.
                contract.ExpectedClientAction = null;

                //после всех расчетов, пересчет счетов клиента и договора.
                contract.RecalcCurrentBalance(t);


                //если в договоре были заведены ТСНП (штрафы или госуслуги), проставляем ТСНП с договоров дату закрытия отмычкой ContractState
                new VehicleFineItemsFactory().SetContractStateForFines(contract.ID, true, t);

                //пересчитаем суммы партнера
                PartnerRecalcCalculationsByScheme.Execute(container.UserId, container.UserName, contract.ID, true, transaction: t);
            }, transaction);
        }

        /// <summary>
        /// Undoes a close by cancelling the first DogovorClose operation and clearing the
        /// closed-contract mark on fines. A missing contract or missing close operation throws and
        /// rolls back.
        /// </summary>
        public static void CancelClosedContract(long contractId, IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t =>
            {
                var contract = new XPContractItemsFactory().GetById(contractId, t);

                if (contract == null)
                {
                    throw new Exception("переданный договор не найден");
                }

                // Only the first DogovorClose operation found is cancelled.
                var op = contract.Operations.FirstOrDefault(x => x.OperationType == OperationTypes.DogovorClose);

                // Fines are unmarked only after the cancellation succeeded; without a close
                // operation nothing is changed.
                if (op != null)
                {
                    op.CancelOperation(t); //удаляем все операции, отменя закрытие договора
                    //если в договоре были заведены ТСНП (штрафы или госуслуги), проставляем ТСНП с договоров дату закрытия отмычкой ContractState
                    new VehicleFineItemsFactory().SetContractStateForFines(contract.ID, false, t);
                }
                else
                {
                    throw new Exception("операция закрытия не найдена");
                }
            }, transaction);
        }

        /// <summary>
        /// Edits a saved contract. After a status check it sets general fields and the tariff,
        /// period, return address, drivers, territory and company. It moves the act's planned time,
        /// updates auto flags and custom attributes and adjusts the deposit charge. It recalculates
        /// the balance, optionally runs auto-payment and posts the field changes to the feed.
        /// startDate is accepted but no statement here reads it.
        /// </summary>
        public static void UpdateContract(User currentUser, long contractId, DateTime startDate, DateTime endDate, bool needResetNotSyncDeliveries, long rentWithBuyCountMonth,
            decimal rentWithBuyTotalContractSum, string informPhoneNumber, long returnDepositDaysCount, double summZalog,
            TimeSpanPeriodType splitPeriodType,
            bool autoPayment, bool automaticVehicleDisable, bool automaticExtend, string contractMethodOfUse, string attr1, string attr2, string attr3, string attr4, string attr5,
            string attr6, string attr7, string attr8, string attr9, string attr10,
            TarifDto tarif, long returnedFilialId, bool returnAddressChecked, Address returnAddress, List<long> addDriverIds,
            Dictionary<string, string> usingTerritory, long companyId, IDbTransaction transaction = null)
        {
            //Осуществление сохранения договора аренды

            TransactionHelper.InTransaction(t =>
            {
                // A missing contract throws before anything changes.
                var contract = new XPContractItemsFactory().GetById(contractId, t);

                if (contract == null)
                {
                    throw new Exception("переданный договор не найден");
                }

                // Blocked only when AviableToChange is false and the contract is Closing or later
                // or already has an extension operation. With AviableToChange true every state may
                // be edited.
                if (!contract.AviableToChange && (contract.ProkatContractState >= ProkatContractState.Closing || contract.Operations.FirstOrDefault(o => o.OperationType == OperationTypes.SimpleExtendingContract) != null))
                {
                    throw new Exception("договор находится в статусе, недоступном для изменения");
                }

                //инфо о необходимости сброса флагов рассинхронизаций по доставкам
                contract.NeedToResetNotSyncDeliveries = needResetNotSyncDeliveries;

                contract.RentWithBuyCountMonth = rentWithBuyCountMonth;
                contract.RentWithBuyTotalContractSum = rentWithBuyTotalContractSum;

                // A null number becomes an empty string; an invalid number is stored as empty, a
                // valid one in its cleaned form.
                var phone = new PhoneInfo { OriginalPhone = informPhoneNumber ?? "" };
                contract.InformPhoneNumber = phone.IsValid ? phone.ClearingPhone : "";

                //заполняем основные поля в договоре
                var changesContractHistory = SetBasicContractValues(contract, tarif, returnedFilialId, endDate, returnAddressChecked, returnAddress, addDriverIds, usingTerritory,
                    companyId, transaction: t);

                //обновляем объект акта
                var actPiJson = new XPActItemsFactory().GetById(contract.InActInfo.ObjectId, t);
                // Must run after SetBasicContractValues so PlannedTime takes the new DateTimeTo.
                // Neither InActInfo nor the loaded act is null-checked here, unlike in
                // ExtendContract.
                actPiJson.PlannedTime = contract.DateTimeTo;
                if (actPiJson.Update(t) == false)
                {
                    throw new Exception("ошибка обновления объекта акта приемки");
                }

                // Keeps the contract's embedded act info in step with the saved act.
                contract.InActInfo = actPiJson.JsonInfo;

                //автопродление/автомат заморозка значений
                contract.ReturnDepositDaysCount = returnDepositDaysCount;
                // Compared with the stored deposit further down to decide whether the deposit
                // charge must change.
                var newDeposit = summZalog;
                contract.SplitPeriodType = splitPeriodType; //как разделять платежи

                //Включено автопродление договора -- > Включена авто-оплата -- > Включено автоматически формировать оплату при создании договора
                contract.AutoPaymentAviable = XL.Base.Money.Config.CreateAutoPayments == "1" & autoPayment; //Авто-оплата
                // Each automatic feature needs both its global setting "1" and the caller's flag;
                // the non-short-circuit & gives the same truth value as && for booleans.
                contract.AutomaticVehicleDisable = Config.EnableVehicleAutomaticBlock == "1" & automaticVehicleDisable; //Автоглушение
                contract.AutomaticExtend = automaticExtend;
                contract.ContractMethodOfUse = contractMethodOfUse ?? "";

                // Attributes are stored as given, null included.
                contract.CustomAttribute1 = attr1;
                contract.CustomAttribute2 = attr2;
                contract.CustomAttribute3 = attr3;
                contract.CustomAttribute4 = attr4;
                contract.CustomAttribute5 = attr5;
                contract.CustomAttribute6 = attr6;
                contract.CustomAttribute7 = attr7;
                contract.CustomAttribute8 = attr8;
                contract.CustomAttribute9 = attr9;
                contract.CustomAttribute10 = attr10;

                var client = contract.GetClient(t);
                // A client without a legal type is treated as a Person.
                contract.ClientLegalStatus = client.LegalClientType ?? ClientLegalStatusTypes.Person;

                //меняем значение в начислении и платеже по залогу, если сумма изменилась
                if (Math.Abs(newDeposit - (double)contract.DepositSummSt) > double.Epsilon)
                {
                    // Runs only when the new deposit differs from the stored one. The deposit
                    // charge is the first calculation in the DogovorDeposit category.
                    var depositCalculation = contract.GetAllContractCalculations(true, t).
                        FirstOrDefault(x => x.CategoryId == PaysStandartCategories.DogovorDeposit);

                    // Four cases. Existing charge and new 0: deleted if its payment state is
                    // NotApplicable, else zeroed. Existing charge and new non-zero: set to the new
                    // sum. No charge and a positive sum: a new Income charge. No charge and 0 or
                    // less: nothing.
                    if (depositCalculation != null)
                    {
                        //если залог был установлен в 0, то удаляем сам начисление
                        if (newDeposit == 0)
                        {
                            // A charge in another payment state is kept at sum 0, so its payment
                            // history stays attached, for example 5000 going to 0.
                            if (depositCalculation.PaymentResultState == PaymentResultStates.NotApplicable)
                            {
                                // DeleteTask needs a SqlTransaction, so the cast throws
                                // InvalidCastException for any other transaction type.
                                if (depositCalculation.DeleteTask((SqlTransaction)t) == false)
                                {
                                    throw new Exception("ошибка удаления начисления по залогу");
                                }
                            }
                            else
                            {
                                // Setting the sum is followed by a recalculation so the charge's
                                // derived amounts follow.
                                depositCalculation.SetCalculationSum(0);
                                depositCalculation.RecalcCalculation(t);
                            }
                        }
                        else
                        {
                            depositCalculation.SetCalculationSum(newDeposit);
                            depositCalculation.RecalcCalculation(t);
                        }
                    }
                    else
                    {
                        // The new charge uses the editing user as worker and amount 1.
                        if (newDeposit > 0)
                        {
                            new CalculationItemsFactory().AddCalculation(contract.FromFilialId, contract.CompanyId, MoneyDirection.Income, "",
                            contract, client: client, userTypes: contract?.GetUserTypes(t), categoryId: PaysStandartCategories.DogovorDeposit, subCategory: "",
                            workerId: currentUser.ID, workerName: currentUser.FIO,
                            calculationDescription: "Депозит по договору", calculationNote: "",
                            sumForOperation: newDeposit, amount: 1, calculationTransaction: t);
                        }
                    }
                }

                // Recalculated after the deposit change and before the auto-payment step.
                contract.RecalcCurrentBalance(t);

                // The result of CreateAutoPayment is not used here.
                if (contract.AutoPaymentAviable)
                {
                    CreateAutoPayment(contract, transaction: t);
                }

                // Posts SetBasicContractValues' changes; a failed post throws without the returned
                // error.
                if (changesContractHistory.Count > 0)
                {
                    var msg = new ChangesHistoryItemMessage { Changes = changesContractHistory };

                    if (msg.IsActive)
                    {
                        var eventItem = EventsFactory.AddEvent(0, BaseObjectTypes.Contract, contract.ItemID,
                            EventSlaveObjectType.ChildObject, "",
                            eventUserId: currentUser.ID, eventUserName: currentUser.FIO, eventType: "изменение договора",
                            eventMessage: Newtonsoft.Json.JsonConvert.SerializeObject(msg), eventDate: DateTime.Now,
                            error: out var error, transaction: t);

                        if (eventItem == null)
                        {
                            throw new SimpleErrorMessageException("ошибка добавления события в ленту");
                        }
                    }
                }
            }, transaction);
        }

        /// <summary>
        /// Writes the return filial, tariff, end date, return address, drivers, territory and
        /// company onto the contract. For each field except the filial it records a FieldChange
        /// when the value changed. Changes are detected by comparing display text, so differences
        /// that do not show in that text are not recorded.
        /// </summary>
        private static List<FieldChange> SetBasicContractValues(XPContract contract, TarifDto tarif, long returnedFilialId, DateTime endDate,
            bool returnAddressChecked, Address returnAddress, List<long> addDriverIds, Dictionary<string, string> usingTerritory, long companyId,
            IDbTransaction transaction = null)
        {
            var changes = new List<FieldChange>();

            //филиал возврата
            contract.FilialId = returnedFilialId;

            //тариф
            var oldValue = contract.Tarif?.FullTitle ?? "";
            // -1 stands for no tariff on the contract.
            var oldTarifId = contract.Tarif?.TarifId ?? -1;
            contract.TarifId = tarif.Id;
            contract.TarifString = Newtonsoft.Json.JsonConvert.SerializeObject(tarif, XL.Base.Config.JsonDateFormatSettings);
            // A tariff change is recorded only when the old id was positive or exactly -100. A
            // first tariff on a contract with id -1 is therefore not logged.
            if ((oldTarifId > 0 || oldTarifId == -100) && tarif.Id != oldTarifId)
            {
                changes.Add(new FieldChange
                {
                    FiledGroupName = "Условия проката",
                    FiledName = "Тариф",
                    NewValue = tarif.Title,
                    OldValue = oldValue,
                    NewShortValue = tarif.Title,
                    OldShortValue = oldValue
                });
            }

            //окончание периода
            oldValue = contract.DateTimeTo.ToString(XL.Base.Config.ShortYearTimeMediumFormat);
            // Old and new end dates are compared as formatted strings, so a change finer than the
            // format shows is saved but not recorded.
            contract.DateTimeTo = endDate;
            var newDateTo = contract.DateTimeTo.ToString(XL.Base.Config.ShortYearTimeMediumFormat);
            // For example, moving the end from 10:00 to 14:00 the same day records an entry if the
            // format includes the time.
            if (newDateTo != oldValue)
            {
                changes.Add(new FieldChange
                {
                    FiledGroupName = "Условия проката",
                    FiledName = "Конец периода",
                    NewValue = newDateTo,
                    OldValue = oldValue,
                    NewShortValue = newDateTo,
                    OldShortValue = oldValue
                });
            }

            //адрес возврата
            oldValue = contract.ReturnAddressValue?.DisplayAddress;
            // An unchecked return address is stored as null; comparison uses DisplayAddress, so
            // null and a changed address both count.
            contract.ReturnAddressValue = returnAddressChecked ? returnAddress : null;
            var newReturnAddress = contract.ReturnAddressValue?.DisplayAddress;
            if (newReturnAddress != oldValue)
            {
                changes.Add(new FieldChange
                {
                    FiledGroupName = "Условия проката",
                    FiledName = "Адрес возврата",
                    NewValue = newReturnAddress,
                    OldValue = oldValue,
                    NewShortValue = newReturnAddress,
                    OldShortValue = oldValue
                });
            }

            //дополнительные водители
            oldValue = string.Join("; ", contract.AddDrivers.Select(ci => ci.FIO));
            // Drivers are compared by their joined ids, which depends on order: "3; 7" and "7; 3"
            // count as a change.
            var oldDriversIds = string.Join("; ", contract.AddDrivers.Select(ci => ci.Id));

            // Ids that load as null are dropped silently, so the stored list can be shorter than
            // addDriverIds.
            contract.AddDrivers = new ClientItemsFactory().GetByIds(addDriverIds, transaction).Where(x => x != null).Select(x => x.GetShortInfo()).ToList();

            var currentDriversIds = string.Join("; ", contract.AddDrivers.Select(ci => ci.Id));
            if (oldDriversIds != currentDriversIds)
            {
                var currentDrivers = string.Join("; ", contract.AddDrivers.Select(ci => ci.FIO));
                changes.Add(new FieldChange
                {
                    FiledGroupName = "Условия проката",
                    FiledName = "Дополнительные водители",
                    NewValue = currentDrivers,
                    OldValue = oldValue,
                    NewShortValue = currentDrivers,
                    OldShortValue = oldValue
                });
            }

            //территория эксплуатации
            oldValue = contract.UsingTerritory;
            contract.UsingTerritoryCodes = usingTerritory;
            // The territory text is read back after the codes are set; a change is found only when
            // that text differs.
            if (contract.UsingTerritory != oldValue)
            {
                changes.Add(new FieldChange
                {
                    FiledGroupName = "Условия проката",
                    FiledName = "Территория эксплуатации",
                    NewValue = contract.UsingTerritory,
                    OldValue = oldValue,
                    NewShortValue = contract.UsingTerritory,
                    OldShortValue = oldValue
                });
            }

            //юридическое лицо
            oldValue = contract.Company.CompanyName;
            // The company name is read before and after the id change, so Company must follow
            // CompanyId for the comparison to work.
            contract.CompanyId = companyId;
            var newCompanyName = contract.Company.CompanyName;
            if (newCompanyName != oldValue)
            {
                changes.Add(new FieldChange
                {
                    FiledGroupName = "Условия проката",
                    FiledName = "Компания",
                    NewValue = newCompanyName,
                    OldValue = oldValue,
                    NewShortValue = newCompanyName,
                    OldShortValue = oldValue
                });
            }

            return changes;
        }

        /// <summary>
        /// Returns false only when the user's data-modification level for contracts is below
        /// LimitedAccess; any higher level passes.
        /// </summary>
        private static bool CheckModifyAccess(UserProfileDto profile)
        {
            var res = true;

            // The comparison relies on the ordering of AccessLevel values.
            if (profile.UserModuleManager.GetDataModificationAccessLevel(BaseObjectTypes.Contract) < AccessLevel.LimitedAccess)
            {
                res = false;
            }

            return res;
        }

        /// <summary>
        /// Sets or clears the contract's expected client action and saves it through the base
        /// contract factory. A non-null action also posts a comment event with dictionary name,
        /// value, time and the optional comment on its own line. The event result is not checked,
        /// so a failed comment does not abort the change.
        /// </summary>
        public static void SetExpectedClientAction(long userId, string userName, long contractId, SimpleEvent simpleEvent, IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t =>
            {
                // Loads and saves through BaseXPContractItemsFactory rather than
                // XPContractItemsFactory.
                var contractFactory = new BaseXPContractItemsFactory();
                var contract = contractFactory.GetById(contractId, t);
                // Passing null clears the action without posting an event.
                contract.ExpectedClientAction = simpleEvent; //устанавливаем значение

                contractFactory.Modify(contract, t);

                if (simpleEvent != null)
                {
                    EventsFactory.AddEvent(0, BaseObjectTypes.Contract, contract.ItemID, EventSlaveObjectType.Comment, "",
                        userId, userName, "комментарий", $"{simpleEvent.DictionaryName}: {simpleEvent.Value}{Environment.NewLine}время: {simpleEvent.EventTime.ToString(XL.Base.Config.DefaultTimeMediumFormat)}{(string.IsNullOrEmpty(simpleEvent.Comment) ? "" : Environment.NewLine + simpleEvent.Comment)}",
                        DateTime.Now, out var error, false, t);
                }

            }, transaction);
        }

        /// <summary>
        /// Finds other contracts of the same issue filial whose start lies within a configured
        /// number of minutes of dateTimeStart. Returns an empty list when the setting is 0 or less
        /// or the start is already past. For example, 30 minutes with a 14:00 start searches 13:30
        /// to 14:30 inclusive.
        /// </summary>
        private static List<XPContract> GetConfilctedCloseContracts(long currentContractId, DateTime dateTimeStart, long filialId)
        {
            var res = new List<XPContract>();

            // The gap in minutes comes from configuration through GetInt.
            var timeGap = CommonTools.GetInt(Config.TimeNotifyCloseContactStartTime);

            if (timeGap <= 0)
            {
                return res;
            }

            // A start before the current time is not checked for conflicts.
            if (dateTimeStart < DateTime.Now)
            {
                return res;
            }

            // Uses its own factory and filter with no transaction argument.
            var contractFactory = new XPContractItemsFactory();
            var flt = contractFactory.CreateNewFilter();
            flt.Condition(DbItemField.ID, SearchSign.NotEqual, currentContractId);
            flt.Condition("fromFilialId", SearchSign.Equal, filialId);
            // The two DateTimeFrom conditions bound the window on both sides, inclusive.
            flt.Condition("DateTimeFrom", SearchSign.GreaterThanOrEqual, dateTimeStart.AddMinutes(-timeGap));
            flt.Condition("DateTimeFrom", SearchSign.LessThanOrEqual, dateTimeStart.AddMinutes(timeGap));

            res = contractFactory.GetByFilter(flt).ToList();

            return res;
        }

        /// <summary>
        /// Puts a conflict flag on the contract when the setting is "1", a flag template code is
        /// set and conflicting intervals exist. An existing flag with the same template is
        /// replaced, so the contract keeps one conflict flag with a fresh list.
        /// </summary>
        private static void SetConflictFlag(BaseXPContract contract, List<AutoUsingInterval> conflictedIntervals, User currentUser)
        {
            // Null or empty intervals leave the flags untouched.
            if (Config.SetFlagToContractAfterConflict == "1" && Config.ContractFlagConflictCode > 0 && conflictedIntervals?.Count > 0)
            {
                // Works on a copy and assigns it back at the end so the Flags setter receives the
                // whole list.
                var resultFlags = contract.Flags.ToList();

                // Removes only the first flag with the conflict template id.
                var flagInfo = resultFlags.FirstOrDefault(f => f.TemplateId == Config.ContractFlagConflictCode);
                if (flagInfo != null)
                {
                    resultFlags.Remove(flagInfo);
                }

                // A new flag instance is built from the cached template each time.
                var newFlag = XL.Base.Flags.Config.FlagsCache[Config.ContractFlagConflictCode].GetFlagInfo();
                newFlag.Comment = "";
                newFlag.UserId = currentUser.ID;
                newFlag.UserName = currentUser.FIO;
                // Lists each conflicting contract number with its start and end time, one per
                // line.
                newFlag.Comment = "Обнаружены конфликтные договоры:" + Environment.NewLine;
                newFlag.Comment += string.Join(Environment.NewLine, conflictedIntervals.Select(x => (x.ContractNumber + ": " + x.TimeBegin.ToString(XL.Base.Config.DefaultTimeMediumFormat) + "-" + x.TimeEnd.ToString(XL.Base.Config.DefaultTimeMediumFormat))));
                newFlag.AddingTime = DateTime.Now;
                resultFlags.Add(newFlag);

                // Assigning the list back stores the new flags on the contract.
                contract.Flags = resultFlags;
            }
        }

        /// <summary>
        /// Creates a new rental contract (contractId ≤ 0) or saves an edited one. It rejects
        /// missing client, request or vehicle and overlapping open repairs. It notes contracts
        /// starting at nearly the same time, applies a promo code once and copies client, vehicle,
        /// dates, services, tariff, addresses and filials. It then builds OpenedInfo and creates or
        /// updates the opening operation, its calculations and invoice number. It flags vehicle
        /// conflicts, runs UpdateContract, hands reservation data back to the request and posts
        /// field changes.
        /// </summary>
        public static XPContract SaveContract(User currentUser, long contractId, long clientId, long requestId, DateTime startDate, DateTime endDate,
            long fromFilialId,
            long returnedFilialId,
            string promocode, long companyId, bool customBasePrice, bool customCurrentPrice,
            long rentWithBuyCountMonth, decimal rentWithBuyTotalContractSum, string informPhoneNumber,
            decimal currentCalculatedBonusPercent, DateTime currentCalculatedBonusPercentBeforeDate, string dogNumber,
            long autoId,
            string contractMethodOfUse,
            ContractSignInfoDto currentSignInfo, string attr1, string attr2, string attr3, string attr4, string attr5, string attr6, string attr7, string attr8, string attr9,
            string attr10, bool automaticExtend, bool automaticVehicleDisable, bool autoPayment, PartnerShemeTypes partnerShemeType,
            PartnerPeriodTypes partnerPeriodType, decimal partnerShemeValue, decimal partnerShemeValue2, string partnerShemePaymentReceiver, long returnDepositDaysCount, TarifDto tarif
            , bool deliveryAddressChecked, Address deliveryAddress, bool returnAddressChecked
            , Address returnAddress
            , long sourceId, TimeSpanPeriodType splitPeriodType, double summZalog, long externalDiscount,
            decimal plannedBonusesSum, Dictionary<string, string> usingTerritory,
            RentCalculatorResult calcResult,
            List<long> addDriverIds, int transferCountDays,
            List<XL.Base.AddServices.ServicePriceItemDto> addServicesDto, bool needResetNotSyncDeliveries,
            IDbTransaction transaction = null)
        {
            // Declared outside the lambda so the contract built inside the transaction can be
            // returned afterwards.
            XPContract contract = null;
            //Осуществление сохранения договора аренды

            TransactionHelper.InTransaction(t =>
            {
                #region заполнение базовых полей
                // Ids of 0 or less create a new contract through the factory; a failed create or
                // load throws.
                if (contractId <= 0) //создаем новый договор
                {
                    contract = new XPContractItemsFactory().Create(t);
                    if (contract == null)
                    {
                        throw new SimpleErrorMessageException("ошибка создания договора");
                    }
                }
                else
                {
                    contract = new XPContractItemsFactory().GetById(contractId, t);
                    if (contract == null)
                    {
                        throw new SimpleErrorMessageException("ошибка загрузки договора");
                    }
                }

                // A client is required on every save.
                var client = new ClientItemsFactory().GetById(clientId, t);

                if (client == null)
                {
                    throw new SimpleErrorMessageException("переданный клиент не найден");
                }

                Request request = null;
                // A request is optional; a positive id that does not load throws.
                if (requestId > 0)
                {
                    request = new RequestItemsFactory().GetById(requestId, t);
                    if (request == null)
                    {
                        throw new SimpleErrorMessageException("переданная заявка не найдена");
                    }
                }

                // The direct cast throws InvalidCastException for a vehicle of another type; a
                // null result passes the cast and is caught below.
                var auto = (XPAuto)new VehicleItemsFactory().GetById(autoId, t);

                if (auto == null)
                {
                    throw new SimpleErrorMessageException("переданный авто не найден");
                }

                // Counts repair contracts for the same vehicle that are below the Closed state and
                // overlap the new period. Column names come from property lookups and enum values
                // are formatted in; the vehicle id and dates are parameters.
                long countREmont;
                try
                {
                    //проверяем на ремонты
                    string strIsRemont = CoreValues.GetPropertyColumnName(ContractItemsFactory.TableIdConst, "XPContractBaseType");
                    long peopleContractStateId = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "contractCustomState");
                    long dateTimeFromId = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "DateTimeFrom");
                    long dateTimeToId = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "DateTimeTo");
                    long autoPropertyId = 5;


                    // An overlap is a repair starting inside the range, ending inside it, or
                    // spanning it. For example, a repair from the 10th to the 15th blocks a rental
                    // from the 12th to the 13th through the third clause, and one from the 8th to
                    // the 20th through the first.
                    var countOfRemontSql = new SqlCommand("select count(0) from items_16 where " +
                                               string.Format("property_1_{0} = @autoId and ", autoPropertyId) +
                                               string.Format("{0} = {1} and ", strIsRemont, (long)XPContractBaseTypes.Remont) +
                                               string.Format("property_1_{0} < {1} and ", peopleContractStateId, (long)ProkatContractState.Closed) +
                                               string.Format("((property_1_{0} >= @beginDate and property_1_{1} <= @endDate) or (property_1_{2} >= @beginDate and property_1_{3} <= @endDate) or (@beginDate > property_1_{4} and @endDate < property_1_{5}))", dateTimeFromId, dateTimeFromId, dateTimeToId, dateTimeToId, dateTimeFromId, dateTimeToId)
                        , t.Connection as SqlConnection)
                    { Transaction = t as SqlTransaction };
                    countOfRemontSql.Parameters.AddWithValue("@autoId", autoId);
                    countOfRemontSql.Parameters.AddWithValue("@beginDate", startDate);
                    countOfRemontSql.Parameters.AddWithValue("@endDate", endDate);

                    // Runs on the transaction's connection so the count sees uncommitted changes
                    // in it.
                    countREmont = Exec.ExecuteScalar(countOfRemontSql);
                }
                catch
                {
                    // Any lookup or query error is replaced by one generic exception.
                    throw new Exception("Ошибка получения количества текущих или запланированных ремонтов");
                }

                // Any overlapping open or planned repair stops the save.
                if (countREmont > 0)
                    throw new Exception("На указанный диапазон дат существует открытый или запланированный ремонт. Договор нельзя создать в соответствии с настройками конфигурации.");



                // --------------------------------------------- ПРОВЕРКА НА КОНФЛИКТЫ -----------------------------------------

                var confilctedCloseContracts = GetConfilctedCloseContracts(contract?.ID ?? -1, startDate, fromFilialId);
                // Close start times only produce a notification event; errors while posting it are
                // swallowed by TryCallDefault, and conflictError is not read.
                if (confilctedCloseContracts.Count > 0)
                {
                    var text = "Обнаружены другие договоры с близким временем начала:\n" + CommonTools.JoinSeparator(confilctedCloseContracts.Select(x => x.StringNumber + " - " + x.DateTimeFrom.ToString(XL.Base.Config.DefaultTimeMediumFormat)), "\n");
                    // For a new contract this uses the id of the contract just created.
                    ExceptionsEater.TryCallDefault(() =>
                    {
                        var conflictEvent = EventsFactory.AddEvent(0, BaseObjectTypes.Contract, contract.ItemID, EventSlaveObjectType.Notification, "",
                            currentUser.ID, currentUser.FIO, "", text, DateTime.Now, out var conflictEventError, false, t);
                        if (conflictEvent == null)
                        {
                            throw new Exception(conflictEventError == null ? "при добавлении сообщения произошла неизвестная ошибка" : "при добавлении сообщения произошли ошибки: " + conflictEventError.Message);
                        }
                    }, out var conflictError);
                }

                // A promo code is taken only when the contract has none yet, so a later save
                // cannot replace an applied code.
                if (string.IsNullOrEmpty(contract?.AppliedPromoCode) && !string.IsNullOrEmpty(promocode))
                {
                    contract.AppliedPromoCode = promocode;

                    //ищем сам промокод
                    var promocodeItem = new PromoCodeItemFactory().GetByCode(promocode);
                    // Missing items are passed as Target -1 and a missing request as -1.
                    MELVANOR.Common.Money.PromoCodeHelper.ValidatePromoCode(promocodeItem, client, promocodeItem?.Target ?? -1, request?.ItemID ?? -1);

                    // Target 0 activates the code for the client through ActivatePromoCode; Target
                    // 1 records it in the client's promo history.
                    if (promocodeItem.Target == 0)
                    {
                        ActivatePromoCode.Execute(currentUser.ID, currentUser.FIO, promocode, client.ID,
                            fromFilialId, companyId, out var rezString, t);
                    }
                    else
                    {
                        // Other Target values get only the contract feed message below.
                        if (promocodeItem.Target == 1)
                        {
                            client.PromocodeUpdateHistory(promocode, false, contract.ID, request?.RequestId ?? -1);
                            client.DBItem.Update(t);

                            ExceptionsEater.TryCallDefault(() =>
                            {
                                var messageContent = string.Format("Активация промокода {0} в договоре ID:{1}", promocode,
                                    contract.ID);
                                var clientEvent = EventsFactory.AddEvent(0, BaseObjectTypes.Client, client.ID,
                                    EventSlaveObjectType.Message, "",
                                    currentUser.ID, currentUser.FIO, "",
                                    messageContent, DateTime.Now, out var clientEventError, false, t);
                                if (clientEvent == null)
                                {
                                    throw new Exception(clientEventError == null ? "при добавлении сообщения произошла неизвестная ошибка" : "при добавлении сообщения произошли ошибки: " + clientEventError.Message);
                                }
                            }, out var err2);
                            // A failed client-feed message is written to the user log instead of
                            // aborting the save.
                            if (err2 != null)
                            {
                                var logParams = new Dictionary<string, object>
                                {
                                    {"ctrlPromoCode1.Value", promocode},
                                    {"contract.ItemID", contract.ItemID}
                                };
                                UserLogManager.Instance.AddLogActionSafe(UserEventTypes.PromoCodeMakeInAction,
                                    UserActionType.Add,
                                    "ошибка при добавлении в ленту клиента записи о применении промокода", client, "",
                                    currentUser.ID, currentUser.FIO, err2.Message,
                                    Newtonsoft.Json.JsonConvert.SerializeObject(logParams),
                                    err2.StackTrace ?? "", out var err3);
                            }
                        }
                    }
                    // The contract-feed message follows the same rule: errors are logged, not
                    // thrown.
                    ExceptionsEater.TryCallDefault(() =>
                    {
                        var contractEvent = EventsFactory.AddEvent(0, BaseObjectTypes.Contract, contract.ItemID, EventSlaveObjectType.Message, "",
                            currentUser.ID, currentUser.FIO, "",
                            $"Активация промокода {promocode}", DateTime.Now, out var contractEventError, false, t);
                        if (contractEvent == null)
                        {
                            throw new Exception(contractEventError == null ? "при добавлении сообщения произошла неизвестная ошибка" : "при добавлении сообщения произошли ошибки: " + contractEventError.Message);
                        }
                    }, out var err1);
                    if (err1 != null)
                    {
                        var logParams = new Dictionary<string, object>
                        {
                            {"ctrlPromoCode1.Value", promocode},
                            {"contract.ItemID", contract.ItemID}
                        };
                        UserLogManager.Instance.AddLogActionSafe(UserEventTypes.PromoCodeMakeInAction,
                            UserActionType.Add,
                            "ошибка при добавлении в ленту договора записи о применении промокода", contract, "",
                            currentUser.ID, currentUser.FIO, err1.Message,
                            Newtonsoft.Json.JsonConvert.SerializeObject(logParams),
                            err1.StackTrace ?? "", out var err4);
                    }
                }
                // Marked as changed when either the base or the current price was set by hand.
                contract.TarifChanged = customBasePrice | customCurrentPrice;
                //инфо о необходимости сброса флагов рассинхронизаций по доставкам
                contract.NeedToResetNotSyncDeliveries = needResetNotSyncDeliveries;

                contract.RentWithBuyCountMonth = rentWithBuyCountMonth;
                contract.RentWithBuyTotalContractSum = rentWithBuyTotalContractSum;

                // An invalid phone is stored as an empty string, a valid one in cleaned form.
                var informPhone = new PhoneInfo { OriginalPhone = informPhoneNumber };
                contract.InformPhoneNumber = informPhone.IsValid ? informPhone.ClearingPhone : "";

                contract.CurrentCalculatedBonusPercent = currentCalculatedBonusPercent;

                // The bonus end date is kept only with a positive percentage; otherwise it is
                // reset to MinSystemDate.
                if (contract.CurrentCalculatedBonusPercent > 0)
                {
                    contract.CurrentCalculatedBonusPercentBeforeDate = currentCalculatedBonusPercentBeforeDate;
                }
                else
                {
                    contract.CurrentCalculatedBonusPercentBeforeDate = DateTime2.MinSystemDate;
                }

                // With number type "0", a changed number updates the numeric contract index.
                if (XL.Base.Dogovors.Config.DogNumberType == "0" && dogNumber != contract.StringNumber) //если номер договора изменен, то обновляем индекс договора
                {
                    // The prefix for the issue filial, company and rental family is removed first.
                    var dogNumberWithoutPrefix = DogovorNumbersGenerator.RemovePrefixFromDogNumber(fromFilialId, companyId, DogovorFamily.Rental, dogNumber, "prokat", client?.IsCitizenshipRF ?? true);
                    // A remainder that does not parse as a number leaves DogovorIndex unchanged,
                    // for example a number with letters after the prefix.
                    if (long.TryParse(dogNumberWithoutPrefix, out var id))
                    {
                        contract.DogovorIndex = id;
                    }
                }

                // Stored as given, null included, unlike UpdateContract, which stores an empty
                // string for null.
                contract.ContractMethodOfUse = contractMethodOfUse;

                #region получение инфо
                // Values before this save: the client id goes to UpdateContract to detect a client
                // swap, and the legal status decides whether a new invoice number is needed.
                var contractClientId = contract.ClientId;
                var contractClientLegalStatus = contract.ClientLegalStatus;
                var changesContractHistory = new List<FieldChange>();

                // Every contract saved here is typed as rental.
                contract.ContractTypeName = "prokat";
                contract.Family = DogovorFamily.Rental;

                // The number is stored as given even when the index was not updated.
                contract.StringNumber = dogNumber;

                // A linked request stores its id and the manager who created it.
                if (request != null)
                {
                    contract.RequestId = request.ItemID;
                    contract.RequestCreatorManagerId = request.ManagerId;
                }

                if (client != null)
                {
                    // A signer given with a ClientId is matched by that id. Otherwise the trimmed,
                    // lower-cased signer name is compared. No match stores null.
                    if (currentSignInfo != null)
                    {
                        // Only the first matching signer entry is used.
                        if (currentSignInfo.ClientId > 0)
                        {
                            contract.CompanySignInfo = client.GetSignInfoValues()
                                .Where(x => x.ClientId == currentSignInfo.ClientId).FirstOrDefault();
                        }
                        else
                        {
                            // Compares SignerFio.Result on the stored entries with the plain
                            // SignerFio of the passed DTO.
                            contract.CompanySignInfo = client.GetSignInfoValues()
                                .Where(x => x.SignerFio.Result.ToLower().Trim() == currentSignInfo.SignerFio.ToLower().Trim()).FirstOrDefault();
                        }
                    }
                    else
                    {
                        contract.CompanySignInfo = null;
                    }

                    // Loyalty status and contract count are copied only when the contract changes
                    // client, so edits keep the values from when the client was attached.
                    if (contract.ClientId != clientId)
                    {
                        contract.ClientLoyaltyStatus = client.ClientLoyaltyStatus;
                        contract.CountClientCountracts = client.CountContracts;
                    }

                    // These fields follow the client on every save.
                    contract.ClientId = client.ID;
                    contract.SingleContractNumber = client.SingleContractNumber;
                    // A client without a legal type is treated as a Person, as in UpdateContract.
                    contract.ClientLegalStatus = client.LegalClientType ?? ClientLegalStatusTypes.Person;
                    contract.ClientFIO = client.DisplayName;
                    contract.MainClientPhone = client.Phones?.MainPhone?.FormattedPhone ?? "";
                    contract.ClientCategory = client.ClientCategory;
                    contract.ClientCardNumber = client.GetDefaultBankCard()?.FormattedNumber ?? "";


                }
                else
                {
                    contract.ClientLegalStatus = (ClientLegalStatusTypes)(-1);
                    contract.ClientLoyaltyStatus = (ClientLoyaltyStatusTypes)(-1);
                    contract.CompanySignInfo = null;
                    contract.ClientId = -1;
                    contract.SingleContractNumber = "";
                    contract.ClientFIO = "";
                    contract.MainClientPhone = "";
                    contract.ClientCategory = "";
                    contract.ClientCardNumber = "";
                }

                // Kept to decide below whether a company change needs a new invoice number.
                var oldCompanyId = contract.CompanyId;
                contract.CompanyId = companyId;

                // The opening manager is set once and kept on later saves.
                if (contract.OpenedDogovorManagerId <= 0)
                {
                    contract.OpenedDogovorManagerId = currentUser.ID;
                }

                #region информация по движимым имуществам
                // oldAutoId and prevAutoId hold the same value: the first decides the auto
                // discount date, the second the history entry.
                var oldAutoTitle = "";
                var oldAutoId = (long)-1;
                var prevAutoId = (long)-1;

                oldAutoTitle = contract.AutoTitle;
                oldAutoId = contract.AutoId;
                prevAutoId = contract.AutoId;

                contract.AutoId = auto.ItemID;
                contract.AutoTitle = auto.TitleSt;
                contract.AutoCode1 = auto.CustomCode1;
                contract.AutoCode2 = auto.CustomCode2;
                contract.AutoClassCode = auto.AutoClassCode;

                // The partner always follows the vehicle's owner, overwriting the previous
                // partner.
                contract.PartnerName = auto.PartnerOwnerName;
                contract.PartnerId = auto.PartnerOwnerCode;

                contract.CustomAttribute1 = attr1;
                contract.CustomAttribute2 = attr2;
                contract.CustomAttribute3 = attr3;
                contract.CustomAttribute4 = attr4;
                contract.CustomAttribute5 = attr5;
                contract.CustomAttribute6 = attr6;
                contract.CustomAttribute7 = attr7;
                contract.CustomAttribute8 = attr8;
                contract.CustomAttribute9 = attr9;
                contract.CustomAttribute10 = attr10;
                contract.AutomaticExtend = automaticExtend;
                contract.AutomaticVehicleDisable = Config.EnableVehicleAutomaticBlock == "1" & automaticVehicleDisable;
                contract.AutoPaymentAviable = XL.Base.Money.Config.CreateAutoPayments == "1" & autoPayment;

                // Owner type 1 keeps the passed partner scheme; any other owner type clears it.
                if (auto.OwnerType == 1) //ТС партнера
                {
                    contract.PartnerShemeType = partnerShemeType;

                    // With NotSet the values and receiver are cleared even if the form sent them.
                    if (contract.PartnerShemeType == PartnerShemeTypes.NotSet)
                    {
                        partnerShemeValue = 0;
                        partnerShemeValue2 = 0;
                        partnerShemePaymentReceiver = "";
                    }
                    contract.PartnerPeriodType = partnerPeriodType;
                    contract.PartnerShemeValue = partnerShemeValue;
                    contract.PartnerShemeValue2 = partnerShemeValue2;
                    contract.PartnerShemePaymentReceiver = partnerShemePaymentReceiver;
                }
                else
                {
                    // Non-partner vehicles get a fully reset scheme, so later partner calculations
                    // find nothing.
                    contract.PartnerShemeType = PartnerShemeTypes.NotSet;
                    contract.PartnerPeriodType = PartnerPeriodTypes.Undefined;
                    contract.PartnerShemeValue = 0;
                    contract.PartnerShemeValue2 = 0;
                    contract.PartnerShemePaymentReceiver = "";
                }

                // A vehicle change is logged only for contracts that already had a vehicle.
                if (prevAutoId > 0 && prevAutoId != contract.AutoId)
                {
                    changesContractHistory.Add(new FieldChange
                    {
                        FiledGroupName = "Условия проката",
                        FiledName = "Автомобиль",
                        NewValue = contract.AutoTitle,
                        OldValue = oldAutoTitle,
                        NewShortValue = contract.AutoTitle,
                        OldShortValue = oldAutoTitle,
                    });
                }
                #endregion

                // The daily payment is the calculator's current price.
                contract.DaylyPayment = calcResult.CurrentPrice;

                // Date changes are logged only when the old date was set, so a new contract adds
                // no date entries.
                var oldActPiTime = contract.DateTimeFrom;
                contract.DateTimeFrom = startDate;
                if (oldActPiTime > DateTime2.MinSystemDate && oldActPiTime != contract.DateTimeFrom)
                {
                    changesContractHistory.Add(new FieldChange
                    {
                        FiledGroupName = "Условия проката",
                        FiledName = "Дата с",
                        NewValue = contract.DateTimeFrom.ToString(XL.Base.Config.DefaultTimeMediumFormat),
                        OldValue = oldActPiTime.ToString(XL.Base.Config.DefaultTimeMediumFormat),
                        NewShortValue = contract.DateTimeFrom.ToString(XL.Base.Config.DefaultTimeMediumFormat),
                        OldShortValue = oldActPiTime.ToString(XL.Base.Config.DefaultTimeMediumFormat),
                    });
                }

                oldActPiTime = contract.DateTimeTo;
                contract.DateTimeTo = endDate;
                // Same rule for the end date.
                if (oldActPiTime > DateTime2.MinSystemDate && oldActPiTime != contract.DateTimeTo)
                {
                    changesContractHistory.Add(new FieldChange
                    {
                        FiledGroupName = "Условия проката",
                        FiledName = "Дата по",
                        NewValue = contract.DateTimeTo.ToString(XL.Base.Config.DefaultTimeMediumFormat),
                        OldValue = oldActPiTime.ToString(XL.Base.Config.DefaultTimeMediumFormat),
                        NewShortValue = contract.DateTimeTo.ToString(XL.Base.Config.DefaultTimeMediumFormat),
                        OldShortValue = oldActPiTime.ToString(XL.Base.Config.DefaultTimeMediumFormat),
                    });
                }

                // Both end fields get endDate.
                contract.ContractDateTimeTo = endDate;

                contract.ReturnDepositDaysCount = returnDepositDaysCount;

                // The services from the form are converted from DTOs; their codes select the
                // matching instances below.
                var addServicesPrices = addServicesDto.Select(x => XL.Base.AddServices.ServicePriceItem.FromDto(x)).ToList();
                var codesOfAddServices = addServicesPrices.Select(x => x.Code).ToList();

                // These two service codes decide the liability limit.
                var zeroLiabilityCode = "settings_addservices_ZeroLiability";
                var reducedLiabilityCode = "settings_addservices_ReductionLiability";

                var locationVal = new List<DictValue>();
                // Each selected territory value is looked up in the territory dictionary; unknown
                // values are skipped.
                var dictUsingTerritory = XL.Base.Dictionaries.Config.GetDictionary("auto_usingTerritory");

                //разбор выбранной территории эксплуатации
                foreach (var val in usingTerritory)
                {
                    // Looked up by dictionary code and the selected value.
                    var territoryDictValue = XL.Base.Dictionaries.Config.GetValue(dictUsingTerritory.Code, val.Value);
                    if (territoryDictValue != null)
                    {
                        locationVal.Add(territoryDictValue);
                    }
                }

                //доп. процессинг копию услуги
                var serviceInstancesForContract = new XPAddServicesManager().GetAddServicesForContract(null, locationVal, addServicesPrices, auto).Where(servicesWhere).ToList();

                // Holds only services whose code was requested; anything else returned by
                // GetAddServicesForContract is dropped.
                contract.OpenedServicesList = serviceInstancesForContract;

                // A local function capturing codesOfAddServices, used as the filter above.
                bool servicesWhere(XL.Base.AddServices.ServicePriceItem x)
                {
                    return codesOfAddServices.Contains(x.Code);
                }

                //получаем лимит пробега из доп.услуг
                if (serviceInstancesForContract.Count > 0)
                {
                    // Zero liability wins over reduced liability; with neither, or with no
                    // services, the full franchise applies.
                    if (serviceInstancesForContract.Count(x => x.Code == zeroLiabilityCode) > 0)
                    {
                        contract.LiabilityLimit = 0; //если есть юслуга исключения отвестсвенности то лимит будет нулевой
                    }
                    else if (serviceInstancesForContract.Count(x => x.Code == reducedLiabilityCode) > 0)
                    {
                        // With both codes present the zero-liability branch has already won, so
                        // this runs only with reduced liability alone.
                        contract.LiabilityLimit = auto.FranchiseLite; //если есть юслуга прениженной отвестсвенности то лимит ограничен франшизой в справочнике. Если задано параметром 0 - то лимит неограничен
                    }
                    else
                    {
                        contract.LiabilityLimit = auto.FranchiseFull; //иначе ограничен полной франшизой в справочнике. Если задано параметром 0 - то лимит неограничен
                    }
                }
                else
                {
                    contract.LiabilityLimit = auto.FranchiseFull; //иначе ограничен полной франшизой в справочнике. Если задано параметром 0 - то лимит неограничен
                }

                // A null tariff clears the tariff fields.
                if (tarif != null)
                {
                    var lastTarif = contract.Tarif?.FullTitle ?? "";
                    // -1 stands for no tariff; a change is logged only from a positive id or -100.
                    var prevTarifId = contract.Tarif?.TarifId ?? -1;

                    contract.TarifId = tarif.Id;
                    contract.TarifString = Newtonsoft.Json.JsonConvert.SerializeObject(tarif, XL.Base.Config.JsonDateFormatSettings);

                    //добавляем инфо об измениях общих данных
                    if (((prevTarifId > 0) || (prevTarifId == -100)) && tarif.Id != prevTarifId)
                    {
                        changesContractHistory.Add(new FieldChange
                        {
                            FiledGroupName = "Условия проката",
                            FiledName = "Тариф",
                            NewValue = tarif.Title,
                            OldValue = lastTarif,
                            NewShortValue = tarif.Title,
                            OldShortValue = lastTarif
                        });
                    }
                }
                else
                {
                    // Only the id and JSON are cleared; no history entry is added for removing a
                    // tariff.
                    contract.TarifId = -1;
                    contract.TarifString = "";
                }

                // Drivers are compared by names joined with ", ", unlike SetBasicContractValues,
                // which compares ids.
                var oldDrivers = string.Join(", ", contract.AddDrivers.Select(d => d.FIO));

                // Ids that do not load are dropped silently.
                var drivers = new ClientItemsFactory().GetByIds(addDriverIds, t).Where(x => x != null).Select(x => x.GetShortInfo()).ToList();
                contract.AddDrivers = drivers;

                var currentDrivers = string.Join(", ", contract.AddDrivers.Select(d => d.FIO));

                // A change is logged only when there were drivers before.
                if (!string.IsNullOrEmpty(oldDrivers)
                     && currentDrivers != oldDrivers)
                {
                    changesContractHistory.Add(new FieldChange
                    {
                        FiledGroupName = "Условия проката",
                        FiledName = "Дополнительные водители",
                        NewValue = currentDrivers,
                        OldValue = oldDrivers,
                        NewShortValue = currentDrivers,
                        OldShortValue = oldDrivers
                    });
                }

                #region Доставка

                //если адрес доставки не задан, то запоминаем, что клиент забирает ТС сам из филиала
                var oldDeliveryAddress = contract.DeliveryAddressValue?.DisplayAddress ?? "";
                // An unchecked delivery address is stored as null; the comparison below uses the
                // empty string for that.
                contract.DeliveryAddressValue = deliveryAddressChecked ? deliveryAddress : null;

                //данные об адресе доставки для сравнения
                var checkedOldDeliveryAddress = contract.DeliveryAddressValue?.DisplayAddress ?? "";
                // Logged only when an address existed before, so setting the first one adds
                // nothing.
                if (!string.IsNullOrEmpty(oldDeliveryAddress)
                     && checkedOldDeliveryAddress != oldDeliveryAddress)
                {
                    changesContractHistory.Add(new FieldChange
                    {
                        FiledGroupName = "Условия проката",
                        FiledName = "Адрес доставки",
                        NewValue = checkedOldDeliveryAddress,
                        OldValue = oldDeliveryAddress,
                        NewShortValue = checkedOldDeliveryAddress,
                        OldShortValue = oldDeliveryAddress,
                    });
                }
                #endregion

                #region Забор
                // Same handling for the return address.
                var oldReturnAddress = contract.ReturnAddressValue?.DisplayAddress ?? "";
                contract.ReturnAddressValue = returnAddressChecked ? returnAddress : null;

                //данные об адресе забора для сравнения
                var checkedReturnAddress = contract.ReturnAddressValue?.DisplayAddress ?? "";
                // Logged only when an earlier address existed and the text changed.
                if (!string.IsNullOrEmpty(oldReturnAddress)
                     && checkedReturnAddress != oldReturnAddress)
                {
                    changesContractHistory.Add(new FieldChange
                    {
                        FiledGroupName = "Условия проката",
                        FiledName = "Адрес забора",
                        NewValue = checkedReturnAddress,
                        OldValue = oldReturnAddress,
                        NewShortValue = checkedReturnAddress,
                        OldShortValue = oldReturnAddress,
                    });
                }
                #endregion

                // The planned payment source is stored as given.
                contract.PlannedSourceCode = sourceId;

                var baseTerrytory = contract.UsingTerritory;
                contract.UsingTerritoryCodes = usingTerritory;
                // Logged only when territory text existed before and changed.
                if (!string.IsNullOrEmpty(baseTerrytory) && contract.UsingTerritory != baseTerrytory)
                {
                    changesContractHistory.Add(new FieldChange
                    {
                        FiledGroupName = "Условия проката",
                        FiledName = "Территория эксплуатации",
                        NewValue = contract.UsingTerritory,
                        OldValue = baseTerrytory,
                        NewShortValue = contract.UsingTerritory,
                        OldShortValue = baseTerrytory,
                    });
                }
                #endregion

                #region информация по филиалам
                //филиал выдачи
                var oldFilialId = contract.FromFilialId;
                // A change of the issue filial is logged with both titles.
                contract.FromFilialId = fromFilialId;
                var curFilialId = contract.FromFilialId;

                // Both ids are looked up in the filial buffer by indexer, so both must be present
                // in it.
                if (oldFilialId > 0 && curFilialId != oldFilialId)
                {
                    changesContractHistory.Add(new FieldChange
                    {
                        FiledGroupName = "Условия проката",
                        FiledName = "Филиал выдачи",
                        NewValue = XL.Base.Filials.Config.FilialsBuffer[curFilialId].Title,
                        OldValue = XL.Base.Filials.Config.FilialsBuffer[oldFilialId].Title,
                        NewShortValue = XL.Base.Filials.Config.FilialsBuffer[curFilialId].Title,
                        OldShortValue = XL.Base.Filials.Config.FilialsBuffer[oldFilialId].Title,
                    });
                }


                //филиал возврата
                oldFilialId = contract.FilialId;
                // Same for the return filial.
                contract.FilialId = returnedFilialId;
                curFilialId = contract.FilialId;

                if (oldFilialId > 0 && curFilialId != oldFilialId)
                {
                    changesContractHistory.Add(new FieldChange
                    {
                        FiledGroupName = "Условия проката",
                        FiledName = "Филиал возврата",
                        NewValue = XL.Base.Filials.Config.FilialsBuffer[curFilialId].Title,
                        OldValue = XL.Base.Filials.Config.FilialsBuffer[oldFilialId].Title,
                        NewShortValue = XL.Base.Filials.Config.FilialsBuffer[curFilialId].Title,
                        OldShortValue = XL.Base.Filials.Config.FilialsBuffer[oldFilialId].Title,
                    });
                }
                #endregion

                // Runs after dates and filials are set so the act handling sees the final values.
                contract.CreateOrUpdateActs(t); //устанавливает доступность акта осмотра

                //обновление информации по статусам (договор сохранен)
                contract.StateNumber = 8;

                //устанавливаем данные об открытии
                var newInfo = new OpenedInfo
                {
                    DepositSum = summZalog,  //сумма залога
                    BasePrice = calcResult.BasePrice, //Базовая цена
                    IsCustomBasePrice = calcResult.IsCustomBasePrice, //Флаг того, что базовая цена скорректирована
                    CurrentPrice = calcResult.CurrentPrice, //Текущая цена
                    IsCustomCurrentPrice = calcResult.IsCustomCurrentPrice, //Флаг того, что текущая цена скорректирована
                    ServicesSum = calcResult.TotalSumm - externalDiscount, //Сумма договора с учетом доп.услуг и скидок
                    AddServices = calcResult.AddServicesSumm, //Сумма доп.услуг
                    AddServicesList = calcResult.ServicesList, //список доп.услуг
                    Discount = calcResult.DiscountSumm, //Общая сумма скидки
                    ExternalDiscountSum = externalDiscount, //Сумма внешней скидки
                    ResultDiscountPercent = Math.Round(calcResult.DiscountPercent, 2, MidpointRounding.AwayFromZero), //Результирующий процент скидки
                    ClientDiscountPercent = calcResult.ClientDiscount,  //процент скидки по карте лояльности клиента
                    TarifDiscountPercent = calcResult.TarifDiscount,  // процент скидки по тарифу
                    AutoDiscountPercent = Math.Round(calcResult.AutoDiscount, 2, MidpointRounding.AwayFromZero),  //процент скидки по Авто
                    TransferCountDays = transferCountDays, //дни переноса срока аренды
                    DateTimeFrom = contract.DateTimeFrom, //дата начала аренды
                    DateTimeTo = contract.DateTimeTo, //дата окончания аренды
                    LiabilityLimit = contract.LiabilityLimit,
                    //не записываемые поля
                    TarifValue = calcResult.TarifValue, //значение изделия (на дату)
                    EstimatedDaysCount = calcResult.EstimatedDaysCount, //расчетное количество дней проката
                    IsUpperMilleageLimit = calcResult.IsUpperMilleageLimit, //флаг того, что используется вышестоящее ограничение по расчетному лимиту
                    DayHoursePart = calcResult.DayHoursePart, //часовая доля от суток
                    Tarif = tarif //Тариф
                };

                // A calculator value of double.MinValue survives rounding and is rejected here
                // before any operation is written.
                if (Math.Abs(newInfo.AutoDiscountPercent - double.MinValue) < double.Epsilon)
                {
                    throw new Exception("Некорректное значение AutoDiscountPercent. Продолжение операции невозможно");
                }
                if (Math.Abs(newInfo.ResultDiscountPercent - double.MinValue) < double.Epsilon)
                {
                    throw new Exception("Некорректное значение ResultDiscountPercent. Продолжение операции невозможно");
                }

                // The auto discount end date is taken from the vehicle for new contracts and for
                // edits that changed the vehicle. Edits that keep the vehicle keep the previous
                // date.
                if (contractId > 0)
                {
                    // Changing vehicles on an existing contract takes the new vehicle's date, or
                    // MinSystemDate if the vehicle has none.
                    if (oldAutoId > 0 && oldAutoId != auto?.ItemID)
                    {
                        newInfo.AutoDiscountBeforeDate =
                            // цена действительного значения скидки по АВТО для договоров старой версии 
                            // без проверки даты действия, т.к. не записывалась дата действия
                            auto?.TarifDiscountBeforeDate ?? DateTime2.MinSystemDate;
                    }
                    else
                    {
                        // цена действительного значения скидки по АВТО для договоров последней версии с проверкой даты действия 
                        // Если при сохранении договора авто не изменилось, то дату действия по скидке не меняем
                        newInfo.AutoDiscountBeforeDate = contract.OpenedInfo?.AutoDiscountBeforeDate ?? DateTime2.MinSystemDate;
                    }
                }
                else
                {
                    // цена действительного значения скидки по АВТО для договоров нового договора 
                    newInfo.AutoDiscountBeforeDate = auto?.TarifDiscountBeforeDate ?? DateTime2.MinSystemDate;
                }

                // The fresh OpenedInfo replaces the old one; current day price and split type
                // follow it.
                contract.OpenedInfo = newInfo;
                // CurrentDayPrice is converted from the double price to decimal.
                contract.CurrentDayPrice = Convert.ToDecimal(contract.OpenedInfo.CurrentPrice);
                contract.SplitPeriodType = splitPeriodType;

                //создаем операцию и/или начисления для операции
                var operDate = DateTime.Now;
                // Calculations are built for the full period; summZalog goes in the slot where
                // ExtendContract passes 0.
                var calculations = XpContractsHelper.CreateCalculations(calcResult, operDate, contract, startDate, endDate,
                    contract.SplitPeriodType, summZalog, externalDiscount, serviceInstancesForContract);


                var opersFactory = new OperationItemsFactory();
                // An existing opening operation is reused, so repeated saves update one operation
                // instead of adding new ones.
                var operFirst = opersFactory.GetContractOperations(contract.ItemID, transaction: t).FirstOrDefault(x => x.OperationType == OperationTypes.SimpleOpenContract);
                long invoceId = 0;

                //счета формируются для юр. лиц и ИП
                bool organizationForNaturalPersons = false;
                // Organizations and Ip clients receive invoices; Person clients keep invoice id 0.
                if (contract.ClientLegalStatus == ClientLegalStatusTypes.Organization || contract.ClientLegalStatus == ClientLegalStatusTypes.Ip) //юрик и ИП (Organization)
                {
                    organizationForNaturalPersons = true;
                }

                var filial = FilialsFactory.GetFilialByIdFromBuffer(fromFilialId);
                // The first save creates the operation with sum 0; UpdateCalculations fills in the
                // sums later.
                if (operFirst == null)
                {
                    operFirst = (Operation)opersFactory.AddOperation(currentUser.ID, currentUser.FIO, //код юзера, имя юзера
                    operDate, //время проведения по кассе
                    MoneyDirection.Income, SourcesManager.InnerSource, //категория операции, движение, источник
                    OperationTypes.SimpleOpenContract,//тип операции
                    fromFilialId, filial?.Title ?? "", contract.CompanyId, currentUser.ID, //филиал, название, код компании, код менеджера
                    contract.ItemID, contract.ItemID, //код объекта, код инкремента
                    contract.StringNumber, contract.FamilyCode, contract.ContractTypeName, //номер договора, код договора, тип договора
                    client, //клиент
                    0, "Открытие договора " + contract.StringNumber, "", //сумма операции, основание, комментарий
                    (int)contract.State, "", Newtonsoft.Json.JsonConvert.SerializeObject(contract.OpenedInfo),
                    -1, false, null, transaction: t); //касса, флаг отключения обработки данных по операции в кассе, объект касовых данных из кассы

                    // A new operation for an invoiced client takes the next invoice index of the
                    // contract's company.
                    if (organizationForNaturalPersons)
                    {
                        invoceId = new InvoicesFactory().GetNextInvoceIndex(contract.CompanyId, t);
                    }
                }
                else
                {
                    // An existing operation gets a new index if the client was a Person and became
                    // invoiced, or the company changed; otherwise its current index is kept.
                    if (organizationForNaturalPersons)
                    {
                        // For example, a Person contract switched to an Organization client gets a
                        // fresh number, while an unchanged Organization keeps its number.
                        if (
                            //если юр лицо был другим до этого
                              (contractClientLegalStatus != contract.ClientLegalStatus &&
                              contractClientLegalStatus == ClientLegalStatusTypes.Person) ||
                            //или так же стоит флаг того, что требуется переформировать счет при изменении компании
                              oldCompanyId != contract.CompanyId)
                        {
                            invoceId = new InvoicesFactory().GetNextInvoceIndex(contract.CompanyId, t);
                        }
                        else
                        {
                            invoceId = operFirst.InvoceIndex;
                        }
                    }
                }

                // The operation's client fields follow the current client on every save.
                operFirst.DogovorClientId = client.ID;
                operFirst.DogovorClientFio = client.DisplayName;
                operFirst.ClientLegalStatus = client.ClientLegalStatus;
                operFirst.ClientLoyaltyStatus = client.ClientLoyaltyStatus;
                // CurrentData and AdditionalInfo both get the new OpenedInfo JSON.
                operFirst.CurrentData = contract.OpenedInfo.Json;
                operFirst.AdditionalInfo = contract.OpenedInfo.Json;

                // The amount is the contract period in days, for example 7 days for a week.
                operFirst.AmountIntervalBegin = contract.DateTimeFrom;
                operFirst.AmountIntervalEnd = contract.DateTimeTo;
                operFirst.Amount = (decimal)contract.ContractPeriod.TotalDays;
                operFirst.AmountTitle = CommonTools.GetTimeIntervalString(contract.ContractPeriod, true, true, true);

                long partnerId = 0;
                var partnerSchemeValue = 0d;
                var partnerSchemeName = "";
                long partnerPromoCode = 0;
                // Partner data as in CloseContract. DoublePercentFromContractSum also passes the
                // add-services category id in partnerPromoCode; a percentage of 0 leaves partner
                // id 0 and an empty name.
                if (contract.PartnerId > 0)
                {
                    if (contract.PartnerShemeType == PartnerShemeTypes.ProcentFromDogovor && contract.PartnerShemeValue > 0)
                    {
                        partnerSchemeValue = Convert.ToDouble(contract.PartnerShemeValue);
                    }
                    else if (contract.PartnerShemeType == PartnerShemeTypes.DoublePercentFromContractSum && contract.PartnerShemeValue2 > 0)
                    {
                        partnerSchemeValue = Convert.ToDouble(contract.PartnerShemeValue2);
                        // Only this scheme sets partnerPromoCode; it stays 0 for the others.
                        partnerPromoCode = XL.Base.PaymentCategories.Config.PaysCategoryAddServices;
                    }
                    // The partner is attached only with a positive percentage.
                    if (partnerSchemeValue > 0)
                    {
                        partnerId = contract.PartnerId;
                        partnerSchemeName = contract.PartnerName;
                    }
                }

                //сохраняем привязанные начисления
                //там же обновля.я и сумма операции
                operFirst.UpdateCalculations(
                    currentUser.ID,
                    currentUser.FIO,
                    contract,
                    auto,
                    fromFilialId,
                    companyId,
                    calculations,
                    partnerId,
                    partnerSchemeName,
                    partnerSchemeValue,
                    partnerPromoCode,
                    (SqlTransaction)t);

                // After UpdateCalculations, an operation on another issue filial gets the new
                // filial id and title; a failed save throws.
                if (fromFilialId != operFirst.FilialId)
                {
                    operFirst.FilialId = fromFilialId;
                    operFirst.FilialTitle = filial?.Title ?? "";

                    // Saved through the base Task with the SQL transaction cast, which throws for
                    // any other transaction type.
                    if (((Task)operFirst).UpdateTask((SqlTransaction)t) == false)
                    {
                        throw new Exception("ошибка обновления операции");
                    }
                }

                // Called for every save; non-invoiced clients pass 0.
                new InvoicesFactory().SetInvoiceNumberForOperation(invoceId, operFirst.ID, t);

                //записываем планируемые бонусы в атрибуты договора
                contract.ContractOtherFields.PlannedBonusesSum = plannedBonusesSum;
                // The other-fields object is written back through its setter so the new bonus sum
                // is stored.
                contract.SetOtherOtherFields(contract.ContractOtherFields);

                //генерим QR-код
                var qrCodeLink = contract.GenerateQRCodeLink("", decimal.Zero);
                // The QR link is made with an empty string and a zero amount.
                contract.PaymentQRCodeLink = qrCodeLink;

                // Overlapping contracts of the same vehicle are found first so the conflict flag
                // is set before UpdateContract. That call receives the client id from before this
                // save, so a client change reaches calculations and payments.
                XPContractUtilsProcessor.GetConflictContracts(auto.ItemID, contract.ID, startDate, endDate, out var conflictedIntervals, t);

                //устанавливаем флажок конфликтности
                SetConflictFlag(contract, conflictedIntervals, currentUser);

                //сохраняем
                XPContractProcessors.UpdateContract(contract, contractClientId, t);

                // A linked request receives the reservation data, success state and refreshed
                // data, and its reservation is removed from the vehicle.
                if (request != null)
                {
                    var salesSteps = request.GetSalesSteps(t);

                    //перенесем доставку в новый договор (если там была доставка)
                    var reservedJsonField = salesSteps.GetValuesByComplexFieldType(typeof(ReservedJson))
                         .OrderBy(x => x.Code).FirstOrDefault(x => (x.ComplexValue as ReservedJson)?.IsEmpty ?? false);

                    // Only the first empty ReservedJson field by code is filled; with none empty
                    // nothing is written.
                    if (reservedJsonField != null)
                    {
                        // The reservation points at this contract as a Regular one.
                        var reservedJson = new ReservedJson
                        {
                            AutoTitle = contract.AutoTitle,
                            AutoId = contract.AutoId,
                            ReservFrom = contract.DateTimeFrom,
                            ReservTo = contract.DateTimeTo,
                            ReservedId = contract.ItemID,
                            ContractType = XPContractBaseTypes.Regular
                        };
                        salesSteps.SetStepValue(reservedJsonField.Code, reservedJson.Json);
                    }

                    // Unless configuration turns this off, saving a contract marks the request as
                    // Success.
                    if (RequestsConfig.Instance.NONAutoSetSuccessState == false)
                    {
                        request.WorkingState = RequestWorkingState.Success;
                    }


                    // Field data is reloaded after the step value is set and before the
                    // reservation info is read.
                    salesSteps.LoadFieldsData(t);

                    // Reads the first ContractSimpleInfo value of the request.
                    var reserve = salesSteps.GetValuesByComplexFieldType(typeof(ContractSimpleInfo)).FirstOrDefault()?.ComplexValue as ContractSimpleInfo;
                    if(reserve != null && reserve != null)
                    {
                        // The request strategy is rerun only when the reserved vehicle id is
                        // positive and differs from the contract's.
                        if (reserve.Auto?.AutoId > 0)
                        {
                            if (reserve?.Auto?.AutoId != contract.AutoId)
                            {
                                StrategyHelper.Instance.RequestUpdateStrategy.Invoke(request, null, t);
                            }
                        }
                    }

                    // Refreshes the request's data before it is saved.
                    request.UpdateBigData(t, false);

                    new RequestItemsFactory().Modify(request, t);
                    // Every reservation entry of this request is removed from the vehicle, which
                    // is then saved.
                    var infos = auto.RequestReservedInfo;
                    infos.RemoveAll(r => r.RequestId == request.ItemID);
                    auto.RequestReservedInfo = infos;
                    new VehicleItemsFactory().Modify(auto, t);
                }

                //создаем запись в системной ленте
                if (changesContractHistory.Count > 0)
                {
                    // Posts the collected changes; a failed post throws.
                    var msg = new ChangesHistoryItemMessage { Changes = changesContractHistory };

                    if (msg.IsActive)
                    {
                        Exception error;

                        var eventItem = EventsFactory.AddEvent(0, BaseObjectTypes.Contract, contract.ItemID,
                            EventSlaveObjectType.ChildObject, "",
                            eventUserId: currentUser.ID, eventUserName: currentUser.FIO, eventType: "изменение договора",
                            eventMessage: Newtonsoft.Json.JsonConvert.SerializeObject(msg), eventDate: DateTime.Now,
                            error: out error, transaction: t);

                        if (eventItem == null)
                        {
                            throw new SimpleErrorMessageException("ошибка добавления события в ленту");
                        }
                    }
                }
                #endregion
            }, transaction);

            // Returned after the transaction has finished.
            return contract;
        }

        #region Переопределяем синхронную валидацию, потому как в строках указаны новые имена полей формы.

        /// <summary>
        /// Returns the form fields to validate for an API function name, with codes, titles, types,
        /// required flags and validators. The codes must match the field names the form sends. An
        /// unknown name throws ArgumentException.
        /// </summary>
        public override List<FieldValidResult> GetFormFields(string functionName)
        {
            switch (functionName)
            {
                // The calculator result, tariff and services must be non-empty for an extension.
                case "XPContractApi.ExtendContract":
                    {
                        return new List<FieldValidResult>
                        {
                            new FieldValidResult{ FieldCode = "dateReservedBegin", FieldTitle = "Начало периода", FieldType = FieldType.DateTime},
                            new FieldValidResult{ FieldCode = "dateReservedEnd", FieldTitle = "Конец периода", FieldType = FieldType.DateTime},
                            new FieldValidResult { FieldCode = "ignoreOperationExchange", FieldType = FieldType.CheckBox},
                            new FieldValidResult{ FieldCode = "txtExternalDiscount", FieldTitle = "Доп.скидка", FieldType = FieldType.NumberBox, IsRequired = false},
                            new FieldValidResult{ FieldCode = "autoId", FieldTitle = "Код ТС", FieldType = FieldType.NumberBox, ValidationValueType = ValidationValueType.Id},
                            new FieldValidResult
                            {
                                FieldCode = "needResetNotSyncDeliveries",
                                FieldTitle = "Сбросить флаги рассинхронизации данных у дочерних доставок",
                                FieldType = FieldType.CheckBox
                            },
                            new FieldValidResult { FieldCode = "tarifDto", FieldTitle = "Тариф", FieldType = FieldType.CustomClass,  ValidationValueType = ValidationValueType.NotEmpty},
                            new FieldValidResult { FieldCode = "CalcResult", FieldTitle = "Результат расчета цены аренды", FieldType = FieldType.CustomClass,  ValidationValueType = ValidationValueType.NotEmpty},
                            new FieldValidResult { FieldCode = "ctrlAddServices", FieldTitle = "Доп.услуги", FieldType = FieldType.CustomClass,  ValidationValueType = ValidationValueType.NotEmpty},
                        };
                    }
                // Fields starting with an underscore carry values computed on the client, such as
                // the recalculation result.
                case "XPContractApi.CloseContract":
                    {
                        return new List<FieldValidResult>
                        {
                            new FieldValidResult{FieldCode = "txtUpBaseSum" , FieldTitle="дополнительная сумма начисления по аренде", FieldType = FieldType.NumberBox, IsRequired = false},
                            new FieldValidResult{FieldCode = "txtUpBaseSumComment" , FieldTitle="комментарий для дополнительного начисления по аренде", FieldType = FieldType.CustomClass, ValidationValueType = ValidationValueType.NotEmpty, IsRequired = false},
                            new FieldValidResult{FieldCode = "txtUpAddServicesSum" , FieldTitle="дополнительная сумма начисления", FieldType = FieldType.NumberBox, IsRequired = false},
                            new FieldValidResult{FieldCode = "txtUpAddServicesSumComment" , FieldTitle="комментарий для дополнительного начисления", FieldType = FieldType.CustomClass, ValidationValueType = ValidationValueType.NotEmpty, IsRequired = false},
                            new FieldValidResult{FieldCode = "ctrlAddServices" , FieldTitle="доп. услуги", FieldType = FieldType.CustomClass, IsRequired = false, ValidationValueType = ValidationValueType.NotEmpty},
                            new FieldValidResult{FieldCode = "chbNonAutoCalc" , FieldTitle="автоматический перерасчёт", FieldType = FieldType.CheckBox, IsRequired = false},
                            new FieldValidResult{FieldCode = "txtAddServicesSum" , FieldTitle="доп.начисления", FieldType = FieldType.NumberBox, IsRequired = false},
                            new FieldValidResult{FieldCode = "infoResultSumm" , FieldTitle="Итого", FieldType = FieldType.NumberBox, IsRequired = false},

                            //технические
                            new FieldValidResult{FieldCode = "_deltaIntervalString" , FieldTitle="deltaIntervalString", FieldType = FieldType.CustomClass, IsRequired = false},
                            new FieldValidResult{FieldCode = "_closedMilleageLimit" , FieldTitle="фактический лимит пробега", FieldType = FieldType.NumberBox, IsRequired = false},
                            new FieldValidResult{FieldCode = "_recalcResult" , FieldTitle="результат расчета цены аренды", FieldType = FieldType.CustomClass, IsRequired = false},
                        };
                    }

                // Partner, promo and client fields are absent here, since UpdateContract does not
                // change them.
                case "XPContractApi.UpdateContract":
                    {
                        return new List<FieldValidResult>
                        {
                            new FieldValidResult{FieldCode = "ObjectId" , FieldTitle="objectId", FieldType = FieldType.NumberBox, ValidationValueType = ValidationValueType.Id},
                            new FieldValidResult{
                                FieldCode = "needResetNotSyncDeliveries",
                                FieldTitle="Флаг того, что на текущем этапе сохранения нужно сбросить флаги рассинхронизации данных у дочерних доставок",
                                FieldType = FieldType.CheckBox
                            },
                            new FieldValidResult{FieldCode = "txtRentWithBuyCountMonth" , FieldTitle="Период выкупа ТС", FieldType = FieldType.NumberBox, ValidationValueType = ValidationValueType.SlongValue, Validator = ValidateRentWithBuyCountMonth, IsRequired = false},

                            new FieldValidResult{FieldCode = "txtRentWithBuyTotalContractSum" , FieldTitle="Выкупная стоимость", FieldType = FieldType.NumberBox, ValidationValueType = ValidationValueType.NumberDecimal, IsRequired = false},

                            new FieldValidResult{FieldCode = "txtInformPhoneNumber", FieldTitle="Телефон для уведомлений", FieldType = FieldType.CustomClass},


                            new FieldValidResult{FieldCode = "ddlReturnedFilial" , FieldTitle="Филиал возврата ТС",
                                                                                                                   FieldType = FieldType.NumberBox,
                                                                                                                   ValidationValueType = ValidationValueType.SlongValue,
                                                                                                                   Validator = CommonValidator.ValidateFilial},

                            new FieldValidResult{FieldCode = "ddlCompanies" , FieldTitle="Юридическое лицо",FieldType = FieldType.NumberBox, ValidationValueType = ValidationValueType.SlongValue, Validator = CommonValidator.ValidateCompany},
                            new FieldValidResult { FieldCode = "ddlUsingTerritory", FieldTitle = "Территория эксплуатации", FieldType = FieldType.CustomClass,
                                                                                                                            ValidationValueType = ValidationValueType.SlongValue,
                                                                                                                            Validator = DtoUtils.ValidateDeserializeObject<Dictionary<string, string>> },

                            new FieldValidResult { FieldCode = "infoDates_EndDate", FieldTitle = "Конец периода", FieldType = FieldType.DateTime },
                            new FieldValidResult { FieldCode = "infoDates_StartDate", FieldTitle = "Начало периода", FieldType = FieldType.DateTime },

                            new FieldValidResult{FieldCode = "txtReturnDepositDaysCount" , FieldTitle="Аериод возврата депозита", FieldType = FieldType.NumberBox, ValidationValueType = ValidationValueType.NumberDecimal, IsRequired = false},

                            new FieldValidResult{FieldCode = "txtZalogSumm" , FieldTitle="Сумма залога", FieldType = FieldType.NumberBox, ValidationValueType = ValidationValueType.NumberDecimal, IsRequired = false},

                            new FieldValidResult{FieldCode = "chbAutoPayment" , FieldTitle="Авто-оплата", FieldType = FieldType.CheckBox},
                            new FieldValidResult{FieldCode = "chbAutomaticVehicleDisable" , FieldTitle="Автоглушение", FieldType = FieldType.CheckBox},
                            new FieldValidResult{FieldCode = "checkBox1" , FieldTitle="Авто-продление", FieldType = FieldType.CheckBox},
                            new FieldValidResult{FieldCode = "ddlContractMethodOfUse" , FieldTitle="Способ использования", FieldType = FieldType.CustomClass},

                            new FieldValidResult { FieldCode = "ddlTarifs", FieldTitle = "Тариф"
                                                                    , FieldType = FieldType.CustomClass
                                                                    ,ValidationValueType = ValidationValueType.SlongValue
                                                                    ,Validator = DtoUtils.ValidateDeserializeObject<TarifDto> },

                            new FieldValidResult { FieldCode = "ctrlReturnAddress_Checked", FieldTitle = "Флаг включенного адреса передачи", FieldType = FieldType.CheckBox },
                            new FieldValidResult { FieldCode = "ctrlReturnAddress_AddressInfo", FieldTitle = "Адрес передачи", FieldType = FieldType.CustomClass,
                                ValidationValueType = ValidationValueType.SlongValue,
                                Validator = DtoUtils.ValidateDeserializeObject<Address>, IsRequired = false },

                            new FieldValidResult { FieldCode = "ddlSpliPeriodType", FieldTitle = "Период разделения платежа",FieldType = FieldType.NumberBox,
                                                                                                                                ValidationValueType = ValidationValueType.SlongValue,
                                                                                                                                Validator = DtoUtils.ValidateEnum<TimeSpanPeriodType>},


                            new FieldValidResult { FieldCode = "driversCollection", FieldTitle = "Дополнительные водители", FieldType = FieldType.NumberBox, IsArray = true}, // ассоциированные контакты

                            new FieldValidResult{FieldCode = "txtAttr1" , FieldTitle="Aтрибут 1", FieldType = FieldType.CustomClass},
                            new FieldValidResult{FieldCode = "txtAttr2" , FieldTitle="атрибут 2", FieldType = FieldType.CustomClass},
                            new FieldValidResult{FieldCode = "txtAttr3" , FieldTitle="атрибут 3", FieldType = FieldType.CustomClass},
                            new FieldValidResult{FieldCode = "txtAttr4" , FieldTitle="атрибут 4", FieldType = FieldType.CustomClass},
                            new FieldValidResult{FieldCode = "txtAttr5" , FieldTitle="атрибут 5", FieldType = FieldType.CustomClass},
                            new FieldValidResult{FieldCode = "txtAttr6" , FieldTitle="атрибут 6", FieldType = FieldType.CustomClass},
                            new FieldValidResult{FieldCode = "txtAttr7" , FieldTitle="атрибут 7", FieldType = FieldType.CustomClass},
                            new FieldValidResult{FieldCode = "txtAttr8" , FieldTitle="атрибут 8", FieldType = FieldType.CustomClass},
                            new FieldValidResult{FieldCode = "txtAttr9" , FieldTitle="атрибут 9", FieldType = FieldType.CustomClass},
                            new FieldValidResult{FieldCode = "txtAttr10" , FieldTitle="атрибут 10", FieldType = FieldType.CustomClass},
                        };
                    }
                // Archiving requires a non-empty reason.
                case "XPContractApi.MoveToArchiv":
                    {
                        return new List<FieldValidResult>
                        {
                            new FieldValidResult{FieldCode = "userComment" , FieldTitle="причину переноса договора в архив", FieldType = FieldType.CustomClass, ValidationValueType = ValidationValueType.NotEmpty},
                        };
                    }
                // No validation type is set, so an empty action can pass and clears the field.
                case "XPContractApi.SetExpectedClientAction":
                    {
                        return new List<FieldValidResult>
                        {
                            new FieldValidResult{FieldCode = "infoExpectedClientAction" , FieldTitle="Ожидаемое действие", FieldType = FieldType.CustomClass},
                        };
                    }
                // The new client id must be a valid id.
                case "XPContractApi.ChangeClient":
                    {
                        return new List<FieldValidResult>
                        {
                            new FieldValidResult{FieldCode = "clientId" , FieldTitle="Код клиента", FieldType = FieldType.NumberBox,ValidationValueType = ValidationValueType.Id},
                        };
                    }
                // Only the client comment is checked.
                case "XPContractApi.SetClientComment":
                    {
                        return new List<FieldValidResult>
                        {
                            new FieldValidResult { FieldCode = "txtClientComment" , FieldTitle ="Комментарий клиента", FieldType =FieldType.CustomClass },
                        };
                    }
                // Covers every argument of SaveContract that comes from the form.
                case "XPContractApi.SaveContract":
                    {
                        return new List<FieldValidResult>
                        {
                             new FieldValidResult { FieldCode = "ObjectId" , FieldTitle="objectId",FieldType = FieldType.NumberBox },

                             new FieldValidResult{FieldCode = "infoClient_Client" , FieldTitle="Клиент", FieldType = FieldType.NumberBox,ValidationValueType = ValidationValueType.Id},
                             new FieldValidResult{FieldCode = "infoClient_CurrentSignInfo" , FieldTitle="Подписант", FieldType = FieldType.CustomClass, ValidationValueType = ValidationValueType.SlongValue, Validator = DtoUtils.ValidateDeserializeObject<ContractSignInfoDto>, IsRequired = false},
                             new FieldValidResult{FieldCode = "Request" , FieldTitle="Заявка", FieldType = FieldType.NumberBox},

                             new FieldValidResult { FieldCode = "infoDates_StartDate", FieldTitle = "Начало периода", FieldType = FieldType.DateTime },
                             new FieldValidResult { FieldCode = "infoDates_EndDate", FieldTitle = "Конец периода", FieldType = FieldType.DateTime },

                             new FieldValidResult{FieldCode = "ddlFromFilial" , FieldTitle="Филиал передачи ТС",
                                                                                                                   FieldType = FieldType.NumberBox,
                                                                                                                   ValidationValueType = ValidationValueType.SlongValue,
                                                                                                                   Validator = CommonValidator.ValidateFilial},


                             new FieldValidResult{FieldCode = "ddlReturnedFilial" , FieldTitle="Филиал возврата ТС",
                                                                                                                   FieldType = FieldType.NumberBox,
                                                                                                                   ValidationValueType = ValidationValueType.SlongValue,
                                                                                                                   Validator = CommonValidator.ValidateFilial},

                             new FieldValidResult{FieldCode = "ctrlPromoCode1" , FieldTitle="Промокод", FieldType = FieldType.CustomClass},

                             new FieldValidResult{FieldCode = "ddlCompanies" , FieldTitle="Юридическое лицо",FieldType = FieldType.NumberBox, ValidationValueType = ValidationValueType.SlongValue, Validator = CommonValidator.ValidateCompany},

                             new FieldValidResult{FieldCode = "chbCustomBasePrice" , FieldTitle="Собственная базовая цена (Расчет по договору)", FieldType = FieldType.CheckBox},
                             new FieldValidResult{FieldCode = "chbCustomCurrentPrice" , FieldTitle="Собственная текущая цена (Расчет по договору)", FieldType = FieldType.CheckBox},

                             new FieldValidResult{FieldCode = "txtRentWithBuyCountMonth" , FieldTitle="Период, мес. (Аренда с выкупом)", FieldType = FieldType.NumberBox,ValidationValueType = ValidationValueType.SlongValue, Validator = ValidateRentWithBuyCountMonth, IsRequired = false},
                             new FieldValidResult{FieldCode = "txtRentWithBuyTotalContractSum" , FieldTitle="Выкупная стоимость (Аренда с выкупом)", FieldType = FieldType.NumberBox, ValidationValueType = ValidationValueType.NumberDecimal, IsRequired = false},

                             new FieldValidResult{FieldCode = "txtInformPhoneNumber", FieldTitle="Телефон для уведомлений", FieldType = FieldType.CustomClass},

                             new FieldValidResult{FieldCode = "txtCurrentCalculatedBonusPercent", FieldTitle="Значение, % (Бонус ТС)", FieldType = FieldType.NumberBox, IsRequired = false},
                             new FieldValidResult{FieldCode = "txtCurrentCalculatedBonusPercentBeforeDate", FieldTitle="Дата окончания (Бонус ТС)", FieldType = FieldType.DateTime, IsRequired = false},

                             new FieldValidResult{FieldCode = "infoDogNumber", FieldTitle="Договор №", FieldType = FieldType.CustomClass},

                             new FieldValidResult{FieldCode = "infoAuto" , FieldTitle="Авто",FieldType = FieldType.NumberBox,ValidationValueType = ValidationValueType.Id},
                             new FieldValidResult{FieldCode = "ddlContractMethodOfUse" , FieldTitle="Способ использования", FieldType = FieldType.CustomClass},

                             new FieldValidResult{FieldCode = "txtAttr1" , FieldTitle="Атрибут 1", FieldType = FieldType.CustomClass},
                             new FieldValidResult{FieldCode = "txtAttr2" , FieldTitle="Атрибут 2", FieldType = FieldType.CustomClass},
                             new FieldValidResult{FieldCode = "txtAttr3" , FieldTitle="Атрибут 3", FieldType = FieldType.CustomClass},
                             new FieldValidResult{FieldCode = "txtAttr4" , FieldTitle="Атрибут 4", FieldType = FieldType.CustomClass},
                             new FieldValidResult{FieldCode = "txtAttr5" , FieldTitle="Атрибут 5", FieldType = FieldType.CustomClass},
                             new FieldValidResult{FieldCode = "txtAttr6" , FieldTitle="Атрибут 6", FieldType = FieldType.CustomClass},
                             new FieldValidResult{FieldCode = "txtAttr7" , FieldTitle="Атрибут 7", FieldType = FieldType.CustomClass},
                             new FieldValidResult{FieldCode = "txtAttr8" , FieldTitle="Атрибут 8", FieldType = FieldType.CustomClass},
                             new FieldValidResult{FieldCode = "txtAttr9" , FieldTitle="Атрибут 9", FieldType = FieldType.CustomClass},
                             new FieldValidResult{FieldCode = "txtAttr10" , FieldTitle="Атрибут 10", FieldType = FieldType.CustomClass},

                             new FieldValidResult { FieldCode = "checkBox1", FieldTitle = "Авто-продление договора", FieldType = FieldType.CheckBox },
                             new FieldValidResult { FieldCode = "chbAutomaticVehicleDisable", FieldTitle = "Авто-глушение ТС", FieldType = FieldType.CheckBox },
                             new FieldValidResult { FieldCode = "chbAutoPayment", FieldTitle = "Автооплата договора", FieldType = FieldType.CheckBox},

                             new FieldValidResult { FieldCode = "ddlPartnerShemeTypes", FieldTitle = "Способ начисления (Схема работы с партнером)",FieldType = FieldType.NumberBox,
                                                                                                                                 ValidationValueType = ValidationValueType.SlongValue,
                                                                                                                                 Validator = DtoUtils.ValidateEnum<PartnerShemeTypes>},

                             new FieldValidResult { FieldCode = "ddlPartnerPeriodTypes", FieldTitle = "Период начисления (Схема работы с партнером)",FieldType = FieldType.NumberBox,
                                                                                                                                 ValidationValueType = ValidationValueType.SlongValue,
                                                                                                                                 Validator = DtoUtils.ValidateEnum<PartnerPeriodTypes>},

                             new FieldValidResult { FieldCode = "txtPartnerShemeValue", FieldTitle = "Знач1 (Схема работы с партнером)",FieldType = FieldType.NumberBox, IsRequired = false},
                             new FieldValidResult { FieldCode = "txtPartnerShemeValue2", FieldTitle = "Знач2 (Схема работы с партнером)",FieldType = FieldType.NumberBox, IsRequired = false},
                             new FieldValidResult { FieldCode = "txtPartnerShemePaymentReceiver", FieldTitle = "Получатель платежа (Схема работы с партнером)", FieldType = FieldType.CustomClass},


                             new FieldValidResult{FieldCode = "txtReturnDepositDaysCount" , FieldTitle="Удержание, д. (Дополнительные условия)", FieldType = FieldType.NumberBox, ValidationValueType = ValidationValueType.NumberDecimal, IsRequired = false},

                             new FieldValidResult { FieldCode = "ddlTarifs", FieldTitle = "Тариф"
                                                                    , FieldType = FieldType.CustomClass
                                                                    ,ValidationValueType = ValidationValueType.SlongValue
                                                                    ,Validator = DtoUtils.ValidateDeserializeObject<TarifDto> },

                             new FieldValidResult { FieldCode = "ctrlDeliveryAddress_Checked", FieldTitle = "Флаг включенного адреса доставки", FieldType = FieldType.CheckBox },
                             new FieldValidResult { FieldCode = "ctrlDeliveryAddress_AddressInfo", FieldTitle = "Адрес доставки"
                                                                                                    , FieldType = FieldType.CustomClass
                                                                                                    , ValidationValueType = ValidationValueType.SlongValue
                                                                                                    , Validator = DtoUtils.ValidateDeserializeObject<Address>
                                                                                                    , IsRequired = false},

                             new FieldValidResult { FieldCode = "ctrlReturnAddress_Checked", FieldTitle = "Флаг включенного адреса забора", FieldType = FieldType.CheckBox },
                             new FieldValidResult { FieldCode = "ctrlReturnAddress_AddressInfo", FieldTitle = "Адрес забора"
                                                                                                    , FieldType = FieldType.CustomClass
                                                                                                    , ValidationValueType = ValidationValueType.SlongValue
                                                                                                    , Validator = DtoUtils.ValidateDeserializeObject<Address>
                                                                                                    , IsRequired = false},

                             new FieldValidResult { FieldCode = "ddlSources", FieldTitle = "Планируемый способ оплаты",FieldType = FieldType.NumberBox, ValidationValueType = ValidationValueType.SlongValue, Validator = CommonValidator.ValidateSourceWithEmpty},
                             new FieldValidResult { FieldCode = "ddlSpliPeriodType", FieldTitle = "Разделить платежи по периодам",FieldType = FieldType.NumberBox,
                                                                                                                                 ValidationValueType = ValidationValueType.SlongValue,
                                                                                                                                 Validator = DtoUtils.ValidateEnum<TimeSpanPeriodType>},

                             new FieldValidResult{FieldCode = "txtZalogSumm" , FieldTitle="Сумма залога (Дополнительные условия)", FieldType = FieldType.NumberBox, ValidationValueType = ValidationValueType.NumberDecimal, IsRequired = false},

                             new FieldValidResult{FieldCode = "txtExternalDiscount" , FieldTitle="Доп. скидка, р. (Расчет по договору)", FieldType = FieldType.NumberBox, IsRequired = false},
                             new FieldValidResult{FieldCode = "txtCOntractPlannedBonus" , FieldTitle="Бонус.П, руб.", FieldType = FieldType.NumberBox, ValidationValueType = ValidationValueType.NumberDecimal, IsRequired = false},

                             new FieldValidResult { FieldCode = "ddlUsingTerritory", FieldTitle = "Территория эксплуатации", FieldType = FieldType.CustomClass,
                                                                                                                            ValidationValueType = ValidationValueType.SlongValue,
                                                                                                                            Validator = DtoUtils.ValidateDeserializeObject<Dictionary<string, string>> },

                             new FieldValidResult { FieldCode = "CalcResult", FieldTitle = "Результат расчета цены аренды", FieldType = FieldType.CustomClass, ValidationValueType = ValidationValueType.SlongValue ,Validator = DtoUtils.ValidateDeserializeObject<RentCalculatorResult>},

                             new FieldValidResult { FieldCode = "lstAddDrivers", FieldTitle="Дополнительные водители", FieldType = FieldType.NumberBox, IsArray = true}, // ассоциированные контакты

                             new FieldValidResult{FieldCode = "txtTransferCountDays", FieldTitle="Перенос, дней (Дополнительные условия)", FieldType = FieldType.NumberBox, ValidationValueType = ValidationValueType.NumberDecimal, IsRequired = false},

                             new FieldValidResult { FieldCode = "ctrlAddServices", FieldTitle = "Дополнительные услуги", FieldType = FieldType.CustomClass, ValidationValueType =  ValidationValueType.SlongValue, Validator = DtoUtils.ValidateDeserializeObject<List<XL.Base.AddServices.ServicePriceItemDto>> },
                             new FieldValidResult{
                                FieldCode = "needResetNotSyncDeliveries",
                                FieldTitle="Сбросить флаги рассинхронизации данных у дочерних доставок",
                                FieldType = FieldType.CheckBox
                            },
                        };
                    }

                // An unknown function name has no field list and fails loudly.
                default:
                    throw new ArgumentException("Не найдена реализация для проверки: " + functionName, nameof(functionName));
            }
        }

        /// <summary>
        /// Accepts 0 to 60 months inclusive; for example 61 gives false with a message showing 61.
        /// </summary>
        private Tuple<bool, string> ValidateRentWithBuyCountMonth(object val)
        {
            var result = true;
            var msg = "";
            // val.ToString() throws on a null value.
            var monthCount = CommonTools.GetLong(val.ToString());

            // Both bounds are inclusive, so 0 and 60 pass.
            if (monthCount < 0 || monthCount > 60)
            {
                result = false;
                msg = $"период выкупа ТС должен быть от 0 до 60, текущее значение {monthCount}";
            }

            return Tuple.Create(result, msg);
        }

     
        #endregion
    }
}
