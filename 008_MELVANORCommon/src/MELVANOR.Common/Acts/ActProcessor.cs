/*
 * Saves vehicle inspection acts and the records tied to them, and describes how their save
 * requests are validated. The save entry points load the act by id and copy changed fields from
 * the request container. They record old and new values for an audit entry, save photos and
 * damages, then update the linked contract and notify the client. Acceptance moves the act from
 * WaitingSign to Modify and then updates the contract or the vehicle. Each step inside one
 * operation receives the same transaction t, so the chained calls in SaveDraftAndAcceptAct and
 * SaveActAbort succeed or fail as one unit, and failures are logged with the serialized act and
 * rethrown. The instance overrides supply field lists and cross-field checks keyed by API function
 * name.
 */
using System;
using XL.Base.Acts;
using System.Collections.Generic;
using System.Linq;
using XL.Base.Classes;
using XL.Base.Common.Transactions;
using XL.Base.UserLogs;
using XL.Base.AutoDamages;
using XL.Validator.Validation;
using System.Data;
using System.Data.SqlClient;

using XL.Base.Common.Utils;
using XL.Base.Utils;
using XL.Base.Auto;
using XL.Base.Clients;
using MELVANOR.Common.Auto;
using MELVANOR.Common.ClientNotifications;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Contracts.Processor;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.Utils.Exceptions;
using Newtonsoft.Json;
using XL.Base.Acts.View;
using XL.Base.Common.Utils.Json;
using XL.Base.Users;
using XL.Base.WPF.Utils.Annotations;


#region Загрузка по-умолчанию
using XL.Base.Common.Utils.Enums;
using XL.Base.Common.Utils.I18N.Extention;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Core;
using A2.Libs;
using A2.Libs.Services.Tasks;
using XL.Base.OldTasks;
using XL.Base.Modules.DtoFactory;
using XL.Images.Dom;
using XL.Base.Dictionaries;
using XL.Base.Users.UserWorkLog;
#endregion

namespace MELVANOR.Common.Acts
{
    /// <summary>
    /// The static methods carry the act workflow and use no instance state. The two overrides turn
    /// an API function name such as "ActApi.SaveAct" into the field list and the cross-field checks
    /// that the base validation processor applies.
    /// </summary>
    public class ActProcessor : XL.Base.Validation.ValidationProcessor
    {
        /// <summary>
        /// Written as an iterator, so nothing runs until the caller enumerates it. Warnings come
        /// out one by one, and a blocking check throws during enumeration, possibly after earlier
        /// warnings were already yielded. Only handover acts (ActTypes.Out) with positive auto and
        /// client ids are checked; any other input yields an empty sequence.
        /// </summary>
        public static IEnumerable<string> ChecksOnSaveAct(ActTypes actType, long autoId, long clientId)
        {
            if (actType == ActTypes.Out &&
                autoId > 0 &&
                clientId > 0)
            {
                // Both objects are loaded without a transaction, so the checks read committed
                // vehicle and client data rather than anything pending in a caller's save.
                var auto = new VehicleItemsFactory().GetById(autoId);
                var client = new ClientItemsFactory().GetById(clientId);

                // проверка на лимит пробега до ТО
                var limit1 = Config.BlockCreateContractWithExcessMileageForTOValue.GetDecimal(0);
                // Blocks when the flag is "1", a positive limit is configured and the mileage left
                // before service has fallen below minus that limit. Example: with a limit of 1000
                // and MilleageBeforeNextTO of -1500, -1500 < -1000, so the save is refused and the
                // message shows the overrun of 1500. At -800 it passes. A limit of 0 disables the
                // check even when the flag is set.
                if (Config.BlockCreateContractWithExcessMileageForTO == "1" && limit1 > 0 &&
                    Convert.ToDecimal(auto.MilleageBeforeNextTO) < (limit1 * -1))
                {
                    // Math.Abs turns the negative remaining mileage into a positive overrun figure
                    // for the message.
                    var val = Math.Abs(auto.MilleageBeforeNextTO).FormatSumm();
                    throw new Exception(
                        "Невозможно создать акт передачи, ТС превысило допустимый пробег до ТО на " + val + " км.");
                }
                // Same test as the block above, with its own flag and limit, but it yields a
                // warning instead of throwing. If both are configured and the blocking limit is
                // crossed, the throw ends enumeration before this warning is produced.
                var limit2 = Config.ShowWarningCreateContractWithExcessMileageForTOValue.GetDecimal(0);
                if (Config.ShowWarningCreateContractWithExcessMileageForTO == "1" && limit2 > 0 &&
                    Convert.ToDecimal(auto.MilleageBeforeNextTO) < (limit2 * -1))
                {
                    var val = Math.Abs(auto.MilleageBeforeNextTO).FormatSumm();
                    yield return "Внимание, ТС превысило допустимый пробег до ТО на " + val + " км.";
                }


                var limit3 = Config.BlockCreateContractWithNegativeBalanceFrom.GetDecimal(0);
                // The configured threshold is forced negative whatever sign it was entered with:
                // 500 and -500 both become -500. A balance of -600.50 is below -500 and blocks the
                // act; -400 does not. A threshold of 0 stays 0, so any negative balance blocks.
                limit3 = Math.Abs(limit3) * -1;
                if (Config.BlockCreateContractWithClientNegativeBalance == "1" &&
                    client.TotalBalanceSumSt < limit3)
                {
                    // Rounded to two decimals only for the message; the comparison above used the
                    // unrounded balance.
                    decimal currBalance = Math.Round(client.TotalBalanceSumSt, 2);
                    throw new Exception(
                        $"Невозможно создать акт передачи с отрицательным балансом у клиента. Текущий баланс клиента: {currBalance}");
                }
                var limit4 = Config.ShowWarningWithNegativeCLientBalanceFrom.GetDecimal(0);
                // Warning counterpart of the balance block, with the same sign handling. It is
                // reached only when the blocking check did not throw.
                limit4 = Math.Abs(limit4) * -1;
                if (Config.ShowWarningWithNegativeClientBalance == "1" &&
                    client.TotalBalanceSumSt < limit4)
                {
                    decimal currBalance = Math.Round(client.TotalBalanceSumSt, 2);
                    yield return $"Внимание, текущий баланс клиента имеет отрицательное значение: {currBalance}";
                }
            }
        }

