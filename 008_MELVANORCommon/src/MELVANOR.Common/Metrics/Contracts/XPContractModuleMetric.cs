/*
 * Describes the rental-contract metric for the generic module-metric base class, which is typed on
 * XPContractMetricFilter. The key constants come in three forms: "#ALIAS#:name", "#NUMBER#:n" and
 * "#DBITEM#:n". The same keys are reused across several tables: the groupings, the user filter
 * fields, the column scalars and the date fields. MapGroupPresentation turns a raw group value for
 * any of these grouping keys into display text. The remaining overrides are constants or
 * dictionaries that configure the base class: the source date key, the table, the module and list
 * identifiers, the filter-to-module-field map and the context filter rules.
 */
using System;
using System.Collections.Generic;
using System.Data;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.Core;
using XL.Base.Contacts;
using XL.Base.Dictionaries;
using Dictionaries = XL.Base.Dictionaries;
using XL.Base.Dogovors;
using XL.Base.Filials;
using XL.Base.Metrics.Common;
using XL.Base.Metrics.Contracts;
using XL.Base.Metrics.ModuleMetrics;
using XL.Base.Users;
using MELVANOR.Common.Contracts.Base.View;
using MELVANOR.Common.Contracts.Rent.View;
using MELVANOR.Common.IntegrationApi.V100.Contracts;

namespace MELVANOR.Common.Metrics.Contracts
{
    /// <summary>
    /// Declares metric settings only; querying and aggregation are inherited from CoreModuleMetric.
    /// </summary>
    public class XPContractModuleMetric : CoreModuleMetric<XPContractMetricFilter>
    {
        //группы
        private const string DateFromKey = "#ALIAS#:DateTimeFrom";
        /// <summary>
        /// Listed only as a selectable date field; the metric's source date is DateFromKey, not
        /// this one.
        /// </summary>
        private const string DateToKey = "#ALIAS#:DateTimeTo";
        private const string CreationDateKey = "#DBITEM#:-4";
        private const string ContractTypeKey = "#ALIAS#:XPContractBaseType";
        /// <summary>
        /// Both filial keys are resolved to filial titles through FilialsFactory in
        /// MapGroupPresentation, each with its own fallback prefix.
        /// </summary>
        private const string FilialFromKey = "#NUMBER#:52";
        private const string FilialToKey = "#ALIAS#:fromFilialId";
        private const string StateKey = "#ALIAS#:contractCustomState";
        private const string AutoClassKey = "#ALIAS#:AutoClassCode";
        /// <summary>
        /// Each manager key from here to ContractKPIManagerKey_3 appears with the same caption in
        /// both UserFilterFields and AppliableGroupings. MapGroupPresentation turns each of them
        /// into a user's FIO.
        /// </summary>
        private const string ContractCreateManagerKey = "#NUMBER#:49";
        private const string ContractWriteManagerKey = "#NUMBER#:76";
        private const string ContractRequestManagerKey = "#ALIAS#:RequestCreatorManagerId";
        private const string ContractCloseManagerKey = "#ALIAS#:closedDogovorManager";
        private const string FirstPaymentManagerKey = "#ALIAS#:FirstPaymentManagerId";
        private const string ContractKPIManagerKey = "#ALIAS#:KPIManagerId";
        private const string ContractKPIManagerKey_2 = "#ALIAS#:KPIManagerId_2";
        private const string ContractKPIManagerKey_3 = "#ALIAS#:KPIManagerId_3";

        //колонки
        public const string ClientLegalStatusKey = "#ALIAS#:ClientLegalStatus";
        /// <summary>
        /// Public, unlike the group keys above, and used both as groupings and as cases in
        /// MapGroupPresentation.
        /// </summary>
        public const string ClientLoyalityLevelKey = "#ALIAS#:ClientLoyaltyStatus";

