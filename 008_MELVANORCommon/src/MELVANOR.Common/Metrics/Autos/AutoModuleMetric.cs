/*
 * Describes the fleet metric: its id, display name, target module and list, source table,
 * groupings, and how metric filter keys map onto module filter controls. Query building is left to
 * XPAutoMetricFilter through the generic base class. MapGroupPresentation turns the raw group
 * values of the three groupings into display titles and hands any other key to the base class.
 */
using System;
using System.Collections.Generic;
using Atis.Aquilon2.Core;
using XL.Base.Auto;
using XL.Base.Common.Core;
using XL.Base.Common.Logger;
using XL.Base.Common.Utils;
using XL.Base.Dictionaries;
using XL.Base.FieldsData;
using XL.Base.Filials;
using XL.Base.Metrics.Common;
using XL.Base.Metrics.Contracts;
using XL.Base.Metrics.ModuleMetrics;
using XL.Base.Metrics.ModuleMetrics.Requests;
using XL.Base.Modules;
using XL.Base.Modules.DtoFactory.Classes;
using XL.Base.Modules.DtoFactory.Interfaces;
using MELVANOR.Common.Auto;

namespace MELVANOR.Common.Metrics.Autos
{
    using Config = XL.Base.Dictionaries.Config;
    /// <summary>
    /// Метрика модуля транспорта
    /// </summary>
    public class XPAutoModuleMetric : CoreModuleMetric<XPAutoMetricFilter>
    {
        /// <inheritdoc />
        public override string Id { get; } = "91C7201F-9D0F-4F86-B719-180135F23452";

        public override string PresentationName { get; } = "Автопарк";

        public override string AppliableModuleId { get; } = "AutosModule";

        /// <summary>
        /// This and the next dictionary are empty, so the metric offers no column scalars and no
        /// date-time fields.
        /// </summary>
        public override Dictionary<string, Tuple<string, Type, IPresenter>> AppliableColumnScalars { get; } =
            new Dictionary<string, Tuple<string, Type, IPresenter>>();

        public override Dictionary<string, string> AppliableDateTimeMetricFields { get; } = new Dictionary<string, string>
        {
        };

        /// <inheritdoc />
        protected override string TableNameString { get; } = new VehicleItemsFactory().TableName;

        /// <inheritdoc />
        public override string ModuleListId { get; } = "AutoModuleList";

        /// <inheritdoc />
        public override Dictionary<string, string> AppliableGroupings { get; } = new Dictionary<string, string>
        {
            {"#NUMBER#:10", "Филиал"},
            {"#ALIAS#:AutoState", "Статус"},
            {"#ALIAS#:AutoClassCode", "Класс ТС"},
        };
        /// <summary>
        /// These constants repeat the keys of AppliableGroupings. The switch below matches on them,
        /// so the two sets must stay identical.
        /// </summary>
        private const string FilialKey = "#NUMBER#:10";

        private const string StateKey = "#ALIAS#:AutoState";

        private const string AutoClassKey = "#ALIAS#:AutoClassCode";

        protected override string MapGroupPresentation(string key, object group)
        {
            switch (key)
            {
                case FilialKey:
                    // Convert.ToInt64 throws on a group value it cannot convert. A filial with no
                    // buffered title is shown by its id, for example "filialId = 42".
                    var filialId = Convert.ToInt64(group);
                    return FilialsFactory.GetFilialTitleFromBuffer(filialId) ?? $"filialId = {filialId}";
                case StateKey:
                    // The group value is cast to AutoStates by its number, and a null
                    // representation becomes an empty string.
                    return AutoHelper.ToBaseViewRepresentation((AutoStates) Convert.ToInt64(group)) ?? "";
                case AutoClassKey:
                    // The class code is looked up by its string form in the AutoClass dictionary.
                    // An unknown code yields an empty title.
                    var classDict = Config.Dicts[XPDictionaryMnemonics.AutoClass];
                    return classDict.GetValue(group.ToString())?.Title ?? string.Empty;
                default:
                    return base.MapGroupPresentation(key, group);
            }
        }

        /// <summary>
        /// A new dictionary is built on every read. Each metric filter mnemonic maps to the id of
        /// the module filter control that holds the same setting.
        /// </summary>
        public override Dictionary<string, string> MapMetricFilterToModuleFilter => new Dictionary<string, string>
        {
            {XPAutoMetricFilter.FilialsMnemonic, "ddlCheckedFilials"},
            {XPAutoMetricFilter.StatesMnemonic, "ddlAutoState"},
            {XPAutoMetricFilter.AutoClassMnemonic, "ddlAutoClass"},
            {XPAutoMetricFilter.FlagsMnemonic, "ddlFlags"},
            {XPAutoMetricFilter.IsNeedToChangeFilialMnemonic, "chbNeedMove"},
            {XPAutoMetricFilter.DaysToReservMnemonic, "txtDaysToReserv"},
            {XPAutoMetricFilter.IsPlannedRepairMnemonic, "chbPlannedRepair"}
        };

        /// <inheritdoc />
        public override Dictionary<string, string> UserFilterFields { get; } = new Dictionary<string, string>();

        /// <inheritdoc />
        protected override long TableId { get; } = 12;

        /// <inheritdoc />
        protected override string MetricSourceKey { get; }

        /// <inheritdoc />
        protected override bool IsMetricSourceUtc { get; }
    }
}