        /// <summary>
        /// Saves the draft and accepts it in one transaction, so a failed acceptance also undoes
        /// the draft changes. SaveDraftAct leaves the act in WaitingSign, which is the state
        /// AcceptAct requires. A missing ContractId becomes -1, which AcceptAct treats as having no
        /// contract. The client sign flag is always false on this path.
        /// </summary>
        public static void SaveDraftAndAcceptAct(long userId, string userName, SaveActParamsContainer data, out List<string> warnings, IDbTransaction transaction = null)
        {
            // Filled inside the lambda and copied into the out parameter afterwards, because C#
            // does not allow an out parameter to be used inside a lambda.
            var innerWarnings = new List<string>();
            TransactionHelper.InTransaction(t =>
            {
                SaveDraftAct(userId, userName, data, out innerWarnings, t);
                AcceptAct(userId, userName, data.ActId, data.ContractId ?? -1, false, transaction: t);
            }, transaction);
            warnings = new List<string>();
            warnings.AddRange(innerWarnings);
        }
        /// <summary>
        /// Same as SaveDraftAndAcceptAct, but the act is marked Aborted between the save and the
        /// acceptance. AcceptAct skips its WaitingSign check for aborted acts and keeps the Aborted
        /// state. The act is therefore finalized without moving to Modify, while the contract or
        /// vehicle updates in AcceptAct still run.
        /// </summary>
        public static void SaveActAbort(long userId, string userName, SaveActParamsContainer data, out List<string> warnings, IDbTransaction transaction = null)
        {
            var innerWarnings = new List<string>();
            TransactionHelper.InTransaction(t =>
            {
                SaveDraftAct(userId, userName, data, out innerWarnings, t);
                // Must come after SaveDraftAct, which sets WaitingSign, and before AcceptAct,
                // which reads the state back inside the same transaction t.
                SetActAbortState(data.ActId, t);
                AcceptAct(userId, userName, data.ActId, data.ContractId ?? -1, false, transaction: t);
            }, transaction);
            warnings = new List<string>();
            warnings.AddRange(innerWarnings);
        }
        /// <summary>
        /// Copies the request onto the stored act, saves it in WaitingSign state, stores photos and
        /// damages, updates the linked contract and notifies the client. Any exception from the
        /// transaction comes back through _exc. It is logged together with the act, as far as the
        /// act was loaded, and then rethrown, so callers still see the failure. Notification errors
        /// do not count as failures; they are returned as entries in warnings.
        /// </summary>
        public static void SaveDraftAct(long userId, string userName, SaveActParamsContainer data, out List<string> warnings, IDbTransaction transaction = null)
        {
            var innerWarnings = new List<string>();
            // Declared outside the lambdas so the error log can include the act even when the
            // failure happened after it was loaded. It stays null if GetById itself failed.
            XPActInfo act = null;
            Exception _exc;
            ExceptionsEater.TryCallDefault(() =>
            {
                // Each read and write below receives t, so the act, the damages, the contract and
                // the notification share one transaction with any outer one passed in.
                TransactionHelper.InTransaction(t =>
                {
                    // вопросы перезаполнения				    
                    var fac = new XPActItemsFactory();
                    var changed = false;
                    act = fac.GetById(data.ActId, t);

                    // Evaluated before ActState is overwritten with WaitingSign further down;
                    // moved any later, every save would look like a re-fill. Only a re-fill of an
                    // act already in Modify or WaitingSign produces the audit entry.
                    var isActModified = act.ActState == ActStates.Modify ||
                                     //это надо добавить, так как если оказалось, что первый на подпись
                                     //администратор не авторизован, то после этого нам надо через акт подписанный 
                                     //им сетить этот акт, чтоб не запутаться
                                     act.ActState == ActStates.WaitingSign;

                    // These collect one "label:value" line per changed field, before and after the
                    // change, for the re-fill audit entry. Example: mileage going from 12000 to
                    // 12050 adds "Пробег:12000" to oldData and "Пробег:12050" to newData.
                    string oldData = "";
                    string newData = "";
                    // Mileage is always taken from the request. The nullable fields below are
                    // applied only when the request carries a value, so a null leaves the stored
                    // value untouched.
                    if (act.MilleageSt != data.Mileage)
                    {
                        changed = true;
                        oldData += $"Пробег:{act.MilleageSt}\r\n";
                        act.MilleageSt = data.Mileage;
                        newData += $"Пробег:{act.MilleageSt}\r\n";
                    }
                    if (data.FuelCount != null)
                    {
                        if (act.FuelCountSt != data.FuelCount)
                        {
                            changed = true;
                            oldData += $"Топливо:{act.FuelCountSt}\r\n";
                            act.FuelCountSt = data.FuelCount.Value;
                            newData += $"Топливо:{act.FuelCountSt}\r\n";
                        }
                    }
                    if (data.SalonStatus != null)
                    {
                        if (act.SalonStatus != data.SalonStatus)
                        {
                            changed = true;
                            oldData += @"Салон:" + act.SalonStatus.ToBaseViewRentRepresentation() + "\r\n";
                            act.SalonStatus = data.SalonStatus.Value;
                            newData += @"Салон:" + act.SalonStatus.ToBaseViewRentRepresentation() + "\r\n";
                        }
                    }
                    if (data.BodyStatus != null)
                    {
                        if (act.BodyStatus != data.BodyStatus)
                        {
                            changed = true;
                            oldData += @"Кузов:" + act.BodyStatus.ToBaseViewRentRepresentation() + "\r\n";
                            act.BodyStatus = data.BodyStatus.Value;
                            newData += @"Кузов:" + act.BodyStatus.ToBaseViewRentRepresentation() + "\r\n";
                        }
                    }
                    if (data.TruncStatus != null)
                    {
                        if (act.TruncStatus != data.TruncStatus)
                        {
                            changed = true;
                            oldData += @"Багажник:" + act.TruncStatus.ToBaseViewRentRepresentation() + "\r\n";
                            act.TruncStatus = data.TruncStatus.Value;
                            newData += @"Багажник:" + act.TruncStatus.ToBaseViewRentRepresentation() + "\r\n";
                        }
                    }
                    if (data.HasNewDamages != null)
                    {
                        if (act.HasNewDamages != data.HasNewDamages)
                        {
                            changed = true;
                            oldData += @"Новые повреждения:" + (act.HasNewDamages ? "Да" : "Нет") + "\r\n";
                            act.HasNewDamages = data.HasNewDamages.Value;
                            newData += @"Новые повреждения:" + (act.HasNewDamages ? "Да" : "Нет") + "\r\n";
                        }
                    }
                    // The repair flag counts as a change but adds no old or new line. AcceptAct
                    // reads it later to decide whether to move the vehicle into repair.
                    if (data.SetRepairState != null)
                    {
                        if (act.SetRepairState != data.SetRepairState)
                        {
                            changed = true;
                            act.SetRepairState = data.SetRepairState.Value;
                        }
                    }
                    // The responsible user is overwritten on every save and does not count as a
                    // change.
                    act.UserId = data.ResponsibleUserId;
                    act.UserName = data.ResponsibleUserName;

                    // Both the old and the new filial titles are read with the indexer, so both
                    // ids must exist in FilialsBuffer. A missing id throws, and the whole save is
                    // logged and rethrown.
                    if (act.FilialId != data.ReturnFilialId)
                    {
                        changed = true;
                        oldData += $"Филиал:{XL.Base.Filials.Config.FilialsBuffer[act.FilialId].Title}\r\n";
                        act.FilialId = data.ReturnFilialId;
                        newData += $"Филиал:{XL.Base.Filials.Config.FilialsBuffer[act.FilialId].Title}\r\n";
                    }

                    if (act.ActSignState != data.ActSignState)
                    {
                        changed = true;
                        oldData += $"Статус подписания:{act.ActSignState.ToBaseViewRepresentation()}\r\n";
                        act.ActSignState = data.ActSignState;
                        newData += $"Статус подписания:{act.ActSignState.ToBaseViewRepresentation()}\r\n";
                    }

                    // The caller becomes the administrative user. The act moves to WaitingSign on
                    // every save, whatever its previous state, which is the state AcceptAct
                    // expects.
                    act.AdministrativeUserId = userId;
                    act.AdministrativeUserName = userName;
                    act.ActState = ActStates.WaitingSign;

                    if (act.ClientTime != data.ClientTime)
                    {
                        changed = true;
                        oldData += $"Время:{act.ClientTime.ToString(XL.Base.Config.DefaultTimeFormat)}\r\n";
                        act.ClientTime = data.ClientTime;
                        newData += $"Время:{act.ClientTime.ToString(XL.Base.Config.DefaultTimeFormat)}\r\n";
                    }
                    // FinishedTime takes the server clock, while ClientTime above holds the
                    // inspection time sent in the request.
                    act.FinishedTime = DateTime.Now;
                    
                    act.SetFlagIsChangedMileageFuelEtcInDraft();//если было сохранение черновика акта с измененными пробегом, топливом итд, проставляем этот флаг
                    
                    // The scalar fields are written before AddActPhotosAndDamages runs. That
                    // method loads the act again by id within t and saves it after attaching
                    // images, so the copy it reloads already carries these values.
                    fac.SimpleUpdate(act, t);
                    
                    // сохранение фото
                    AddActPhotosAndDamages(userId, userName, data.ActId, data.ActResult, data.Damages, t);
                    // Only a re-fill with at least one tracked change is logged; a first save of
                    // the act writes no audit entry here.
                    if (isActModified && changed)
                        UserLogManager.Instance.AddLogAction(UserEventTypes.ModifyEntity, UserActionType.Modify, "Перезаполнение акта осмотра", act, "", userId, userName, oldData, newData, transaction: t);

                    // проверка договора связанного с актом
                    if (data.ContractId !=null && data.ContractId > 0)
                    {
                        // Contract handling runs only for a positive ContractId. Handover acts
                        // record the expected client action. The client comment replaces the
                        // stored one only when it is non-empty. The act's JSON goes into InActInfo
                        // or OutActInfo depending on the act type, and Validation acts copy
                        // nothing.
                        var fc = new BaseXPContractItemsFactory();
                        var contract = fc.GetById(data.ContractId.Value, t);

                        if (act.ActType == ActTypes.Out)
                        {
                            XPContractProcessors.SetExpectedClientAction(userId, userName, data.ContractId.Value,
                                data.ExpectedClientAction, t);
                        }
                        if (!string.IsNullOrEmpty(data.ClientComment))
                        {
                            contract.ClientPrimaryComment = data.ClientComment;
                        }

                        if (act.ActType == ActTypes.In)
                            contract.InActInfo = act.JsonInfo;
                        else if (act.ActType == ActTypes.Out)
                            contract.OutActInfo = act.JsonInfo;
                        fc.SimpleUpdate(contract, t);

                        // уведомление клиенту
                        if (contract.XPContractType == XPContractBaseTypes.Main)
                        {
                            // Only Main contracts notify the client. The send is wrapped so that
                            // its exception is captured instead of propagating, which keeps the
                            // transaction going: the act and the contract still commit, and the
                            // error message is returned as a warning.
                            Exception e;
                            ExceptionsEater.TryCallDefault(() =>
                            {
                                switch (act.ActType)
                                {
                                    // A handover uses the contract's FromFilial and a return uses
                                    // Filial; other act types send nothing.
                                    case ActTypes.Out:
                                        ClientNotificationsFactory.Send(userId, userName,
                                            contract, contract.FromFilial,
                                            ClientNotificationOperationsTypes.OutAct, transaction: t);
                                        break;
                                    case ActTypes.In:
                                        ClientNotificationsFactory.Send(userId, userName,
                                            contract, contract.Filial,
                                            ClientNotificationOperationsTypes.InAct, transaction: t);
                                        break;
                                }
                            }, out e);
                            if (e != null)
                            {
                                innerWarnings.Add("Акт был успешно создан, но при отправке уведомления клиенту произошли ошибки: " + e.Message);
                            }
                        }
                    }
                }, transaction);
            }, out _exc);
            // On failure, AddLogActionSafe records the message, the stack trace and the serialized
            // act, and then the captured exception is thrown again so the caller's operation
            // fails. The log keeps the stack trace from where the error began.
            if (_exc != null)
            {
                Exception __exc;
                UserLogManager.Instance.AddLogActionSafe(UserEventTypes.SpecialEvent, UserActionType.Error,
                    "Ошибка сохранения черновика акта", act, "", userId, userName,
                    _exc.Message ?? "", _exc.StackTrace?.ToString() ?? "",
                    act != null ? JsonConvert.SerializeObject(act) : "", out __exc);
                throw _exc;
            }
            warnings = new List<string>();
            warnings.AddRange(innerWarnings);
        }