        /// <summary>
        /// These St keys are the keys of AppliableColumnScalars; each is paired there with a
        /// caption, a value type and a presenter.
        /// </summary>
        public const string TotalPaysSummStKey = "#ALIAS#:TotalPaysSummSt";
        public const string TotalBalanceSumStKey = "#ALIAS#:TotalBalanceSumSt";
        public const string RentSummStKey = "#ALIAS#:RentSummSt";
        public const string DepositSummStKey = "#ALIAS#:DepositSummSt";
        public const string FinesGBDDCalculatedSumStKey = "#ALIAS#:FinesGBDDCalculatedSumSt";
        public const string DepositBalanceStKey = "#ALIAS#:DepositBalanceSt";
        public const string FinesGBDDBalanceStKey = "#ALIAS#:FinesGBDDBalanceSt";

        /// <summary>
        /// No initializer or constructor assigns this get-only auto-property, so it keeps the bool
        /// default of false.
        /// </summary>
        protected override bool IsMetricSourceUtc { get; }

        /// <summary>
        /// The switch needs compile-time constants, which is why the keys above are const. For
        /// example, key FilialFromKey with group 7 returns the buffered title for filial 7, or
        /// "filialFromId = 7" if the buffer has none.
        /// </summary>
        protected override string MapGroupPresentation(string key, object group)
        {
            // словарь ссылок на справочники не может быть составлен в рантайме, так как начинает цикл обращения к пустым справочникам; 
            // словарь группировок не подходит, так как в памяти остальных модулей именно сами группировки, а здесь вывод через метод; 
            switch (key)
            {
                case ContractTypeKey:
                    // The numeric group value is cast to the contract base type enum before it is
                    // formatted. A value outside the enum still casts without error.
                    return ((MELVANOR.Common.Contracts.Base.XPContractBaseTypes)Convert.ToInt64(group)).ToBaseViewRentRepresentation();
                case FilialFromKey:
                    var filialFrom = Convert.ToInt64(group);
                    return FilialsFactory.GetFilialTitleFromBuffer(filialFrom) ?? $"filialFromId = {filialFrom}";
                case FilialToKey:
                    var filialTo = Convert.ToInt64(group);
                    return FilialsFactory.GetFilialTitleFromBuffer(filialTo) ?? $"filialToId = {filialTo}";
                case StateKey:
                    return ((MELVANOR.Common.Contracts.XPContractStates)Convert.ToInt64(group)).ToBaseViewRentRepresentation();
                case AutoClassKey:
                    // Only the auto-class case looks up a dictionary by the group's string form. A
                    // missing entry or title yields an empty string rather than an id-based
                    // fallback.
                    return Dictionaries.Config.Dicts["dict_xp_AutoClass"].GetValue(group.ToString(), true)?.Title ?? "";
                case ClientLegalStatusKey:
                    // The legal status and loyalty keys use ToBaseViewRepresentation, whereas
                    // contract type and state use the Rent variant.
                    return ((ClientLegalStatusTypes)Convert.ToInt64(group)).ToBaseViewRepresentation();
                case ClientLoyalityLevelKey:
                    return ((ClientLoyaltyStatusTypes)Convert.ToInt64(group)).ToBaseViewRepresentation();
                case ContractRequestManagerKey:
                case ContractCreateManagerKey:
                case ContractWriteManagerKey:
                case ContractCloseManagerKey:
                case FirstPaymentManagerKey:
                case ContractKPIManagerKey:
                case ContractKPIManagerKey_2:
                case ContractKPIManagerKey_3:
                    var userId = Convert.ToInt64(group);
                    // The user is fetched through the shared UserItemsFactory instance. If there
                    // is no user or no FIO, the result is, for example, "userId = 42".
                    return UserItemsFactory.Instance.GetUser(userId, true, null) ?.FIO ?? $"userId = {userId}";
                default:
                    // Every key in AppliableGroupings has a case above, so only keys from other
                    // sources reach the base implementation.
                    return base.MapGroupPresentation(key, group);
            }
        }

