/*
 * Holds a set of method-name strings as static fields; most take their value from nameof, so each
 * equals its own field name, while the last three use dotted strings.
 */
namespace MELVANOR.Common.IntegrationApi
{
    public static class XPApiMethods
    {
        /// <summary>
        /// nameof is resolved at compile time, so this holds the text "ModifyOrAddAutoModel", and
        /// renaming the field changes the string too.
        /// </summary>
        public static string ModifyOrAddAutoModel = nameof(ModifyOrAddAutoModel);

        public static string GetAllAutoModels = nameof(GetAllAutoModels);

        public static string GetAllAutoModelsFull = nameof(GetAllAutoModelsFull);

        public static string GetAutos = nameof(GetAutos);

        public static string SearchAutos = nameof(SearchAutos);

        public static string SearchAutosWithFullAutoData = nameof(SearchAutosWithFullAutoData);

        public static string GetFilterParams = nameof(GetFilterParams);

        public static string GetAutoModelById = nameof(GetAutoModelById);

        public static string GetAutoInfo = nameof(GetAutoInfo);

        public static string GetAutoCalendar = nameof(GetAutoCalendar);

        public static string GetAutoModelShortById = nameof(GetAutoModelShortById);

        public static string ModifyOrAddTarif = nameof(ModifyOrAddTarif);

        public static string GetContractsForList = nameof(GetContractsForList);

        public static string ChangeAutoTitleFormat = nameof(ChangeAutoTitleFormat);

        /// <summary>
        /// These values are written by hand in a Prefix.Name form, so renaming these fields leaves
        /// their strings unchanged.
        /// </summary>
        public static string SynchronizationAutoModels = "Models.Synchronization";

        public static string UpdateTarifsForAllAuto = "Auto.UpdateTarifsForAllAuto";

        public static string SynchronizationSingleAutoModel = "Models.SynchronizationSingle";
    }
}
