/*
 * Schedules an SMS or WhatsApp notification to a contract's client after a contract operation.
 * Send is the entry point. It filters by the client's legal status, then reads per-operation
 * settings through GetNotificationValues and filters by loyalty status. It can also skip when a
 * task already exists for the same contract and operation. Inside a transaction it renders the
 * template, first through the shared SMS template manager and then through RenderProkatTags for
 * rental-specific placeholders. It then queues a task with a computed send time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using XL.Base.Auto;
using XL.Base.Clients;
using XL.Base.Common.Transactions;
using XL.Base.Contacts;
using XL.Base.Filials;
using XL.Base.Integration;
using XL.Base.Smses;
using XL.Base.Smses.Templates;
using A2.Libs;
using XL.Base.Utils;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Delivery;
using XL.Base.Modules.Configs.Smses;

namespace MELVANOR.Common.ClientNotifications
{
    public class ClientNotificationsFactory
    {
        /// <summary>
        /// Maps an operation type to its template text, delay settings and loyalty filter from
        /// Config. A branch fills these only when that operation's Enabled setting is exactly "1".
        /// Otherwise, and for any operation type without a case, templateText stays null, so Send
        /// queues nothing. The empty loyalty list also lets the loyalty filter pass.
        /// </summary>
        private static void GetNotificationValues(ClientNotificationOperationsTypes operationType, out string templateText, out string sendingDelayTime, out ClientNotificationSendingDelayTypes sendingDelayType, out List<ClientLoyaltyStatusTypes> loyaltyStatuses)
        {
            templateText = null;
            sendingDelayTime = null;
            sendingDelayType = ClientNotificationSendingDelayTypes.Unknown;
            loyaltyStatuses = new List<ClientLoyaltyStatusTypes>();

            string sLoyaltyStatuses = null;

            switch (operationType)
            {
                case ClientNotificationOperationsTypes.OpenContract:
                    if (Config.Notifications_Client_AfterCreateContract_Enabled == "1")
                    {
                        templateText = Config.Notifications_Client_AfterCreateContract_Text;
                        // The stored delay type is cast straight to the enum, so the setting must
                        // hold the enum's numeric value.
                        sendingDelayType = (ClientNotificationSendingDelayTypes)CommonTools.GetInt(Config.Notifications_Client_AfterCreateContract_SendingDelayType, true);
                        sendingDelayTime = Config.Notifications_Client_AfterCreateContract_SendAfterTime;
                        sLoyaltyStatuses = Config.Notifications_Client_AfterCreateContract_LoyaltyStatuses;
                    }
                    break;
                case ClientNotificationOperationsTypes.CloseContract:
                    if (Config.Notifications_Client_AfterClosedContract_Enabled == "1")
                    {
                        templateText = Config.Notifications_Client_AfterClosedContract_Text;
                        sendingDelayType = (ClientNotificationSendingDelayTypes)CommonTools.GetInt(Config.Notifications_Client_AfterClosedContract_SendingDelayType, true);
                        sendingDelayTime = Config.Notifications_Client_AfterClosedContract_SendAfterTime;
                        sLoyaltyStatuses = Config.Notifications_Client_AfterClosedContract_LoyaltyStatuses;
                    }
                    break;
                case ClientNotificationOperationsTypes.Prolongation:
                    if (Config.Notifications_Client_AfterProlongationContract_Enabled == "1")
                    {
                        templateText = Config.Notifications_Client_AfterProlongationContract_Text;
                        sendingDelayType = (ClientNotificationSendingDelayTypes)CommonTools.GetInt(Config.Notifications_Client_AfterProlongationContract_SendingDelayType, true);
                        sendingDelayTime = Config.Notifications_Client_AfterProlongationContract_SendAfterTime;
                        sLoyaltyStatuses = Config.Notifications_Client_AfterProlongationContract_LoyaltyStatuses;
                    }
                    break;
                case ClientNotificationOperationsTypes.CancelContract:
                    if (Config.Notifications_Client_AfterCancelContract_Enabled == "1")
                    {
                        templateText = Config.Notifications_Client_AfterCancelContract_Text;
                        sendingDelayType = (ClientNotificationSendingDelayTypes)CommonTools.GetInt(Config.Notifications_Client_AfterCancelContract_SendingDelayType, true);
                        sendingDelayTime = Config.Notifications_Client_AfterCancelContract_SendAfterTime;
                        sLoyaltyStatuses = Config.Notifications_Client_AfterCancelContract_LoyaltyStatuses;
                    }
                    break;
                case ClientNotificationOperationsTypes.InAct:
                    if (Config.Notifications_Client_AfterInAct_Enabled == "1")
                    {
                        templateText = Config.Notifications_Client_AfterInAct_Text;
                        sendingDelayType = (ClientNotificationSendingDelayTypes)CommonTools.GetInt(Config.Notifications_Client_AfterInAct_SendingDelayType, true);
                        sendingDelayTime = Config.Notifications_Client_AfterInAct_SendAfterTime;
                        sLoyaltyStatuses = Config.Notifications_Client_AfterInAct_LoyaltyStatuses;
                    }
                    break;
                case ClientNotificationOperationsTypes.OutAct:
                    if (Config.Notifications_Client_AfterOutAct_Enabled == "1")
                    {
                        templateText = Config.Notifications_Client_AfterOutAct_Text;
                        sendingDelayType = (ClientNotificationSendingDelayTypes)CommonTools.GetInt(Config.Notifications_Client_AfterOutAct_SendingDelayType, true);
                        sendingDelayTime = Config.Notifications_Client_AfterOutAct_SendAfterTime;
                        sLoyaltyStatuses = Config.Notifications_Client_AfterOutAct_LoyaltyStatuses;
                    }
                    break;
                case ClientNotificationOperationsTypes.PeriodAct:
                    if (Config.Notifications_Client_AfterPeriodAct_Enabled == "1")
                    {
                        templateText = Config.Notifications_Client_AfterPeriodAct_Text;
                        sendingDelayType = (ClientNotificationSendingDelayTypes)CommonTools.GetInt(Config.Notifications_Client_AfterPeriodAct_SendingDelayType, true);
                        sendingDelayTime = Config.Notifications_Client_AfterPeriodAct_SendAfterTime;
                        sLoyaltyStatuses = Config.Notifications_Client_AfterPeriodAct_LoyaltyStatuses;
                    }
                    break;

            }

            // Loyalty statuses are stored as a comma-separated list whose numbers sit two above
            // the enum values. For example, "3,4" becomes the enum values 1 and 2. Empty entries
            // between commas are dropped.
            if (!string.IsNullOrEmpty(sLoyaltyStatuses))
            {
                var statuses = sLoyaltyStatuses.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (statuses.Count > 0)
                {
                    foreach (var item in statuses)
                    {
                        loyaltyStatuses.Add((ClientLoyaltyStatusTypes)(CommonTools.GetInt(item, false) - 2));
                    }
                }
            }
        }

        /// <summary>
        ///  Получить список юридических статусов клиентов, для которых предусмотрено получение оповещений.
        ///  Если в списке есть элемент Unknown, то получение оповещений доступно всем без явного разделения.
        ///  Внимание! Статусы, которые хранятся в настройках, смещены на два относительно значений перечисления.
        /// </summary>
        private static List<ClientLegalStatusTypes> GetLegalStatusesFromNotificationSettings()
        {
            var notificationClientLagalStatuses = new List<ClientLegalStatusTypes>();
            if (!string.IsNullOrEmpty(Config.Notifications_Client_LegalStatuses))
            {
                var statuses = Config.Notifications_Client_LegalStatuses.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (statuses.Count > 0)
                {
                    foreach (var item in statuses)
                    {
                        // A negative entry stops the loop, so entries after it are not read. After
                        // the shift of two, setting values 1 to 4 map to Unknown, Individual,
                        // LegalEntity and ForeignLegalEntity. Any other value is skipped.
                        int val = CommonTools.GetInt(item, false);
                        if (val < 0)
                            break;

                        val -= 2;
                        switch (val)
                        {
                            case -1:
                                notificationClientLagalStatuses.Add(ClientLegalStatusTypes.Unknown);
                                break;
                            case 0:
                                notificationClientLagalStatuses.Add(ClientLegalStatusTypes.Individual);
                                break;
                            case 1:
                                notificationClientLagalStatuses.Add(ClientLegalStatusTypes.LegalEntity);
                                break;
                            case 2:
                                notificationClientLagalStatuses.Add(ClientLegalStatusTypes.ForeignLegalEntity);
                                break;
                        }
                    }
                }
            }
            return notificationClientLagalStatuses;
        }

        /// <summary>
        /// Replaces rental placeholders written as %...% in already rendered text. It returns the
        /// text unchanged when contract is null. Database lookups for delivery contracts, opening
        /// sums and the vehicle run only when the text or contract needs them.
        /// </summary>
        private static string RenderProkatTags(string smsText, BaseXPContract contract, IDbTransaction transaction)
        {
            StringBuilder smsUserTxt = new StringBuilder(smsText);
            if (contract != null)
            {
                // Times use the shared medium time format from XL.Base.Config.
                smsUserTxt.Replace("%договор:время выдачи%", contract.DateTimeFrom.ToString(XL.Base.Config.DefaultTimeMediumFormat));
                smsUserTxt.Replace("%договор:время возврата%", contract.ContractDateTimeTo.ToString(XL.Base.Config.DefaultTimeMediumFormat));
                string deliveryToAddress = "", deliveryFromAddress = "";

                if (contract != null)
                {
                    // Delivery addresses exist only for delivery contracts. Each child delivery
                    // contract is loaded only if its placeholder is in the text. A missing
                    // contract or a blank address is written as "нет".
                    if(contract as DeliveryParentContract is DeliveryParentContract delivery)
                    {
                        DeliveryContract deliveryContract = null;
                        if (smsUserTxt.ToString().Contains("%договор:адрес доставки%"))
                        {
                            deliveryContract = delivery.GetDeliveryToContract(transaction);
                            if (deliveryContract != null)
                            {
                                deliveryToAddress = deliveryContract.Address?.DisplayAddress ?? "";
                                smsUserTxt.Replace("%договор:адрес доставки%", !string.IsNullOrEmpty(deliveryToAddress) ? deliveryToAddress : "нет");
                            }
                            else
                            {
                                smsUserTxt.Replace("%договор:адрес доставки%", "нет");
                            }
                        }
                        if (smsUserTxt.ToString().Contains("%договор:адрес забора%"))
                        {
                            deliveryContract = delivery.GetDeliveryFromContract(transaction);
                            if (deliveryContract != null)
                            {
                                deliveryFromAddress = deliveryContract.Address?.DisplayAddress ?? "";
                                smsUserTxt.Replace("%договор:адрес забора%", !string.IsNullOrEmpty(deliveryFromAddress) ? deliveryFromAddress : "нет");
                            }
                            else
                            {
                                smsUserTxt.Replace("%договор:адрес забора%", "нет");
                            }
                        }
                    }
                }
                // When no delivery address was found, the issue address falls back to the issuing
                // filial's address and the return address to the receiving filial's address. For a
                // non-delivery contract this is always the case.
                if (string.IsNullOrEmpty(deliveryToAddress))
                {
                    deliveryToAddress = contract.FromFilial.Address ?? "нет";
                }
                if (string.IsNullOrEmpty(deliveryFromAddress))
                {
                    deliveryFromAddress = contract.Filial.Address ?? "нет";
                }
                smsUserTxt.Replace("%договор:создатель%", contract.OpenedDogovorManager?.FistName ?? "");
                smsUserTxt.Replace("%договор:адрес выдачи%", deliveryToAddress);
                smsUserTxt.Replace("%договор:пункт выдачи%", contract.FromFilialTitle ?? "");
                smsUserTxt.Replace("%договор:номер пункта выдачи%", contract.FromFilial?.Phone ?? "");
                smsUserTxt.Replace("%договор:адрес приема%", deliveryFromAddress);
                smsUserTxt.Replace("%договор:пункт приема%", contract.ToFilialTitle ?? "");
                smsUserTxt.Replace("%договор:номер пункта приема%", contract.Filial.Phone ?? "");

                string updTxt = smsUserTxt.ToString();

                // The check uses tag names without the surrounding percent signs. The opening info
                // is loaded only when some sum tag could be present.
                if (updTxt.Contains("договор:сумма аренды") || updTxt.Contains("договор:сумма допов") || updTxt.Contains("договор:сумма аренда+допы")
                        || updTxt.Contains("договор:сумма залога") || updTxt.Contains("договор:сумма аренда+допы+залог"))
                {
                    var openedInfo = contract.GetLastOpenedInfo(null, transaction);
                    if (openedInfo != null)
                    {
                        // Example: rent 1000, extras 200 and deposit 5000 give 1200 for
                        // "аренда+допы" and 6200 for "аренда+допы+залог". Because each tag ends
                        // with its own percent sign, the shorter combined tag cannot match inside
                        // the longer one.
                        var rentSum = openedInfo.ServicesSumWithotAddServices;
                        smsUserTxt.Replace("%договор:сумма аренды%", CommonTools.FormatSumm(rentSum));
                        var addSum = openedInfo.AddServices;
                        smsUserTxt.Replace("%договор:сумма допов%", CommonTools.FormatSumm(addSum));
                        smsUserTxt.Replace("%договор:сумма аренда+допы%", CommonTools.FormatSumm(rentSum + addSum));
                        var depositSum = openedInfo.DepositSum;
                        smsUserTxt.Replace("%договор:сумма залога%", CommonTools.FormatSumm(depositSum));
                        smsUserTxt.Replace("%договор:сумма аренда+допы+залог%", CommonTools.FormatSumm(depositSum + rentSum + addSum));
                    }
                }
                // Vehicle tags are filled only for contracts with a positive AutoId. Otherwise
                // they stay in the text as written.
                if (contract.AutoId > 0)
                {
                    AutoInfo caInfo = new XPAutoFactory().GetById(contract.AutoId, transaction);
                    smsUserTxt.Replace("%авто:инфо%", caInfo.TitleSt ?? "");
                    smsUserTxt.Replace("%авто:марка%", caInfo.ModInfo?.Marka?.title ?? "");
                    smsUserTxt.Replace("%авто:марка-модель%", caInfo.ModInfo?.MarkaModelString ?? "");
                    smsUserTxt.Replace("%авто:госномер%", caInfo.GosNumber ?? "");
                }
            }
            return smsUserTxt.ToString();
        }

        /// <summary>
        /// Returns silently when the contract has no client. It also returns when the legal-status
        /// or loyalty filters exclude the client, or when send-only-once is on and a task already
        /// exists. transaction is passed to TransactionHelper.InTransaction, and the client lookup,
        /// rendering and task creation run inside that callback.
        /// </summary>
        public static void Send(long userId, string userName, BaseXPContract contract, Filial filial, ClientNotificationOperationsTypes operationType, IDbTransaction transaction = null)
        {
            if (contract.ClientId <= 0)
                return;

            var statuses = GetLegalStatusesFromNotificationSettings();

            // The legal-status filter passes when the settings list is empty, when it contains
            // Unknown, or when it contains the contract's client legal status.
            if (statuses.Count(x => x == ClientLegalStatusTypes.Unknown) == 0 && statuses.Count > 0 && statuses.Count(x => x == contract.ClientLegalStatus) == 0)
            {
                return;
            }

            GetNotificationValues(operationType, out string templateText, out string sendingDelayTime, out ClientNotificationSendingDelayTypes sendingDelayType, out List<ClientLoyaltyStatusTypes> loyaltyStatuses);

            // Same rule for loyalty: an empty list, With_Notify_Enabled in the list, or a match
            // with the contract's loyalty status lets the notification through.
            if (loyaltyStatuses.Count(x => x == ClientLoyaltyStatusTypes.With_Notify_Enabled) == 0 && loyaltyStatuses.Count > 0 && loyaltyStatuses.Count(x => x == contract.ClientLoyaltyStatus) == 0)
            {
                return;
            }

            var smsFactory = new SmsTaskItemsFactory();

            // Deduplication: any existing SMS task of any type for this contract's ItemID and this
            // operation type blocks a new one. The filter passes the operation type as an int.
            if (Config.Notifications_Client_SendOnlyOne == "1")
            {
                var filter = smsFactory.GetTaskFilter(null, null, null, null, XL.Base.Smses.SmsTaskTypes.All, null, "", -1, -1, contract.ItemID, (int)operationType);
                var tasks = smsFactory.GetByFilter(filter);
                if(tasks.Count() > 0)
                    return;
            }

            TransactionHelper.InTransaction((t) =>
            {
                var client = contract.GetClient(t);
                // The notification number comes from the client's phones. An empty number or an
                // empty template means nothing is queued, though the transaction still runs.
                string phone = client.Phones.NotificationClearingNumber;

                if (!string.IsNullOrEmpty(templateText) && !string.IsNullOrEmpty(phone))
                {
                    // The generic template engine runs first. Rental tags are replaced afterwards
                    // on its output.
                    string body = SmsTemplatesManager.Instance.RenderSmsText(client, client.FIO.FirstName, client.FIO.MiddleName, client.FIO.Gender,
                        filial, contract, null, 0, templateText, false, false, t);

                    body = RenderProkatTags(body, contract, t);

                    // WhatsApp needs both the notification-level flag and the Wazzap24 integration
                    // flag set to "1". A task is queued when either SMS sending is enabled or
                    // WhatsApp applies.
                    bool sendToWhatsapp = Config.Notifications_Client_SendToWhatsapp_Enabled == "1" && XL.Base.Integration.Config.Wazzap24_Enabled == "1";
                    string smsUserIdStr = "";
                    if (SmsesConfig.Instance.Enabled || sendToWhatsapp)
                    {
                        DateTime smsSendingTime = DateTime.Now;

                        // The default send time is ten minutes from now. It is used when no delay
                        // time is configured, when the delay type is neither SendAfterTime nor
                        // SendWithDelay, or when an "HH:mm" value does not parse past the minimum
                        // system date.
                        DateTime lastTime = smsSendingTime.AddMinutes(10);
                        if (!string.IsNullOrEmpty(sendingDelayTime))
                        {
                            if (sendingDelayType == ClientNotificationSendingDelayTypes.SendAfterTime)
                            {
                                // SendAfterTime means a fixed clock time today. For example,
                                // "18:30" handled at 14:05 schedules for 18:30 on the same date.
                                // The date is not moved forward when that time has already passed.
                                DateTime _time = CommonTools.GetDate(sendingDelayTime, true, "HH:mm");
                                if (_time > DateTime2.MinSystemDate)
                                    lastTime = new DateTime(smsSendingTime.Year, smsSendingTime.Month, smsSendingTime.Day, _time.Hour, _time.Minute, 0);

                            }
                            else if (sendingDelayType == ClientNotificationSendingDelayTypes.SendWithDelay)
                            {
                                // SendWithDelay reads the setting as minutes after now. For
                                // example, "45" schedules 45 minutes from now.
                                int sd = CommonTools.GetInt(sendingDelayTime, 0);
                                lastTime = smsSendingTime.AddMinutes(sd);
                            }
                        }
                        // The same filial ID fills both filial parameters, and smsUserIdStr is
                        // passed as an empty string.
                        smsFactory.AddTask(
                            userId, userName ?? "",
                            filial.ID, filial.ID,
                            contract.CompanyId,
                            phone, body,
                            client.ID, client.DisplayShortName, contract.ID,
                            XL.Base.Smses.SmsTaskTypes.ClientNotification,
                            (int)operationType, t, true, lastTime, sendToWhatsapp, smsUserIdStr);
                    }
                }
            }, transaction);
        }
    }
}
