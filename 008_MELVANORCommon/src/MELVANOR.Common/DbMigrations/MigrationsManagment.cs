/*
 * Keeps the database migration setup for the XPress client in one place: a fixed list of migration
 * key strings that must already be recorded, a check that reads recorded keys from the DbInfo
 * table and reports the first required key it can't find, and a routine that registers
 * CoreMigration entries with the shared MigrationLManager.Instance. The three parts are linked
 * only through key strings: GetRequiredMigrationNamesForClient supplies the names that
 * CheckRequiredMigrationNames looks up, and InitMigrationManger registers migrations under keys of
 * the same form. Matching is by exact, case-sensitive string, so the prefix, the casing of
 * DbMigrations or DBMigrations and any numeric suffix all count. The check opens its own
 * SqlConnection and needs nothing from the registration routine.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Tortalor.Aquilon2.Core.BaseInfo;
using XL.Base.Common.Utils.Exceptions;
using XL.Base.DbMigrations;
using XL.Base.Utils;

namespace MELVANOR.Common.DbMigrations
{
    /// <summary>
    /// Набор миграций для клиента XPress
    /// </summary>
    public static class MigrationsManagment
    {
        /// <summary>
        /// Выдать имена требуемых миграций для XPress
        /// </summary>
        /// <returns></returns>
        public static string[] GetRequiredMigrationNamesForClient()
        {
            // Each call builds a new array, so a caller that changes the result changes only its
            // own copy. Order matters: CheckRequiredMigrationNames walks the array from the top
            // and stops at the first name not found in DbInfo. Several base names appear more than
            // once with different suffixes, for example UpdateAutoStates followed by -3, -4 up to
            // -13, and each suffixed string is a separate required key. The spelling of every
            // entry must stay identical to the key used when the migration is registered.
            return new[]
            {
                "XL.Base.DbMigrations.Clients.Actual.IntroduceContractsCountStatuses",
                "XP.Common.DbMigrations.Operations.Actual.InitAmountPeriods",
                "XP.Common.DbMigrations.Contracts.Actual.UpdateAllXpContractFields",
                "XL.Base.DBMigrations.VehicleFines.Actual.UpdateVehicleFines",
                "XP.Common.DbMigrations.Acts.Actual.UpdateAllXpActs",
                "XP.Common.DbMigrations.Acts.Actual.DropBrokenActs",
                "XP.Common.DbMigrations.Contracts.Actual.UpdateXpContractAdress",
                "XP.Common.DbMigrations.Operations.Actual.UpdateInnerSumOperations",
                "XP.Common.DbMigrations.Contracts.Actual.FixCalculationsClientId",
                "XP.Common.DbMigrations.BusinessTasks.Actual.UpdateAllBusinessTasks",
                "XL.Base.DBMigrations.Events.PhoneCallEventsMigration.FixCallEventsStructure",
                "XL.Base.DbMigrations.Requests.Actual.InitCloseDate",
                "XL.Base.DbMigrations.Requests.Actual.ChangeRequestWorkingState",
                "XL.Base.DBMigrations.Notifications.TypesSplitMigration.SplitTypes",
                "XL.Base.DBMigrations.Notifications.HoldingClientsCreation.FillLinkedClientsInformation",
                "XL.Base.DbMigrations.Money.Actual.FixPaydSumInCalculations",
                "XL.Base.DbMigrations.Requests.Actual.InitFeedBackDateMax",
                "XL.Base.DbMigrations.Money.Actual.SetClientLegalTypeAndClientLoyaltyStatusInMoneyObjects",
                "XL.Base.DbMigrations.PhoneCalls.Actual.SetClientLegalStatusAndLoyaltyStatus",
                "XP.Common.DbMigrations.BusinessTasks.Actual.UpdateAutoBusinessTasks",
                "XL.Base.DbMigrations.Clients.Phones.IntroducePhonesRedundancy",
                "XP.Common.DbMigrations.BusinessTasks.Actual.UpdateAllBusinessTasks2",
                "XL.Base.DBMigrations.Clients.Redundancy.IntroducePhonesRedundancy",
                "XL.Base.DbMigrations.Contracts.Actual.UpdateClientsTypes",
                "XL.Base.DBMigrations.Requests.Phones.IntroducePhonesRedundancy",
                "XL.Base.DbMigrations.Config.Actual.UpdateSummaryInfoStructure",
                "XP.Common.DbMigrations.Contracts.Actual.UpdateSecondaryPaymentObject-3",
                "XL.Base.DbMigrations.Clients.Phones.RetryFixInternationalPhones",
                "XP.Common.DbMigrations.Clients.Actual.ClearBrokenClients",
                "XP.Common.DbMigrations.BusinessTasks.Actual.UpdateAutoMovingBusinessTasks2",
                "XP.Common.DbMigrations.Operations.Actual.MoveClientAccountSumToContractAndRebuildOperations",
                "XP.Common.DbMigrations.BusinessTasks.Actual.UpdateStateAutoBusinessTask",
                "XP.Common.DbMigrations.Contracts.Actual.FixConflictedContracts",
                "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates",
                "XL.Base.DBMigrations.Operations.Actual.UpdateDirectionForInnerPaymentOperations-2",
                "XL.Base.DBMigrations.Payments.Actual.UpdatePaymentsDescription",
                "XL.Base.DBMigrations.VehicleFines.Simple.IntroduceCreationDateTime-1",
                "XL.Base.DBMigrations.Payments.Actual.UpdateProfitType-2",
                "XL.Base.DbMigrations.Requests.Actual.FixStatesTime",
                "XL.Base.DBMigrations.Requests.Clients.UpdateClientsTypes",
                "XL.Base.DBMigrations.Payments.Actual.UpdatePaymentsLoayltyState",
                "XL.Base.DbMigrations.Requests.Actual.FixLastManagerId",
                "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-3",
                "XP.Common.DbMigrations.ModuleFilters.Actual.RenameTextFilter",
                "XL.Base.DbMigrations.Clients.Actual.InitClientGroups",
                "XP.Common.DbMigrations.BusinessTasks.Actual.RemoveAutoMovingBusinessTasks",
                "XL.Base.DBMigrations.Auto.Actual.InitMilleageUpdatingDateTime",
                "XP.Common.DbMigrations.Contracts.Actual.FixDeliveries3",
                "XP.Common.DbMigrations.UserSettings.Actual.UpdateXPContractsModule",
                "XL.Base.DbMigrations.Clients.Actual.IntroduceContractsFilialsAndCompanies2",
                "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-4",
                "XP.Common.DbMigrations.Contracts.Actual.UpdateDeliveries",
                "XP.Common.DbMigrations.Damages.Actual.UpdateDamages",
                "XP.Common.DbMigrations.Auto.Actual.UpdateAllAutoTasks",
                "XL.Base.DbMigrations.Contracts.Actual.InitFeedBackTime",
                "XP.Common.DbMigrations.Acts.Actual.InitClientId",
                "XL.Base.DBMigrations.Dictionary.Actual.ClearRepairTypeDictionary",
                "XL.Base.DbMigrations.Clients.Actual.UpdateDriverLicence01",
                "XL.Base.DbMigrations.Clients.Actual.UpdateDriverLicence02",
                "XL.Base.DBMigrations.Dictionary.Actual.SortAddServicesByName",
                "XL.Base.DbMigrations.Requests.Actual.UpdatePassports",
                "XL.Base.DbMigrations.Clients.Actual.InitClientGender-2",
                "XL.Base.DbMigrations.Modules.Actual.UpdateRequestsFilters",
                "XL.Base.DBMigrations.Operations.Actual.FixOperationsExchangePreviousClosedDate-2",
                "XP.Common.DbMigrations.Auto.Actual.InitArchiveDateTime",
                "XP.Common.DbMigrations.Auto.Actual.InitAutoStatistics",
                "XL.Base.DBMigrations.Clients.Redundancy.IntroduceCitiesRedundancy",
                "XP.Common.DbMigrations.Contracts.Actual.SetFromFilial",
                "XP.Common.DbMigrations.Contracts.Actual.SetContractFilialDependencies2",
                "XL.Base.DbMigrations.Modules.Actual.MigrateCustomTabs",
                "XL.Base.DbMigrations.Modules.Actual.FixMigrateCustomTabs",
                "XL.Base.DBMigrations.VehicleFines.Actual.ChangeUtcToLocalTimeVehicleFine",
                "XL.Base.DBMigrations.Requests.Actual.InitCurrentSalesStepState",
                "XL.Base.DBMigrations.Clients.Redundancy.IntroduceContractDatesRedundancy",
                "XL.Base.DbMigrations.UserRoles.Actual.AddRoleAndPersonalDataAccess",
                "XL.Base.DbMigrations.Config.Actual.InitIntegrationApiKey",
                "XL.Base.DBMigrations.Auto.Actual.InitMilleageNextTo",
                "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-5",
                "XL.Base.DbMigrations.Users.Actual.ChangeFormatAddFilials",
                "XP.Common.DbMigrations.Contracts.Actual.FixGIBDDFines",
                "XP.Common.DbMigrations.ModuleFilters.Actual.ChangeUsersComboboxes2",
                "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-7",
                "XL.Base.DbMigrations.Requests.Actual.FixFirstActivity",
                "XP.Common.DbMigrations.Auto.Actual.InitOwnContractType3",
                "XP.Common.DbMigrations.Contracts.Actual.FixDepositDateAndSumm2",
                "XL.Base.DBMigrations.Clients.Redundancy.FixClientBirthDayWithowtYear5",
                "XP.Common.DbMigrations.Contracts.Actual.FixDepositBalance",
                "XP.Common.DbMigrations.Auto.Actual.InitCustomTitles",
                "XP.Common.DbMigrations.ModulesLists.Actual.InitDailyPlanLists",
                "XP.Common.DbMigrations.ModulesLists.Actual.InitSearchAndActivitiesLists",
                "XL.Base.DbMigrations.Users.Actual.InitLinkedPhones",
                "XL.Base.DBMigrations.VehicleFines.Actual.InitCompanyPaidFlag",
                "XP.Common.DbMigrations.Contracts.Actual.InitDebtDate2",
                "XP.Common.DbMigrations.Contracts.Actual.RecalcContractsWithDiscountFailStatus",
                "XL.Base.DbMigrations.Requests.Actual.FixFirstActivity2",
                "XL.Base.DbMigrations.Clients.Actual.InitReverseContactPersons2",
                "XL.Base.DbMigrations.Contracts.Actual.InitClientPhoneInClontract2",
                "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-8",
                "XP.Common.DbMigrations.Contracts.Actual.UpdateContractsAutoCodes",
                "XP.Common.DbMigrations.BusinessTasks.Actual.UpdateStateAutoBusinessTask2",
                "XP.Common.DbMigrations.Acts.Actual.RemoveFields",
                "XP.Common.DbMigrations.Clients.Actual.RecalcClientBalancesForDeliveryAndMovenment2",
                "XP.Common.DbMigrations.Acts.Actual.InitMileageGaps3",
                "XP.Common.DbMigrations.Contracts.Actual.UpdateContractsAutoCodes2",
                "XP.Common.DbMigrations.Auto.Actual.InitRequestReserved",
                "XP.Common.DbMigrations.ModulesLists.Actual.InitReservesLists",
                "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-9",
                "XL.Base.DbMigrations.Money.Actual.InitFirstAndSecodObjectType",
                "XP.Common.DbMigrations.Money.Actual.FixCompanyIdInMoney",
                "XP.Common.DbMigrations.Auto.Actual.InitBaseTarifsCollection2",
                "XL.Base.DbMigrations.Clients.Actual.FixDoubleInnProperty2",
                "XL.Base.DBMigrations.VehicleFines.Actual.UpdateVehicleFineDateFines",
                "XL.Base.DBMigrations.Auto.Actual.FixOsagoKasko",
                "XP.Common.DbMigrations.Auto.Actual.FixRequestReserved2",
                "XP.Common.DbMigrations.Contracts.Actual.UpdateClientsCategoryAndAutoClassCode",
                "XP.Common.DbMigrations.TpsEvents.Actual.InitClientStatesAndCategories",
                "XL.Base.DBMigrations.Clients.Redundancy.FixBirthDay",
                "XL.Base.DbMigrations.Clients.Actual.FixContractRedundancy",
                "XL.Base.DbMigrations.Requests.Actual.FixDealParams",
                "XP.Common.DbMigrations.Contracts.Actual.UpdateUsingTerritory",
                "XP.Common.DbMigrations.Contracts.Actual.UpdateDocumentPack2",
                "XP.Common.DbMigrations.Contracts.Actual.InitPlannedSourceCode",
                "XP.Common.DbMigrations.VehicleFines.Actual.InitSourceString",
                "XP.Common.DbMigrations.ModulesLists.Actual.InitModuleLists",
                "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-10",
                "XP.Common.DbMigrations.Acts.Actual.InitNewActsConfig",
                "XP.Common.DbMigrations.Auto.Actual.UpdateDictType",
                "XP.Common.DbMigrations.ModuleFilters.Actual.FixAutoStatesFilters",
                "XL.Base.DbMigrations.Contracts.Actual.FixFirstPaymentSource",
                "XP.Common.DbMigrations.Auto.Actual.FixRequestReservedNew",
                "XL.Base.DBMigrations.Auto.Actual.FixPhotosSize",
                "XP.Common.DbMigrations.ModulesLists.Actual.InitSomeNewLists",
                "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-11",
                "XP.Common.DbMigrations.Money.Actual.FixFineCalculationSum",
                "XP.Common.DbMigrations.Auto.Actual.FixRequestReservedNew4", //намеренное дублирование
                "XP.Common.DbMigrations.Auto.Actual.InitLastActInfo",
                "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-12",
                "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-4",
                "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-8", //перерезет сессии для всех пользователей
                "XP.Common.DbMigrations.Auto.Actual.FixBaseTarifsCollection",
                "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-9",
                "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-13",
                "XL.Base.DBMigrations.VehicleFines.Actual.InitLegalAndLoyaltyTypes",
                "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-11",
                "XP.Common.DbMigrations.TpsEvents.Actual.InitMultipleProviders",
                "XP.Common.DbMigrations.Auto.Actual.UpdateAutoAdditionalSerives-1",
                "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-12",
                "XP.Common.DbMigrations.ModulesLists.Actual.InitTpsLists3",
                "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-14", //перерезет сессии для всех пользователей
                "XL.Base.DbMigrations.Users.Actual.FixFioAndPassport",
                "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-16", //перерезет сессии для всех пользователей
                "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-17", //перерезет сессии для всех пользователей
                "XL.Base.DbMigrations.Requests.Actual.FixImprestPayments",
                "XP.Common.DbMigrations.Auto.Actual.RebuildAutoGeneratedTarifs",
                "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-18",
                "XP.Common.DbMigrations.ModulesLists.Actual.InitRepairsLists-6",
                "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-19" //перерезет сессии для всех пользователей
            };
        }

        /// <summary>
        /// Проверить установку всех необходимых миграций
        /// </summary>
        /// <param name="failMigrationName"></param>
        /// <returns></returns>
        public static bool CheckRequiredMigrationNames(out string failMigrationName)
        {
            // An out parameter must be assigned on every path, including the exception path that
            // returns false, so it is set before anything can throw.
            failMigrationName = "";
            // C# does not allow an out parameter inside a lambda, so the lambda writes to this
            // local instead, and the value is copied to failMigrationName only after the lambda
            // has finished without an exception.
            string localFailMigration = "";
            // The lambda runs through ExceptionsEater.TryCallDefault, and the code after the call
            // treats a non-null ex as a failed check. Every step inside, from opening the
            // connection to scanning the required list, counts as one attempt, so an error at any
            // of them leads to the false return.
            ExceptionsEater.TryCallDefault(() =>
            {
                // Reads only the rows whose _group is 'DataMigrations'; their _key column holds
                // the migration names compared below. The query text is fixed and takes no
                // parameters.
                var query = "select * from DbInfo where _group = 'DataMigrations'";
                // Maps each recorded key to its parsed _value. Only the keys are used afterwards,
                // so the dictionary works as a lookup set of recorded migration names. It uses the
                // default string comparer, which is ordinal and case-sensitive.
                var migrations = new Dictionary<string, long>();
                // The connection string comes from ConfigSettings.ConnectionString. If the
                // connection can't be opened, the exception ends the lambda and the method returns
                // false.
                var connection = new SqlConnection(ConfigSettings.ConnectionString);
                connection.Open();
                // ExecuteReader on the next line needs the connection that was opened above.
                var cmd = new SqlCommand(query, connection);
                // The reader is forward-only, so each row is seen exactly once as the loop below
                // advances.
                var r = cmd.ExecuteReader();
                // When the group has no rows, the loop is skipped and the dictionary stays empty.
                // Every required name then counts as missing, so the first list entry,
                // XL.Base.DbMigrations.Clients.Actual.IntroduceContractsCountStatuses, is the name
                // reported.
                if (r.HasRows)
                {
                    // Read moves forward one row per pass and returns false after the last row,
                    // which ends the loop.
                    while (r.Read())
                    {
                        // The key string is used exactly as read, with no trimming or case
                        // folding, so it must match a required name character for character.
                        var key = r["_key"].ToString();
                        // The _value text is parsed with CommonTools.GetLong and only stored. The
                        // check below looks at keys alone.
                        var value = CommonTools.GetLong(r["_value"].ToString(), false);
                        // Repeated keys are skipped because Dictionary.Add throws on a duplicate.
                        // With two rows for the same key, valued 5 and then 7 in read order, the
                        // entry keeps 5.
                        if (!migrations.ContainsKey(key))
                        {
                            migrations.Add(key, value);
                        }
                    }
                }
                // The reader and the connection are closed as soon as the rows are loaded, so the
                // comparison below runs entirely in memory.
                r.Close();
                connection.Close();
                // Compares the required names, in list order, against the keys loaded from DbInfo.
                // The database is not touched again.
                foreach (var migration in GetRequiredMigrationNamesForClient())
                {
                    // The lookup is an exact ordinal match, so a recorded
                    // 'XL.Base.DbMigrations...' key does not satisfy a required
                    // 'XL.Base.DBMigrations...' name.
                    if (!migrations.ContainsKey(migration))
                    {
                        // Only the first missing name is kept. For example, if DbInfo holds the
                        // first two required names but not the third, this records
                        // 'XP.Common.DbMigrations.Contracts.Actual.UpdateAllXpContractFields' and
                        // the loop stops.
                        localFailMigration = migration;
                        // Leaving the loop here keeps the earliest missing entry. Without the
                        // break, any later missing name would overwrite it.
                        break;
                    }
                }
            }, out var ex);
            // An exception means the check could not run. The method returns false, and
            // failMigrationName keeps the value set at the top, whatever the lambda had recorded
            // before it failed.
            if (ex != null)
            {
                // This assignment changes only the local. failMigrationName was already set at the
                // top and is not changed on this path.
                localFailMigration = "";
                return false;
            }

            // Reached only when the lambda finished without an exception. The local holds either
            // the first required name absent from DbInfo or its initial value if every name was
            // found.
            failMigrationName = localFailMigration;
            // True means only that the check completed, not that all migrations are present.
            // Callers must look at failMigrationName to tell which of the two cases holds.
            return true;
        }

        /// <summary>
        /// Инициализировать Менеджер Миграций под Х
        /// </summary>
        public static void InitMigrationManger()
        {
            // Each statement in this method builds a CoreMigration from a migration routine and a
            // key string and passes it to the shared MigrationLManager.Instance. The key string,
            // not the routine's namespace, is what CheckRequiredMigrationNames compares with
            // DbInfo. After the key, calls pass either a single 100, the pair 100, 100, or 100
            // followed by null. This first entry comes before the 'Общие' group, and its key is in
            // the required list.
            MigrationLManager.Instance.Register(new CoreMigration(
                    XL.Base.DBMigrations.Payments.Actual.UpdatePaymentsDescription,
                    "XL.Base.DBMigrations.Payments.Actual.UpdatePaymentsDescription", 100));

            //Общие
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Actual.UpdateAddresses,
                    "XL.Base.DbMigrations.Clients.Actual.UpdateAddresses", 100, 100));
            // Like the other entries of the 'Общие' group, this uses the 100, 100 form. Its key is
            // not in GetRequiredMigrationNamesForClient, so the required-migration check gives the
            // same result whether or not it has been recorded.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Actual.UpdateFios,
                    "XL.Base.DbMigrations.Clients.Actual.UpdateFios", 100, 100));
            // Clients.Actual.UpdatePhones shares its short name with the Requests and
            // TemporaryFixes entries below. Only the full key strings keep them apart, so each key
            // must keep its whole namespace path.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Actual.UpdatePhones,
                    "XL.Base.DbMigrations.Clients.Actual.UpdatePhones", 100, 100));
            // UpdatePhonesTest gets its own key, separate from UpdatePhones. Like its neighbours
            // in this group, it is not one of the required names.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Actual.UpdatePhonesTest,
                    "XL.Base.DbMigrations.Clients.Actual.UpdatePhonesTest", 100, 100));
            // Has the same short name as the Clients entry two statements up; the 'Requests'
            // segment alone makes the key different.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Requests.Actual.UpdatePhones,
                    "XL.Base.DbMigrations.Requests.Actual.UpdatePhones", 100, 100));
            // A Contracts-segment registration in the 100, 100 form. The required-migration check
            // does not look for it.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Contracts.Actual.UpdateAttorneys,
                    "XL.Base.DbMigrations.Contracts.Actual.UpdateAttorneys", 100, 100));
            // Also a Contracts-segment key. Like UpdateAttorneys, it sits only in this
            // registration block and never in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Contracts.Actual.UpdateChecks,
                    "XL.Base.DbMigrations.Contracts.Actual.UpdateChecks", 100, 100));
            // The key's namespace segment is CommonChecks rather than Clients or Contracts. The
            // string is kept exactly as written, because any change produces a different key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.CommonChecks.Actual.UpdateFilials,
                    "XL.Base.DbMigrations.CommonChecks.Actual.UpdateFilials", 100, 100));
            // Last entry of the 'Общие' group. None of the nine keys from UpdateAddresses to here
            // appear in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Actual.IntroduceContacts,
                    "XL.Base.DbMigrations.Clients.Actual.IntroduceContacts", 100, 100));

            // A third UpdatePhones registration, this one under TemporaryFixes.PhonesFix. Its key
            // differs from the two earlier UpdatePhones keys only in the middle segments.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.TemporaryFixes.PhonesFix.UpdatePhones,
                    "XL.Base.DbMigrations.TemporaryFixes.PhonesFix.UpdatePhones", 100, 100));
            // Keeps the 100, 100 form. Like every entry from UpdateAddresses up to
            // IntroduceContractsCountStatuses, its key is not required by the check.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.PhoneCalls.Actual.FixTalkDurationRedundancy,
                    "XL.Base.DbMigrations.PhoneCalls.Actual.FixTalkDurationRedundancy", 100, 100));

            // UpdateFlags under Contracts.Actual, in the 100, 100 form, with a key that the
            // required list does not contain.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Contracts.Actual.UpdateFlags,
                    "XL.Base.DbMigrations.Contracts.Actual.UpdateFlags", 100, 100));
            // Another Clients.Actual entry in the 100, 100 form whose key is outside the required
            // list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Actual.FixEmptyLastName,
                    "XL.Base.DbMigrations.Clients.Actual.FixEmptyLastName", 100, 100));

            // Last of the 100, 100 registrations before the roles region. After MigrateRoles, most
            // entries pass a single trailing 100.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Actual.SeparateClientDueTypes,
                    "XL.Base.DbMigrations.Clients.Actual.SeparateClientDueTypes", 100, 100));

            #region Миграции ролей

            // The routine lives under MELVANOR.Common, but the key is written with the XP.Common
            // prefix. Only the string identifies the migration, so changing the prefix to match
            // the namespace would create a new, different key. This key is not in the required
            // list.
            MigrationLManager.Instance.Register(new CoreMigration(MELVANOR.Common.DbMigrations.UserRoles.Actual.MigrateRoles, "XP.Common.DbMigrations.UserRoles.Actual.MigrateRoles", 100, 100));

            #endregion

            // First name in the required list. If DbInfo has no 'DataMigrations' rows at all, this
            // is the name CheckRequiredMigrationNames reports.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Actual.IntroduceContractsCountStatuses,
                    "XL.Base.DbMigrations.Clients.Actual.IntroduceContractsCountStatuses", 100));

            // Second required name. From here on, most XP.Common keys pair a MELVANOR.Common
            // routine with an XP.Common string, the same way as MigrateRoles.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Operations.Actual.InitAmountPeriods,
                    "XP.Common.DbMigrations.Operations.Actual.InitAmountPeriods", 100));

            #region Миграции договоров

            // Passes null as the last argument instead of a second 100, as do UpdateAllXpActs,
            // DropBrokenActs and UpdateXpContractAdress below. This is the third required name.
            MigrationLManager.Instance.Register(
                new CoreMigration(MELVANOR.Common.DbMigrations.Contracts.Actual.UpdateAllXpContractFields,
                    "XP.Common.DbMigrations.Contracts.Actual.UpdateAllXpContractFields", 100, null));

            #endregion

            // The key uses 'DBMigrations' with a capital B, exactly as in the required list.
            // Because the lookup is case-sensitive, writing DbMigrations here would no longer
            // match.
            MigrationLManager.Instance.Register(new CoreMigration(XL.Base.DBMigrations.VehicleFines.Actual.UpdateVehicleFines,
                    "XL.Base.DBMigrations.VehicleFines.Actual.UpdateVehicleFines", 100));

            // Another registration using the 100, null form, with a MELVANOR.Common routine under
            // an XP.Common key.
            MigrationLManager.Instance.Register(
                new CoreMigration(MELVANOR.Common.DbMigrations.Acts.Actual.UpdateAllXpActs, "XP.Common.DbMigrations.Acts.Actual.UpdateAllXpActs", 100, null));

            // Uses the 100, null form. The key follows UpdateAllXpActs in the required list as
            // well as here.
            MigrationLManager.Instance.Register(
                new CoreMigration(MELVANOR.Common.DbMigrations.Acts.Actual.DropBrokenActs, "XP.Common.DbMigrations.Acts.Actual.DropBrokenActs", 100, null));

            // Last of the four 100, null registrations. The key keeps the spelling 'Adress'
            // exactly as it appears in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(MELVANOR.Common.DbMigrations.Contracts.Actual.UpdateXpContractAdress,
                    "XP.Common.DbMigrations.Contracts.Actual.UpdateXpContractAdress", 100, null));

            // Returns to the single trailing 100 used by almost every registration that follows.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Operations.Actual.UpdateInnerSumOperations,
                    "XP.Common.DbMigrations.Operations.Actual.UpdateInnerSumOperations", 100));

            // A MELVANOR.Common routine registered under an XP.Common key that the required list
            // contains verbatim.
            MigrationLManager.Instance.Register(
                new CoreMigration(MELVANOR.Common.DbMigrations.Contracts.Actual.FixCalculationsClientId,
                    "XP.Common.DbMigrations.Contracts.Actual.FixCalculationsClientId", 100));

            // This routine is registered again further down under 'UpdateAllBusinessTasks2'. Both
            // keys are in the required list, so each one has to be present in DbInfo for the check
            // to get past it.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.BusinessTasks.Actual.UpdateAllBusinessTasks,
                    "XP.Common.DbMigrations.BusinessTasks.Actual.UpdateAllBusinessTasks", 100));

            // The key uses the 'DBMigrations' casing and the Events.PhoneCallEventsMigration path,
            // which the required list repeats exactly.
            MigrationLManager.Instance.Register(
                new CoreMigration(XL.Base.DBMigrations.Events.PhoneCallEventsMigration.FixCallEventsStructure,
                    "XL.Base.DBMigrations.Events.PhoneCallEventsMigration.FixCallEventsStructure", 100));

            // A Requests.Actual entry whose key is required, spelled with 'DbMigrations'.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Requests.Actual.InitCloseDate,
                    "XL.Base.DbMigrations.Requests.Actual.InitCloseDate", 100));

            // Required key. Like the entry above, it uses the 'DbMigrations' spelling, unlike the
            // Notifications keys that follow.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Requests.Actual.ChangeRequestWorkingState,
                    "XL.Base.DbMigrations.Requests.Actual.ChangeRequestWorkingState", 100));

            // The Notifications keys use 'DBMigrations'. Their type segments, TypesSplitMigration
            // here and HoldingClientsCreation next, are part of the key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Notifications.TypesSplitMigration.SplitTypes,
                    "XL.Base.DBMigrations.Notifications.TypesSplitMigration.SplitTypes", 100));

            // Required key under Notifications.HoldingClientsCreation.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Notifications.HoldingClientsCreation.FillLinkedClientsInformation,
                    "XL.Base.DBMigrations.Notifications.HoldingClientsCreation.FillLinkedClientsInformation",
                    100));
            // The spelling 'Payd' in the key matches the required list. Correcting it in one place
            // only would make the lookup fail.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Money.Actual.FixPaydSumInCalculations,
                    "XL.Base.DbMigrations.Money.Actual.FixPaydSumInCalculations", 100));
            // Required Requests.Actual key with a single trailing 100.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Requests.Actual.InitFeedBackDateMax,
                    "XL.Base.DbMigrations.Requests.Actual.InitFeedBackDateMax", 100));

            // A long Money.Actual key that appears in the required list word for word.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Money.Actual.SetClientLegalTypeAndClientLoyaltyStatusInMoneyObjects,
                    "XL.Base.DbMigrations.Money.Actual.SetClientLegalTypeAndClientLoyaltyStatusInMoneyObjects",
                    100));
            // A PhoneCalls.Actual entry that follows the money entry above in both lists.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.PhoneCalls.Actual.SetClientLegalStatusAndLoyaltyStatus,
                    "XL.Base.DbMigrations.PhoneCalls.Actual.SetClientLegalStatusAndLoyaltyStatus", 100));

            // A MELVANOR.Common business-task routine under an XP.Common key that the check
            // requires.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.BusinessTasks.Actual.UpdateAutoBusinessTasks,
                    "XP.Common.DbMigrations.BusinessTasks.Actual.UpdateAutoBusinessTasks", 100));
            // First of three IntroducePhonesRedundancy registrations, here under Clients.Phones
            // with 'DbMigrations'. The other two differ in namespace or casing, and all three keys
            // are required separately.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Phones.IntroducePhonesRedundancy,
                    "XL.Base.DbMigrations.Clients.Phones.IntroducePhonesRedundancy", 100));
            // Reuses the routine from the UpdateAllBusinessTasks entry above. The appended 2 makes
            // a distinct key and is the only thing that tells the two registrations apart.
            MigrationLManager.Instance.Register(
               new CoreMigration(
                   MELVANOR.Common.DbMigrations.BusinessTasks.Actual.UpdateAllBusinessTasks,
                   "XP.Common.DbMigrations.BusinessTasks.Actual.UpdateAllBusinessTasks2", 100));
            // The Clients.Redundancy variant, spelled 'DBMigrations'. It is distinct from the
            // Clients.Phones key registered two statements up.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Clients.Redundancy.IntroducePhonesRedundancy,
                    "XL.Base.DBMigrations.Clients.Redundancy.IntroducePhonesRedundancy", 100));
            // Contracts.Actual.UpdateClientsTypes. A second UpdateClientsTypes under
            // Requests.Clients is registered further down with its own key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Contracts.Actual.UpdateClientsTypes,
                    "XL.Base.DbMigrations.Contracts.Actual.UpdateClientsTypes", 100));
            // Third IntroducePhonesRedundancy key, under Requests.Phones with 'DBMigrations'.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Requests.Phones.IntroducePhonesRedundancy,
                    "XL.Base.DBMigrations.Requests.Phones.IntroducePhonesRedundancy", 100));
            // A Config.Actual entry whose key is in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Config.Actual.UpdateSummaryInfoStructure,
                    "XL.Base.DbMigrations.Config.Actual.UpdateSummaryInfoStructure", 100));

            // The -3 suffix exists only in the key. The routine itself is named
            // UpdateSecondaryPaymentObject without it.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.UpdateSecondaryPaymentObject,
                    "XP.Common.DbMigrations.Contracts.Actual.UpdateSecondaryPaymentObject-3", 100));

            // Required Clients.Phones key. It keeps the 'DbMigrations' casing of the first
            // IntroducePhonesRedundancy entry.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Phones.RetryFixInternationalPhones,
                    "XL.Base.DbMigrations.Clients.Phones.RetryFixInternationalPhones", 100));

            // A MELVANOR.Common routine whose key begins with XP.Common.DbMigrations.Clients.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Clients.Actual.ClearBrokenClients,
                    "XP.Common.DbMigrations.Clients.Actual.ClearBrokenClients", 100));
            // The key ends in 2 while the routine name has no suffix. The check looks only for the
            // suffixed string.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.BusinessTasks.Actual.UpdateAutoMovingBusinessTasks,
                    "XP.Common.DbMigrations.BusinessTasks.Actual.UpdateAutoMovingBusinessTasks2", 100));
            // A long MELVANOR.Common routine name with its key written out in full under the
            // XP.Common prefix.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Operations.Actual.MoveClientAccountSumToContractAndRebuildOperations,
                    "XP.Common.DbMigrations.Operations.Actual.MoveClientAccountSumToContractAndRebuildOperations",
                    100));
            // Registered again further down as UpdateStateAutoBusinessTask2 with the same routine.
            // Each key is required on its own.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.BusinessTasks.Actual.UpdateStateAutoBusinessTask,
                    "XP.Common.DbMigrations.BusinessTasks.Actual.UpdateStateAutoBusinessTask", 100));
            // A required key for a Contracts.Actual routine from MELVANOR.Common.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.FixConflictedContracts,
                    "XP.Common.DbMigrations.Contracts.Actual.FixConflictedContracts", 100));
            // First of eleven UpdateAutoStates registrations, all using the same routine. This one
            // has no suffix; the others use -3, -4, -5 and -7 through -13, and every one of these
            // keys is in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.UpdateAutoStates,
                    "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates", 100));
            // The -2 suffix exists only in the key; the routine is
            // UpdateDirectionForInnerPaymentOperations.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Operations.Actual.UpdateDirectionForInnerPaymentOperations,
                    "XL.Base.DBMigrations.Operations.Actual.UpdateDirectionForInnerPaymentOperations-2", 100));
            // The key has the suffix -1, which the routine name does not.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.VehicleFines.Simple.IntroduceCreationDateTime,
                    "XL.Base.DBMigrations.VehicleFines.Simple.IntroduceCreationDateTime-1", 100));
            // The key has the suffix -2 on the UpdateProfitType routine.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Payments.Actual.UpdateProfitType,
                    "XL.Base.DBMigrations.Payments.Actual.UpdateProfitType-2", 100));
            // Required Requests.Actual key with no suffix.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Requests.Actual.FixStatesTime,
                    "XL.Base.DbMigrations.Requests.Actual.FixStatesTime", 100));
            // Second UpdateClientsTypes, from Requests.Clients and spelled 'DBMigrations'. Its key
            // differs from the Contracts one in both namespace and casing.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Requests.Clients.UpdateClientsTypes,
                    "XL.Base.DBMigrations.Requests.Clients.UpdateClientsTypes", 100));
            // The spelling 'Loaylty' in the key matches the required list exactly.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Payments.Actual.UpdatePaymentsLoayltyState,
                    "XL.Base.DBMigrations.Payments.Actual.UpdatePaymentsLoayltyState", 100));
            // Required key under Requests.Actual.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Requests.Actual.FixLastManagerId,
                    "XL.Base.DbMigrations.Requests.Actual.FixLastManagerId", 100));
            // UpdateAutoStates with the -3 suffix, using the same routine as the unsuffixed entry.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.UpdateAutoStates,
                    "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-3", 100));
            // A ModuleFilters routine from MELVANOR.Common under an XP.Common key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.ModuleFilters.Actual.RenameTextFilter,
                    "XP.Common.DbMigrations.ModuleFilters.Actual.RenameTextFilter", 100));

            // Required Clients.Actual key with no suffix.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Actual.InitClientGroups,
                    "XL.Base.DbMigrations.Clients.Actual.InitClientGroups", 100));
            // Required business-task key using the single trailing 100.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.BusinessTasks.Actual.RemoveAutoMovingBusinessTasks,
                    "XP.Common.DbMigrations.BusinessTasks.Actual.RemoveAutoMovingBusinessTasks", 100));
            // The spelling 'Milleage' in the key matches the required list exactly.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Auto.Actual.InitMilleageUpdatingDateTime,
                    "XL.Base.DBMigrations.Auto.Actual.InitMilleageUpdatingDateTime", 100));
            // The key ends in 3; the routine is FixDeliveries.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.FixDeliveries,
                    "XP.Common.DbMigrations.Contracts.Actual.FixDeliveries3", 100));

            // A UserSettings routine from MELVANOR.Common under an XP.Common key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.UserSettings.Actual.UpdateXPContractsModule,
                    "XP.Common.DbMigrations.UserSettings.Actual.UpdateXPContractsModule", 100));

            // The key adds the suffix 2 to the IntroduceContractsFilialsAndCompanies routine.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Actual.IntroduceContractsFilialsAndCompanies,
                    "XL.Base.DbMigrations.Clients.Actual.IntroduceContractsFilialsAndCompanies2", 100));
            // UpdateAutoStates with the -4 suffix.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.UpdateAutoStates,
                    "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-4", 100));
            // UpdateDeliveries has no suffix, unlike the FixDeliveries3 key above.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.UpdateDeliveries,
                    "XP.Common.DbMigrations.Contracts.Actual.UpdateDeliveries", 100));

            // A Damages routine from MELVANOR.Common under an XP.Common key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Damages.Actual.UpdateDamages,
                    "XP.Common.DbMigrations.Damages.Actual.UpdateDamages", 100));

            // Required Auto.Actual key for a MELVANOR.Common routine.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.UpdateAllAutoTasks,
                    "XP.Common.DbMigrations.Auto.Actual.UpdateAllAutoTasks", 100));
            // An XL.Base Contracts.Actual entry in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Contracts.Actual.InitFeedBackTime,
                    "XL.Base.DbMigrations.Contracts.Actual.InitFeedBackTime", 100));
            // Acts.Actual.InitClientId, with the routine from MELVANOR.Common.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Acts.Actual.InitClientId,
                    "XP.Common.DbMigrations.Acts.Actual.InitClientId", 100));
            // A Dictionary.Actual key spelled with 'DBMigrations'.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Dictionary.Actual.ClearRepairTypeDictionary,
                    "XL.Base.DBMigrations.Dictionary.Actual.ClearRepairTypeDictionary", 100));
            // The routine name ends in 2 but the key ends in 02. Only the key string matters for
            // lookups, so the two spellings do not have to agree.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Actual.UpdateDriverLicence2,
                    "XL.Base.DbMigrations.Clients.Actual.UpdateDriverLicence02", 100));
            // Another Dictionary.Actual key spelled with 'DBMigrations'.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Dictionary.Actual.SortAddServicesByName,
                    "XL.Base.DBMigrations.Dictionary.Actual.SortAddServicesByName", 100));

            // The key adds -2 to the InitClientGender routine.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Actual.InitClientGender,
                    "XL.Base.DbMigrations.Clients.Actual.InitClientGender-2", 100));

            // Required Modules.Actual key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Modules.Actual.UpdateRequestsFilters,
                    "XL.Base.DbMigrations.Modules.Actual.UpdateRequestsFilters", 100));
            // The -2 suffix is in the key only.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Operations.Actual.FixOperationsExchangePreviousClosedDate,
                    "XL.Base.DBMigrations.Operations.Actual.FixOperationsExchangePreviousClosedDate-2", 100));
            // An Auto.Actual routine from MELVANOR.Common whose required key has no suffix.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.InitArchiveDateTime,
                    "XP.Common.DbMigrations.Auto.Actual.InitArchiveDateTime", 100));

            // The next Auto.Actual entry in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.InitAutoStatistics,
                    "XP.Common.DbMigrations.Auto.Actual.InitAutoStatistics", 100));

            // A Clients.Redundancy key spelled with 'DBMigrations'.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Clients.Redundancy.IntroduceCitiesRedundancy,
                    "XL.Base.DBMigrations.Clients.Redundancy.IntroduceCitiesRedundancy", 100));

            // Registered just before SetContractFilialDependencies, which matches the order of the
            // two in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.SetFromFilial,
                    "XP.Common.DbMigrations.Contracts.Actual.SetFromFilial", 100));
            // The key ends in 2; the routine is SetContractFilialDependencies.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.SetContractFilialDependencies,
                    "XP.Common.DbMigrations.Contracts.Actual.SetContractFilialDependencies2", 100));

            // MigrateCustomTabs and FixMigrateCustomTabs below are separate required keys.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Modules.Actual.MigrateCustomTabs,
                    "XL.Base.DbMigrations.Modules.Actual.MigrateCustomTabs", 100));
            // Has its own key, which follows MigrateCustomTabs in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Modules.Actual.FixMigrateCustomTabs,
                    "XL.Base.DbMigrations.Modules.Actual.FixMigrateCustomTabs", 100));

            // A VehicleFines.Actual key spelled with 'DBMigrations'.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.VehicleFines.Actual.ChangeUtcToLocalTimeVehicleFine,
                    "XL.Base.DBMigrations.VehicleFines.Actual.ChangeUtcToLocalTimeVehicleFine", 100));

            // A Clients.Redundancy key spelled with 'DBMigrations'.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Clients.Redundancy.IntroduceContractDatesRedundancy,
                    "XL.Base.DBMigrations.Clients.Redundancy.IntroduceContractDatesRedundancy", 100));

            // Required UserRoles.Actual key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.UserRoles.Actual.AddRoleAndPersonalDataAccess,
                    "XL.Base.DbMigrations.UserRoles.Actual.AddRoleAndPersonalDataAccess", 100));
            // Required Config.Actual key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Config.Actual.InitIntegrationApiKey,
                    "XL.Base.DbMigrations.Config.Actual.InitIntegrationApiKey", 100));

            // The spelling 'Milleage' in the key matches the required list exactly.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Auto.Actual.InitMilleageNextTo,
                    "XL.Base.DBMigrations.Auto.Actual.InitMilleageNextTo", 100));

            // UpdateAutoStates with the -5 suffix.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.UpdateAutoStates,
                    "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-5", 100));

            // Required Users.Actual key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Users.Actual.ChangeFormatAddFilials,
                    "XL.Base.DbMigrations.Users.Actual.ChangeFormatAddFilials", 100));

            // Contracts.Actual.FixGIBDDFines, with the routine from MELVANOR.Common.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.FixGIBDDFines,
                    "XP.Common.DbMigrations.Contracts.Actual.FixGIBDDFines", 100));

            // The key ends in 2; the routine is ChangeUsersComboboxes.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.ModuleFilters.Actual.ChangeUsersComboboxes,
                    "XP.Common.DbMigrations.ModuleFilters.Actual.ChangeUsersComboboxes2", 100));

            // UpdateAutoStates with the -7 suffix.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.UpdateAutoStates,
                    "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-7", 100));

            // First FixFirstActivity registration. The same routine comes back later under the key
            // FixFirstActivity2.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Requests.Actual.FixFirstActivity,
                    "XL.Base.DbMigrations.Requests.Actual.FixFirstActivity", 100));

            // The key ends in 3 on the InitOwnContractType routine.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.InitOwnContractType,
                    "XP.Common.DbMigrations.Auto.Actual.InitOwnContractType3", 100));

            // The key ends in 2; the spelling 'Summ' is part of it.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.FixDepositDateAndSumm,
                    "XP.Common.DbMigrations.Contracts.Actual.FixDepositDateAndSumm2", 100));

            // The key ends in 5, and the spelling 'Withowt' matches the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Clients.Redundancy.FixClientBirthDayWithowtYear,
                    "XL.Base.DBMigrations.Clients.Redundancy.FixClientBirthDayWithowtYear5", 100));

            // Required Contracts.Actual key with no suffix.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.FixDepositBalance,
                    "XP.Common.DbMigrations.Contracts.Actual.FixDepositBalance", 100));

            // Auto.Actual.InitCustomTitles, with the routine from MELVANOR.Common.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.InitCustomTitles,
                    "XP.Common.DbMigrations.Auto.Actual.InitCustomTitles", 100));
            // First of the ModulesLists registrations. Later ones use keys ending in 3 and -6.
            MigrationLManager.Instance.Register(
                 new CoreMigration(MELVANOR.Common.DbMigrations.ModulesLists.Actual.InitDailyPlanLists,
                     "XP.Common.DbMigrations.ModulesLists.Actual.InitDailyPlanLists",
                     100));
            // A ModulesLists key that follows InitDailyPlanLists in both lists.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.ModulesLists.Actual.InitSearchAndActivitiesLists,
                    "XP.Common.DbMigrations.ModulesLists.Actual.InitSearchAndActivitiesLists", 100));
            // Required Users.Actual key.
            MigrationLManager.Instance.Register(
                 new CoreMigration(XL.Base.DbMigrations.Users.Actual.InitLinkedPhones,
                                          "XL.Base.DbMigrations.Users.Actual.InitLinkedPhones", 100));

            // A VehicleFines.Actual key spelled with 'DBMigrations'.
            MigrationLManager.Instance.Register(
                new CoreMigration(XL.Base.DBMigrations.VehicleFines.Actual.InitCompanyPaidFlag,
                    "XL.Base.DBMigrations.VehicleFines.Actual.InitCompanyPaidFlag", 100));

            // The key ends in 2; the routine is InitDebtDate.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.InitDebtDate,
                    "XP.Common.DbMigrations.Contracts.Actual.InitDebtDate2", 100));

            // Required Contracts.Actual key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.RecalcContractsWithDiscountFailStatus,
                    "XP.Common.DbMigrations.Contracts.Actual.RecalcContractsWithDiscountFailStatus", 100));

            // Reuses the FixFirstActivity routine. The suffix 2 is the only difference between the
            // two keys.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Requests.Actual.FixFirstActivity,
                    "XL.Base.DbMigrations.Requests.Actual.FixFirstActivity2", 100)); // намеренно повторный вызов

            // First UpdateContractsAutoCodes registration. The same routine appears again further
            // down under the suffix 2.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.UpdateContractsAutoCodes,
                    "XP.Common.DbMigrations.Contracts.Actual.UpdateContractsAutoCodes", 100));

            // The key ends in 2 on the InitReverseContactPersons routine.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Actual.InitReverseContactPersons,
                    "XL.Base.DbMigrations.Clients.Actual.InitReverseContactPersons2", 100));

            // The key ends in 2, and the spelling 'Clontract' matches the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Contracts.Actual.InitClientPhoneInClontract,
                    "XL.Base.DbMigrations.Contracts.Actual.InitClientPhoneInClontract2", 100));

            // UpdateAutoStates with the -8 suffix.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.UpdateAutoStates,
                    "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-8", 100));

            // Reuses the UpdateStateAutoBusinessTask routine under the key ending in 2.
            MigrationLManager.Instance.Register(
                 new CoreMigration(MELVANOR.Common.DbMigrations.BusinessTasks.Actual.UpdateStateAutoBusinessTask,
                                          "XP.Common.DbMigrations.BusinessTasks.Actual.UpdateStateAutoBusinessTask2", 100));

            // Required Acts.Actual key.
            MigrationLManager.Instance.Register(new CoreMigration(
                MELVANOR.Common.DbMigrations.Acts.Actual.RemoveFields,
                "XP.Common.DbMigrations.Acts.Actual.RemoveFields", 100));

            // The key ends in 2, and the spelling 'Movenment' is part of it.
            MigrationLManager.Instance.Register(new CoreMigration(
                MELVANOR.Common.DbMigrations.Clients.Actual.RecalcClientBalancesForDeliveryAndMovenment,
                "XP.Common.DbMigrations.Clients.Actual.RecalcClientBalancesForDeliveryAndMovenment2", 100));

            // The key ends in 3 on the InitMileageGaps routine.
            MigrationLManager.Instance.Register(new CoreMigration(
                MELVANOR.Common.DbMigrations.Acts.Actual.InitMileageGaps,
                "XP.Common.DbMigrations.Acts.Actual.InitMileageGaps3", 100));

            // The same routine as the earlier UpdateContractsAutoCodes entry, registered under a
            // separate key ending in 2.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.UpdateContractsAutoCodes,
                    "XP.Common.DbMigrations.Contracts.Actual.UpdateContractsAutoCodes2", 100));

            // Required ModulesLists key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.ModulesLists.Actual.InitReservesLists,
                    "XP.Common.DbMigrations.ModulesLists.Actual.InitReservesLists", 100));

            // UpdateAutoStates with the -9 suffix.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.UpdateAutoStates,
                    "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-9", 100));

            // The spelling 'Secod' in the key matches the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Money.Actual.InitFirstAndSecodObjectType,
                    "XL.Base.DbMigrations.Money.Actual.InitFirstAndSecodObjectType", 100));

            // A Money.Actual routine from MELVANOR.Common under an XP.Common key.
            MigrationLManager.Instance.Register(new CoreMigration(
                MELVANOR.Common.DbMigrations.Money.Actual.FixCompanyIdInMoney,
                "XP.Common.DbMigrations.Money.Actual.FixCompanyIdInMoney", 100));

            // The key ends in 2 on the InitBaseTarifsCollection routine.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.InitBaseTarifsCollection,
                    "XP.Common.DbMigrations.Auto.Actual.InitBaseTarifsCollection2", 100));

            // The key ends in 2 on the FixDoubleInnProperty routine.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Actual.FixDoubleInnProperty,
                    "XL.Base.DbMigrations.Clients.Actual.FixDoubleInnProperty2", 100));

            // A VehicleFines.Actual key spelled with 'DBMigrations'.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.VehicleFines.Actual.UpdateVehicleFineDateFines,
                    "XL.Base.DBMigrations.VehicleFines.Actual.UpdateVehicleFineDateFines", 100));

            // An Auto.Actual key spelled with 'DBMigrations'.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Auto.Actual.FixOsagoKasko,
                    "XL.Base.DBMigrations.Auto.Actual.FixOsagoKasko", 100));

            // The key ends in 2 on the FixRequestReserved routine.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.FixRequestReserved,
                    "XP.Common.DbMigrations.Auto.Actual.FixRequestReserved2", 100));

            // Required Contracts.Actual key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.UpdateClientsCategoryAndAutoClassCode,
                    "XP.Common.DbMigrations.Contracts.Actual.UpdateClientsCategoryAndAutoClassCode", 100));

            // A TpsEvents routine from MELVANOR.Common under an XP.Common key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.TpsEvents.Actual.InitClientStatesAndCategories,
                    "XP.Common.DbMigrations.TpsEvents.Actual.InitClientStatesAndCategories", 100));

            // A Clients.Redundancy key spelled with 'DBMigrations'.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Clients.Redundancy.FixBirthDay,
                    "XL.Base.DBMigrations.Clients.Redundancy.FixBirthDay", 100));

            // Required Clients.Actual key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Actual.FixContractRedundancy,
                    "XL.Base.DbMigrations.Clients.Actual.FixContractRedundancy", 100));

            // Required Requests.Actual key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Requests.Actual.FixDealParams,
                    "XL.Base.DbMigrations.Requests.Actual.FixDealParams", 100));

            // Required Contracts.Actual key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.UpdateUsingTerritory,
                    "XP.Common.DbMigrations.Contracts.Actual.UpdateUsingTerritory", 100));

            // The key ends in 2 on the UpdateDocumentPack routine.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.UpdateDocumentPack,
                    "XP.Common.DbMigrations.Contracts.Actual.UpdateDocumentPack2", 100));

            // Required Contracts.Actual key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.InitPlannedSourceCode,
                    "XP.Common.DbMigrations.Contracts.Actual.InitPlannedSourceCode", 100));
            // A VehicleFines routine from MELVANOR.Common under an XP.Common key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.VehicleFines.Actual.InitSourceString,
                    "XP.Common.DbMigrations.VehicleFines.Actual.InitSourceString", 100));
            // Required ModulesLists key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.ModulesLists.Actual.InitModuleLists,
                    "XP.Common.DbMigrations.ModulesLists.Actual.InitModuleLists", 100));
            // UpdateAutoStates with the -10 suffix.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.UpdateAutoStates,
                    "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-10", 100));
            // Required Acts.Actual key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Acts.Actual.InitNewActsConfig,
                    "XP.Common.DbMigrations.Acts.Actual.InitNewActsConfig", 100));
            // Required Auto.Actual key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.UpdateDictType,
                    "XP.Common.DbMigrations.Auto.Actual.UpdateDictType", 100));
            // Required ModuleFilters key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.ModuleFilters.Actual.FixAutoStatesFilters,
                    "XP.Common.DbMigrations.ModuleFilters.Actual.FixAutoStatesFilters", 100));
            // Required XL.Base Contracts.Actual key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Contracts.Actual.FixFirstPaymentSource,
                    "XL.Base.DbMigrations.Contracts.Actual.FixFirstPaymentSource", 100));
            // This unsuffixed key is not in the required list. The check requires only
            // FixRequestReservedNew4, which is registered further down with the same routine.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.FixRequestReservedNew,
                    "XP.Common.DbMigrations.Auto.Actual.FixRequestReservedNew", 100));
            // An Auto.Actual key spelled with 'DBMigrations'.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Auto.Actual.FixPhotosSize,
                    "XL.Base.DBMigrations.Auto.Actual.FixPhotosSize", 100));
            // Required ModulesLists key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.ModulesLists.Actual.InitSomeNewLists,
                    "XP.Common.DbMigrations.ModulesLists.Actual.InitSomeNewLists", 100));
            // UpdateAutoStates with the -11 suffix.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.UpdateAutoStates,
                    "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-11", 100));
            // A Money.Actual routine from MELVANOR.Common under an XP.Common key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Money.Actual.FixFineCalculationSum,
                    "XP.Common.DbMigrations.Money.Actual.FixFineCalculationSum", 100));
            // The key with the 4 suffix is the one the required list contains.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.FixRequestReservedNew,
                    "XP.Common.DbMigrations.Auto.Actual.FixRequestReservedNew4", 100)); //намеренное дублирование
            // Required Auto.Actual key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.InitLastActInfo,
                    "XP.Common.DbMigrations.Auto.Actual.InitLastActInfo", 100));
            // First ResetSessionKey registration. The same routine is registered under thirteen
            // numbered keys, from -4 up to -33. Only -4, -8, -9, -11, -12, -14, -16, -17, -18 and
            // -19 are in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Users.Actual.ResetSessionKey,
                    "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-4", 100));
            // UpdateAutoStates with the -12 suffix.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.UpdateAutoStates,
                    "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-12", 100));
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Users.Actual.ResetSessionKey,
                    "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-8",
                    100)); //перерезет сессии для всех пользователей
            // ResetSessionKey with the -9 suffix, which is in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Users.Actual.ResetSessionKey,
                    "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-9",
                    100)); //перерезет сессии для всех пользователей
            // UpdateAutoStates with the -13 suffix, the last of its eleven keys.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.UpdateAutoStates,
                    "XP.Common.DbMigrations.Auto.Actual.UpdateAutoStates-13", 100));
            // A VehicleFines.Actual key spelled with 'DBMigrations'.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.VehicleFines.Actual.InitLegalAndLoyaltyTypes,
                    "XL.Base.DBMigrations.VehicleFines.Actual.InitLegalAndLoyaltyTypes", 100));
            // ResetSessionKey with the -11 suffix, which is in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Users.Actual.ResetSessionKey,
                    "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-11", 100));
            // A TpsEvents routine from MELVANOR.Common under an XP.Common key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.TpsEvents.Actual.InitMultipleProviders,
                    "XP.Common.DbMigrations.TpsEvents.Actual.InitMultipleProviders", 100));
            // The key ends in -1, and the spelling 'Serives' matches the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.UpdateAutoAdditionalSerives,
                    "XP.Common.DbMigrations.Auto.Actual.UpdateAutoAdditionalSerives-1", 100));
            // ResetSessionKey with the -12 suffix, which is in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Users.Actual.ResetSessionKey,
                    "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-12", 100));
            // The key ends in 3 on the InitTpsLists routine.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.ModulesLists.Actual.InitTpsLists,
                    "XP.Common.DbMigrations.ModulesLists.Actual.InitTpsLists3", 100));
            // This key is not in the required list, so the check does not look for it.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Contracts.Actual.UpdateOpenedContractManager,
                    "XL.Base.DbMigrations.Contracts.Actual.UpdateOpenedContractManager", 100));
            // ResetSessionKey with the -13 suffix. It is registered but not required.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Users.Actual.ResetSessionKey,
                    "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-13", 100));
            // ResetSessionKey with the -14 suffix, which is in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Users.Actual.ResetSessionKey,
                    "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-14", 100));
            // The key ends in -3. It is not in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Money.Actual.FixImportPaymentsRuleId,
                    "XP.Common.DbMigrations.Money.Actual.FixImportPaymentsRuleId-3", 100));
            // Not in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Actual.FixKpp,
                    "XL.Base.DbMigrations.Clients.Actual.FixKpp", 100));
            // ResetSessionKey with the -15 suffix. It is registered but not required.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Users.Actual.ResetSessionKey,
                    "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-15", 100));
            // Required Users.Actual key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Users.Actual.FixFioAndPassport,
                    "XL.Base.DbMigrations.Users.Actual.FixFioAndPassport", 100));
            // ResetSessionKey with the -16 suffix, which is in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Users.Actual.ResetSessionKey,
                    "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-16", 100));
            // ResetSessionKey with the -17 suffix, which is in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Users.Actual.ResetSessionKey,
                    "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-17", 100));
            // The key ends in -3 and is not in the required list. The spelling 'Oepened' is part
            // of it.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.InitPaymentBeforeDateForOepenedContracts,
                    "XP.Common.DbMigrations.Contracts.Actual.InitPaymentBeforeDateForOepenedContracts-3", 100));
            // Required Requests.Actual key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Requests.Actual.FixImprestPayments,
                    "XL.Base.DbMigrations.Requests.Actual.FixImprestPayments", 100));
            // Required Auto.Actual key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.RebuildAutoGeneratedTarifs,
                    "XP.Common.DbMigrations.Auto.Actual.RebuildAutoGeneratedTarifs", 100));
            // ResetSessionKey with the -18 suffix, which is in the required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Users.Actual.ResetSessionKey,
                    "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-18", 100));
            // The key ends in -6 on the InitRepairsLists routine.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.ModulesLists.Actual.InitRepairsLists,
                    "XP.Common.DbMigrations.ModulesLists.Actual.InitRepairsLists-6", 100));
            // ResetSessionKey with the -19 suffix, the last name in
            // GetRequiredMigrationNamesForClient.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Users.Actual.ResetSessionKey,
                    "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-19", 100));
            // From here to the end, no registered key appears in
            // GetRequiredMigrationNamesForClient, so CheckRequiredMigrationNames gives the same
            // result whether or not these keys have been recorded.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Requests.Actual.InitDealDateAndSum,
                    "XL.Base.DbMigrations.Requests.Actual.InitDealDateAndSum-2", 100));
            // The key ends in -3; the routine is InitSingleContractNumber.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.InitSingleContractNumber,
                    "XP.Common.DbMigrations.Contracts.Actual.InitSingleContractNumber-3", 100));
            // The key ends in -2 on the UpdateClientGender routine.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Contracts.Actual.UpdateClientGender,
                    "XL.Base.DbMigrations.Contracts.Actual.UpdateClientGender-2", 100));
            // A VehicleFines.Actual key spelled with 'DBMigrations'.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.VehicleFines.Actual.SetContractIsClosed,
                    "XL.Base.DBMigrations.VehicleFines.Actual.SetContractIsClosed", 100));
            // An Auto.Actual routine from MELVANOR.Common under an XP.Common key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.InitTires,
                    "XP.Common.DbMigrations.Auto.Actual.InitTires", 100));
            // Shares the spelling 'Serives' with the UpdateAutoAdditionalSerives key registered
            // above.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.FixAutoAdditionalSerives,
                    "XP.Common.DbMigrations.Auto.Actual.FixAutoAdditionalSerives", 100));
            // Requests.Actual key with no suffix.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Requests.Actual.InitLastActionTime,
                    "XL.Base.DbMigrations.Requests.Actual.InitLastActionTime", 100));
            // The key ends in -2, and the spelling 'Counracts' is part of it.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Contracts.Actual.InitClientCountCounracts,
                    "XP.Common.DbMigrations.Contracts.Actual.InitClientCountCounracts-2", 100));

            // An Auto.Actual routine from MELVANOR.Common under an XP.Common key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.Auto.Actual.SetCurrentContractFromTime,
                    "XP.Common.DbMigrations.Auto.Actual.SetCurrentContractFromTime", 100));
            // The key ends in -3 on the InitClientsLastRequestClosedTime routine.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Requests.Actual.InitClientsLastRequestClosedTime,
                    "XL.Base.DbMigrations.Requests.Actual.InitClientsLastRequestClosedTime-3", 100));
            // The key ends in -2, and the spelling 'Endime' is part of it.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Chat.Actual.InitDialogEndime,
                    "XL.Base.DBMigrations.Chat.Actual.InitDialogEndime-2", 100));
            // A Payments.Actual key spelled with 'DBMigrations'.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Payments.Actual.InitNewImprestValues,
                    "XL.Base.DBMigrations.Payments.Actual.InitNewImprestValues", 100));
            // A ModulesLists routine from MELVANOR.Common under an XP.Common key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.ModulesLists.Actual.InitNewModuleLists,
                    "XP.Common.DbMigrations.ModulesLists.Actual.InitNewModuleLists", 100));
            // Another ModulesLists routine from MELVANOR.Common under an XP.Common key.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    MELVANOR.Common.DbMigrations.ModulesLists.Actual.InitGeovisorViolation,
                    "XP.Common.DbMigrations.ModulesLists.Actual.InitGeovisorViolation", 100));
            // Config.Actual key with no suffix.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Config.Actual.ResetClientsFlag,
                    "XL.Base.DbMigrations.Config.Actual.ResetClientsFlag", 100));
            // An AccountsReceivable routine from MELVANOR.Common under an XP.Common key.
            MigrationLManager.Instance.Register(new CoreMigration(
                MELVANOR.Common.DbMigrations.AccountsReceivable.Actual.FillFilialIdIntoDeloItems,
                "XP.Common.DbMigrations.AccountsReceivable.Actual.FillFilialIdIntoDeloItems", 100));
            // First of two Wazzup.Actual keys next to each other, both spelled with
            // 'DBMigrations'.
            MigrationLManager.Instance.Register(new CoreMigration(
               XL.Base.DBMigrations.Wazzup.Actual.FillChannelIdForMessagesAndDialogs,
               "XL.Base.DBMigrations.Wazzup.Actual.FillChannelIdForMessagesAndDialogs", 100));
            // Second Wazzup.Actual key.
            MigrationLManager.Instance.Register(new CoreMigration(
               XL.Base.DBMigrations.Wazzup.Actual.SetAccessToFilialsForManagers,
               "XL.Base.DBMigrations.Wazzup.Actual.SetAccessToFilialsForManagers", 100));
            // The spelling 'Calcualtion' is part of the key.
            MigrationLManager.Instance.Register(new CoreMigration(
                XL.Base.DbMigrations.Money.Actual.InitCalcualtionAccountDate,
                "XL.Base.DbMigrations.Money.Actual.InitCalcualtionAccountDate", 100));
            // The key ends in -2; the routine is BindFilialIdFromContracts.
            MigrationLManager.Instance.Register(new CoreMigration(
                MELVANOR.Common.DbMigrations.VehicleFines.Actual.BindFilialIdFromContracts,
                "XP.Common.DbMigrations.VehicleFines.Actual.BindFilialIdFromContracts-2", 100));
            // The key ends in -2 on the InitSearchCalculations routine.
            MigrationLManager.Instance.Register(new CoreMigration(
                XL.Base.DbMigrations.Modules.Actual.InitSearchCalculations,
                "XL.Base.DbMigrations.Modules.Actual.InitSearchCalculations-2", 100));
            // A VehicleFines routine from MELVANOR.Common under an XP.Common key.
            MigrationLManager.Instance.Register(new CoreMigration(
                MELVANOR.Common.DbMigrations.VehicleFines.Actual.BindMethodOfUseFromContracts,
                "XP.Common.DbMigrations.VehicleFines.Actual.BindMethodOfUseFromContracts", 100));
            // A Geovisor routine from MELVANOR.Common under an XP.Common key.
            MigrationLManager.Instance.Register(new CoreMigration(
               MELVANOR.Common.DbMigrations.Geovisor.Actual.UpdateMonitoringIdStr,
               "XP.Common.DbMigrations.Geovisor.Actual.UpdateMonitoringIdStr", 100));
            // Clients.Actual key in the multi-line form, with a single trailing 100.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Clients.Actual.DeleteOldSmses,
                    "XL.Base.DbMigrations.Clients.Actual.DeleteOldSmses", 100));

            // An Auto.Actual routine from MELVANOR.Common under an XP.Common key.
            MigrationLManager.Instance.Register(new CoreMigration(
                MELVANOR.Common.DbMigrations.Auto.Actual.FixAddServicesFieldSize,
                "XP.Common.DbMigrations.Auto.Actual.FixAddServicesFieldSize", 100));

            // A third Wazzup.Actual key.
            MigrationLManager.Instance.Register(new CoreMigration(
               XL.Base.DBMigrations.Wazzup.Actual.SetMessageTextInNVarcharField,
               "XL.Base.DBMigrations.Wazzup.Actual.SetMessageTextInNVarcharField", 100));
            // A Chat.Actual key spelled with 'DBMigrations'.
            MigrationLManager.Instance.Register(new CoreMigration(
              XL.Base.DBMigrations.Chat.Actual.InitTemplateMessageTextField,
              "XL.Base.DBMigrations.Chat.Actual.InitTemplateMessageTextField", 100));

            // ResetSessionKey with the -33 suffix, the highest of its keys. It is not in the
            // required list.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Users.Actual.ResetSessionKey,
                    "XL.Base.DbMigrations.Users.Actual.ResetSessionKey-33", 100)); //перерезет сессии для всех пользователей

            // A Contracts.Actual routine from MELVANOR.Common under an XP.Common key.
            MigrationLManager.Instance.Register(
               new CoreMigration(
                   MELVANOR.Common.DbMigrations.Contracts.Actual.ReorderPayments,
                   "XP.Common.DbMigrations.Contracts.Actual.ReorderPayments", 100));
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Requests.Actual.ResetFlagSendToExternalServices,
                    "XL.Base.DbMigrations.Requests.Actual.ResetFlagSendToExternalServices", 100)); // обнуляем флаги отправки заявок перед пересчетом ответственных менеджеров

            MigrationLManager.Instance.Register(
               new CoreMigration(
                   XL.Base.DbMigrations.Requests.Actual.UpdateRequestResponsibleManagerIds,
                   "XL.Base.DbMigrations.Requests.Actual.UpdateRequestResponsibleManagerIds", 100)); //обновляем ответственных менеджеров в заявках
            // An Operations.Actual key spelled with 'DBMigrations'.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DBMigrations.Operations.Actual.SetDocPackToOperations,
                    "XL.Base.DBMigrations.Operations.Actual.SetDocPackToOperations", 100));
            // Contracts.Actual key with no suffix.
            MigrationLManager.Instance.Register(
               new CoreMigration(
                   XL.Base.DbMigrations.Contracts.Actual.SetFlagCodes,
                   "XL.Base.DbMigrations.Contracts.Actual.SetFlagCodes", 100));
            // Telephony.Actual key with no suffix.
            MigrationLManager.Instance.Register(
              new CoreMigration(
                  XL.Base.DbMigrations.Telephony.Actual.UpdatePhoneCallCompletionUser,
                  "XL.Base.DbMigrations.Telephony.Actual.UpdatePhoneCallCompletionUser", 100));

            // A Contracts.Actual routine from MELVANOR.Common under an XP.Common key.
            MigrationLManager.Instance.Register(
              new CoreMigration(
                  MELVANOR.Common.DbMigrations.Contracts.Actual.FixFactClosedDate,
                  "XP.Common.DbMigrations.Contracts.Actual.FixFactClosedDate", 100));
            // A Warehouse.Actual key spelled with 'DBMigrations'.
            MigrationLManager.Instance.Register(
              new CoreMigration(XL.Base.DBMigrations.Warehouse.Actual.CalculateWarehouseBalanceRealPrice,
                  "XL.Base.DBMigrations.Warehouse.Actual.CalculateWarehouseBalanceRealPrice", 100));

            // Money.Actual key with no suffix.
            MigrationLManager.Instance.Register(
              new CoreMigration(XL.Base.DbMigrations.Money.Actual.FixNullAccountDate,
                 "XL.Base.DbMigrations.Money.Actual.FixNullAccountDate", 100));

            // The spelling 'Programm' is part of the key.
            MigrationLManager.Instance.Register(
           new CoreMigration(
               XL.Base.DbMigrations.Config.Actual.FixProgrammTitle,
               "XL.Base.DbMigrations.Config.Actual.FixProgrammTitle", 100));

            // First of four Clients.Actual registrations in a row.
            MigrationLManager.Instance.Register(
              new CoreMigration(
                  XL.Base.DbMigrations.Clients.Actual.UpdateClientAgreements,
                  "XL.Base.DbMigrations.Clients.Actual.UpdateClientAgreements", 100));

            // Separate Clients.Actual key.
            MigrationLManager.Instance.Register(
             new CoreMigration(
                 XL.Base.DbMigrations.Clients.Actual.UpdateClientPrimaryPhoneColumn,
                 "XL.Base.DbMigrations.Clients.Actual.UpdateClientPrimaryPhoneColumn", 100));

            // Separate Clients.Actual key.
            MigrationLManager.Instance.Register(
               new CoreMigration(
                   XL.Base.DbMigrations.Clients.Actual.UpdateClientThreePhoneColumns,
                   "XL.Base.DbMigrations.Clients.Actual.UpdateClientThreePhoneColumns", 100));

            // Last of the four Clients.Actual entries in this run.
            MigrationLManager.Instance.Register(
             new CoreMigration(
                 XL.Base.DbMigrations.Clients.Actual.InitCountRequest,
                 "XL.Base.DbMigrations.Clients.Actual.InitCountRequest", 100));

            // First CheckingDuplicateCodesInDealTypes registration. The same routine is registered
            // again below under a key ending in -2.
            MigrationLManager.Instance.Register(
            new CoreMigration(
                XL.Base.DbMigrations.Config.Actual.CheckingDuplicateCodesInDealTypes,
                "XL.Base.DbMigrations.Config.Actual.CheckingDuplicateCodesInDealTypes", 100));

            // Requests.Actual key with no suffix.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Requests.Actual.UpdateBigDataSalesSteps,
                    "XL.Base.DbMigrations.Requests.Actual.UpdateBigDataSalesSteps", 100));

            // Clients.Actual key with no suffix.
            MigrationLManager.Instance.Register(
              new CoreMigration(
                  XL.Base.DbMigrations.Clients.Actual.UpdateClientCountPhoneColumn,
                  "XL.Base.DbMigrations.Clients.Actual.UpdateClientCountPhoneColumn", 100));

            // PhoneCalls.Actual key; the 'Sh' ending is part of it.
            MigrationLManager.Instance.Register(
             new CoreMigration(
                 XL.Base.DbMigrations.PhoneCalls.Actual.FixCallSubjectsSh,
                 "XL.Base.DbMigrations.PhoneCalls.Actual.FixCallSubjectsSh", 100));

            // The spelling 'Onserver' is part of the key.
            MigrationLManager.Instance.Register(new CoreMigration(
                XL.Base.DbMigrations.Config.Actual.ActivateOptimizeListQueryAndMoneyOperationOnserver,
                "XL.Base.DbMigrations.Config.Actual.ActivateOptimizeListQueryAndMoneyOperationOnserver", 100));

            // The same routine as the CheckingDuplicateCodesInDealTypes entry above. The -2 suffix
            // makes this a separate key.
            MigrationLManager.Instance.Register(
            new CoreMigration(
                XL.Base.DbMigrations.Config.Actual.CheckingDuplicateCodesInDealTypes,
                "XL.Base.DbMigrations.Config.Actual.CheckingDuplicateCodesInDealTypes-2", 100));

            // PhoneCalls.Actual key with no suffix.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.PhoneCalls.Actual.FixColumnsSize,
                    "XL.Base.DbMigrations.PhoneCalls.Actual.FixColumnsSize", 100));

            // The last registration, a Users.Actual key with no suffix.
            MigrationLManager.Instance.Register(
                new CoreMigration(
                    XL.Base.DbMigrations.Users.Actual.FixFavoriteModules,
                    "XL.Base.DbMigrations.Users.Actual.FixFavoriteModules", 100));
        }
    }
}