        /// <summary>
        /// The cast means the extractor accepts only BaseXPContract instances; any other
        /// IBaseObject throws InvalidCastException.
        /// </summary>
        public override Func<IBaseObject, IBaseObject> ToDtoExtractor => (IBaseObject obj) =>
            ((MELVANOR.Common.Contracts.Base.BaseXPContract)obj).ToModuleDto();

        /// <summary>
        /// Expression-bodied, so each read builds a new dictionary. It maps filter mnemonics to the
        /// names of the module's own filter fields.
        /// </summary>
        public override Dictionary<string, string> MapMetricFilterToModuleFilter => 
            new Dictionary<string, string>
            {
                { XPContractMetricFilter.ContractTypeMnemonic, "ddlContractType" },
                { XPContractMetricFilter.StatesMnemonic, "ddlContractsStateFilter" }, 
                { XPContractMetricFilter.FilialFromMnemonic, "ddlFilialFrom" },
                { XPContractMetricFilter.FilialToMnemonic, "ddlFilialTo" },
                { XPContractMetricFilter.ClientLegalStatusesMnemonic, "ddlClientLegalType" },
                { XPContractMetricFilter.ClientLoyalityLevelsMnemonic, "ddlClientLoyaltyStatus" },
                { XPContractMetricFilter.FlagsMnemonic, "ddlFlags" },
                { XPContractMetricFilter.AutoClassMnemonic, "ddlAutoClass" },
                { XPContractMetricFilter.ActiveTaskCodesMnemonic,  "ddlTasks"},
                { XPContractMetricFilter.ClientActionValueMnemonic, "ddlContractsExpectedClientActionFilter" },
                { XPContractMetricFilter.BalanceMinMnemonic, "txtBalanceStart" },
                { XPContractMetricFilter.BalanceMaxMnemonic, "txtBalanceEnd" },
                { XPContractMetricFilter.IsOverdueBalanceMnemonic, "chbIsOverdueContracts" },
                { XPContractMetricFilter.OverdueBalanceDaysMinMnemonic, "txtOverdueDaysFrom" },
                { XPContractMetricFilter.OverdueBalanceDaysMaxMnemonic, "txtOverdueDaysTo" },
                { XPContractMetricFilter.ReturnDepositMnemonic, "chbDepositReturn" }
            };



        public override string Id => "75C9EF44-1B99-4399-8DDD-6197D2A4131A";

        public override string PresentationName => "Договоры";

        /// <summary>
        /// Rent start is the date the metric is measured against.
        /// </summary>
        protected override string MetricSourceKey => DateFromKey;

        public override string AppliableModuleId => "BaseXPContractModule";

        /// <summary>
        /// Evaluated once per instance by creating a contract items factory and reading its
        /// TableName through the DefaultCoreItemsFactory&lt;BaseDogovor&gt; type.
        /// </summary>
        protected override string TableNameString { get; } =
            ((DefaultCoreItemsFactory<BaseDogovor>)new MELVANOR.Common.Contracts.Base.BaseXPContractItemsFactory()).TableName;

        public override string ModuleListId => "BaseContractModuleList";

        /// <summary>
        /// The generic argument of each presenter matches the Type stored beside it.
        /// TotalPaysSummSt is long, while the other entries are double or decimal.
        /// </summary>
        public override Dictionary<string, Tuple<string, Type, IPresenter>> AppliableColumnScalars { get; } =
            new Dictionary<string, Tuple<string, Type, IPresenter>>
            {
                { TotalPaysSummStKey, new Tuple<string, Type, IPresenter>("Начислено", typeof(long), DelegatePresentersFactory.CreatePresenter<long>()) },
                { RentSummStKey, new Tuple<string, Type, IPresenter>("Аренда", typeof(double), DelegatePresentersFactory.CreatePresenter<double>()) },
                { DepositSummStKey, new Tuple<string, Type, IPresenter>("Залог", typeof(double), DelegatePresentersFactory.CreatePresenter<double>()) },
                { FinesGBDDCalculatedSumStKey, new Tuple<string, Type, IPresenter>("Штрафы", typeof(decimal), DelegatePresentersFactory.CreatePresenter<decimal>()) },
                { TotalBalanceSumStKey, new Tuple<string, Type, IPresenter>("Баланс", typeof(decimal), DelegatePresentersFactory.CreatePresenter<decimal>()) },
                { DepositBalanceStKey, new Tuple<string, Type, IPresenter>("Залог.Баланс", typeof(double), DelegatePresentersFactory.CreatePresenter<double>()) },
                { FinesGBDDBalanceStKey, new Tuple<string, Type, IPresenter>("Штрафы.Баланс", typeof(decimal), DelegatePresentersFactory.CreatePresenter<decimal>()) }
            };

