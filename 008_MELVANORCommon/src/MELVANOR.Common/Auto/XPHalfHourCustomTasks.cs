/*
 * Runs a half-hourly maintenance pass over vehicles, their tracking beacons, rental contracts and
 * speeding violation records. Run executes six steps one after another on thread-pool threads.
 * First it refreshes beacon states and per-vehicle beacon totals, then classifies beacon positions
 * against each contract's permitted territory. Next it attaches violation records to vehicles,
 * then to contracts and clients, which recalculates driving ratings and may create fines. Finally
 * it warns and stops engines for overdue contracts and restarts stopped engines once allowed. Each
 * step catches and logs its own errors, and LastLaunchTime, set when Run starts, gates NeedRun to
 * one run per 30 minutes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Device.Location;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using A2.Libs;
using Atis.Aquilon2.Core;
using Atis.KORM;
using Newtonsoft.Json;
using XL.Base;
using XL.Base.Auto;
using XL.Base.Clients;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.CoreLink;
using XL.Base.Common.OldTasks;
using XL.Base.Common.Transactions;
using XL.Base.Common.Utils;
using XL.Base.Common.Utils.Exceptions;
using XL.Base.Common.Utils.Json;
using XL.Base.Dogovors;
using XL.Base.Geovisor;
using XL.Base.Geovisor.Kenejda;
using XL.Base.Modules.Configs.TpsEvents;
using XL.Base.Notifications;
using XL.Base.Observers;
using XL.Base.PaymentCategories;
using XL.Base.Smses;
using XL.Base.UserLogs;
using XL.Base.Utils;
using XL.Services.DaData;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Fines;
using ITask = XL.Base.Common.Utils.TaskManagment.ITask;
using TaskFilter = A2.Libs.Services.Tasks.TaskFilter;
using TaskStates = A2.Libs.Services.Tasks.TaskStates;
using ObserversConfig = XL.Base.Observers.Config;
using GeovisorConfig = XL.Base.Geovisor.Config;

namespace MELVANOR.Common.Auto
{
    /// <summary>
    /// Scheduled task; CanRun is fixed to true, so NeedRun depends only on how long ago Run last
    /// started.
    /// </summary>
    public class XPHalfHourCustomTasks : ITask
    {
        /// <summary>
        /// Table key passed to Query to select vehicle records when looking for vehicles flagged as
        /// stopped.
        /// </summary>
        private const long VehiclesTableKey = 12L;
        /// <summary>
        /// Table key passed to Query for contract records, used both for the overdue-contract
        /// search and for matching violations to contracts.
        /// </summary>
        private const long ContractsTableKey = 16L;
        /// <summary>
        /// Field key on the contract table that holds the vehicle id; the contract search compares
        /// it with the violation's AutoId.
        /// </summary>
        private const long ContractVehicleFieldKey = 5L;

        /// <summary>
        /// Pairs a beacon (the inherited Observer) with the vehicle that owns it, so code that
        /// walks a flat list of beacons can still reach and save the owning vehicle.
        /// </summary>
        private class ObserverData : BaseObserverData
        {
            public XPAuto Auto { get; set; }
        }

        /// <summary>
        /// UTC start time of the last Run; null until the first run, which makes NeedRun return
        /// true.
        /// </summary>
        protected DateTime? LastLaunchTime { get; set; }

        /// <summary>
        /// The steps are awaited in sequence, so each one finishes before the next starts and later
        /// steps see what earlier ones saved.
        /// </summary>
        public async Task Run(CancellationToken ct)
        {
            // Set before any step runs, so NeedRun measures the 30 minutes from the start of the
            // previous run rather than from its end.
            LastLaunchTime = DateTime.UtcNow;
            // Beacon data is refreshed and saved first; the location, stop and restart steps
            // reload vehicles from the factory and read the beacon states saved here.
            await Task.Run(() =>
            {
                ProcessObservers();
            });
            await Task.Run(() =>
            {
                CheckObserversLocation();
            });
            // Привязка сущности из праваонрушений геовизора к авто
            await Task.Run(() =>
            {
                // Must run before the contract binding step, because that step only picks
                // violations that already have a vehicle and searches contracts by that vehicle
                // id.
                BindKenejdaServiceDataWithAuto();
            });
            // Привязка сущности из праваонрушений геовизора к договору и клиенту
            await Task.Run(() =>
            {
                // Each violation bound here also triggers SetClientRait, which recalculates the
                // client's rating and may create a fine.
                BindKenejdaServiceDataWithContractAndClient();
            });
            await Task.Run(() =>
            {
                // Runs before the restart step; a vehicle stopped here still has an overdue
                // handed-over contract, so the restart step leaves it stopped.
                CheckContractsForAutoDisable();
            });
            await Task.Run(() =>
            {
                // Vehicles whose contract was closed, changed state or extended since they were
                // stopped are started again here.
                UnlockAutoAfterDisable();
            });
        }

        /// <summary>
        /// Restarts engines of vehicles flagged AutoIsAlreadyDisabled when their contract no longer
        /// requires the stop, sending Start to every active beacon of the fixed provider and
        /// clearing the flag once at least one Start succeeds.
        /// </summary>
        public void UnlockAutoAfterDisable()
        {
            Exception taskError;
            // The outer catch covers the query; failures for single vehicles are caught and logged
            // inside the loop so the rest are still processed.
            ExceptionsEater.TryCallDefault(() =>
            {
                // Selects only vehicles whose stored AutoIsAlreadyDisabled flag is true.
                Query queryAutos = new Query(BaseInfo.ConfigSettings.DefaultLanguage,
                    VehiclesTableKey);
                queryAutos.Condition("AutoIsAlreadyDisabled", true);
                //Выбираем автомобили, которые были отключены
                IEnumerable<XPAuto> autos = new VehicleItemsFactory().GetByFilter(queryAutos).Select(x => x as XPAuto);
                foreach (XPAuto auto in autos)
                {
                    Exception autoError;
                    // Each vehicle is handled in its own catch block, so an exception for one
                    // vehicle is logged and the loop moves on.
                    ExceptionsEater.TryCallDefault(() =>
                    {
                    // Start is allowed when the vehicle has no current contract, when the contract
                    // is in any state other than TransferToClient, or when it is still handed over
                    // but its end time is in the future. Example: contract handed over with
                    // DateTimeTo tomorrow, start allowed; DateTimeTo yesterday, vehicle stays
                    // stopped.
                    bool allowToStartAuto = false;
                    BaseXPContract contract = null;
                    if (auto.CurrentDogovorId > 0)
                    {
                        contract = new ContractItemsFactory().GetById(auto.CurrentDogovorId) as BaseXPContract;
                        if (contract.ProkatContractStateSt ==
                            XPContractStates.TransferToClient)
                        {
                            // Uses local DateTime.Now, the same clock CheckContractsForAutoDisable
                            // uses when deciding to stop the vehicle.
                            if (contract.DateTimeTo > DateTime.Now)
                            {
                                allowToStartAuto = true;
                            }
                        }
                        else
                        {
                            allowToStartAuto = true;
                        }
                    }
                    else
                    {
                        allowToStartAuto = true;
                    }

                    if (allowToStartAuto)
                    {
                        // Only beacons with a known state that is On and whose Provider equals the
                        // fixed provider literal can take the Start command; the query is lazy and
                        // is evaluated again by Count and by the loop.
                        IEnumerable<ObserverItem> observerItems = auto.Observers
                            .Where(x => x.OState != null &&
                                        x.OState.State == ObserverHealthStates.On &&
                                        x.Provider == "Автофон");
                        // With no usable beacon the vehicle is only logged; the loop below does
                        // nothing, the flag stays set and the vehicle is tried again on the next
                        // run.
                        if (observerItems.Count() == 0)
                        {
                            UserLogManager.Instance.AddErrorLog(
                                "XPHalfHourCustomTasks:UnlocAutoAfterDisable",
                                "в авто не обнаружено ни одного маяка доступного для операции запуска авто",
                                $"авто: {auto.TitleSt}");
                        }
                        
                        // Despite its name, this marks that at least one Start command completed
                        // without an exception.
                        bool blockedObserverFound = false;
                        foreach (ObserverItem observerItem in observerItems)
                        {
                            IObserverProvider provider =
                                ObserversConfig.GetProviderByKey(observerItem.OState.ProviderKey);
                            if (provider != null)
                            {
                                try
                                {
                                    // contract is null when the vehicle has no current contract,
                                    // so -1 is sent for filial and client and null for the client
                                    // name.
                                    provider.Start(observerItem.ExternalID, observerItem,
                                        contract?.FilialId ?? -1,
                                        contract?.ClientId ?? -1, contract?.ClientFIO);
                                    UserLogManager.Instance.AddMessageLog(
                                        "XPHalfHourCustomTasks:UnlocAutoAfterDisable",
                                        UserActionType.Something,
                                        "комманда СТАРТ успешна",
                                        $"авто: {auto.TitleSt}, маяк: {observerItem.ExternalID}, статус маяка: {(observerItem.OState != null ? (JsonConvert.SerializeObject(observerItem.OState)) : ("")) }");
                                    // Set only after Start returned and the success was logged.
                                    blockedObserverFound = true;
                                }
                                catch (Exception blockingEx)
                                {
                                    // A failing beacon is logged and the remaining beacons are
                                    // still tried.
                                    UserLogManager.Instance.AddErrorLog(
                                        "XPHalfHourCustomTasks:UnlocAutoAfterDisable",
                                        $"ошибка выполнения команды СТАРТ маяка",
                                        $"авто: {auto.TitleSt}, маяк: {observerItem.ExternalID}, ошибка: {blockingEx.Message}, статус маяка: {(observerItem.OState != null ? (JsonConvert.SerializeObject(observerItem.OState)) : (""))}");
                                }
                            }
                            else
                            {
                                // A beacon whose ProviderKey resolves to no provider is skipped
                                // with an error log.
                                UserLogManager.Instance.AddErrorLog(
                                    "XPHalfHourCustomTasks:UnlocAutoAfterDisable",
                                    "не удалось получить провайдера для маяка (2)",
                                    $"авто: {auto.TitleSt}, маяк: {observerItem.ExternalID}, статус маяка: {(observerItem.OState != null ? (JsonConvert.SerializeObject(observerItem.OState)) : (""))}");
                            }
                        }

                        // The stored flag is cleared only when some Start succeeded; otherwise the
                        // vehicle remains flagged and is retried next run.
                        if (blockedObserverFound)
                        {
                            // The vehicle is reloaded inside the transaction so only the flag is
                            // changed on the current stored record, not on the copy loaded at the
                            // start of the step.
                            TransactionHelper.InTransaction((t) =>
                            {
                                AutoInfo autoForUpdate =
                                    new VehicleItemsFactory().GetById(auto.ItemID, t) as
                                        AutoInfo;
                                (autoForUpdate as XPAuto).AutoIsAlreadyDisabled = false;
                                // A failed save throws, so the error reaches the per-vehicle catch
                                // and is logged.
                                if (!autoForUpdate.Update(t))
                                {
                                    throw new Exception(
                                        $"ошибка сохранения признака заглушенного авто в авто (2): {auto.ItemID}");
                                }
                            });
                        }
                    }
                    }, out autoError);
                    // Logs the per-vehicle error and continues with the next vehicle.
                    if (autoError != null)
                        UserLogManager.Instance.AddErrorLog("XPHalfHourCustomTasks:UnlocAutoAfterDisable", autoError);
                }
            }, out taskError);
            // Only errors outside the per-vehicle blocks, such as the initial query, arrive here.
            if (taskError != null)
            {
                UserLogManager.Instance.AddErrorLog("XPHalfHourCustomTasks:UnlocAutoAfterDisable", taskError);
            }
        }

        /// <summary>
        /// Handles contracts still handed over to the client with automatic disable on, once their
        /// end is more than an hour past. The first pass sends the client a warning SMS and stores
        /// its time in the contract. A pass at least an hour after that sends Stop to the vehicle's
        /// active beacons and sets AutoIsAlreadyDisabled.
        /// </summary>
        public void CheckContractsForAutoDisable()
        {
            Exception taskError;
            ExceptionsEater.TryCallDefault(() =>
            {
                // The whole step is off unless the config value is exactly the string "1".
                if (Config.EnableVehicleAutomaticBlock != "1")
                {
                    return;
                }

                // One timestamp is used for every comparison and is also the value saved as the
                // SMS time.
                DateTime dtEndCheck = DateTime.Now;
                // Works only from 10:00 to 19:59 local time: hour 9 or hour 20 returns, hour 19
                // still runs. Example: 09:45 skipped, 19:30 processed.
                if (dtEndCheck.Hour < 10 || dtEndCheck.Hour > 19)
                {
                    return;
                }

                Query query = new Query(BaseInfo.ConfigSettings.DefaultLanguage,
                    ContractsTableKey);
                // Only contracts in the handed-over state with AutomaticVehicleDisable set are
                // checked.
                query.Condition("contractCustomState", XPContractStates.TransferToClient);
                query.Condition("AutomaticVehicleDisable", true);
                IEnumerable<BaseDogovor> contracts =
                    new ContractItemsFactory().GetByFilter(query);
                foreach (BaseDogovor contract in contracts)
                {
                    Exception outerError = null;
                    // Each contract has its own catch block, so one failure is logged with the
                    // contract number and the rest continue.
                    ExceptionsEater.TryCallDefault(() =>
                    {
                        BaseXPContract contractForCheck = contract as BaseXPContract;
                        long autoId = contractForCheck.AutoId;
                        // The contract must have ended more than an hour before this run. Example:
                        // run at 14:00, DateTimeTo 12:30 is before 13:00 and proceeds; DateTimeTo
                        // 13:30 is skipped.
                        if (contractForCheck.DateTimeTo < dtEndCheck.AddHours(-1))
                        {
                            XPAuto auto =
                                new VehicleItemsFactory().GetById(autoId) as
                                    XPAuto;
                            // Vehicles without beacons cannot be stopped, so they get neither SMS
                            // nor stop.
                            if (auto.Observers == null)
                            {
                                return;
                            }

                            if (auto.Observers.Count == 0)
                            {
                                return;
                            }

                            // An already stopped vehicle gets no new SMS and no repeated Stop.
                            if (auto.AutoIsAlreadyDisabled)
                            {
                                return;
                            }

                            // Becomes true only when the SMS is at least an hour old, or when
                            // saving a freshly sent SMS time fails.
                            bool beginAutoDisable = false;
                            // An SMS time older than one day, including an unset one, starts a new
                            // warning. Example: SMS stored at 19:30, next run at 10:00: 19:30
                            // yesterday is not before 10:00 the day before, so the else branch
                            // applies and the stop begins.
                            if (contract.AutomaticVehicleDisableSMSTime <
                                dtEndCheck.AddDays(-1))
                            {
                                // The client is needed for the fallback phone and for the owner
                                // fields of a new SMS task.
                                ClientInfo client =
                                    new ClientItemsFactory().GetById(contract.ClientId);
                                // The contract's inform phone is preferred; the client's
                                // notification number is used when it is empty.
                                string phone = contract.InformPhoneNumber;
                                if (String.IsNullOrEmpty(phone))
                                {
                                    phone = client.Phones.NotificationClearingNumber;
                                }

                                // Without any phone the contract is left alone entirely, so no
                                // stop happens until a phone is available.
                                if (String.IsNullOrEmpty(phone))
                                {
                                    return;
                                }

                                // Built once so the same exact text can be matched against SMS
                                // tasks already completed today.
                                string smsText =
                                    $"В связи с образовавшейся задолженностью по договору номер {contract.StringNumber} автомобиль будет заглушен  через 60 минут. Просим вас припарковать автомобиль во избежании аварийной ситуации.";

                                TransactionHelper.InTransaction((t) =>
                                {
                                    SmsTask smsTask = null;
                                    // Looks for today's completed SMS tasks to this phone with
                                    // identical text, newest first; a null result from GetTasks is
                                    // turned into an empty list below.
                                    List<SmsTask> sendedSmses = new SmsTaskItemsFactory()
                                        .GetTasks(DateTime.Now.Date, DateTime.Now.Date, null,
                                            phone, SmsTaskTypes.Task,
                                            new List<TaskStates>() { TaskStates.Done })
                                        ?.Where((s) => s.Message == smsText)
                                        .OrderByDescending((s) => s.CreationTime).ToList();
                                    if (sendedSmses == null)
                                    {
                                        sendedSmses = new List<SmsTask>();
                                    }

                                    // If such a task exists the newest one is taken and SendSms is
                                    // still called on it; otherwise a new task is created inside
                                    // the same transaction.
                                    if (sendedSmses.Count() > 0)
                                    {
                                        smsTask = sendedSmses.First();
                                    }
                                    else
                                    {
                                        smsTask = new SmsTaskItemsFactory().AddTask(-1L,
                                            "system", contract.FilialId,
                                            contract.FilialId, contract.CompanyId, phone,
                                            smsText, client.ID, client.DisplayShortName,
                                            contract.ItemID, SmsTaskTypes.Task, -1,
                                            t, true, DateTime2.MinSystemDate);
                                    }

                                    if (smsTask != null)
                                    {
                                        // Only a successful send updates the task and writes the
                                        // SMS time into the contract.
                                        if (smsTask.SendSms(t))
                                        {
                                            UserLogManager.Instance.AddMessageLog(
                                                "XPHalfHourCustomTasks:CheckContractsForAutoDisable",
                                                UserActionType.Something,
                                                $"смс клиенту отправлено: {phone}",
                                                $"договор: {contract.StringNumber}, клиент: {contract.ClientFIO}, авто: {auto.TitleSt}");
                                            // A failure to store the task's status is logged but
                                            // does not stop the SMS time from being written.
                                            try
                                            {
                                                new SmsTaskItemsFactory().Modify(smsTask, t);
                                            }
                                            catch (Exception factorySmsTaskEx)
                                            {
                                                UserLogManager.Instance.AddErrorLog(
                                                    "XPHalfHourCustomTasks:CheckContractsForAutoDisable",
                                                    $"ошибка обновления статуса объекта смс: {phone}",
                                                    $"договор: {contract.StringNumber}, клиент: {contract.ClientFIO}, авто: {auto.TitleSt}, ошибка: {factorySmsTaskEx.Message}");
                                            }

                                            // Записываем в договор время отправки смс
                                            BaseDogovor contractForWrite =
                                                new ContractItemsFactory().GetById(
                                                    contract.ID, t);
                                            // Stores this run's timestamp, which the else branch
                                            // later compares with now minus one hour.
                                            contractForWrite
                                                    .AutomaticVehicleDisableSMSTime =
                                                dtEndCheck;
                                            // If the SMS time cannot be saved, beginAutoDisable is
                                            // set so the stop commands go out in this same run
                                            // without waiting for the hour.
                                            if (!contractForWrite.DBItem.Update(t))
                                            {
                                                beginAutoDisable = true;
                                                UserLogManager.Instance.AddErrorLog(
                                                    "XPHalfHourCustomTasks:CheckContractsForAutoDisable",
                                                    $"ошибка фиксации в договоре даты отправки смс",
                                                    $"договор: {contract.StringNumber}, клиент: {contract.ClientFIO}, авто: {auto.TitleSt}");
                                            }
                                        }
                                        else
                                        {
                                            // On a failed send the SMS time is not written, so the
                                            // next run in working hours tries the warning again.
                                            UserLogManager.Instance.AddErrorLog(
                                                "XPHalfHourCustomTasks:CheckContractsForAutoDisable",
                                                $"ошибка отправки смс: {phone}",
                                                $"договор: {contract.StringNumber}, клиент: {contract.ClientFIO}, авто: {auto.TitleSt}, ошибка: {smsTask.SmsSendError}");
                                        }
                                    }
                                    else
                                    {
                                        UserLogManager.Instance.AddErrorLog(
                                            "XPHalfHourCustomTasks:CheckContractsForAutoDisable",
                                            $"ошибка формироания смс: {phone}",
                                            $"договор: {contract.StringNumber}, клиент: {contract.ClientFIO}, авто: {auto.TitleSt}");
                                    }
                                });
                            }
                            else if (
                                contract.AutomaticVehicleDisableSMSTime >
                                DateTime2.MinSystemDate
                                && contract.AutomaticVehicleDisableSMSTime <
                                dtEndCheck.AddHours(-1))
                            {
                                beginAutoDisable = true;
                            }

                            // Warning just sent, or still inside the hour: nothing more this run.
                            if (!beginAutoDisable)
                            {
                                return;
                            }

                            UserLogManager.Instance.AddMessageLog(
                                "XPHalfHourCustomTasks:CheckContractsForAutoDisable",
                                UserActionType.Something,
                                "система готова для глушения",
                                $"договор: {contract.StringNumber}, клиент: {contract.ClientFIO}, авто: {auto.TitleSt}");
                            bool blockedObserverFound = false;
                            // Same beacon filter as the restart step: known state, On, and the
                            // fixed provider literal.
                            IEnumerable<ObserverItem> observerItems = auto.Observers
                                .Where(x => x.OState != null &&
                                            x.OState.State == ObserverHealthStates.On &&
                                            x.Provider == "Автофон");
                            // Without a usable beacon nothing can be stopped; the flag stays false
                            // and the stop is retried on later runs.
                            if (observerItems.Count() == 0)
                            {
                                UserLogManager.Instance.AddErrorLog(
                                    "XPHalfHourCustomTasks:CheckContractsForAutoDisable",
                                    "в авто не обнаружено ни одного маяка доступного для операции глушения или запуска авто",
                                    $"договор: {contract.StringNumber}, клиент: {contract.ClientFIO}, авто: {auto.TitleSt}");
                            }

                            foreach (ObserverItem observerItem in observerItems)
                            {
                                IObserverProvider provider =
                                    ObserversConfig.GetProviderByKey(observerItem.OState.ProviderKey);
                                if (provider != null)
                                {
                                    try
                                    {
                                        // contract is non-null here, so real filial and client ids
                                        // are passed with the Stop command.
                                        provider.Stop(observerItem.ExternalID, observerItem,
                                            contract.FilialId, contract.ClientId,
                                            contract.ClientFIO);
                                        UserLogManager.Instance.AddMessageLog(
                                            "XPHalfHourCustomTasks:CheckContractsForAutoDisable",
                                            UserActionType.Something,
                                            "комманда СТОП успешна",
                                            $"договор: {contract.StringNumber}, клиент: {contract.ClientFIO}, авто: {auto.TitleSt}, маяк: {observerItem.ExternalID}, статус маяка: {(observerItem.OState != null ? (JsonConvert.SerializeObject(observerItem.OState)) : (""))}");
                                        // Marks that at least one beacon accepted Stop without
                                        // throwing.
                                        blockedObserverFound = true;
                                    }
                                    catch (Exception blockingEx)
                                    {
                                        UserLogManager.Instance.AddErrorLog(
                                            "XPHalfHourCustomTasks:CheckContractsForAutoDisable",
                                            $"ошибка выполнения команды СТОП маяка",
                                            $"договор: {contract.StringNumber}, клиент: {contract.ClientFIO}, авто: {auto.TitleSt}, маяк: {observerItem.ExternalID}, ошибка: {blockingEx.Message}, статус маяка: {(observerItem.OState != null ? (JsonConvert.SerializeObject(observerItem.OState)) : (""))}");
                                    }
                                }
                                else
                                {
                                    UserLogManager.Instance.AddErrorLog(
                                        "XPHalfHourCustomTasks:CheckContractsForAutoDisable",
                                        "не удалось получить провайдера для маяка",
                                        $"договор: {contract.StringNumber}, клиент: {contract.ClientFIO}, авто: {auto.TitleSt}, маяк: {observerItem.ExternalID}, статус маяка: {(observerItem.OState != null ? (JsonConvert.SerializeObject(observerItem.OState)) : (""))}");
                                }
                            }

                            // The flag is stored only after some Stop succeeded; until then the
                            // stored SMS time sends later runs straight to the stop attempt.
                            if (blockedObserverFound)
                            {
                                TransactionHelper.InTransaction((t) =>
                                {
                                    // Reloaded by id inside the transaction so only the flag
                                    // changes on the current stored record.
                                    AutoInfo autoForUpdate =
                                        new VehicleItemsFactory().GetById(autoId, t) as
                                            AutoInfo;
                                    (autoForUpdate as XPAuto).AutoIsAlreadyDisabled = true;
                                    if (!autoForUpdate.Update(t))
                                    {
                                        throw new Exception(
                                            $"ошибка сохранения признака заглушенного авто в авто: {autoId}");
                                    }
                                });
                            }
                        }
                    }, out outerError);
                    // Logs the contract, the client and the stack trace, then continues with the
                    // next contract.
                    if (outerError != null)
                    {
                        UserLogManager.Instance.AddErrorLog(
                            "XPHalfHourCustomTasks:CheckContractsForAutoDisable",
                            $"ошибка обработки договора, договор: {contract.StringNumber}, клиент: {contract.ClientFIO}, ошибка: {outerError.Message}",
                            outerError.StackTrace);
                    }
                }
            }, out taskError);
            if (taskError != null)
            {
                UserLogManager.Instance.AddErrorLog("XPHalfHourCustomTasks:CheckContractsForAutoDisable",
                    taskError);
            }
        }

        /// <summary>
        /// Classifies each beacon of vehicles in the Client state that have a current contract as
        /// inside, outside or without data for the contract's permitted territory. It does this
        /// through a region lookup on the beacon's coordinates, then rolls the beacon results up
        /// into the vehicle's OutOfUsingTerritoryType. Every classified vehicle is then saved, and
        /// a notification goes out for vehicles that have just moved out of the territory.
        /// </summary>
        public void CheckObserversLocation()
        {
            Exception taskError;
            ExceptionsEater.TryCallDefault(() =>
            {
                // The region lookup needs both the token and the secret; without either the whole
                // step returns.
                if (String.IsNullOrEmpty(ObserversConfig.DadataToken) ||
                    String.IsNullOrEmpty(ObserversConfig.DadataSecret))
                {
                    return;
                }
                
                // Only vehicles in the Client state are filtered; the null, contract and beacon
                // checks are applied in memory after loading.
                var observeStates = new List<AutoStates?> { AutoStates.Client };
                Query query = XPAutoFactory.GetAutoFilter(null, "", observeStates);
                IEnumerable<XPAuto> autos = new VehicleItemsFactory().GetByFilter(query)
                    .Select(x => x as XPAuto).ToList()
                    .Where(a => a != null && a.CurrentDogovorId > 0 && a.Observers != null && a.Observers.Any());
                // Both dictionaries are keyed by ItemID so each vehicle is saved once and notified
                // once.
                Dictionary<long, XPAuto> listAutosForUpdate = new Dictionary<long, XPAuto>();
                Dictionary<long, XPAuto> listAutosForNotify = new Dictionary<long, XPAuto>();
                foreach (XPAuto auto in autos)
                {
                    // A vehicle whose current contract cannot be loaded as BaseXPContract is
                    // skipped and not saved.
                    BaseXPContract contract =
                        new ContractItemsFactory().GetById(auto.CurrentDogovorId) as BaseXPContract;
                    if (contract != null)
                    {
                        foreach (ObserverItem observerAuto in auto.Observers)
                        {
                            // Every beacon gets a location object before any branch, so the
                            // grouping below can read ObserverLocationUsingTerritory on all of
                            // them.
                            if (observerAuto.ObserverLocation == null)
                            {
                                observerAuto.ObserverLocation = new ObserverLocation();
                            }

                            // A beacon with no state at all is reset to Unknown.
                            if (observerAuto.OState == null)
                            {
                                observerAuto.ObserverLocation.ObserverLocationUsingTerritory = ObserverLocationUsingTerritory.Unknown;
                            }
                            else if (observerAuto.OState != null && observerAuto.OState.State != ObserverHealthStates.On)
                            {
                                if (observerAuto.ObserverLocation.ObserverLocationUsingTerritory ==
                                    ObserverLocationUsingTerritory.UnknownInTerritory)
                                {
                                    observerAuto.ObserverLocation.ObserverLocationUsingTerritory = ObserverLocationUsingTerritory.NoDataInTerritory;
                                }
                                else if (observerAuto.ObserverLocation.ObserverLocationUsingTerritory ==
                                         ObserverLocationUsingTerritory.UnknownOutOfTerritory)
                                {
                                    observerAuto.ObserverLocation.ObserverLocationUsingTerritory =
                                        ObserverLocationUsingTerritory.NoDataOutOfTerritory;
                                }
                            }
                            else
                            {
                                // Skips the lookup and keeps the previous classification while the
                                // beacon is within 10,000 metres of the last looked-up position
                                // and the last check is under 3 hours old. Example: moved 4 km,
                                // checked 1 h ago, skipped; moved 12 km, or 3 h passed, looked up
                                // again.
                                if (GetDistanceForObserver(observerAuto) < 10000 &&
                                    (DateTime.Now.ToUniversalTime() -
                                     observerAuto.ObserverLocation.LastTimeCheckLocation)
                                    .TotalHours < 3)
                                {
                                    continue;
                                }

                                // Returns the region code for the current coordinates and reports
                                // any failure through the error string rather than an exception.
                                Int64 codeOkato = Api.GetRegionByLocation(
                                    observerAuto.OState.Latitude,
                                    observerAuto.OState.Longitude, out string error,
                                    ObserversConfig.DadataToken, ObserversConfig.DadataSecret);

                                // On a lookup error the beacon is marked as having no data on its
                                // last known side, or Unknown if there was none.
                                if (!String.IsNullOrEmpty(error))
                                {
                                    UserLogManager.Instance.AddErrorLog(
                                        "XPHalfHourCustomTasks:CheckObserversLocation",
                                        new Exception(error));
                                    if (observerAuto.ObserverLocation
                                            .ObserverLocationUsingTerritory ==
                                        ObserverLocationUsingTerritory.UnknownInTerritory)
                                    {
                                        observerAuto.ObserverLocation.ObserverLocationUsingTerritory = ObserverLocationUsingTerritory.NoDataInTerritory;
                                    }
                                    else if (observerAuto.ObserverLocation
                                                 .ObserverLocationUsingTerritory ==
                                             ObserverLocationUsingTerritory.UnknownOutOfTerritory)
                                    {
                                        observerAuto.ObserverLocation.ObserverLocationUsingTerritory =
                                            ObserverLocationUsingTerritory.NoDataOutOfTerritory;
                                    }
                                    else
                                    {
                                        observerAuto.ObserverLocation.ObserverLocationUsingTerritory =
                                            ObserverLocationUsingTerritory.Unknown;
                                    }

                                    // The check time is updated but the stored coordinates are
                                    // not, so the next lookup waits 3 hours unless the beacon
                                    // moves 10 km from the last looked-up point.
                                    observerAuto.ObserverLocation.LastTimeCheckLocation =
                                        DateTime.Now.ToUniversalTime();
                                }
                                else
                                {
                                    // The looked-up coordinates become the reference point for the
                                    // 10 km distance check on later runs.
                                    observerAuto.ObserverLocation.PreviousLatitude =
                                        observerAuto.OState.Latitude;
                                    observerAuto.ObserverLocation.PreviousLongitude =
                                        observerAuto.OState.Longitude;
                                    observerAuto.ObserverLocation.LastTimeCheckLocation =
                                        DateTime.Now.ToUniversalTime();
                                    observerAuto.ObserverLocation.CurrentCodeOkato = codeOkato;
                                    // The beacon is inside the territory when the contract's list
                                    // of permitted region codes contains the looked-up code.
                                    if (contract.UsingTerritoryOkato
                                        .Contains(observerAuto.ObserverLocation.CurrentCodeOkato))
                                    {
                                        observerAuto.ObserverLocation
                                                .ObserverLocationUsingTerritory =
                                            ObserverLocationUsingTerritory.UnknownInTerritory;
                                    }
                                    else
                                    {
                                        observerAuto.ObserverLocation
                                                .ObserverLocationUsingTerritory =
                                            ObserverLocationUsingTerritory.UnknownOutOfTerritory;
                                    }
                                }
                            }
                        }

                        // Groups the beacons by classification so the vehicle value can be chosen
                        // by priority below.
                        List<IGrouping<ObserverLocationUsingTerritory, ObserverLocationUsingTerritory>>
                            groups = auto.Observers
                                .Select((x) => x.ObserverLocation
                                    .ObserverLocationUsingTerritory)
                                .GroupBy((x) => x).ToList(); 
                        // Priority order: any beacon outside wins, then inside, then
                        // no-data-outside, then no-data-inside, then Unknown; localChange stops
                        // lower priorities once one matched. Example: beacons NoDataInTerritory
                        // and UnknownOutOfTerritory give the vehicle UnknownOutOfTerritory.
                        bool localChange = false;
                        if (groups.Count(x =>
                                x.Key == ObserverLocationUsingTerritory.UnknownOutOfTerritory) >
                            0)
                        {
                            // A notification is queued only on a transition into outside from
                            // inside, no-data-inside or Unknown; a vehicle already outside or
                            // NoDataOutOfTerritory is not notified again.
                            if (auto.OutOfUsingTerritoryType ==
                                ObserverLocationUsingTerritory.UnknownInTerritory || 
                                auto.OutOfUsingTerritoryType ==
                                ObserverLocationUsingTerritory.NoDataInTerritory || 
                                auto.OutOfUsingTerritoryType ==
                                ObserverLocationUsingTerritory.Unknown)
                            {
                                AddAuoToDictionaryForOperation(ref listAutosForNotify, auto);
                            }

                            auto.OutOfUsingTerritoryType =
                                ObserverLocationUsingTerritory.UnknownOutOfTerritory;
                            localChange = true;
                        }

                        if (groups.Count(x =>
                                x.Key == ObserverLocationUsingTerritory.UnknownInTerritory) > 0 &&
                            !localChange)
                        {
                            auto.OutOfUsingTerritoryType =
                                ObserverLocationUsingTerritory.UnknownInTerritory;
                            localChange = true;
                        }

                        if (groups.Count(x => x.Key == ObserverLocationUsingTerritory.NoDataOutOfTerritory) > 0 &&
                            !localChange)
                        {
                            auto.OutOfUsingTerritoryType =
                                ObserverLocationUsingTerritory.NoDataOutOfTerritory;
                            localChange = true;
                        }

                        if (groups.Count(x => x.Key == ObserverLocationUsingTerritory.NoDataInTerritory) >
                            0 && !localChange)
                        {
                            auto.OutOfUsingTerritoryType =
                                ObserverLocationUsingTerritory.NoDataInTerritory;
                            localChange = true;
                        }

                        if (groups.Count(x => x.Key == ObserverLocationUsingTerritory.Unknown) > 0 &&
                            !localChange)
                        {
                            auto.OutOfUsingTerritoryType =
                                ObserverLocationUsingTerritory.Unknown;
                        }

                        // Every vehicle with a loaded contract is queued for saving, whether or
                        // not its classification changed.
                        AddAuoToDictionaryForOperation(ref listAutosForUpdate, auto);
                    }
                }
                
                // Saving happens only after all vehicles were classified, each in its own catch
                // block.
                foreach (var autoForUpdate in listAutosForUpdate.Values)
                {
                    ExceptionsEater.TryCallDefault(() =>
                    {
                        TransactionHelper.InTransaction((t) =>
                        {
                            // The vehicle is reloaded inside the transaction and only the beacon
                            // list and the territory type are copied onto it.
                            XPAuto autoForUpd =
                                new VehicleItemsFactory().GetById(autoForUpdate.ItemID, t) as
                                    XPAuto;
                            autoForUpd.Observers = autoForUpdate.Observers;
                            autoForUpd.OutOfUsingTerritoryType = autoForUpdate.OutOfUsingTerritoryType;
                            // A rejected update is logged as case 0; an exception from the
                            // transaction is logged as case 1 with only the vehicle id.
                            if (!autoForUpd.Update(t))
                            {
                                UserLogManager.Instance.AddErrorLog(
                                    "XPHalfHourCustomTasks:CheckObserversLocation",
                                    new Exception(
                                        $"Не удалось обновить автомобиль(0): {autoForUpd.ItemID}"));
                            }
                        });
                    }, out Exception updateError);
                    if (updateError != null)
                    {
                        UserLogManager.Instance.AddErrorLog(
                            "XPHalfHourCustomTasks:CheckObserversLocation",
                            new Exception(
                                $"Не удалось обновить автомобиль(1): {autoForUpdate.ItemID}"));
                    }
                }
                
                // Notifications are sent independently of whether the save of that vehicle
                // succeeded.
                foreach (var autoForNotification in listAutosForNotify.Values)
                {
                    ExceptionsEater.TryCallDefault(() =>
                    {
                        ClientInfo client =
                            new ClientItemsFactory().GetById(autoForNotification.CurrentClientId);
                        // Goes to the roles listed in the event config's ProcessorRoleIds, with
                        // the vehicle and its current client attached.
                        ClientSession.Instance.NotificationManager.UpdateEventNotification(null,
                            autoForNotification, client, $"Автомобиль {autoForNotification.BaseObjectName} номер {autoForNotification.BaseObjectCode1} выехал за пределы территории эксплуатации.",
                            null,
                            null,
                            TpsEventsConfig.Instance.ProcessorRoleIds.ToList(),
                            DateTime.UtcNow, NotificationEventTypes.OutOfUsingTerritory);
                    }, out Exception otificationError);
                    if (otificationError != null)
                    {
                        UserLogManager.Instance.AddErrorLog(
                            "XPHalfHourCustomTasks:CheckObserversLocation",
                            new Exception(
                                $"Не удалось отправить уведомление о нарушении границ территории эксплуатации для автомобиля: {autoForNotification.ItemID}"));
                    }
                }
            }, out taskError);
            if (taskError != null)
            {
                UserLogManager.Instance.AddErrorLog("XPHalfHourCustomTasks:CheckObserversLocation",
                    taskError);
            }
        }

        /// <summary>
        /// Returns the distance in metres, as GeoCoordinate.GetDistanceTo gives it, between the
        /// last looked-up coordinates and the beacon's current state coordinates. Missing previous
        /// coordinates count as 0,0, so a never-checked beacon is far away and triggers a lookup. A
        /// null beacon or state returns 0.
        /// </summary>
        private Double GetDistanceForObserver(ObserverItem observerAuto)
        {
            if (observerAuto != null && observerAuto.OState != null)
            {
                GeoCoordinate geoPrevious = new GeoCoordinate(
                    Convert.ToDouble(observerAuto.ObserverLocation?.PreviousLatitude ?? 0m),
                    Convert.ToDouble(observerAuto.ObserverLocation?.PreviousLongitude ?? 0m));
                GeoCoordinate geoCurrent = new GeoCoordinate(
                    Convert.ToDouble(observerAuto.OState.Latitude),
                    Convert.ToDouble(observerAuto.OState.Longitude));
                return geoPrevious.GetDistanceTo(geoCurrent);
            }

            return 0;
        }

        /// <summary>
        /// Adds the vehicle under its ItemID once; null arguments and repeated ids are ignored, so
        /// the first instance added is the one kept.
        /// </summary>
        private void AddAuoToDictionaryForOperation(ref Dictionary<long, XPAuto> listAutos, XPAuto auto)
        {
            if (listAutos != null && auto != null && !listAutos.ContainsKey(auto.ItemID))
            {
                listAutos.Add(auto.ItemID, auto);
            }
        }

        /// <summary>
        /// Runs only when at least one beacon provider config exists. It collects every beacon of
        /// vehicles in six working states and passes them to
        /// ObserverStateFactory.UpdateStateObservers. It then saves, once per vehicle, the beacon
        /// list and summary fields of each vehicle that has any beacon reporting ValuesChanged.
        /// </summary>
        public void ProcessObservers()
        {
            Exception outerError = null;
            ExceptionsEater.TryCallDefault(() =>
            {
                // A null or empty provider config list means there is nothing to poll, so the step
                // returns before logging its start.
                if (ObserversConfig.CurrentProviderConfigs == null)
                {
                    return;
                }

                if (ObserversConfig.CurrentProviderConfigs.Count == 0)
                {
                    return;
                }

                UserLogManager.Instance.AddMessageLog("XPHalfHourCustomTasks:ProcessObservers",
                    UserActionType.RunTask);

                // Vehicles in the Reserved state are not part of this list, unlike in the
                // violation binding step.
                List<AutoStates?> listAutoStates =
                    new List<AutoStates?>()
                    {
                        AutoStates.Client, AutoStates.Company, AutoStates.Defective,
                        AutoStates.Moving, AutoStates.Repairs, AutoStates.City
                    };
                Query queryAutos = XPAutoFactory.GetAutoFilter(null, "", listAutoStates);
                List<XPAuto>
                    autos = new VehicleItemsFactory().GetByFilter(queryAutos).Select(x =>
                        x as XPAuto).ToList();
                // Flattened to one entry per beacon, each carrying the vehicle it belongs to.
                List<ObserverData> observerItems = new List<ObserverData>();
                foreach (XPAuto auto in autos)
                {
                    foreach (ObserverItem observer in auto.Observers)
                    {
                        observerItems.Add(new ObserverData()
                            { Observer = observer, Auto = auto });
                    }
                }

                // The loop below reads ValuesChanged, StateChanged and State from the ObserverItem
                // objects in each vehicle's Observers list, which are the same objects placed in
                // observerItems.
                new ObserverStateFactory().UpdateStateObservers(ObserversConfig.CurrentProviderConfigs, observerItems);
                // Used as a set of vehicle ids already saved; a vehicle appears once per beacon in
                // observerItems, so without it a vehicle with three beacons would be saved three
                // times. Ids are added only after a successful save, so a failed vehicle is
                // retried for each of its remaining beacons.
                Dictionary<long, long> listAutosForUpdate = new Dictionary<long, long>();
                foreach (ObserverData toUpdateItem in observerItems)
                {
                    if (!listAutosForUpdate.ContainsKey(toUpdateItem.Auto.ItemID))
                    {
                        // Only vehicles where at least one beacon's state reports ValuesChanged
                        // are saved.
                        if (toUpdateItem.Auto.Observers?.Count(x =>
                                x.OState != null && x.OState.ValuesChanged) > 0)
                        {
                            ExceptionsEater.TryCallDefault(() =>
                            {

                                TransactionHelper.InTransaction((t) =>
                                {

                                    // The vehicle is reloaded inside the transaction and receives
                                    // the in-memory beacon list with its updated states.
                                    XPAuto autoForUpdate =
                                        new VehicleItemsFactory().GetById(toUpdateItem.Auto.ItemID,
                                            t) as XPAuto;
                                    autoForUpdate.Observers = toUpdateItem.Auto.Observers;
                                    // With no beacons the summary becomes NoObservers and all
                                    // three change times go back to the system minimum date.
                                    if (autoForUpdate.Observers.Count == 0)
                                    {
                                        autoForUpdate.ObserverTotalState =
                                            ObserverTotalStates.NoObservers;
                                        autoForUpdate.ObserverStateLastChangeTime =
                                            DateTime2.MinSystemDate;
                                        autoForUpdate.ObserverOnStateLastChangeTime =
                                            DateTime2.MinSystemDate;
                                        autoForUpdate.ObserverOffStateLastChangeTime =
                                            DateTime2.MinSystemDate;
                                    }
                                    else
                                    {
                                        // Beacons without a state are left out of every count
                                        // below.
                                        var states = autoForUpdate.Observers
                                            .Where(x => x.OState != null).Select(x => x.OState);
                                        // The general change time moves only when some beacon's
                                        // state changed; otherwise the stored time is kept.
                                        if (states.Count(x => x.StateChanged) > 0)
                                        {
                                            autoForUpdate.ObserverStateLastChangeTime =
                                                DateTime.Now.ToUniversalTime();
                                        }

                                        // Holds the current time only on a run where some beacon
                                        // changed to On; on any other save it is reset to the
                                        // system minimum date.
                                        if (states.Count(x => x.StateChanged &&
                                                              x.State == ObserverHealthStates
                                                                  .On) > 0)
                                        {
                                            autoForUpdate.ObserverOnStateLastChangeTime =
                                                DateTime.Now.ToUniversalTime();
                                        }
                                        else
                                        {
                                            autoForUpdate.ObserverOnStateLastChangeTime =
                                                DateTime2.MinSystemDate;
                                        }

                                        // Same rule as the On time, for beacons that changed to
                                        // Off.
                                        if (states.Count(x => x.StateChanged &&
                                                              x.State == ObserverHealthStates
                                                                  .Off) > 0)
                                        {
                                            autoForUpdate.ObserverOffStateLastChangeTime =
                                                DateTime.Now.ToUniversalTime();
                                        }
                                        else
                                        {
                                            autoForUpdate.ObserverOffStateLastChangeTime =
                                                DateTime2.MinSystemDate;
                                        }

                                        // Summary: all On gives ViewAll, all Off gives Off, all
                                        // Unknown gives Broken, any mix gives OnSome. Example: On,
                                        // On, Off gives OnSome with ObserverExistsOnState true.
                                        int countOnState = states.Count(x =>
                                            x.State == ObserverHealthStates.On);
                                        int countOffState = states.Count(x =>
                                            x.State == ObserverHealthStates.Off);
                                        int countUnknownState = states.Count(x =>
                                            x.State == ObserverHealthStates.Unknown);
                                        if (countOnState == states.Count())
                                        {
                                            autoForUpdate.ObserverTotalState =
                                                ObserverTotalStates.ViewAll;
                                        }
                                        else if (countOffState == states.Count())
                                        {
                                            autoForUpdate.ObserverTotalState =
                                                ObserverTotalStates.Off;
                                        }
                                        else if (countUnknownState == states.Count())
                                        {
                                            autoForUpdate.ObserverTotalState =
                                                ObserverTotalStates.Broken;
                                        }
                                        else
                                        {
                                            autoForUpdate.ObserverTotalState =
                                                ObserverTotalStates.OnSome;
                                        }

                                        autoForUpdate.ObserverExistsOnState =
                                            countOnState == 0 ? false : true;
                                    }

                                    // A rejected save throws, so the vehicle is reported through
                                    // the error path below and not marked as saved.
                                    if (!autoForUpdate.Update(t))
                                    {
                                        throw new Exception(
                                            $"ошибка сохранения автомобиля: {autoForUpdate.ItemID}");
                                    }
                                });
                                
                            }, out Exception error);
                            // Marks the vehicle as saved so its other beacons in observerItems
                            // skip it.
                            if (error == null)
                            {
                                listAutosForUpdate.Add(toUpdateItem.Auto.ItemID,
                                    toUpdateItem.Auto.ItemID);
                            }
                            else
                            {
                                // Logs only the error message for this vehicle and continues with
                                // the next entry.
                                UserLogManager.Instance.AddErrorLog(
                                    "XLCustomTasks:ProcessObservers", @"ошибка финального сохранения",
                                    error.Message);
                            }
                        }
                    }
                }
            }, out outerError);

            if (outerError != null)
            {
                UserLogManager.Instance.AddErrorLog("XPHalfHourCustomTasks:ProcessObservers",
                    outerError);
            }
        }

        /// <summary>
        /// Метод для связывания геолокационных данных с авто
        /// </summary>
        public void BindKenejdaServiceDataWithAuto()
        {
            // Gives every violation record not yet tied to a vehicle a point value from its speed
            // excess and zone. It then matches the record's monitoring id to a beacon of a vehicle
            // in a working or reserved state and saves the record with the vehicle id when found.
            Exception taskError;
            ExceptionsEater.TryCallDefault(() =>
            {
                    UserLogManager.Instance.AddMessageLog("XPHalfHourCustomTasks:BindKenejdaServiceDataWithAuto",
                        UserActionType.RunTask,
                        "Запуск метода биндинга авто к правонарушениям геовизора");
                var observeStates = new List<AutoStates?>
                    {AutoStates.Client, AutoStates.Company, AutoStates.Defective, AutoStates.Moving, AutoStates.Repairs, AutoStates.City, AutoStates.Reserved};
                Query query = XPAutoFactory.GetAutoFilter(null, "", observeStates);
                // Only vehicles that load as XPAuto and have at least one beacon take part in
                // matching.
                IEnumerable<XPAuto> autos = new VehicleItemsFactory().GetByFilter(query)
                    .Select(x => x as XPAuto).ToList()
                    .Where(a => a != null && a.Observers != null && a.Observers.Any());
                // проходимся по списку авто и заполняем данными ObservedData, т.к. там же будут находиться авто и маяк для сравнения с маяком из нарушения геовизора
                List<ObserverData> observerItems = new List<ObserverData>();
                foreach (var auto in autos)
                {
                    foreach (ObserverItem observer in auto.Observers)
                    {
                        // Beacons without an ExternalID are left out, so the Trim calls in the
                        // matching never see a null id.
                        if (!String.IsNullOrEmpty(observer.ExternalID))
                        {
                            var item = new ObserverData() {Auto = auto, Observer = observer};
                            observerItems.Add(item);
                        }
                    }
                }
                GeovisorFactory factoryGeovisor = new GeovisorFactory();
                var listItemsKenejda = factoryGeovisor.GetViolationsWithoutAuto(14); // время в днях для обработки правонарушений
                // получаем множители для расчета стоимости штрафов геовизора
                double multiplierUpTo20 = CommonTools.GetDouble(GeovisorConfig.MultiplierUpTo20, 0d);
                double multiplierUpTo40 = CommonTools.GetDouble(GeovisorConfig.MultiplierUpTo40, 0d);
                double multiplierUpTo60 = CommonTools.GetDouble(GeovisorConfig.MultiplierUpTo60, 0d);
                double multiplierFrom60 = CommonTools.GetDouble(GeovisorConfig.MultiplierFrom60, 0d);
                foreach (var itemKenejda in listItemsKenejda)
                {
                    // Bands by speed excess: up to 20 inclusive, up to 40, up to 60, above 60.
                    // Example: excess 35 with a configured up-to-40 multiplier of 1.5, in town,
                    // gives 3.0 points.
                    double multiplier = 0;
                    // расчет стоимости штрафов геовизора
                    if (itemKenejda.DifferenceSpeed <= 20)
                    {
                        multiplier = multiplierUpTo20;
                    }
                    else if (itemKenejda.DifferenceSpeed <= 40)
                    {
                        multiplier = multiplierUpTo40;
                    }
                    else if (itemKenejda.DifferenceSpeed <= 60)
                    {
                        multiplier = multiplierUpTo60;
                    }
                    else if (itemKenejda.DifferenceSpeed > 60)
                    {
                        multiplier = multiplierFrom60;
                    }

                    // если нарушение совершено в городе, то умножаем на множитель удвоения
                    itemKenejda.IsInCity =
                        itemKenejda.MaxLimitSpeed <= GeovisorConfig.MaxSpeedInCity;
                    if (itemKenejda.IsInCity)
                    {
                        multiplier *= 2;
                    }

                    // The points are stored on the record and later summed by SetClientRait for
                    // the client's rating.
                    itemKenejda.ClientPoint = Convert.ToDecimal(multiplier);
                    // биндинг авто
                    KenejdaJObject kenejdaJsonBody = itemKenejda.JsonBodyResponse.Deserialize<KenejdaJObject>(null);
                    ObserverData observerDataItem = null;
                    // For the source in the first case only the trimmed ExternalID is compared;
                    // any other source may also match on IMEI or SerialNumber. The first matching
                    // beacon in list order wins.
                    switch (kenejdaJsonBody.Monitoring)
                    {
                        // если источник автофона, то поле ExternalID в Neo содержит пробелы
                        case "autofon":
                            observerDataItem =
                                observerItems.FirstOrDefault(x =>
                                    x.Observer.ExternalID.Trim(' ') ==
                                    itemKenejda.MonitoringId);
                            break;
                        default:
                            observerDataItem =
                                observerItems.FirstOrDefault(x =>
                                    x.Observer.ExternalID.Trim(' ') == itemKenejda.MonitoringId ||
                                    x.Observer.IMEI == itemKenejda.MonitoringId ||
                                    x.Observer.SerialNumber == itemKenejda.MonitoringId);
                            break;
                    }

                    // With no matching beacon the vehicle fields stay as they were, but the record
                    // is still saved below with its points, title and IsSetBinding.
                    if (observerDataItem != null)
                    {
                        itemKenejda.AutoId = observerDataItem.Auto.ItemID;
                        itemKenejda.AutoTitle = observerDataItem.Auto.BaseObjectName;
                    }

                    // присваиваем титул записи нарушения геовизора
                    itemKenejda.Title = "Правонарушение геовизор";
                    itemKenejda.IsSetBinding = true;
                    // A failed save of one record is logged and the loop goes on with the next
                    // record.
                    try
                    {
                        if (!factoryGeovisor.TryModify(itemKenejda))
                        {
                            throw new Exception(
                                "Не удалось произвести биндинг авто, договора, клиента с записью данных от Kenejda");
                        }
                    }
                    catch (Exception modifyError)
                    {
                        UserLogManager.Instance.AddErrorLog(
                            "XPHalfHourCustomTasks:BindKenejdaServiceDataWithAuto",
                            $"Ошибка обновления itemKenejda: {modifyError.Message}");
                    }
                }
                
                UserLogManager.Instance.AddMessageLog("XPHalfHourCustomTasks:BindKenejdaServiceDataWithAuto",
                    UserActionType.EndTask,
                    "Биндинг авто к правонарушениям геовизора завершен");
            }, out taskError);
            if (taskError != null)
            {
                UserLogManager.Instance.AddErrorLog("XPHalfHourCustomTasks:BindKenejdaServiceDataWithAuto",
                    taskError);
            }
        }

        /// <summary>
        /// Метод для связывания геолокационных данных с договорами и клиентами
        /// </summary>
        public void BindKenejdaServiceDataWithContractAndClient()
        {
            // Finds, for each violation that has a vehicle but no contract, the contract on that
            // vehicle that was active at the violation time. It stores the contract and client on
            // the record and then recalculates that client's rating, which may also create a fine.
            Exception taskError;
            ExceptionsEater.TryCallDefault(() =>
            {
                UserLogManager.Instance.AddMessageLog("XPHalfHourCustomTasks:BindKenejdaServiceDataWithContractAndClient",
                        UserActionType.RunTask,
                        "Запуск метода биндинга договоров и клиентов к правонарушениям геовизора");
                GeovisorFactory factoryKenejda = new GeovisorFactory();
                // Fetches violations that already have a vehicle and no contract, using the same
                // factory that saves them below.
                var listItemsKenejda = factoryKenejda.GetViolationsWithAutoAndWithoutContract(4);
                // Processed in time order so earlier violations are already bound to the client
                // when later ones of the same day are counted for escalation in
                // CreatePaymentForClient.
                foreach (var kenejdaItem in listItemsKenejda.OrderBy(x => x.BeginTime))
                {
                    // добавление условий для поиска договора
                    Query query = new Query(BaseInfo.ConfigSettings.DefaultLanguage,
                        ContractsTableKey);
                    // The contract must cover the violation time: DateTimeFrom at or before
                    // BeginTime and DateTimeTo at or after it, for the same vehicle.
                    query.Condition("DateTimeFrom", SearchSign.LessOrEqual, kenejdaItem.BeginTime);
                    query.Condition("DateTimeTo", SearchSign.GreaterOrEqual, kenejdaItem.BeginTime);
                    query.Condition(ContractVehicleFieldKey, SearchSign.Equal, kenejdaItem.AutoId);
                    var listStates = new List<XPContractStates>();
                    listStates.Add(XPContractStates.TransferToClient);
                    listStates.Add(XPContractStates.InspectionFromClient);
                    listStates.Add(XPContractStates.ReturnedFromClient);
                    listStates.Add(XPContractStates.Closed);
                    // The four accepted states are joined with Or in a separate query and then
                    // added to the main query with And, so any one of them matches.
                    Query queryForContractStateCodition = new Query(BaseInfo.ConfigSettings.DefaultLanguage,
                        ContractsTableKey);
                    foreach (XPContractStates state in listStates)
                    {
                        queryForContractStateCodition = queryForContractStateCodition.Or().Condition("contractCustomState", (long) state);
                    }

                    query = query.And(queryForContractStateCodition);
                    var factoryContracts = new ContractItemsFactory();
                    BaseXPContract contract =
                        factoryContracts.GetItemByFilter(query) as BaseXPContract;
                    // A violation with no matching contract is left unchanged and is offered again
                    // on the next run.
                    if (contract != null)
                    {
                        kenejdaItem.ContractId = contract.ID;
                        kenejdaItem.ContractTitle = contract.StringNumber;
                        kenejdaItem.ContractClientId = contract.ClientId;
                        kenejdaItem.ContractClientFio = contract.ClientFIO;
                        
                        try
                        {
                            // The binding is saved before the rating is calculated, because the
                            // rating query selects records by ContractClientId and must include
                            // this one.
                            if (!factoryKenejda.TryModify(kenejdaItem))
                            {
                                throw new Exception(
                                    "Не удалось произвести биндинг договора, клиента с записью данных от Kenejda");
                            }

                            // SetClientRait catches and logs its own errors, so rating or fine
                            // failures do not reach the catch below.
                            SetClientRait(factoryKenejda, kenejdaItem.ContractClientId, kenejdaItem);
                        }
                        catch (Exception modificatyError)
                        {
                            UserLogManager.Instance.AddErrorLog(
                                "XPHalfHourCustomTasks:BindKenejdaServiceDataWithContractAndClient",
                                $"Ошибка обновления itemKenejda: {modificatyError.Message}");
                        }
                    }
                }
                UserLogManager.Instance.AddMessageLog("XPHalfHourCustomTasks:BindKenejdaServiceDataWithContractAndClient",
                    UserActionType.EndTask,
                    "Биндинг договоров и клиентов к правонарушениям геовизора завершен");
            }, out taskError);
            if (taskError != null)
            {
                UserLogManager.Instance.AddErrorLog("XPHalfHourCustomTasks:BindKenejdaServiceDataWithContractAndClient",
                    taskError);
            }
        }

        /// <summary>
        /// Метод расчета и установки рейтинга вождения каждому клиенту
        /// </summary>
        public void SetClientRait(GeovisorFactory factoryKenejda, long clientId, KenejdaSrv kenejdaItem)
        {
            // Every failure in the rating calculation, including invalid arguments, ends in the
            // catch below and leaves the client unchanged.
            try
            {
                if (factoryKenejda == null || clientId <= 0 || kenejdaItem == null)
                {
                    throw new Exception(@"Некоррректные входные параметры в метод SetClientRait");
                }
                // Filters the client's violations dated from one year before today up to today's
                // date.
                TaskFilter filterKenejda = factoryKenejda.CreateFilter();
                
                filterKenejda.AdditionalFilter += "DateEvent <= @dateNow";
                filterKenejda.FilterParams.Add(new SqlParameter("@dateNow", DateTime.Now.Date));
                filterKenejda.AdditionalFilter += " and DateEvent >= @dateFrom";
                filterKenejda.FilterParams.Add(new SqlParameter("@dateFrom", DateTime.Now.Date.AddYears(-1)));
                filterKenejda.AdditionalFilter +=
                    " and ContractClientId = @clientId";
                filterKenejda.FilterParams.Add(new SqlParameter("@clientId", clientId));
                List<KenejdaSrv> listClientKenejdaLastYear = factoryKenejda.GetByFilter(filterKenejda).ToList();
                // A client with no violations in the year is treated as an error, so the rating is
                // not recalculated.
                if (listClientKenejdaLastYear.Count == 0)
                {
                    throw new Exception(
                        $@"Не удалось получить список правонарушений клиента за год, ClientId: {clientId.ToString()}, queryString: {filterKenejda.SelectQuery}");
                }

                decimal totalClientPoint = listClientKenejdaLastYear.Sum(x => x.ClientPoint);
                // Rental time of the client over the year in seconds; a zero value is only logged
                // here.
                decimal countSecondsContractsPerYear =
                    factoryKenejda.GetCountSecondsContractsPerYear(clientId);
                if (countSecondsContractsPerYear == 0)
                {
                    UserLogManager.Instance.AddErrorLog(
                        "XPHalfHourCustomTasks:BindKenejdaServiceDataWithContractAutoClient",
                        $@"Не удалось получить время аренды клиента за год, ClientId: {clientId.ToString()}");
                }
                // Seconds in a day, used to turn rental time into days.
                decimal coefficient = new decimal(86400);
                // Days rounded to one decimal. Example: 1,296,000 seconds gives 15.0 days. When
                // this is zero, the division further down throws and the catch logs it, leaving
                // the client unchanged.
                decimal countDayContractsPerYear =
                    Math.Round((countSecondsContractsPerYear / coefficient), 1);
                decimal countClientKenejdaLastYear = Convert.ToDecimal(listClientKenejdaLastYear.Count);
                TransactionHelper.InTransaction((t) =>
                {
                    // The client is reloaded inside the transaction so the rating fields are
                    // written onto the current stored record.
                    ClientInfo clientForUpdate = new ClientItemsFactory().GetById(clientId, t);
                    clientForUpdate.TotalPoint =
                        listClientKenejdaLastYear.Sum(x => x.ClientPoint);
                    // Average points per violation. Example: three violations totalling 7.5 points
                    // give 2.5.
                    clientForUpdate.AveragePoint = Math.Round(
                        totalClientPoint / countClientKenejdaLastYear, 1);
                    clientForUpdate.SecondRentalContractPerYear = countSecondsContractsPerYear;
                    // Points per rental day. Example: 7.5 points over 15.0 days give 0.5 for
                    // NormalTotalPoint.
                    decimal clientPoint = totalClientPoint / countDayContractsPerYear;
                    decimal calcValue = Math.Round(clientPoint, 1);
                    // A positive value that rounds to 0.0 is raised to 0.1, so a client with any
                    // points never shows zero. Example: 0.6 points over 30 days is 0.02, stored as
                    // 0.1. A zero result leaves the previous value in place.
                    if (calcValue == 0 && clientPoint > 0)
                    {
                        clientForUpdate.NormalTotalPoint = 0.1m;
                    }
                    else if (calcValue > 0)
                    {
                        clientForUpdate.NormalTotalPoint = calcValue;
                    }

                    // A rejected update throws, so no fine is created for this violation.
                    if (!clientForUpdate.Update(t))
                    {
                        throw new Exception(
                            $@"Не удалось обновить баллы рейтинга вождения для клиента, ClientId: {clientId}");
                    }

                    // The fine check runs in the same transaction and uses the values just
                    // calculated.
                    CreatePaymentForClient(kenejdaItem, clientForUpdate.NormalTotalPoint, clientForUpdate.AveragePoint, t);
                });
            }
            catch (Exception ex)
            {
                UserLogManager.Instance.AddErrorLog(
                    "XPHalfHourCustomTasks:SetClientRait",
                    $@"Ошибка расчета и установки рейтинга для клиента ClientId: {clientId}. {ex.Message}");
            }
        }

        /// <summary>
        /// Метод для создания начисления в зависимости от настроек для текущего клиента
        /// </summary>
        public void CreatePaymentForClient(KenejdaSrv itemKenejda, decimal clientNormalTotalPoint, decimal clientAveragePoint, IDbTransaction transaction = null)
        {
            // Decides whether the violation gets a fine and how much, then creates it through
            // FinesBinder. Nothing happens for a null record or when automatic fines are off in
            // config.
            if (itemKenejda == null)
            {
                return;
            }
            
            // если есть возможность автоматического создания штрафов
            if (GeovisorConfig.EnableAutoCreateFine == "1")
            {
                // The caller's transaction, null by default, is handed to
                // TransactionHelper.InTransaction.
                TransactionHelper.InTransaction((t) =>
                {
                    // Each enabled option narrows the decision and all enabled options must pass:
                    // in-town only, NormalTotalPoint above its threshold, AveragePoint above its
                    // threshold. Example: in-town and threshold options on, a town violation with
                    // NormalTotalPoint 0.5 and threshold 1 gets no fine.
                    bool isNeedCreatePayment = true;
                    // если включена опция учета зоны правонарушения
                    if (GeovisorConfig.IsInCity == "1")
                    {
                        isNeedCreatePayment = itemKenejda.IsInCity;
                    }

                    // если включена опция учета среднего рейтинга
                    if (GeovisorConfig.IsUpSRBallValue == "1")
                    {
                        isNeedCreatePayment = isNeedCreatePayment &&
                                             clientNormalTotalPoint >
                                             CommonTools.GetDecimal(GeovisorConfig.UpSRBallValue,
                                                 default(decimal));
                    }

                    // если включена опция учета вектора
                    if (GeovisorConfig.IsUpSRVectorValue == "1")
                    {
                        isNeedCreatePayment = isNeedCreatePayment &&
                                             clientAveragePoint >
                                             CommonTools.GetDecimal(GeovisorConfig.UpSRVectorValue,
                                                 default(decimal));
                    }

                    if (isNeedCreatePayment)
                    {
                        // Fine bands: excess from 20 up to 40, from 40 up to 60, 60 and above;
                        // under 20 the sum stays 0 and the error below is logged. An excess of
                        // exactly 40 gets the up-to-40 point multiplier but the from-40 fine.
                        decimal paymentSum = 0;
                        if (itemKenejda.DifferenceSpeed >= 20 && itemKenejda.DifferenceSpeed < 40)
                        {
                            paymentSum = CommonTools.GetDecimal(GeovisorConfig.AmountFineUp20,
                                default(decimal));
                        }
                        else if (itemKenejda.DifferenceSpeed >= 40 &&
                                 itemKenejda.DifferenceSpeed < 60)
                        {
                            paymentSum = CommonTools.GetDecimal(GeovisorConfig.AmountFineUp40,
                                default(decimal));
                        }
                        else if (itemKenejda.DifferenceSpeed >= 60)
                        {
                            paymentSum = CommonTools.GetDecimal(GeovisorConfig.AmountFineUp60,
                                default(decimal));
                        }

                        // если штраф определен
                        if (paymentSum > 0)
                        {
                            BaseXPContract contract =
                                new ContractItemsFactory().GetById(itemKenejda.ContractId,
                                    t) as BaseXPContract;
                            bool isNeedCalculateByMethodOfUse = true;
                            // When the configured list of methods of use is non-empty, only
                            // contracts whose ContractMethodOfUse equals one of its values are
                            // fined; an empty list allows every contract.
                            Dictionary<string, string> dictCheckMethodOfUseValues =
                                CommonTools.GetDictValuesFromString(GeovisorConfig.MethodOfUseValues);
                            if (dictCheckMethodOfUseValues.Count > 0)
                            {
                                if (!dictCheckMethodOfUseValues.Values.Any(x =>
                                        x == contract.ContractMethodOfUse))
                                {
                                    isNeedCalculateByMethodOfUse = false;
                                }
                            }

                            if (isNeedCalculateByMethodOfUse)
                            {
                                ClientInfo client =
                                    new ClientItemsFactory().GetById(itemKenejda.ContractClientId,
                                        t);
                                // The category whose id equals the configured PaymentCategoryId;
                                // when none matches it is null and is passed on as is.
                                FinCategory paymentCategory =
                                    CategoriesFactory.GetSortedCategoryList(true, false, true)
                                        .FirstOrDefault((x) => x.ItemID ==
                                                               CommonTools.GetLong(
                                                                   GeovisorConfig.PaymentCategoryId, 0));
                                GeovisorFactory factoryKenejda = new GeovisorFactory();
                                // Counts the client's violations from the start of this
                                // violation's day up to and including its time.
                                TaskFilter filterKenejda = factoryKenejda.CreateFilter();
                                filterKenejda.AdditionalFilter += "DateEvent >= @dateStart";
                                filterKenejda.FilterParams.Add(new SqlParameter("@dateStart",
                                    itemKenejda.BeginTime.Date));
                                filterKenejda.AdditionalFilter += " and DateEvent <= @dateEnd";
                                filterKenejda.FilterParams.Add(new SqlParameter("@dateEnd",
                                    itemKenejda.BeginTime));
                                filterKenejda.AdditionalFilter +=
                                    " and ContractClientId = @clientId";
                                filterKenejda.FilterParams.Add(new SqlParameter("@clientId",
                                    client.ID));
                                decimal increaseAmountFine =
                                    CommonTools.GetDecimal(GeovisorConfig.IncreaseAmountFine,
                                        default(decimal));
                                // Each earlier violation that day raises the fine by the
                                // configured fraction of the base. Example: base 500, increase
                                // 0.5, count 3 gives round(2 × 0.5 × 500) + 500 = 1000; a count of
                                // 1 leaves 500.
                                if (increaseAmountFine > 0)
                                {
                                    paymentSum = Math.Round(Convert.ToDecimal((factoryKenejda.GetCountByFilter(filterKenejda, t) - 1) *
                                                                    increaseAmountFine) * paymentSum, 0) +
                                                 paymentSum;
                                }

                                // The configured period picks the rule: Day fines every qualifying
                                // violation, Contract fines only above a daily count; any other
                                // value creates no fine.
                                long geovisorPeriodPayment =
                                    CommonTools.GetLong(GeovisorConfig.Period, 0);
                                switch ((GeovisorPeriodPayment)geovisorPeriodPayment)
                                {
                                    case GeovisorPeriodPayment.Day:
                                        FinesBinder.CreateCalculationGeovisor(
                                            itemKenejda, contract, client, paymentCategory,
                                            Convert.ToDouble(paymentSum), t);
                                        break;
                                    case GeovisorPeriodPayment.Contract:
                                        TaskFilter filterKenejdaForPayment =
                                            factoryKenejda.CreateFilter();
                                        filterKenejdaForPayment.AdditionalFilter +=
                                            "DateEvent >= @dateStart";
                                        filterKenejdaForPayment.FilterParams.Add(
                                            new SqlParameter("@dateStart",
                                                itemKenejda.BeginTime.Date));
                                        filterKenejdaForPayment.AdditionalFilter +=
                                            " and DateEvent <= @dateEnd";
                                        filterKenejdaForPayment.FilterParams.Add(
                                            new SqlParameter("@dateEnd",
                                                itemKenejda.BeginTime));
                                        filterKenejdaForPayment.AdditionalFilter +=
                                            " and ContractClientId = @clientId";
                                        filterKenejdaForPayment.FilterParams.Add(
                                            new SqlParameter("@clientId",
                                                client.ID));
                                        decimal amountFineUp20 =
                                            CommonTools.GetDecimal(GeovisorConfig.AmountFineUp20,
                                                default(decimal));
                                        decimal amountFineUp40 =
                                            CommonTools.GetDecimal(GeovisorConfig.AmountFineUp40,
                                                default(decimal));
                                        decimal amountFineUp60 =
                                            CommonTools.GetDecimal(GeovisorConfig.AmountFineUp60,
                                                default(decimal));
                                        // The counting threshold is the lowest band with a
                                        // positive configured amount; with no positive amount
                                        // nothing is charged.
                                        if (amountFineUp20 > 0)
                                        {
                                            filterKenejdaForPayment.AdditionalFilter +=
                                                " AND DifferenceSpeed >= 20 ";
                                        }
                                        else if (amountFineUp40 > 0)
                                        {
                                            filterKenejdaForPayment.AdditionalFilter +=
                                                " AND DifferenceSpeed >= 40 ";
                                        }
                                        else if (amountFineUp60 > 0)
                                        {
                                            filterKenejdaForPayment.AdditionalFilter +=
                                                " AND DifferenceSpeed >= 60 ";
                                        }
                                        else
                                        {
                                            break;
                                        }

                                        // Counts the client's violations that day, up to this one,
                                        // at or above the chosen speed threshold.
                                        long countViolationForCalculation =
                                            factoryKenejda.GetCountByFilter(
                                                filterKenejdaForPayment, t);
                                        long countViolationPerDay =
                                            CommonTools.GetLong(
                                                GeovisorConfig.CountViolationPerDay, 0);
                                        // Fines only once the count exceeds the allowed daily
                                        // number. Example: allowance 2, the third qualifying
                                        // violation that day gives count 3, so it is fined; the
                                        // first two are not.
                                        if (countViolationForCalculation > countViolationPerDay)
                                        {
                                            FinesBinder.CreateCalculationGeovisor(
                                                itemKenejda, contract, client, paymentCategory,
                                                Convert.ToDouble(paymentSum), t);
                                        }

                                        break;
                                }
                            }
                        }
                        else
                        {
                            // Reached when the speed excess is under 20 or the amount for its band
                            // is not set to a positive number.
                            UserLogManager.Instance.AddErrorLog(
                                "XPHalfHourCustomTasks:CreatePaymentForClient",
                                "Ошибка создания начисления: paymentSum должно быть числом больше 0. Не заданы суммы штрафов за превышение в настройках геовизора.");
                        }
                    }
                }, transaction);
            }
        }

        #region ITask Members

        /// <summary>
        /// Always true, so NeedRun is governed only by the 30-minute interval.
        /// </summary>
        public bool CanRun
        {
            get { return true; }
        }

        /// <summary>
        /// True when Run has never started, or its last start is more than 30 minutes ago; exactly
        /// 30 minutes is not enough. Example: started 10:00, false at 10:29, true at 10:31.
        /// </summary>
        public bool NeedRun
        {
            get
            {
                if (CanRun)
                {
                    if (this.LastLaunchTime != null)
                    {
                        return (DateTime.UtcNow - this.LastLaunchTime) > TimeSpan.FromMinutes(30);
                    }

                    return true;
                }

                return false;
            }
        }

        #endregion
    }
}
