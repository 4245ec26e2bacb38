/*
 * Enriches GPS tracking events received in the last two days, first with the vehicle they belong
 * to and then with the contract and client active at the event time. Each event is handled in its
 * own transaction, saved through TpsEventItemsFactory, and passed on as a notification or a client
 * feed event. The contract pass looks up contracts by the VehicleCode that the vehicle pass
 * stores. Each pass, and each item within a pass, is run separately through
 * ExceptionsEater.CallDefaultAsync.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using XL.Base.Auto;
using XL.Base;
using XL.Base.Clients;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.Contracts;
using XL.Base.Common.Transactions;
using XL.Base.Common.Utils.Exceptions;
using XL.Base.Common.Utils.Logging;
using XL.Base.Contacts;
using XL.Base.Dogovors;
using XL.Base.Events;
using XL.Base.Modules.Configs.TpsEvents;
using XL.Base.Notifications;
using XL.Base.TpsEvents;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.DalUtils;

namespace MELVANOR.Common.TpsEvents
{
    public class TpsEventsBinder : ITpsEventsBinder
    {
        /// <summary>
        /// The vehicle pass runs before the contract pass, so vehicle codes saved in this call are
        /// there for the contract lookup.
        /// </summary>
        public async Task BindAsync(CancellationToken ct)
        {
            await ExceptionsEater.CallDefaultAsync(async c =>
            {
                await BindVehiclesAsync(c);
            }, ct);

            await ExceptionsEater.CallDefaultAsync(async c =>
            {
                await BindContractsAsync(c);
            }, ct);
        }

        private async Task BindVehiclesAsync(CancellationToken ct)
        {
            var factory = new TpsEventItemsFactory();
            var items = await factory.GetByBindingsAsync(DateTime.UtcNow - TimeSpan.FromDays(2), false, null, null, null, ct);

            foreach (var item in items)
            {
                await ExceptionsEater.CallDefaultAsync(async c =>
                {
                    await BindVehicleAsync(item, factory, c);
                }, ct);
            }
        }

        /// <summary>
        /// If no vehicle matches the external service type and vehicle id, the method only logs and
        /// returns without saving. Otherwise it stores the vehicle code and name, then notifies the
        /// configured processor roles. The notification gets the same transaction t as the save.
        /// </summary>
        private async Task BindVehicleAsync(TpsEvent item, TpsEventItemsFactory factory, CancellationToken ct)
        {
            await TransactionHelper.InTransactionAsync(async (t, c) =>
            {
                var info = await AutoInfo.GetAutoBindingInfoByExternalIdAsync(item.ServiceType, item.ExternalVehicleIdString, t, c);

                if(null == info)
                {
                    Logger.Instance.Info("TpsEventsBinder BindVehicleAsync message = null == info");
                    return;
                }

                item.VehicleCode = info.Item1;
                item.VehicleName = info.Item2;
                await factory.ModifyAsync(item, t, c);

                // The synchronous notification call is moved to the thread pool; it is tied to the
                // transaction and token of the surrounding delegate.
                await Task.Run(() =>
                {
                    ClientSession.Instance.NotificationManager.UpdateEventNotification(
                        null,
                        item,
                        null,
                        $"GPS-мониторинг {item.ActualTime.ToLocalTime()}. {item.ExternalDescriptionString}.",
                       null, null,
                       TpsEventsConfig.Instance.ProcessorRoleIds.ToList(), DateTime.UtcNow, NotificationEventTypes.GPSTracking, t);
                }, c);

            }, null, ct);
        }

        private async Task BindContractsAsync(CancellationToken ct)
        {
            var factory = new TpsEventItemsFactory();
            var items = await factory.GetByBindingsAsync(DateTime.UtcNow - TimeSpan.FromDays(2), true, false, null, null, ct);

            foreach (var item in items)
            {
                await ExceptionsEater.CallDefaultAsync(async c =>
                {
                    await BindContractsAsync(item, factory, c);
                }, ct);
            }
        }

        /// <summary>
        /// Events without an external timestamp are skipped. The contract is searched by vehicle
        /// code and that timestamp, and only a result of type Dogovor is bound. Any other result,
        /// or none, is logged and nothing is saved.
        /// </summary>
        private async Task BindContractsAsync(TpsEvent item, TpsEventItemsFactory factory, CancellationToken ct)
        {
            var date = item.ExternalDateTime;

            if (!date.HasValue)
                return;


            await TransactionHelper.InTransactionAsync(async (t, c) =>
            {
                var f = new BaseXPContractItemsFactory();
                // SpecifyKind only labels the stored time as UTC and does not convert it.
                var bindingResult = await f.GetDogovorBindingInfoByAutoAndDateAsync(item.VehicleCode, DateTime.SpecifyKind(date.Value, DateTimeKind.Utc), t, c);
                if (bindingResult?.Type == BaseObjectTypes.Dogovor)
                {
                    item.ContractCode = bindingResult.Id;
                    item.ContractName = bindingResult.Name;
                }
                else
                {
                    Logger.Instance.Info("TpsEventsBinder BindContractsAsync message: default == bindingResult?.Type");
                    return;
                }

                // bindingResult is known to be non-null here, so these fallbacks only cover null
                // fields: -1 for a missing client id, empty texts, and Undefined loyalty.
                item.ClientCode = bindingResult?.ClientId ?? -1;
                item.ClientName = bindingResult?.ClientName ?? "";
                item.ClientCategory = bindingResult?.ClientCategory ?? "";
                item.ClientLoyaltyType = bindingResult?.LoyaltyType ?? ClientLoyaltyStatusTypes.Undefined;
                await factory.ModifyAsync(item, t, c);

              
                Exception eventException = null;
                // The event is written to the client's feed, keyed by the TPS event id and stamped
                // with the current user and local time.
                var eventInfo = await Task.Run(() => { return EventsFactory.AddEvent(
                    EventMasterObjectType.Client, bindingResult.Type, bindingResult.Id, EventSlaveObjectType.GPStisounEvent,
                    item.Id.ToString(), ClientSession.Instance.CurrentUserId, ClientSession.Instance.CurrentUserName, 
                    "GPS-мониторинг", (item.ExternalDescriptionString ?? ""), DateTime.Now, out eventException, true, t , false); }, c);

                // A failed feed write is raised inside the transaction delegate: the captured
                // exception if there is one, otherwise a generic message exception.
                if (null == eventInfo)
                {
                    if (null == eventException)
                        throw new SimpleErrorMessageException("ошибка добавления события в ленту");
                    throw eventException;
                }                
            }, null, ct);
        }

        private async Task BindClientsAsync(CancellationToken ct)
        {
            var factory = new TpsEventItemsFactory();
            var items = await factory.GetByBindingsAsync(DateTime.UtcNow - TimeSpan.FromDays(2), true, true, false, null, ct);

            foreach (var item in items)
            {
                await ExceptionsEater.CallDefaultAsync(async c =>
                {
                    await BindClientsAsync(item, factory, c);
                }, ct);
            }
        }

        /// <summary>
        /// Loads the contract by the event's ContractCode and attaches its client to the event. A
        /// missing contract ends the call without saving.
        /// </summary>
        private async Task BindClientsAsync(TpsEvent item, TpsEventItemsFactory factory, CancellationToken ct)
        {
            await TransactionHelper.InTransactionAsync(async (t, c) =>
            {
                var bof = new BaseObjectsFactory();
                var dogovor = await bof.GetByIdAsync<BaseDogovor>(item.ContractCode, t, c);
                if (null == dogovor)
                    return;

                item.Client = await bof.GetByIdAsync<ClientInfo>(dogovor.ClientId, t, c);
                await factory.ModifyAsync(item, t, c);
            }, null, ct);
        }
    }
}