        /// <summary>
        /// Must stay in step with the manager entries of AppliableGroupings, since both use the
        /// same keys and captions.
        /// </summary>
        public override Dictionary<string, string> UserFilterFields { get; } =
            new Dictionary<string, string>
            {
                { ContractRequestManagerKey, "Заявку создал" },
                { ContractCreateManagerKey, "Договор создал" },
                { ContractWriteManagerKey, "Договор оформил" },
                { ContractCloseManagerKey, "Договор закрыл" },
                { FirstPaymentManagerKey, "Первая оплата" },
                { ContractKPIManagerKey, "KPI-менеджер" },
                { ContractKPIManagerKey_2, "KPI-менеджер 2" },
                { ContractKPIManagerKey_3, "KPI-менеджер 3" },
            };

        /// <summary>
        /// Adding a key here without a matching case in MapGroupPresentation sends its values to
        /// the base implementation.
        /// </summary>
        public override Dictionary<string, string> AppliableGroupings { get; } =
            new Dictionary<string, string>
            {
                { ContractTypeKey, "Тип договора" },
                { StateKey, "Статус" },
                { FilialFromKey, "Филиал передачи" },
                { FilialToKey, "Филиал возврата" },
                { ClientLegalStatusKey, "Юридический статус клиента" },
                { ClientLoyalityLevelKey, "Уровень лояльности" },
                { AutoClassKey, "Класс ТС" },
                { ContractRequestManagerKey, "Заявку создал" },
                { ContractCreateManagerKey, "Договор создал" },
                { ContractWriteManagerKey, "Договор оформил" },
                { ContractCloseManagerKey, "Договор закрыл" },
                { FirstPaymentManagerKey, "Первая оплата" },
                { ContractKPIManagerKey, "KPI-менеджер" },
                { ContractKPIManagerKey_2, "KPI-менеджер 2" },
                { ContractKPIManagerKey_3, "KPI-менеджер 3" }
            };

       /// <summary>
       /// The keys here are the selectable date fields: rent start, rent end and creation date.
       /// </summary>
       public override Dictionary<string, string> AppliableDateTimeMetricFields { get; } =
            new Dictionary<string, string>
            {
                { DateFromKey, "Начало аренды" },
                { DateToKey, "Конец аренды" },
                { CreationDateKey, "Дата создания" }
            };

        /// <summary>
        /// The outer key pairs a context mnemonic with its caption. The inner dictionary lists the
        /// allowed rules: no filial filtering, filtering by the handover filial, or filtering by
        /// the return filial.
        /// </summary>
        public override Dictionary<Tuple<string, string>, Dictionary<string, string>> AppliableContextFilterMapRules { get; } =
            new Dictionary<Tuple<string, string>, Dictionary<string, string>>
            {
                {
                    new Tuple<string, string>(XPContractMetricFilter.ContextMapTitleFilialsMnemonic, "Поле для внешней фильтрации по филиалу"),
                    new Dictionary<string, string>
                    {
                        { XPContractMetricFilter.ContextMapRuleNonFilterByFilial, "Не фильтровать по филиалу" },
                        { XPContractMetricFilter.ContextMapRuleFilialsFromMnemonic, "Филиал передачи" },
                        { XPContractMetricFilter.ContextMapRuleFilialsToMnemonic, "Филиал возврата"}
                    }
                }
            };

        protected override long TableId => 16L;

    }
}