        /// <summary>
        /// Sets the act to Aborted. A transaction is required, and a null one throws
        /// ArgumentNullException, because the state must be written inside the same transaction
        /// that SaveActAbort then passes to AcceptAct.
        /// </summary>
        private static void SetActAbortState(long actId, [NotNull] IDbTransaction transaction)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException(nameof(transaction));
            }
            var f = new XPActItemsFactory();
            var act = f.GetById(actId, transaction);
            act.ActState = ActStates.Aborted;
            f.SimpleUpdate(act, transaction);
        }

        /// <summary>
        /// Принятие акта осмотра
        /// </summary>
        /// <param name="actId"></param>
        /// <param name="contractId"></param>
        /// <param name="clientSignDigit"></param>
        /// <param name="transaction"></param>
        public static void AcceptAct(long userId, string userName, long actId, long contractId,
            bool clientSignDigit, ESign signInfo = null, IDbTransaction transaction = null)
        {
            // Works in two modes chosen by contractId. A positive id hands the act to the contract
            // and may send the vehicle to repair. Zero or a negative id together with a Validation
            // act removes the periodic-check event from the vehicle. Failures are logged with the
            // loaded act and rethrown, as in SaveDraftAct.
            XPActInfo act = null;
            Exception _exc;
            ExceptionsEater.TryCallDefault(() =>
            {
                TransactionHelper.InTransaction(t =>
                {
                    var fac = new XPActItemsFactory();

                    // проверка на статус акта
                    act = fac.GetById(actId, t);
                    // Aborted acts skip the state check and stay Aborted. Any other act must be in
                    // WaitingSign or acceptance throws, and on success it moves to Modify, so
                    // accepting the same act a second time fails.
                    if (act.ActState != ActStates.Aborted)
                    {
                        if (act.ActState != ActStates.WaitingSign)
                            throw new Exception("Принять акт можно только статуса 'ожидает принятия'");
                        act.ActState = ActStates.Modify;
                    }
                    // When true, the flag sets ClientDigitized. When false, the sign state saved
                    // with the draft is kept.
                    if (clientSignDigit)
                    {
                        act.ActSignState = ActSignState.ClientDigitized;
                    }
                    // The electronic signature is appended to the act's list before SetESign runs,
                    // and both are written by the Modify call below.
                    if(signInfo != null)
                    {
                        act.ESigns.Add(signInfo);
                        act.SetESign();
                    }
                    
                    fac.Modify(act, t);

                    if (contractId > 0)
                    {
                        var fc = new BaseXPContractItemsFactory();
                        var contract = fc.GetById(contractId, t);
                        // The contract receives the act already changed above, so it sees the
                        // accepted state and the signatures.
                        contract.AcceptAct(act, t, new UserInfoProxy(userId));

                        // Если это входящий акт с "Установить статус ремонт = true" , то изменитить статус "в ремонт"
                        if (act.ActType == ActTypes.In && act.SetRepairState == true)
                        {
                            // Only a return act with the repair flag moves the vehicle, and only
                            // from Normal to Repairs; a vehicle in any other state is left as it
                            // is. Update returns false on failure, which is turned into an
                            // exception so the whole acceptance is undone.
                            var auto = new VehicleItemsFactory().GetById(contract.AutoId, t) as XPAuto;
                            if (auto.AutoState == AutoStates.Normal)
                            {
                                auto.AutoState = AutoStates.Repairs;
                                if (!auto.DBItem.Update(t)) throw new Exception("ошибка сохранения статуса автомобиля в значении ремонт");
                            }
                        }
                    }
                    else if (act.ActType == ActTypes.Validation) // эталон
                    {
                        // With no contract, a Validation act removes the PeriodCheck event from
                        // the vehicle's service events. The vehicle is saved only when
                        // RemoveSimpleEvent returns true. A missing vehicle throws
                        // SimpleErrorMessageException.
                        var fauto = new VehicleItemsFactory();
                        var auto = fauto.GetById(act.AutoId, t) ??
                                   throw new SimpleErrorMessageException("ошибка получения объекта ТС");
                        if (XPAutoFactory.RemoveSimpleEvent(auto.AutoTOEvents, Config.AutoEventsCodes.PeriodCheck))// если нету все ок
                            fauto.Modify(auto, t); //если был статус то сохраняем авто со снятым статусом
                    }
                }, transaction);
            }, out _exc);
            if (_exc != null)
            {
                Exception __exc;
                UserLogManager.Instance.AddLogActionSafe(UserEventTypes.SpecialEvent, UserActionType.Error,
                    "Ошибка принятия акта", act, "", userId, userName,
                    _exc.Message ?? "", _exc.StackTrace?.ToString() ?? "",
                    act != null ? JsonConvert.SerializeObject(act) : "", out __exc);
                throw _exc;
            }
        }

        /// <summary>
        /// Stores photos and damages from the request on the act; when both inputs are null it does
        /// nothing. Images, updates and new damages all come from actResult. The damages argument
        /// only decides which stored damages are deleted. Runs inside the caller's transaction when
        /// one is given.
        /// </summary>
        private static void AddActPhotosAndDamages(long userId, string userName,
            long actId, ActResultDto actResult, List<DamageInfo> damages, IDbTransaction transaction = null)
        {
            if (actResult == null && damages == null)
                return;

            TransactionHelper.InTransaction(t =>
            {
                var fact = new XPActItemsFactory();
                var act = fact.GetById(actId, t);

                // The act gets a new photo container with a new Guid on each save, holding the
                // images sent in actResult.
                if (actResult != null)
                {
                    // привязка фото
                    act.Images = new XImagesContainer()
                    {
                        Images = actResult.Images,
                        ObjectId = Guid.NewGuid().ToString(),
                        ObjectType = BaseObjectTypes.XPAct.ToStringEx()
                    };
                }

                // удаление существующих повреждений
                if (actResult != null && damages != null && damages.Count > 0)
                {
                    // Example: damages holds ids 5 and 7, and actResult.Damages holds 5 and a new
                    // entry with ID 0. Damage 7 is deleted, 5 is updated and the new entry is
                    // created. DeleteTask takes a SqlTransaction, so t is cast to one here.
                    foreach (var damage in damages)
                    {
                        if (actResult.Damages.FirstOrDefault(d => d.ID == damage.Id) == null)
                        {
                            damage.DeleteTask((SqlTransaction)t);
                        }
                    }
                }

                // сохранение повреждений
                if (actResult != null && actResult.Damages.Count() > 0)
                {

                    var fdam = new DamageItemsFactory();
                    foreach (var dtoDamage in actResult.Damages)
                    {
                        // A positive ID loads the stored damage. Zero or less creates a new damage
                        // tied to this act and, for return acts only, to the act's contract; all
                        // other acts get DogId -1.
                        var damage = dtoDamage.ID > 0 ?
                            fdam.GetById(dtoDamage.ID, t) : new DamageInfo();
                        if (dtoDamage.ID <= 0)
                        {// новый объект
                            damage.ActId = act.ItemID;
                            damage.DogId = act.ActType == ActTypes.In ? act.ContractId : -1;
                        }
                        damage.AutoId = act.AutoId;

                        // The creator and the creation time are kept when already set. New damages
                        // take them from the caller and from the act's ClientTime.
                        damage.AddUserId = damage.AddUserId <= 0 ? userId : damage.AddUserId;
                        damage.AddUserName = string.IsNullOrEmpty(damage.AddUserName) ? userName : damage.AddUserName;
                        damage.AddingTime = damage.AddingTime == A2.Libs.DateTime2.MinSystemDate ?
                            act.ClientTime : damage.AddingTime;
                        // The removal fields are reset on every save, so any removal data on a
                        // damage sent back in the request is cleared.
                        damage.RemoveUserId = -1;
                        damage.RemoveUserName = "";
                        damage.RemoveTime = A2.Libs.DateTime2.MinSystemDate;
                        damage.RemoveDamagesComment = "";

                        // Each damage also gets a new photo container with a new Guid on every
                        // save.
                        damage.Images = new XImagesContainer()
                        {
                            ObjectType = "AutoDamages",
                            ObjectId = Guid.NewGuid().ToString(),
                            Images = dtoDamage.Images
                        };
                        damage.Number = dtoDamage.StringNumber;
                        damage.DamageDetailName = dtoDamage.DetailName;
                        damage.DamageDetailCode = dtoDamage.DetailCode;
                        damage.DamageTypeCode = dtoDamage.DamageTypeCode;
                        // When a type code is given, the name comes from the "dicts_damages_types"
                        // dictionary and the DTO's name is ignored. Without a code, the DTO's name
                        // is kept. The repair type below follows the same rule using
                        // "dicts_repair_types".
                        damage.DamageTypeName = !String.IsNullOrEmpty(dtoDamage.DamageTypeCode) ?
                            XL.Base.Dictionaries.Config.Dicts["dicts_damages_types"].GetValue(dtoDamage.DamageTypeCode).Title :
                            dtoDamage.DamageTypeName;
                        damage.RepairTypeCode = dtoDamage.RepairTypeCode;
                        damage.RepairTypeName = !String.IsNullOrEmpty(dtoDamage.RepairTypeCode) ?
                            XL.Base.Dictionaries.Config.Dicts["dicts_repair_types"].GetValue(dtoDamage.RepairTypeCode).Title :
                            dtoDamage.RepairTypeName;
                        damage.СoordinateX = dtoDamage.X;
                        damage.СoordinateY = dtoDamage.Y;
                        damage.Detalization = "";
                        damage.ViewInAct = true;
                        damage.DamageComment = dtoDamage.Comment;

                        // ModifyOrAdd accepts both the loaded damages and the new ones created
                        // above.
                        fdam.ModifyOrAdd(damage, t);
                    }
                }

                // Saves the act so that the image container assigned above is stored.
                fact.SimpleUpdate(act, t);
            }, transaction);
        }

        /// <summary>
        /// Очистка акта "от греха"
        /// </summary>
        /// <param name="actId"></param>
        /// <param name="contractId"></param>
        /// <param name="transaction"></param>
        public static void ClearAct(long userId, string userName, long actId, long contractId, IDbTransaction transaction = null)
        {
            // Clears the act, detaches it from the contract and writes an audit entry, all in one
            // transaction. The contract step runs for any contractId of zero or more, so a
            // negative id skips it. The act is serialized after ClearAndSave, so the log records
            // its cleared state.
            TransactionHelper.InTransaction(t =>
            {
                var fact = new XPActItemsFactory();
                var act = fact.GetById(actId, t);
                // чистим акт
                act.ClearAndSave(t);

                // чистим контракт если есть такой
                if (contractId >= 0)
                {
                    var fcont = new BaseXPContractItemsFactory();
                    var cont = fcont.GetById(contractId, t);
                    cont.CancelActAndSave(act, t);
                }

                // логгируем
                UserLogManager.Instance.AddLogAction(UserEventTypes.ModifyEntity, UserActionType.Modify, "Очистка акта осмотра", act, "", userId, userName, act.Serialize(XL.Base.Config.JsonDateFormatSettings), transaction: t);
            }, transaction);
        }

        /// <summary>
        /// Сохранение Акта Подготовки
        /// </summary>
        public static void SavePrepareAct(long userId, string userName, SavePrepareActParamsContainer data, IDbTransaction transaction = null)
        {
            // Saves a preparation act. It copies the responsible user, the filial and the
            // inspection time, applies the submitted preparation steps, recomputes the overall
            // completion state, and saves photos and damages. Unlike SaveDraftAct, the act goes
            // straight to Modify, with no WaitingSign stage and no contract or notification work.
            // Errors are logged with the act and rethrown.
            XPActInfo act = null;
            Exception _exc;
            ExceptionsEater.TryCallDefault(() =>
            {
                TransactionHelper.InTransaction(t =>
                {
                    // вопросы перезаполнения				    
                    var fac = new XPActItemsFactory();
                    var changed = false;
                    act = fac.GetById(data.ActId, t);

                    // Read before ActState is set to Modify below. Only acts that were already in
                    // Modify count as re-fills for the audit entry.
                    var isActModified = act.ActState == ActStates.Modify;

                    string oldData = "", newData = "";

                    {
                        act.UserId = data.ResponsibleUserId;
                        act.UserName = data.ResponsibleUserName;

                        if (act.FilialId != data.ReturnFilialId)
                        {
                            changed = true;
                            // The old filial is read with TryGetValue, so an unknown old id gives
                            // an empty title. The new id is read with the indexer and must exist.
                            XL.Base.Filials.Config.FilialsBuffer.TryGetValue(act.FilialId, out var oldt);
                            oldData += $"Филиал:{oldt?.Title}\r\n";
                            act.FilialId = data.ReturnFilialId;
                            newData += $"Филиал:{XL.Base.Filials.Config.FilialsBuffer[act.FilialId].Title}\r\n";
                        }

                        // подняли, протиснули дату реального осмотра
                        act.AdministrativeUserId = userId;
                        act.AdministrativeUserName = userName;
                        act.ActState = ActStates.Modify;

                        if (act.ClientTime != data.ClientTime)
                        {
                            changed = true;
                            oldData += $"Время:{act.ClientTime.ToString(XL.Base.Config.DefaultTimeFormat)}\r\n";
                            act.ClientTime = data.ClientTime;
                            newData += $"Время:{act.ClientTime.ToString(XL.Base.Config.DefaultTimeFormat)}\r\n";
                        }
                        act.FinishedTime = DateTime.Now;
                    }
                    
                    // маппим этапы
                    foreach (var g in data.Steps)
                    {
                        if (g.IsSecurity)
                        {
                            foreach (var ff in g.Fields)
                            {
                                if (ff.FieldType == "security-result" )
                                {
                                    if (ff.IsChanged) break;
                                }
                            }
                        }
                        // All submitted groups are handed to PrepareSteps before the completion
                        // state is recomputed, so that recomputation sees every group.
                        act.PrepareSteps.SetStepsCurrentState(g);
                    }

                    // вычисляем и устанавливаем глобальный ФлагЗавершения, если нужно
                    act.PrepareStepsUpdate();

                    // Modify is used here where SaveDraftAct uses SimpleUpdate. Photos and damages
                    // are saved afterwards, working on a freshly reloaded act.
                    fac.Modify(act, t);

                    // сохранение фото
                    AddActPhotosAndDamages(userId, userName, data.ActId, data.ActResult, data.Damages, t);
                    if (isActModified && changed)
                        UserLogManager.Instance.AddLogAction(UserEventTypes.ModifyEntity, UserActionType.Modify, "Перезаполнение акта подготовки", act, "", userId, userName, oldData, newData, transaction: t);


                }, transaction);
            }, out _exc);
            if (_exc != null)
            {
                Exception __exc;
                UserLogManager.Instance.AddLogActionSafe(UserEventTypes.SpecialEvent, UserActionType.Error,
                    "Ошибка сохранения акта подготовки", act, "", userId, userName,
                    _exc.Message ?? "", _exc.StackTrace?.ToString() ?? "",
                    act != null ? JsonConvert.SerializeObject(act) : "", out __exc);
                throw _exc;
            }
        }



        #region IValidationProcessor
        /// <summary>
        /// Maps an API function name to the list of fields validated for it. SaveAct and
        /// SaveDraftAct share one list, and ClearAct needs only an optional hidden ContractId. Any
        /// other name throws NotImplementedException.
        /// </summary>
        public override List<FieldValidResult> GetFormFields(string functionName)
        {
            switch (functionName)
            {
                case "ActApi.SaveAct":
                case "ActApi.SaveDraftAct":
                    return GetFormFieldsSaveAct();
                case "ActApi.SavePrepareAct":
                    return GetFormFieldsSavePrepareAct();
                case "ActApi.ClearAct":
                    return new List<FieldValidResult>()
                    {
                        new FieldValidResult()
                        {
                            FieldCode = "ContractId",
                            FieldTitle = "Код договора",
                            FieldType = FieldType.Hide,
                            ValidationValueType = ValidationValueType.Int,
                            IsRequired = false
                        },
                    };
            }
            throw new NotImplementedException("Не найдена реализация для проверки: " + functionName);
        }

        /// <summary>
        /// Field list for act saves. Each "...Enabled" option decides, in
        /// ComplexValidationSaveDraftAct, whether its matching value field is required; the value
        /// fields are declared optional here. actOutClientTime and actOutMileage carry the handover
        /// act's values and become required for return acts.
        /// </summary>
        private List<FieldValidResult> GetFormFieldsSaveAct()
        {
            return new List<FieldValidResult>()
            {
                new FieldValidResult()
                {
                    FieldCode = "ActType",
                    FieldTitle = "Тип акта",
                    FieldType = FieldType.Hide,
                    ValidationValueType = ValidationValueType.Custom,
                    Validator = DtoUtils.ValidateEnum<ActTypes>,
                },
                new FieldValidResult()
                {
                    FieldCode = "ContractId",
                    FieldTitle = "Код договора",
                    FieldType = FieldType.Hide,
                    ValidationValueType = ValidationValueType.Int,
                    IsRequired = false
                },
                new FieldValidResult()
                {
                    FieldCode = "ContractType",
                    FieldTitle = "Тип договора",
                    FieldType = FieldType.Hide,
                    ValidationValueType = ValidationValueType.Custom,
                    Validator = DtoUtils.ValidateEnum<XPContractBaseTypes>,
                },
                new FieldValidResult()
                {
                    FieldCode = "AutoId",
                    FieldTitle = "Код авто",
                    FieldType = FieldType.Hide,
                    ValidationValueType = ValidationValueType.Int,
                    IsRequired = false
                },
                new FieldValidResult()
                {
                    FieldCode = "ClientId",
                    FieldTitle = "Код клиента",
                    FieldType = FieldType.Hide,
                    ValidationValueType = ValidationValueType.Int,
                    IsRequired = false
                },
                new FieldValidResult()
                {
                    FieldCode = "txtMilliage",
                    FieldTitle = "Текущий пробег авто",
                    FieldType = FieldType.Hide,
                    ValidationValueType = ValidationValueType.Long
                },
                new FieldValidResult()
                {
                    FieldCode = "txtFuelCountEnabled",
                    FieldTitle = "Активен уровень топлива",
                    FieldType = FieldType.RequiredOption,
                },
                new FieldValidResult()
                {
                    FieldCode = "txtFuelCount",
                    FieldTitle = "Уровень топлива",
                    FieldType = FieldType.Hide,
                    ValidationValueType = ValidationValueType.Long,
                    IsRequired = false
                },
                new FieldValidResult()
                {
                    FieldCode = "ddlBodyStateEnabled",
                    FieldTitle = "Активен Состояние кузова",
                    FieldType = FieldType.RequiredOption,
                },
                new FieldValidResult()
                {
                    FieldCode = "ddlBodyState",
                    FieldTitle = "Состояние кузова",
                    FieldType = FieldType.Hide,
                    ValidationValueType = ValidationValueType.Custom,
                    Validator = DtoUtils.ValidateEnum<AutoCleanStatus>,
                    IsRequired = false,
                },
                new FieldValidResult()
                {
                    FieldCode = "ddlSalonStateEnabled",
                    FieldTitle = "Активен Состояние салона",
                    FieldType = FieldType.RequiredOption,
                },
                new FieldValidResult()
                {
                    FieldCode = "ddlSalonState",
                    FieldTitle = "Состояние салона",
                    FieldType = FieldType.Hide,
                    ValidationValueType = ValidationValueType.Custom,
                    Validator = DtoUtils.ValidateEnum<AutoCleanStatus>,
                    IsRequired = false,
                },
                new FieldValidResult()
                {
                    FieldCode = "ddlTruncStateEnabled",
                    FieldTitle = "Активен Состояние багажника",
                    FieldType = FieldType.RequiredOption,
                },
                new FieldValidResult()
                {
                    FieldCode = "ddlTruncState",
                    FieldTitle = "Состояние багажника",
                    FieldType = FieldType.Hide,
                    ValidationValueType = ValidationValueType.Custom,
                    Validator = DtoUtils.ValidateEnum<AutoCleanStatus>,
                    IsRequired = false,
                },
                new FieldValidResult()
                {
                    FieldCode = "cbNewDamageEnabled",
                    FieldTitle = "Активен Новые повреждения",
                    FieldType = FieldType.RequiredOption,
                },
                new FieldValidResult()
                {
                    FieldCode = "cbNewDamage",
                    FieldTitle = "Наличие новых повреждений",
                    FieldType = FieldType.Hide,
                    ValidationValueType = ValidationValueType.Long,
                    ErrorDesription = "необходимо выбрать",
                    IsRequired = false
                },
                new FieldValidResult()
                {
                    FieldCode = "chbSetRepairStateEnabled",
                    FieldTitle = "Активен Установить статус ремонт",
                    FieldType = FieldType.RequiredOption,
                },
                new FieldValidResult()
                {
                    FieldCode = "chbSetRepairState",
                    FieldTitle = "Установить статус ремонт",
                    FieldType = FieldType.RequiredOption,
                    IsRequired = false,
                },
				new FieldValidResult()
				{
					FieldCode = "ddlUsersId",
					FieldTitle = "Код ответственного за заполнение",
					FieldType = FieldType.Hide,
					ValidationValueType = ValidationValueType.Int,
				},
				new FieldValidResult()
				{
					FieldCode = "ddlUsersFio",
					FieldTitle = "Ответственный за заполнение",
					FieldType = FieldType.Text,
					ValidationValueType = ValidationValueType.NotEmpty,
				},
                new FieldValidResult()
                {
                    FieldCode = "dateClientDate",
                    FieldTitle = "Фактическая дата осмотра",
                    FieldType = FieldType.DateTime,
                },
                new FieldValidResult()
                {
                    FieldCode = "infoExpectedClientAction",
                    FieldTitle = "Ожидаемое действие",
                    FieldType = FieldType.Text,
                    ValidationValueType = ValidationValueType.Custom,
                    Validator = DtoUtils.ValidateDeserializeObject<XL.Base.Dictionaries.SimpleEvent>,
                    IsRequired = false
                },
                new FieldValidResult()
                {
                    FieldCode = "ddlReturnedFilial",
                    FieldTitle = "Филиал парковки",
                    FieldType = FieldType.Hide,
                    ValidationValueType = ValidationValueType.Int,
                },
                new FieldValidResult()
                {
                    FieldCode = "actOutClientTime",
                    FieldTitle = "Дата осмотра из акта передачи",
                    FieldType = FieldType.DateTime,
                    IsRequired = false
                },
                new FieldValidResult()
                {
                    FieldCode = "actOutMileage",
                    FieldTitle = "Пробег авто из акта передачи",
                    FieldType = FieldType.Hide,
                    ValidationValueType = ValidationValueType.Long,
                    IsRequired = false
                },
                new FieldValidResult()
                {
                    FieldCode = "ddlActSignState",
                    FieldTitle = "Статус подписания",
                    FieldType = FieldType.Hide,
                    ValidationValueType = ValidationValueType.Custom,
                    Validator = DtoUtils.ValidateEnum<ActSignState>,
                    IsRequired = false
                },
            };
        }

        /// <summary>
        /// Field list for preparation acts. stepsPanel_Groups must deserialize into a list of field
        /// groups.
        /// </summary>
        private List<FieldValidResult> GetFormFieldsSavePrepareAct()
        {
            return new List<FieldValidResult>()
            {
                new FieldValidResult()
                {
                    FieldCode = "AutoId",
                    FieldTitle = "Код авто",
                    FieldType = FieldType.Hide,
                    ValidationValueType = ValidationValueType.Int
                },
                new FieldValidResult()
                {
                    FieldCode = "ddlUsersId",
                    FieldTitle = "Код ответственного за заполнение",
                    FieldType = FieldType.Hide,
                    ValidationValueType = ValidationValueType.Int
                },
                new FieldValidResult()
                {
                    FieldCode = "ddlUsersFio",
                    FieldTitle = "Ответственный за заполнение",
                    FieldType = FieldType.Text,
                    ValidationValueType = ValidationValueType.NotEmpty
                },
                new FieldValidResult()
                {
                    FieldCode = "dateFactDate",
                    FieldTitle = "Фактическая дата осмотра",
                    FieldType = FieldType.DateTime,
                },
                new FieldValidResult()
                {
                    FieldCode = "ddlReturnedFilial",
                    FieldTitle = "Филиал парковки",
                    FieldType = FieldType.Hide,
                    ValidationValueType = ValidationValueType.Int
                },
                new FieldValidResult()
                {
                    FieldCode = "stepsPanel_Groups",
                    FieldTitle = "Этапы подготовки",
                    FieldType = FieldType.Text,
                    ValidationValueType = ValidationValueType.Custom,
                    Validator = DtoUtils.ValidateDeserializeObject<List<BD.Fields.FieldGroup>>
                }
            };
        }

        #region Complex validation
        /// <summary>
        /// Runs after the field-level checks, receiving the fields keyed by code. ClearAct has no
        /// cross-field rules, and unknown names throw as in GetFormFields.
        /// </summary>
        public override void ComplexValidation(string functionName, Dictionary<string, FieldValidResult> fields)
        {
            switch (functionName)
            {
                case "ActApi.SaveAct":
                case "ActApi.SaveDraftAct":
                    ComplexValidationSaveDraftAct(fields);
                    break;
                case "ActApi.SavePrepareAct":
                    ComplexValidationSavePrepareAct(fields);
                    break;
                case "ActApi.ClearAct":
                    break;
                default:
                    throw new NotImplementedException("Не найдена реализация для проверки: " + functionName);
            }
        }

        /// <summary>
        /// Indexing fields by code throws when a code is missing. Delivery contracts skip the
        /// inspection-date check; all other contract types require a date that is not later than
        /// now.
        /// </summary>
        private void ComplexValidationSaveDraftAct(Dictionary<string, FieldValidResult> fields)
        {
            XPContractBaseTypes contractType;
            DtoUtils.TryParseEnum<XPContractBaseTypes>(fields["ContractType"].IntValue.Value, out contractType);
            if (contractType != XPContractBaseTypes.Delivery)
            {
                #region проверка фактической даты осмотра на то, что она меньше либо равна текущему времени
                var fActGetTime = fields["dateClientDate"];
                var actGetDate = fActGetTime.DateTimeValue;
                // Both sides pass through RemoveSeconds before the comparison, so the entered date
                // and the current time are compared at the same precision.
                if (actGetDate.Value.RemoveSeconds() > DateTime.Now.RemoveSeconds())
                {
                    fActGetTime.State = FieldValidStates.Error;
                    fActGetTime.ErrorDesription = "должно быть меньше или равно текущему времени";
                }
                #endregion
            }

            var txtFuelCount = fields["txtFuelCount"];
            // Each Enabled option makes its value field required. An option sent without a value
            // throws on .Value.
            txtFuelCount.IsRequired = fields["txtFuelCountEnabled"].BoolValue.Value;
            var ddlBodyState = fields["ddlBodyState"];
            ddlBodyState.IsRequired = fields["ddlBodyStateEnabled"].BoolValue.Value;
            var ddlSalonState = fields["ddlSalonState"];
            ddlSalonState.IsRequired = fields["ddlSalonStateEnabled"].BoolValue.Value;
            var ddlTruncState = fields["ddlTruncState"];
            ddlTruncState.IsRequired = fields["ddlTruncStateEnabled"].BoolValue.Value;
            var cbNewDamage = fields["cbNewDamage"];
            cbNewDamage.IsRequired = fields["cbNewDamageEnabled"].BoolValue.Value;

            var infoExpectedClientAction = fields["infoExpectedClientAction"];
            // The expected action is required only when something other than an empty string or
            // the literal "null" was sent, so its deserialization check applies only to a real
            // payload.
            infoExpectedClientAction.IsRequired = !String.IsNullOrEmpty(infoExpectedClientAction.Value) &&
                                                  infoExpectedClientAction.Value != "null";
            
            
            
            ActTypes actType;
            DtoUtils.TryParseEnum<ActTypes>(fields["ActType"].IntValue.Value, out actType);
            // Return acts are checked against the handover act. Both handover values become
            // required, and each comparison runs only when both of its fields passed their own
            // checks. Example: a handover mileage of 12000 with a current mileage of 11950 marks
            // txtMilliage as an error, while 12000 or more passes. In the same way, the inspection
            // date may not be earlier than the handover date.
            if (actType == ActTypes.In)
            {
                #region проверка фактической даты осмотра и осмотра из акта передачи на то, что она больше осмотра из акта в
                var fActGetTime = fields["dateClientDate"];
                var fFInactDate = fields["actOutClientTime"];

                fFInactDate.IsRequired = true;

                if (fActGetTime.State == FieldValidStates.Success &&
                    fFInactDate.State == FieldValidStates.Success)
                {
                    if (fActGetTime.DateTimeValue < fFInactDate.DateTimeValue)
                    {
                        fActGetTime.State = FieldValidStates.Error;
                        fActGetTime.ErrorDesription = "не может быть меньше фактического времени в акте передачи";
                    }
                }
                #endregion

                #region проверка текущего пробега авто и пробега из акта передачи на то, что он больше пробега в акте передачи

                var fMilliage = fields["txtMilliage"];
                var fInactMilliage = fields["actOutMileage"];

                fInactMilliage.IsRequired = true;

                if (fMilliage.State == FieldValidStates.Success &&
                    fInactMilliage.State == FieldValidStates.Success)
                {
                    if (fMilliage.LongValue < fInactMilliage.LongValue)
                    {
                        fMilliage.State = FieldValidStates.Error;
                        fMilliage.ErrorDesription = "не может быть меньше пробега в акте передачи";
                    }
                }

                #endregion
            }
        }
        /// <summary>
        /// Preparation acts only check that the inspection date is not later than now, compared at
        /// the same precision as for act saves.
        /// </summary>
        private void ComplexValidationSavePrepareAct(Dictionary<string, FieldValidResult> fields)
        {
            #region проверка фактической даты осмотра на то, что она меньше либо равна текущему времени
            var fActGetTime = fields["dateFactDate"];
            var actGetDate = fActGetTime.DateTimeValue;
            if (actGetDate.Value.RemoveSeconds() > DateTime.Now.RemoveSeconds())
            {
                fActGetTime.State = FieldValidStates.Error;
                fActGetTime.ErrorDesription = "должно быть меньше или равно текущему времени";
            }
            #endregion
        }
        #endregion

        #endregion        
    }
}
