/*
 * Maps module ids or business objects to DTO factories, and builds the module configuration.
 * GetFactory first infers a module id from the object when none is given, telling contract
 * subtypes apart by runtime type. It then picks one of five local factories or defers to the base
 * manager. InitModules replaces ModulesConfiguration with a fresh object and fills it in a fixed
 * order: system colors, dictionaries, per-type maps, then module groups, each module taking sort
 * and column settings from GetModuleMetaData under its own id. After all groups are in, it
 * flattens them into AllModules, calls InitTableSettings and sets the default user module list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XL.Base;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.BaseObjects.View;
using XL.Base.Dictionaries.VirtualDictionaries;
using XL.Base.Modules.Configs.CallAnalysis;
using XL.Base.Modules.Configs.Telephony;
using XL.Base.Modules.DtoFactory;
using XL.Base.Modules.DtoFactory.Classes;
using XL.Base.Modules.DtoFactory.Classes.Kanban;
using XL.Controls;
using XL.Controls.Colors;
using MELVANOR.Common.Contracts.Delivery;
using MELVANOR.Common.Contracts.Repairment;
using MELVANOR.Common.Modules.Acts;
using MELVANOR.Common.Modules.Auto;
using MELVANOR.Common.Modules.Contracts;

namespace MELVANOR.Common.Modules
{
    /// <summary>
    /// Overrides both factory lookup and module setup of BaseDtoModuleManager; any id it does not
    /// handle itself still reaches the base implementation.
    /// </summary>
    public class XpDtoModuleManagercs : BaseDtoModuleManager
    {
        /// <summary>
        /// Returns a factory for an explicit module id or, when the id is missing, for an id
        /// derived from the object. Example: moduleId null and a DeliveryContract whose
        /// BaseObjectType is Contract gives "DeliveryModule", so the result is a
        /// DeliveryDtoFactory.
        /// </summary>
        public override BaseDtoFactory GetFactory(string moduleId, IBaseObject baseObject)
        {
            BaseDtoFactory factory = null;
            // Inference runs only when the id is null or empty and an object is given; a non-empty
            // moduleId always wins, even if it disagrees with the object's type.
            if (string.IsNullOrEmpty(moduleId) && baseObject != null)
            {
                // Repairs, delivery and generic contract modules all register
                // BaseObjectType.Contract in InitModules, so the type enum alone cannot tell them
                // apart and the runtime class decides. The is checks run in order, and the first
                // match wins.
                if (baseObject.BaseObjectType == BaseObjectTypes.Contract)
                {
                    if (baseObject is RepairmentContract)
                    {
                        moduleId = XpModuleIds.RepairsModuleId;
                    }
                    else if (baseObject is DeliveryContract)
                    {
                        moduleId = XpModuleIds.DeliveryModuleId;
                    }
                    else
                    {
                        // Any other contract object falls back to the generic contract module id.
                        moduleId = XpModuleIds.BaseXpContractModuleId;
                    }
                }
                else
                {
                    // Non-contract objects use the base mapping from type to id; the returned id
                    // may still match one of the local cases below.
                    moduleId = GetModuleIdByBaseObjectType(baseObject.BaseObjectType);
                }
            }
            // Case labels are literal copies of the XpModuleIds values, so renaming a constant
            // there needs the same change here. A null id matches no case and lands in default.
            switch (moduleId)
            {
                case "AutosModule":
                    factory = new AutoDtoFactory();
                    break;
                case "BaseXPContractModule":
                    factory = new ContractDtoFactory();
                    break;
                case "RepairsModule":
                    factory = new RepairDtoFactory();
                    break;
                case "DeliveryModule":
                    factory = new DeliveryDtoFactory();
                    break;
                case "ActsModule":
                    factory = new ActDtoFactory();
                    break;
                default:
                    // Passes the possibly inferred id, so the base manager sees the derived id
                    // rather than the caller's empty one.
                    factory = base.GetFactory(moduleId, baseObject);
                    break;
            }
            return factory;
        }

        /// <summary>
        /// Rebuilds the whole configuration on each call. Optional modules reflect the telephony,
        /// call-analysis and chat settings only as they are at the moment of the call.
        /// </summary>
        public override void InitModules()
        {
            // Replacing the object discards anything set by an earlier run, so every field needed
            // later must be assigned below.
            ModulesConfiguration = new ModulesConfigurationDto();

            ModulesConfiguration.RegKey = Config.RegKey;
            ModulesConfiguration.DocServerUrl = Config.DocServerUrl;
            ModulesConfiguration.SystemType = Config.CurrentProjectType;

            #region Цвета системы

            // Keys are the enum's numeric value as a decimal string, e.g. a member with value 3
            // becomes key "3". Add throws if two members share a number.
            ModulesConfiguration.SystemColors = new Dictionary<string, string>();
            

            foreach (DataValueTypes item in Enum.GetValues(typeof(DataValueTypes)).Cast<DataValueTypes>())
            {
                var color = XL.Base.Utils.ColorUtils.ConvertColorToHex(DefaultColors.GetColorByDataType(item));
                // Each color comes from DefaultColors for that data type, converted to a hex
                // string.
                ModulesConfiguration.SystemColors.Add(((int)item).ToString(), color);
            }

            #endregion

            #region Словари

            // One DTO per registered dictionary, in the order Dicts.Values enumerates them.
            ModulesConfiguration.Dictionaries = XL.Base.Dictionaries.Config.Dicts.Values.Select(x => x.ToDto()).ToList();

            // Список ОКСМ(для DropdownEditor-ов разных типов платежек)
            ModulesConfiguration.VirtualDictionaries = new Dictionary<string, List<VirtualDictItem>>
            {
                {"OksmList", VirtualDictItemListFactory.GetListByType(VirtualDictItemListFactory.AvailableLists.Oksm)}
            };

            // Maps each CardType numeric value, widened to long, to its member name; ToDictionary
            // throws if two members share a value.
            ModulesConfiguration.EnumDictionaries = new Dictionary<string, Dictionary<long, string>>
            {
                {"CardType", Enum.GetValues(typeof(CardType)).Cast<CardType>().ToDictionary(e => (long) e, e => e.ToString())}
            };

            #endregion

            #region Системные данные

            // Starts the module lists empty; AllModules is overwritten with the flattened groups
            // once every group is added.
            ModulesConfiguration.ModuleGroups = new List<ModuleGroupsDto>();
            ModulesConfiguration.AllModules = new List<ModuleDto>();
            ModulesConfiguration.BaseObjectsColors = new Dictionary<string, string>();
            ModulesConfiguration.BaseObjectsTypes = new Dictionary<string, string>();
            ModulesConfiguration.BaseObjectsTypeAliases = new Dictionary<string, string>();

            // Fills three parallel maps keyed the same way as SystemColors: display
            // representation, enum member name, and color.
            foreach (BaseObjectTypes item in Enum.GetValues(typeof(BaseObjectTypes)).Cast<BaseObjectTypes>())
            {
                ModulesConfiguration.BaseObjectsTypes.Add(((int)item).ToString(), item.ToBaseViewRepresentation());
                ModulesConfiguration.BaseObjectsTypeAliases.Add(((int) item).ToString(), item.ToString());
                // Black is the default; only Client, Contract and Request get their own color. The
                // Client and Request values equal the PrimaryColor of the clients and requests
                // modules below, so keep them in step.
                var color = "#000000";
                switch (item)
                {
                    case BaseObjectTypes.Client: color = "#1A8FF2"; break;
                    case BaseObjectTypes.Contract: color = "#66AA61"; break;
                    case BaseObjectTypes.Request: color = "#B86FE4"; break;
                }
                ModulesConfiguration.BaseObjectsColors.Add(((int)item).ToString(), color);
            }
            #endregion
            #region Рабочий стол
            // Desktop modules are non-table, ignore access rights, leave colors empty and get no
            // columns or sort settings from metadata.
            var deskTopGroup = new ModuleGroupsDto();
            deskTopGroup.Title = "Рабочий стол";
            deskTopGroup.Id = "desktop";
            deskTopGroup.Modules = new List<ModuleDto>();
            // Reused for every table module; each GetModuleMetaData call overwrites it, and a null
            // result would throw on the next property read.
            ModuleMetaDataDto metaData = null;

            var dskDesktop = new ModuleDto();
            dskDesktop.Title = "Рабочий стол";
            dskDesktop.SecondaryColor = "";
            dskDesktop.PrimaryColor = "";
            dskDesktop.Id = "MetricsModuleId";
            dskDesktop.IsTableModule = false;
            dskDesktop.IgnoreAccessRights = true;
            deskTopGroup.Modules.Add(dskDesktop);

            var dskNotifications = new ModuleDto();
            dskNotifications.Title = "Уведомления";
            dskNotifications.SecondaryColor = "";
            dskNotifications.PrimaryColor = "";
            dskNotifications.Id = "Notifications";
            dskNotifications.IsTableModule = false;
            dskNotifications.IgnoreAccessRights = true;
            deskTopGroup.Modules.Add(dskNotifications);

            var dskKanbanTasks = new ModuleDto();
            dskKanbanTasks.Title = "Мои задачи";
            dskKanbanTasks.SecondaryColor = "";
            dskKanbanTasks.PrimaryColor = "";
            dskKanbanTasks.Id = "KanbanTasks";
            dskKanbanTasks.IsTableModule = false;
            dskKanbanTasks.IgnoreAccessRights = true;
            dskKanbanTasks.KanbanViews = new List<KanbanViewDto>();
            // Gives the personal task module a single kanban view, loaded by template id.
            dskKanbanTasks.KanbanViews.Add(new KanbanProcessor().GetViewTemplateById("Kanban.Tasks.GroupByStateAndTime"));

            deskTopGroup.Modules.Add(dskKanbanTasks);

            // Table module pattern used throughout: the Id and the key passed to GetModuleMetaData
            // are the same string, and sort column, sort direction and columns are all copied from
            // that metadata.
            var dskTasks = new ModuleDto();
            dskTasks.Title = "Все задачи";
            dskTasks.Id = "BusinessTasksModule";
            dskTasks.IsTableModule = true;
            dskTasks.BaseObjectType = BaseObjectTypes.BusinessTask;

            metaData = GetModuleMetaData("BusinessTasksModule");
            dskTasks.DefaultSortColumn = metaData.DefaultSortedColumn;
            dskTasks.DefaultSortDirection = metaData.DefaultSortedDirection;
            dskTasks.Columns = metaData.Columns;
            deskTopGroup.Modules.Add(dskTasks);

            ModulesConfiguration.ModuleGroups.Add(deskTopGroup);
            #endregion

            #region Договоры

            var contractsGroup = new ModuleGroupsDto();
            contractsGroup.Title = "Договоры";
            contractsGroup.Id = "contracts";
            contractsGroup.Modules = new List<ModuleDto>();

            // Registered under the same constant GetFactory maps to ContractDtoFactory.
            var contr = new ModuleDto();
            contr.Title = "Договоры";
            contr.Id = XpModuleIds.BaseXpContractModuleId;
            contr.IsTableModule = true;
            contr.BaseObjectType = BaseObjectTypes.Contract;
            metaData = GetModuleMetaData(XpModuleIds.BaseXpContractModuleId);
            contr.DefaultSortColumn = metaData.DefaultSortedColumn;
            contr.DefaultSortDirection = metaData.DefaultSortedDirection;
            contr.Columns = metaData.Columns;
            contractsGroup.Modules.Add(contr);

            var gai = new ModuleDto();
            gai.Title = "Штрафы";
            gai.Id = "VehicleFinesModule";
            gai.IsTableModule = true;
            gai.BaseObjectType = BaseObjectTypes.VehicleFine;

            metaData = GetModuleMetaData("VehicleFinesModule");
            gai.DefaultSortColumn = metaData.DefaultSortedColumn;
            gai.DefaultSortDirection = metaData.DefaultSortedDirection;
            gai.Columns = metaData.Columns;
            contractsGroup.Modules.Add(gai);

            var geovisor = new ModuleDto();
            geovisor.Title = "Геовизор";
            geovisor.Id = "GeoVisorModule";
            geovisor.IsTableModule = true;
            geovisor.BaseObjectType = BaseObjectTypes.GeoVisor;

            metaData = GetModuleMetaData("GeoVisorModule");
            geovisor.DefaultSortColumn = metaData.DefaultSortedColumn;
            geovisor.DefaultSortDirection = metaData.DefaultSortedDirection;
            geovisor.Columns = metaData.Columns;
            contractsGroup.Modules.Add(geovisor);

            // Shares BaseObjectType.Contract with the contracts module; GetFactory tells them
            // apart by the DeliveryContract class.
            var delivery = new ModuleDto();
            delivery.Title = "Доставки";
            delivery.Id = XpModuleIds.DeliveryModuleId;
            delivery.IsTableModule = true;
            delivery.BaseObjectType = BaseObjectTypes.Contract;

            metaData = GetModuleMetaData(XpModuleIds.DeliveryModuleId);
            delivery.DefaultSortColumn = metaData.DefaultSortedColumn;
            delivery.DefaultSortDirection = metaData.DefaultSortedDirection;
            delivery.Columns = metaData.Columns;
            contractsGroup.Modules.Add(delivery);

            ModulesConfiguration.ModuleGroups.Add(contractsGroup);
            #endregion

            #region Автопарк

            var autosGroup = new ModuleGroupsDto();
            autosGroup.Title = "Автопарк";
            autosGroup.Id = "autos";
            autosGroup.Modules = new List<ModuleDto>();

            var autos = new ModuleDto();
            autos.Title = "Автопарк";
            autos.Id = XpModuleIds.AutosModuleId;
            autos.IsTableModule = true;
            autos.BaseObjectType = BaseObjectTypes.Auto;

            metaData = GetModuleMetaData(XpModuleIds.AutosModuleId);
            autos.DefaultSortColumn = metaData.DefaultSortedColumn;
            autos.DefaultSortDirection = metaData.DefaultSortedDirection;
            autos.Columns = metaData.Columns;
            autosGroup.Modules.Add(autos);

            // Placed in the autos group but typed as Contract; GetFactory routes
            // RepairmentContract objects to its id.
            var repairs = new ModuleDto();
            repairs.Title = "Ремонты";
            repairs.Id = XpModuleIds.RepairsModuleId;
            repairs.IsTableModule = true;
            repairs.BaseObjectType = BaseObjectTypes.Contract;

            metaData = GetModuleMetaData(XpModuleIds.RepairsModuleId);
            repairs.DefaultSortColumn = metaData.DefaultSortedColumn;
            repairs.DefaultSortDirection = metaData.DefaultSortedDirection;
            repairs.Columns = metaData.Columns;
            autosGroup.Modules.Add(repairs);

            var tpsEvents = new ModuleDto();
            tpsEvents.Title = "GPS мониторинг";
            tpsEvents.Id = "TpsEventsModuleId";
            tpsEvents.IsTableModule = true;
            tpsEvents.BaseObjectType = BaseObjectTypes.TpsEvent;

            metaData = GetModuleMetaData("TpsEventsModuleId");
            tpsEvents.DefaultSortColumn = metaData.DefaultSortedColumn;
            tpsEvents.DefaultSortDirection = metaData.DefaultSortedDirection;
            tpsEvents.Columns = metaData.Columns;
            autosGroup.Modules.Add(tpsEvents);

            // Акты осмотра
            var acts = new ModuleDto();
            acts.Title = "Акты осмотра";
            acts.Id = XpModuleIds.ActsModuleId;
            acts.IsTableModule = true;
            acts.BaseObjectType = BaseObjectTypes.Act;

            metaData = GetModuleMetaData(XpModuleIds.ActsModuleId);
            acts.DefaultSortColumn = metaData.DefaultSortedColumn;
            acts.DefaultSortDirection = metaData.DefaultSortedDirection;
            acts.Columns = metaData.Columns;
            autosGroup.Modules.Add(acts);

            ModulesConfiguration.ModuleGroups.Add(autosGroup);
            #endregion

            #region Безопасность

            var securityGroup = new ModuleGroupsDto();
            securityGroup.Title = "Безопасность";
            securityGroup.Id = "security";
            securityGroup.Modules = new List<ModuleDto>();

            var check = new ModuleDto();
            check.Title = "Комплексные проверки";
            check.Id = "CommonCheckModule";
            check.IsTableModule = true;
            check.BaseObjectType = BaseObjectTypes.Check;
            metaData = GetModuleMetaData("CommonCheckModule");
            check.DefaultSortColumn = metaData.DefaultSortedColumn;
            check.DefaultSortDirection = metaData.DefaultSortedDirection;
            check.Columns = metaData.Columns;
            securityGroup.Modules.Add(check);

            // Журнал событий
            var userLog = new ModuleDto();
            userLog.Title = "Журнал Событий";
            userLog.Id = "UserLogModuleId";
            userLog.IsTableModule = true;
            userLog.BaseObjectType = BaseObjectTypes.EventLog;
            metaData = GetModuleMetaData("UserLogModuleId");
            userLog.DefaultSortColumn = metaData.DefaultSortedColumn;
            userLog.DefaultSortDirection = metaData.DefaultSortedDirection;
            userLog.Columns = metaData.Columns;
            securityGroup.Modules.Add(userLog);

            ModulesConfiguration.ModuleGroups.Add(securityGroup);
            #endregion

            #region Клиенты

            var clientsGroup = new ModuleGroupsDto();
            clientsGroup.Title = "Клиенты";
            clientsGroup.Id = "clients";
            clientsGroup.Modules = new List<ModuleDto>();

            var clMd = new ModuleDto();
            clMd.Title = "Клиенты";
            clMd.SecondaryColor = "#E1F2FF";
            clMd.PrimaryColor = "#1A8FF2";
            clMd.Id = "ClientsModule";
            clMd.IsTableModule = true;
            clMd.BaseObjectType = BaseObjectTypes.Client;
            metaData = GetModuleMetaData("ClientsModule");
            clMd.DefaultSortColumn = metaData.DefaultSortedColumn;
            clMd.DefaultSortDirection = metaData.DefaultSortedDirection;
            clMd.Columns = metaData.Columns;
            clientsGroup.Modules.Add(clMd);

            ModulesConfiguration.ModuleGroups.Add(clientsGroup);
            #endregion

            #region CRM

            var crmGroup = new ModuleGroupsDto();
            crmGroup.Title = "CRM";
            crmGroup.Id = "crm";
            crmGroup.Modules = new List<ModuleDto>();

            var reMd = new ModuleDto();
            reMd.Title = "Заявки";
            reMd.SecondaryColor = "#FAECFF";
            reMd.PrimaryColor = "#B86FE4";
            reMd.Id = "RequestsModule";
            reMd.IsTableModule = true;
            reMd.BaseObjectType = BaseObjectTypes.Request;
            metaData = GetModuleMetaData("RequestsModule");
            reMd.DefaultSortColumn = metaData.DefaultSortedColumn;
            reMd.DefaultSortDirection = metaData.DefaultSortedDirection;
            reMd.Columns = metaData.Columns;
            crmGroup.Modules.Add(reMd);

            // Present only while telephony is enabled when InitModules runs.
            if (TelephonyConfig.Instance.Enabled)
            {
                var telephony = new ModuleDto();
                telephony.Title = "Телефония";
                telephony.Id = "TelephonyModule";
                telephony.IsTableModule = true;
                telephony.BaseObjectType = BaseObjectTypes.TelephonyCall;
                metaData = GetModuleMetaData("TelephonyModule");
                telephony.DefaultSortColumn = metaData.DefaultSortedColumn;
                telephony.DefaultSortDirection = metaData.DefaultSortedDirection;
                telephony.Columns = metaData.Columns;
                crmGroup.Modules.Add(telephony);
            }

            // Present only while call analysis is enabled when InitModules runs.
            if (CallAnalysisConfig.Instance.Enabled)
            {
                var callAnalysis = new ModuleDto();
                callAnalysis.Title = "Анализ звонков";
                callAnalysis.Id = "CallAnalysisModule";
                callAnalysis.IsTableModule = true;
                callAnalysis.BaseObjectType = BaseObjectTypes.CallAnalisis;
                metaData = GetModuleMetaData("CallAnalysisModule");
                callAnalysis.DefaultSortColumn = metaData.DefaultSortedColumn;
                callAnalysis.DefaultSortDirection = metaData.DefaultSortedDirection;
                callAnalysis.Columns = metaData.Columns;
                crmGroup.Modules.Add(callAnalysis);
            }

           
            // The setting is a string and must equal exactly "1"; any other value, including null,
            // leaves the chat module out.
            if (XL.Base.Integration.Config.Wazzap24_Enabled == "1")
            {
                var chats = new ModuleDto();
                chats.Title = "Диалоги";
                chats.Id = "ChatDialogsModule";
                chats.IsTableModule = true;
                chats.BaseObjectType = BaseObjectTypes.ChatDialog;
                metaData = GetModuleMetaData("ChatDialogsModule");
                chats.DefaultSortColumn = metaData.DefaultSortedColumn;
                chats.DefaultSortDirection = metaData.DefaultSortedDirection;
                chats.Columns = metaData.Columns;
                crmGroup.Modules.Add(chats);
            }

            // Always added, after whichever optional CRM modules are enabled, so its position in
            // the group varies.
            var smsModule = new ModuleDto();
            smsModule.Title = "СМС-рассылки";
            smsModule.Id = "SMSModule";
            smsModule.IsTableModule = true;
            smsModule.BaseObjectType = BaseObjectTypes.SMSMessage;
            metaData = GetModuleMetaData("SMSModule");
            smsModule.DefaultSortColumn = metaData.DefaultSortedColumn;
            smsModule.DefaultSortDirection = metaData.DefaultSortedDirection;
            smsModule.Columns = metaData.Columns;
            crmGroup.Modules.Add(smsModule);

            ModulesConfiguration.ModuleGroups.Add(crmGroup);
            #endregion

            #region Финансы

            // Six finance table modules, added in the order they appear in the group.
            var finGroup = new ModuleGroupsDto();
            finGroup.Title = "Финансы";
            finGroup.Id = "finances";
            finGroup.Modules = new List<ModuleDto>();

            var paymentRequests = new ModuleDto();
            paymentRequests.Title = "Заявки на оплату";
            paymentRequests.Id = "PaymentRequestsModuleId";
            paymentRequests.IsTableModule = true;
            paymentRequests.BaseObjectType = BaseObjectTypes.PaymentRequest;
            metaData = GetModuleMetaData("PaymentRequestsModuleId");
            paymentRequests.DefaultSortColumn = metaData.DefaultSortedColumn;
            paymentRequests.DefaultSortDirection = metaData.DefaultSortedDirection;
            paymentRequests.Columns = metaData.Columns;
            finGroup.Modules.Add(paymentRequests);

            var paymentOrders = new ModuleDto();
            paymentOrders.Title = "Платежки";
            paymentOrders.Id = "PaymentOrdersModule";
            paymentOrders.IsTableModule = true;
            paymentOrders.BaseObjectType = BaseObjectTypes.PaymentOrder;
            metaData = GetModuleMetaData("PaymentOrdersModule");
            paymentOrders.DefaultSortColumn = metaData.DefaultSortedColumn;
            paymentOrders.DefaultSortDirection = metaData.DefaultSortedDirection;
            paymentOrders.Columns = metaData.Columns;
            finGroup.Modules.Add(paymentOrders);

            var mmove = new ModuleDto();
            mmove.Title = "Кассовая книга";
            mmove.Id = "MoneyMoveModule";
            mmove.IsTableModule = true;
            mmove.BaseObjectType = BaseObjectTypes.MoneyMove;
            metaData = GetModuleMetaData("MoneyMoveModule");
            mmove.DefaultSortColumn = metaData.DefaultSortedColumn;
            mmove.DefaultSortDirection = metaData.DefaultSortedDirection;
            mmove.Columns = metaData.Columns;
            finGroup.Modules.Add(mmove);

            var pays = new ModuleDto();
            pays.Title = "Начисления";
            pays.Id = "AccruedPaysModule";
            pays.IsTableModule = true;
            pays.BaseObjectType = BaseObjectTypes.AccruedPay;
            metaData = GetModuleMetaData("AccruedPaysModule");
            pays.DefaultSortColumn = metaData.DefaultSortedColumn;
            pays.DefaultSortDirection = metaData.DefaultSortedDirection;
            pays.Columns = metaData.Columns;
            finGroup.Modules.Add(pays);

            var ops = new ModuleDto();
            ops.Title = "Операции";
            ops.Id = "OperationsModule";
            ops.IsTableModule = true;
            ops.BaseObjectType = BaseObjectTypes.OperItem;
            metaData = GetModuleMetaData("OperationsModule");
            ops.DefaultSortColumn = metaData.DefaultSortedColumn;
            ops.DefaultSortDirection = metaData.DefaultSortedDirection;
            ops.Columns = metaData.Columns;
            finGroup.Modules.Add(ops);

            

            var ex = new ModuleDto();
            ex.Title = "Смены";
            ex.Id = "OperationsExchangesModule";
            ex.IsTableModule = true;
            ex.BaseObjectType = BaseObjectTypes.OperExchange;
            metaData = GetModuleMetaData("OperationsExchangesModule");
            ex.DefaultSortColumn = metaData.DefaultSortedColumn;
            ex.DefaultSortDirection = metaData.DefaultSortedDirection;
            ex.Columns = metaData.Columns;
            finGroup.Modules.Add(ex);

            ModulesConfiguration.ModuleGroups.Add(finGroup);
            #endregion

            #region Склад

            // Warehouse balance and document modules; each Id is reused verbatim as its metadata
            // key.
            var stockGroup = new ModuleGroupsDto();
            stockGroup.Title = "Склад";
            stockGroup.Id = "stock";
            stockGroup.Modules = new List<ModuleDto>();

            var wmov = new ModuleDto();
            wmov.Title = "Остатки";
            wmov.Id = "WarehouseBalanceModule";
            wmov.IsTableModule = true;
            wmov.BaseObjectType = BaseObjectTypes.WarehouseMove;
            metaData = GetModuleMetaData("WarehouseBalanceModule");
            wmov.DefaultSortColumn = metaData.DefaultSortedColumn;
            wmov.DefaultSortDirection = metaData.DefaultSortedDirection;
            wmov.Columns = metaData.Columns;
            stockGroup.Modules.Add(wmov);

            var wdocs = new ModuleDto();
            wdocs.Title = "Документы склада";
            wdocs.Id = "WarehouseDocuemntsModule";
            wdocs.IsTableModule = true;
            wdocs.BaseObjectType = BaseObjectTypes.WarehouseDocument;
            metaData = GetModuleMetaData("WarehouseDocuemntsModule");
            wdocs.DefaultSortColumn = metaData.DefaultSortedColumn;
            wdocs.DefaultSortDirection = metaData.DefaultSortedDirection;
            wdocs.Columns = metaData.Columns;
            stockGroup.Modules.Add(wdocs);

            ModulesConfiguration.ModuleGroups.Add(stockGroup);
            #endregion

            #region Делопроизводства

            // Single-module group for the AccountsReceivable business-process type.
            var busProcessGroup = new ModuleGroupsDto();
            busProcessGroup.Title = "Делопроизводства";
            busProcessGroup.Id = "businessProcess";
            busProcessGroup.Modules = new List<ModuleDto>();

            var arp = new ModuleDto();
            arp.Title = "Делопроизводства";
            arp.Id = "AccountsReceivableModule";
            arp.IsTableModule = true;
            arp.BaseObjectType = BaseObjectTypes.ArpBusinessProcess;
            metaData = GetModuleMetaData("AccountsReceivableModule");
            arp.DefaultSortColumn = metaData.DefaultSortedColumn;
            arp.DefaultSortDirection = metaData.DefaultSortedDirection;
            arp.Columns = metaData.Columns;
            busProcessGroup.Modules.Add(arp);

            ModulesConfiguration.ModuleGroups.Add(busProcessGroup);
            #endregion



            // Собираем все объекты модулей
            ModulesConfiguration.AllModules = ModulesConfiguration.ModuleGroups.SelectMany(x => x.Modules).ToList();

            // Runs only after ModuleGroups and AllModules are final. AllModules keeps group order,
            // then module order within each group.
            InitTableSettings();
            
            // Default ids are plain strings and are not checked here against AllModules; each must
            // match a module Id exactly to refer to it.
            ModulesConfiguration.DefaultUserModules = new List<string>
            {
                // Рабочий стол
                XpModuleIds.DailyPlanModuleId,
                // Автопарк
                XpModuleIds.AutosModuleId,
                // Договоры
                XpModuleIds.BaseXpContractModuleId,
                // CRM
                "ClientsModule",
                "RequestsModule",
                "MoneyMoveModule"
            };


        }

    }
}
