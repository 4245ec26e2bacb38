/*
 * Holds the settings of the XP project type as public static fields and, through Init, fills them
 * from stored configuration. Init also wires XP-specific factories, strategy delegates and seed
 * data into the shared XL.Base configuration. Init must run before the settings are read: it first
 * calls XL.Base.Config.Init and CommonConfig.Instance.Init, then loads each setting through
 * XL.Base.Config.InitConfigurationValue. After that it creates any missing system additional
 * services, seeds dictionaries, system flags and hidden payment categories, and finally starts the
 * DTO module manager. Most settings stay raw strings, and small properties turn them into bools,
 * numbers or lists on each read. Every failure is appended to one error text, and a non-empty text
 * makes Init return false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Device.Location;
using System.Linq;
using Atis.Aquilon2.Core;
using Atis.Aquilon2.Core.BaseInfo;
using Atis.Aquilon2.Core.SearchFilter.Enums;
using Atis.Aquilon2.Core.SearchFilter.ParametricSearch;
using org.mariuszgromada.math.mxparser;
using Newtonsoft.Json;
using XL.Base;
using XL.Base.Auto;
using XL.Base.Auto.Equipment;
using XL.Base.AutoDamages;
using XL.Base.Clients;
using XL.Base.Common;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.BaseObjects.BaseMoneyObject;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.BaseObjects.CustomProperties;
using XL.Base.Common.BaseObjects.JsonRpc.Requests;
using XL.Base.Common.CoreLink;
using XL.Base.Common.EventsManager.EventArgs;
using XL.Base.Common.Parameter;
using XL.Base.Common.Parameter.Valitators;
using XL.Base.Common.Strategies;
using XL.Base.Common.Utils;
using XL.Base.Utils;
using XL.Base.Contacts;
using XL.Base.Dictionaries;
using XL.Base.Dogovors;
using XL.Base.Documents;
using XL.Base.FieldLogics;
using XL.Base.Flags;
using XL.Base.Modules.DtoFactory;
using XL.Base.PaymentCategories;
using XL.Base.Tarifs;
using XL.Controls.DataTableControl;
using XL.Base.Safes;
using XL.Base.SearchFormControl.SearchEquationControl;
using XL.Base.SearchFormControl.SearchProviders;
using XL.Base.Strategy;
using XL.ARP.InterOp;
using XL.Base.Smses;
using XL.Base.Reports;
using XL.Base.VehicleFines;
using XL.Documents;
using XL.Validator.Rules;
using XL.Base.AddServices;
using XL.Images.Managers;
using XL.Images.UI.Controls;
using MELVANOR.Common.Contracts.Base;
using XL.Base.AutoCollisionSchemes;
using XL.Base.Modules.Configs.Common;
using XL.Base.Modules.Configs.Icons;
using XL.Base.Modules.Configs.TpsEvents;
using XL.Base.Modules.DtoFactory.Contracts;
using XL.Base.Notifications;
using XL.Base.WebHelpers;
using XL.Services.PaymentServices.Acquirinq;
using XL.Base.Clients.ClientsDtos;
using XL.Base.Tickets.BaseTicketsDtos;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.BaseContracts;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Requests;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Tickets;
using XL.ARP.Interfaces;
using MELVANOR.Common.Acts;
using MELVANOR.Common.Analytic;
using MELVANOR.Common.Auto;
using MELVANOR.Common.ContractViews;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.IntegrationApi.V100.Contracts;
using MELVANOR.Common.ModulesConfig;
using MELVANOR.Common.Operations;
using MELVANOR.Common.PayTasks;
using MELVANOR.Common.Strategy;
using MELVANOR.Common.TpsEvents;
using MELVANOR.Common.VehicleFines;
using MELVANOR.Common.WebHelpers;
using MELVANOR.Common.ContractsSearchParamsFactory;
using MELVANOR.Common.Modules;
using MELVANOR.Common.Tarifs;
using XL.Base.PhoneIntegration;

namespace MELVANOR.Common
{
    /// <summary>
    /// Every field here is static or const except MaxClientDiscount, so the settings are shared
    /// across the process. Init overwrites them in place, which means a second Init call reloads
    /// them over the first values.
    /// </summary>
    public class Config : XL.Base.Config
    {
		/// <summary>
		/// Because this is a const, its value is copied into each assembly that references it when
		/// that assembly is compiled. Those callers see a new value only after they are rebuilt,
		/// not when this assembly alone is replaced.
		/// </summary>
		public const string ServerVersion = "362";
        /// <summary>
        /// This is the only instance field in the class, so each Config object carries its own
        /// copy, starting at 30. Init neither reads nor writes it; it is separate from the static
        /// discount limit that DiscountMaxLimit derives from DiscountMaxLimitValue.
        /// </summary>
        public decimal MaxClientDiscount = 30;

        /// <summary>
        /// Init fills these raw strings from configuration keys that mostly share the field's name.
        /// Until Init runs they hold the initial values written here. The code in this file does
        /// not interpret them; other code compares them against values such as "0" or "1". Init
        /// passes "0" as the default for ViewOverdueContractsInDaylyPlan and "" for the
        /// excess-mileage and negative-balance settings.
        /// </summary>
        public static string ViewOverdueContractsInDaylyPlan = "";
		public static string BlockCreateContractWithExcessMileageForTO = "";
		public static string BlockCreateContractWithExcessMileageForTOValue = "";
		/// <summary>
		/// Init reads this field and its Value partner from the keys
		/// "ShwoWarningCreateContractWithExcessMileageForTO" and
		/// "ShwoWarningCreateContractWithExcessMileageForTOValue". Those spellings differ from the
		/// field names, so a stored setting must use the key exactly as Init spells it.
		/// </summary>
		public static string ShowWarningCreateContractWithExcessMileageForTO = "";
		public static string ShowWarningCreateContractWithExcessMileageForTOValue = "";
		public static string BlockCreateContractWithClientNegativeBalance = "";
		/// <summary>
		/// Init reads this field from the key "ShowWarningWithNegativeCLientBalance", whose capital
		/// L differs from the field name. The From setting on the next line is read from
		/// "ShowWarningWithNegativeCLientBalanceFrom", which matches its own field name exactly.
		/// </summary>
		public static string ShowWarningWithNegativeClientBalance = "";
		public static string ShowWarningWithNegativeCLientBalanceFrom = "";
		public static string BlockCreateContractWithNegativeBalanceFrom = "";
		/// <summary>
		/// The four buyout-contract settings start with the same text Init passes as their defaults
		/// ("0", "0", "0" and "36"). Code that reads them before Init therefore sees the same
		/// values as after an Init that found nothing stored.
		/// </summary>
		public static string PeriodTypeInVikupContracts = "0";
		public static string FirstPaymentDateTypeInVikupContracts = "0";
		public static string ClosedContractDateInVikupContracts = "0";
		public static string MaxCountMontsInVikupContracts = "36";
		public static string AddMovementRequireComment = "";
		public static bool CefBrowserReadyToInit = false;
		public static bool CefBrowserIdReady = false;
        /// <summary>
        /// Init loads both method-of-use settings with "0" as the default.
        /// MethodOfUseDictionaryCode names the dictionary that holds the selectable method-of-use
        /// values.
        /// </summary>
        public static string ContractMethodOfUseIsRequired = "";
        public static string ContractMethodOfUseType = "";

		/// <summary>
		/// This is a const, unlike the other dictionary codes, which are plain static strings. Init
		/// uses it to create the vehicle-class dictionary, titled "Класс ТС", if it does not exist
		/// yet.
		/// </summary>
		public const string AutoClassDictionaryCode = "dict_xp_AutoClass";

	    /// <summary>
	    /// Returns true when at least one entry in SortedColumns equals columnTag exactly. The
	    /// comparison is ordinal and case-sensitive, so "dogNumber" matches and "DogNumber" does
	    /// not. A null tag gives false, because the list holds no null entry.
	    /// </summary>
	    public static bool IsSortedColumn(string columnTag)
	    {
		    if (SortedColumns.Count(x=>x == columnTag) > 0)
		    {
			    return true;
		    }

		    return false;
	    }

        /// <summary>
        /// Splits the comma-separated SearchAutoWithFlags text on each read and drops empty pieces,
        /// so "a,,b" gives ["a","b"]. Spaces are kept, so "a, b" gives ["a"," b"]. When the setting
        /// is empty or null the property returns null, not an empty list, so callers must check for
        /// null.
        /// </summary>
        public static List<string> SearchAutoWithFlagsCodes
        {
            get
            {
                if (!string.IsNullOrEmpty(SearchAutoWithFlags))
                {
                    return SearchAutoWithFlags.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }

                return null;
            }
        }

        /// <summary>
        /// Starts from 100. A non-empty DiscountMaxLimitValue is parsed by CommonTools.GetInt with
        /// 100 as the fallback, and the result is capped at 100. Init loads the setting with "30"
        /// as the default, which gives 30; a stored "150" gives 100 and "25" gives 25. Only the
        /// upper bound is applied, and the text is parsed again on every read.
        /// </summary>
        public static int DiscountMaxLimit
        {
            get
            {
                int limit = 100;

                if (!string.IsNullOrEmpty(DiscountMaxLimitValue))
                {
                    limit = CommonTools.GetInt(DiscountMaxLimitValue, 100);
                }

                if (limit > 100)
                {
                    limit = 100;
                }

                return limit;
            }
        }

        /// <summary>
        /// Starts from 1 hour. A non-empty TarifLateAlowHoursValue is parsed by
        /// CommonTools.GetDecimal with 1 as the fallback. Init passes "1" as the default, so a
        /// missing setting and a fresh start give the same value. No bounds are applied, and the
        /// text is parsed on every read.
        /// </summary>
        public static decimal TarifLateAlowHours
        {
            get
            {
                decimal hours = 1;

                if (!string.IsNullOrEmpty(TarifLateAlowHoursValue))
                {
                    hours = CommonTools.GetDecimal(TarifLateAlowHoursValue, 1);
                }

                return hours;
            }
        }

        /// <summary>
        /// True only when the stored text is exactly "1". Values such as "true", " 1" or "01" all
        /// give false. Init loads the text from the key DefaultTarifFormula_UseBaseTarif with "0"
        /// as the default.
        /// </summary>
        public static bool UseBaseTarif
        {
            get { return DefaultTarifFormula_UseBaseTarif == "1"; }
        }

        /// <summary>
        /// Holds the display titles of the fifteen rental document packs. Init fills each title
        /// from the key "Prokat_DOC_Title" plus the same suffix, for example Prokat_Title_W3 from
        /// "Prokat_DOC_Title_W3". On success it passes the title to
        /// DocumentsFactory.UpdateDocumentPackTitle under the alias "prokat" plus that suffix.
        /// </summary>
        public class DocumentTitles
        {
            public static string Prokat_Title = "";
            public static string Prokat_Title_X = "";
            public static string Prokat_Title_Y = "";
            public static string Prokat_Title_Z = "";
            public static string Prokat_Title_D = "";
            public static string Prokat_Title_S = "";
            public static string Prokat_Title_T = "";
            public static string Prokat_Title_U = "";
            public static string Prokat_Title_V = "";
            public static string Prokat_Title_W = "";
            public static string Prokat_Title_W1 = "";
            public static string Prokat_Title_W2 = "";
            public static string Prokat_Title_W3 = "";
            public static string Prokat_Title_W4 = "";
            public static string Prokat_Title_W5 = "";
        }

        /// <summary>
        /// This is a mutable static list, so adding or removing names at run time changes what
        /// IsSortedColumn returns for every caller.
        /// </summary>
        public static List<string> SortedColumns = new List<string>
                {"dogNumber", "dateFrom", "dateTo", "summ", "balance", "state"};

        /// <summary>
        /// Init loads several of these from keys with a "prokat_" prefix: DiscountMode,
        /// SearchAutoWithFlags, DisountSumType and OverDiscountLimitActionType;
        /// DiscountMaxLimitValue from "prokat_DiscountMaxLimit"; ContractProlongationType; and
        /// ExtendContractAlwaysWithCurrentPrice. TarifLateRecalcType, TarifLateAddMilleageLimit,
        /// BlockDefaultFilialSetOnCreateContract and TarifLateAlowHoursValue use keys with their
        /// own names. Search for the exact key in Init before renaming any of them.
        /// </summary>
        public static string DiscountMode = "";
        public static string SearchAutoWithFlags = "";
        public static string TarifLateRecalcType = "";
        public static string TarifLateAddMilleageLimit = "";
        public static string BlockDefaultFilialSetOnCreateContract = "";
        public static string DisountSumType = "";
        public static string DiscountMaxLimitValue = "";
        public static string TarifLateAlowHoursValue = "";
        public static string OverDiscountLimitActionType = "";
        public static string ContractProlongationType = "";
        public static string ExtendContractAlwaysWithCurrentPrice = "";
        /// <summary>
        /// Init loads the default tariff formula parts with the default texts "-1%", "+50", "+300",
        /// "+400" and "29:1". It stores them unchanged; this class does not parse them.
        /// </summary>
        public static string DefaultTarifFormula_Price = "";
        public static string DefaultTarifFormula_Limit = "";
        public static string DefaultTarifFormula_LimitUpper = "";
        public static string DefaultTarifFormula_LimitUpper2 = "";
        public static string DefaultTarifFormula_Interval = "";
        public static string HourTarifFormula = "";
        /// <summary>
        /// The hour-based tariff formula and its calculation type come in two pairs, the plain one
        /// and one ending in Open. Each pair has its own key and default in Init.
        /// </summary>
        public static string HourTarifCalculationType = "";
        public static string HourTarifFormulaOpen = "";
        public static string HourTarifCalculationTypeOpen = "";
        /// <summary>
        /// Init reads these from the keys "DefaultTarifFormula_FormulasString" and
        /// "DefaultTarifFormula_FormulasJson". Only the JSON one is parsed, into
        /// DefaultTarifFormula_TarifsFormula.
        /// </summary>
        public static string TarifFormulasString = "";
        public static string TarifFormulasJson = "";
        /// <summary>
        /// Init rebuilds this list on every run. It is deserialized from TarifFormulasJson, and any
        /// template with a matching parent receives the parent's formulas. When the JSON is empty
        /// it is reset to an empty list, so it is not left null after Init.
        /// </summary>
        public static List<BaseTarifTemplate> DefaultTarifFormula_TarifsFormula = new List<BaseTarifTemplate>();
        public static string DefaultTarifFormula_UseBaseTarif = "";
        /// <summary>
        /// Init sets this to true only when the stored "UseDamageWebInterface" text is exactly "1".
        /// The raw text is read into a local variable and not kept.
        /// </summary>
        public static bool UseDamageWebInterface = false;
        public static string UrlToModels = "";

        /// <summary>
        /// These dictionary codes are static, non-readonly strings, so any code can reassign them.
        /// Init uses them when it creates or seeds the dictionaries, and a change made before Init
        /// changes which dictionary gets created.
        /// </summary>
        public static string ContractClientEventsDictionaryCode = "dict_xp_contractClientEvents";
        public static string AutoDetailsDictionaryCode = "dict_xp_AutoDetails";
        public static string AutoEventsDictionaryCode = "dict_xp_AutoEvents";

        public static string RepairmentTypeDictionaryCode = "dict_xp_RepairmentType";
        public static string FuelTypeDictionaryCode = "dict_xp_FuelType";
        public static string MotorOilTypeDictionaryCode = "dict_xp_MotorOilType";
        public static string AntifreezeTypeDictionaryCode = "dict_xp_AntifreezeType";
        public static string BodySchemeTypeDictionaryCode = "dict_xp_BodySchemeType";
        /// <summary>
        /// The code value is written as "dict_xp_MethodIfUse". Init hands this field to
        /// VehicleConfig.MethodOfUseDictionaryCode and also creates the dictionary under it, so
        /// both places use the same code.
        /// </summary>
        public static string MethodOfUseDictionaryCode = "dict_xp_MethodIfUse";

        /// <summary>
        /// Groups the codes of the system additional services with helpers that read and extend
        /// XL.Base.AddServices.Config.AddServicesCache. Init and AddWashigService look up each code
        /// in that cache and call AddSystemService only when no entry with the code exists.
        /// </summary>
        public class AddServices
        {
            /// <summary>
            /// Уменьшение ответстенности
            /// </summary>
            public const string Code_ReductionLiability = "settings_addservices_ReductionLiability";

            /// <summary>
            /// Обнуление ответственности
            /// </summary>
            public const string Code_ZeroLiability = "settings_addservices_ZeroLiability";

            /// <summary>
            /// Дополнительный водитель
            /// </summary>
            public const string Code_AdditionalDriver = "settings_addservices_AdditionalDriver";

            /// <summary>
            /// Безлимитный пробег
            /// </summary>
            public const string Code_UnlimMilleage = "settings_addservices_UnlimMilleage";
            /// <summary>
            /// Улеличенный пробег
            /// </summary>
            public const string Code_OverMilleage = "settings_addservices_OverMilleage";
            /// <summary>
            /// Улеличенный пробег ++
            /// </summary>
            public const string Code_OverMilleage2 = "settings_addservices_OverMilleage2";
            /// <summary>
            /// Выезд в регион
            /// </summary>
            public const string Code_DriveInRegion = "settings_addservices_DriveInRegion";

            /// <summary>
            /// Компенсация повреждений авто
            /// </summary>
            public const string Code_AutoDamages = "settings_addservices_AutoDamages";

            /// <summary>
            /// Топливо 
            /// </summary>
            public const string Code_Fuel = "settings_addservices_Fuel";

            /// <summary>
            /// Init creates this service, titled "Киловатты", as a manual, by-value service with
            /// unit "кВт". Its sort index is 9, the same as the fuel service.
            /// </summary>
            public const string Code_Kilowatt = "settings_addservices_Kilowatt"; 

            /// <summary>
            /// Перепробег
            /// </summary>
            public const string Code_MilleageLimit = "settings_addservices_MilleageLimit";


            #region Мойка авто

            /// <summary>
            /// Код префикса для услуги моек(конец кода - код типа мойки) - Мойка кузова
            /// </summary>
            public const string CodePrefix_WashingBody = "settings_addservices_Washing_Body_";

            /// <summary>
            /// Код префикса для услуги моек(конец кода - код типа мойки) - Чистка багажника
            /// </summary>
            public const string CodePrefix_WashingTrunc = "settings_addservices_Washing_Trunc_";

            /// <summary>
            /// Код префикса для услуги моек(конец кода - код типа мойки) - Чистка салона
            /// </summary>
            public const string CodePrefix_WashingSalon = "settings_addservices_Washing_Salon_";


            /// <summary>
            /// Суффикс для кода получаемого цикла стоимости - смойка стандарт
            /// </summary>
            public const string CodeSufix_Washing_Standart = "Standart";

            #endregion

            /// <summary>
            /// Получение списка первичных систмных услуг
            /// </summary>
            public static List<ServicePriceItem> GetPrimaryServices()
            {
                // Takes every cached service whose IsPrimaryService flag is set. The result
                // follows the enumeration order of the cache's Values.
                List<AddServiceInfo> services = XL.Base.AddServices.Config.AddServicesCache.Values.Where(x => x.IsPrimaryService).ToList();

                // When no service is flagged as primary, falls back to the unlimited-mileage and
                // zero-liability services, found by code. If neither is cached either, the method
                // returns an empty list, never null.
                if (services.Count == 0)
                {
                    services = XL.Base.AddServices.Config.AddServicesCache.Values.Where(x => x.Code == Code_UnlimMilleage ||
                        x.Code == Code_ZeroLiability).ToList();
                }

                // Each selected service is turned into a ServicePriceItem through its own
                // GetPriceItem, so the price data comes from the service object.
                return services.Select(x => x.GetPriceItem()).ToList();
            }

            /// <summary>
            /// Добавление системной услуги
            /// </summary>
            public static bool AddSystemService( string title, string code, bool fixedBasePrice,
                AddCalculationEventTypes calculationEventType, bool calcByValue, string unitType, 
                long sortIndex, out string error)
            {
                // The return value is worked out from this text at the end. Any path that leaves a
                // message here, including the catch block, makes the method return false.
                error = "";

                // The connection is built from ConfigSettings.ConnectionString. The finally block
                // closes it whenever its state is not Closed, even after an exception.
                IDbConnection connection = new SqlConnection(ConfigSettings.ConnectionString);
                // The transaction variable starts as null and is passed as is to AddCoreItem and
                // Update. The finally block commits or rolls back only when it holds an object.
                SqlTransaction transaction = null;

                try
                {
                    // Creates the underlying core item under the ID of
                    // XL.Base.AddServices.Config.AddServicesBaseGroup and wraps it in an
                    // AddServiceInfo. The service fields are set on that wrapper below and saved
                    // with Update.
                    var item = new AddServiceInfo(CoreValues.AddCoreItem(17L,
                       XL.Base.AddServices.Config.AddServicesBaseGroup.ID, transaction));

                    item.Title = title;
                    item.Code = code;
                    // IsSystem is always set to true here. That is what distinguishes the services
                    // created by this method from those entered by users.
                    item.IsSystem = true;
                    item.CalcByValue = calcByValue;
                    item.UnitType = unitType;
                    item.CalculationEventType = calculationEventType;
                    item.FixedBasePrice = fixedBasePrice;
                    item.SortIndex = sortIndex;

                    // When Update reports failure, error receives a fixed message and the item is
                    // not added to the cache. The core item created above is not removed in this
                    // branch.
                    if (!item.Update(transaction, null))
                    {
                        if (string.IsNullOrEmpty(error))
                        {
                            error = "ошибка обновления системной услуги";
                        }
                    }
                    else
                    {
                        // The item goes into the cache under its ItemID only after a successful
                        // Update. Later code-based checks in Init and AddWashigService, and
                        // GetPrimaryServices, then see it without reloading the cache.
                        XL.Base.AddServices.Config.AddServicesCache.Add(item.ItemID, item);
                    }
                }
                catch (Exception ex)
                {
                    // An exception from AddCoreItem, Update or the cache add replaces error with
                    // its message, so the method returns false instead of throwing.
                    error = ex.Message;
                }
                finally
                {

                    // Commits when no error was recorded and rolls back otherwise, but only when a
                    // transaction object is present.
                    if (transaction != null)
                    {
                        if (string.IsNullOrEmpty(error))
                        {
                            transaction.Commit();
                        }
                        else
                        {
                            transaction.Rollback();
                        }
                    }

                    // Runs on success and on failure, so the connection opened for this method is
                    // always released.
                    if (connection.State != ConnectionState.Closed)
                    {
                        connection.Close();
                    }
                }

                // True means the service was saved and cached. False means error holds the reason,
                // either the fixed update message or an exception message.
                return string.IsNullOrEmpty(error);
            }
        }

        /// <summary>
        /// Creates a washing service only when no cached service has the given code, so calling it
        /// again for the same code returns true with no side effects. Codes are built from a prefix
        /// and a suffix, for example CodePrefix_WashingBody + CodeSufix_Washing_Standart gives
        /// "settings_addservices_Washing_Body_Standart". The service uses a fixed base price and
        /// the Manual calculation event.
        /// </summary>
        protected static bool AddWashigService(string code, string title, long sortIndex, out string error)
        {
            error = "";

            // The cache is searched by code on each call. A service that already exists, system or
            // not, is left untouched and the method reports success.
            if (XL.Base.AddServices.Config.AddServicesCache.Values.Count(x => x.Code == code) == 0)
            {
                // Washing services are created with a fixed base price, the Manual calculation
                // type, calculation by value off and an empty unit type. Only the title, code and
                // sort index vary between callers.
                if (!AddServices.AddSystemService(title, code, true,
                    XL.Base.AddServices.AddCalculationEventTypes.Manual, false, "", sortIndex, out error))
                {
                    // If AddSystemService fails without giving a reason, the code is added to the
                    // message so the failing service can be identified in Init's combined error
                    // text.
                    if (string.IsNullOrEmpty(error))
                    {
                        error = "AddWashigService error: " + code;
                    }
                }
            }

            // Returns true both when the service already existed and when it was created. error
            // stays empty in both cases.
            return String.IsNullOrEmpty(error);
        }

        /// <summary>
        /// Each private string below is set only by Init, from a key that matches the field name
        /// including its "String" suffix, for example "IsSimplifiedDeliveriesString". Its bool
        /// property is true only when the text is exactly "1". Every one of these flags is off by
        /// default, at "0".
        /// </summary>
        private static string IsSimplifiedDeliveriesString = "0";
        public static bool IsSimplifiedDeliveries
        {
            get { return IsSimplifiedDeliveriesString == "1"; }
        }
        private static string IsPrepareActAutoCreateString = "0";
        public static bool IsPrepareActAutoCreate
        {
            get { return IsPrepareActAutoCreateString == "1"; }
        }
        private static string IsPrepareActHideSchemeString = "0";
        public static bool IsPrepareActHideScheme
        {
            get { return IsPrepareActHideSchemeString == "1"; }
        }

        /// <summary>
        /// This setting is public, unlike the flag strings around it. Init loads it from the key
        /// "MinMileageGapSizeString" with "5" as the default.
        /// </summary>
        public static string MinMileageGapSizeString = "5";
        /// <summary>
        /// Parsed on each read by CommonTools.GetLong, with 5 as the fallback, so a stored "12"
        /// gives 12. No bounds are applied here.
        /// </summary>
        public static long MinMileageGapSize
        {
            get
            {
                return CommonTools.GetLong(MinMileageGapSizeString, 5);
            }
        }

        /// <summary>
        /// Init loads this and the search flags that follow from keys equal to their field names,
        /// each with "0" as the default. The bool property is true only for the exact text "1".
        /// </summary>
        private static string AutoSearchParamViewRepairsString = "0";
        public static bool AutoSearchParamViewRepairs
        {
            get { return AutoSearchParamViewRepairsString == "1"; }
        }

        private static string AutoSearchParamViewMovementsString = "0";
        public static bool AutoSearchParamViewMovements
        {
            get{ return AutoSearchParamViewMovementsString == "1";}
        }

        private static string SearchParams_DefaultSearchByAllFilialsString = "0";
        public static bool SearchParams_DefaultSearchByAllFilials
        {
            get { return SearchParams_DefaultSearchByAllFilialsString == "1"; }
        }

        private static string AutoSearchParamCleanRequestString = "0";
        public static bool AutoSearchParamCleanRequest
        {
            get { return AutoSearchParamCleanRequestString == "1"; }
        }

        private static string AutoSearchViewInDayString = "0";
        public static bool AutoSearchViewInDay
        {
            get { return AutoSearchViewInDayString == "1"; }
        }

        private static string AutoSearchParamExpectedProlongationString = "0";
        public static bool AutoSearchParamExpectedProlongation
        {
            get {return AutoSearchParamExpectedProlongationString == "1"; }
        }

        /// <summary>
        /// The three daily-plan visibility flags below are stored as negatives. A value of "1"
        /// hides the matching entries; it does not show them.
        /// </summary>
        private static string NotVisibleMovementDailyPlanString = "0";
        public static bool NotVisibleMovementDailyPlan
        {
            get
            {
                return NotVisibleMovementDailyPlanString == "1";
            }
        }

        private static string NotVisibleTerminatedDailyPlanString = "0";
        public static bool NotVisibleTerminatedDailyPlan
        {
            get
            {    
                return NotVisibleTerminatedDailyPlanString == "1";
            }
        }

        /// <summary>
        /// Init loads this from the key "ReportCodeDailyPlan" with "0" as the default, so after
        /// Init it is "0" rather than the "" written here when nothing is stored.
        /// </summary>
        public static string ReportCodeDailyPlan = "";

        private static string NotVisibleRepairDailyPlanString = "0";
        public static bool NotVisibleRepairDailyPlan
        {
            get
            {
                return NotVisibleRepairDailyPlanString == "1";
            }
        }

        #region Уведомления

    		#region Параметры уведомлении клиенту

         /// <summary>
         /// Each client notification event has five settings: Enabled, Text, SendingDelayType,
         /// SendAfterTime and LoyaltyStatuses. Init loads each from the key of the same name, with
         /// "0" as the default for Enabled and "" for the other four.
         /// </summary>
         public static string  Notifications_Client_AfterCreateContract_Enabled                        = "";
         public static string  Notifications_Client_AfterCreateContract_Text                           = "";
		 public static string  Notifications_Client_AfterCreateContract_SendingDelayType               = "";
		 public static string  Notifications_Client_AfterCreateContract_SendAfterTime                  = "";
         public static string  Notifications_Client_AfterCreateContract_LoyaltyStatuses                = "";

         public static string  Notifications_Client_AfterClosedContract_Enabled                        = "";
         public static string  Notifications_Client_AfterClosedContract_Text                           = "";
         public static string  Notifications_Client_AfterClosedContract_SendingDelayType               = "";
         public static string  Notifications_Client_AfterClosedContract_SendAfterTime                  = "";
         public static string  Notifications_Client_AfterClosedContract_LoyaltyStatuses                = "";

         public static string  Notifications_Client_AfterProlongationContract_Enabled                  = "";
         public static string  Notifications_Client_AfterProlongationContract_Text                     = "";
         public static string  Notifications_Client_AfterProlongationContract_SendingDelayType         = "";
         public static string  Notifications_Client_AfterProlongationContract_SendAfterTime            = "";
         public static string  Notifications_Client_AfterProlongationContract_LoyaltyStatuses          = "";

         public static string  Notifications_Client_AfterCancelContract_Enabled                         = "";
         public static string  Notifications_Client_AfterCancelContract_Text                           = "";
         public static string  Notifications_Client_AfterCancelContract_SendingDelayType               = "";
         public static string  Notifications_Client_AfterCancelContract_SendAfterTime                  = "";
         public static string  Notifications_Client_AfterCancelContract_LoyaltyStatuses                = "";

         public static string  Notifications_Client_AfterOutAct_Enabled                                = "";
         public static string  Notifications_Client_AfterOutAct_Text                                   = "";
         public static string  Notifications_Client_AfterOutAct_SendingDelayType                       = "";
         public static string  Notifications_Client_AfterOutAct_SendAfterTime                          = "";
         public static string  Notifications_Client_AfterOutAct_LoyaltyStatuses                        = "";

         public static string  Notifications_Client_AfterInAct_Enabled                                 = "";
         public static string  Notifications_Client_AfterInAct_Text                                    = "";
         public static string  Notifications_Client_AfterInAct_SendingDelayType                        = "";
         public static string  Notifications_Client_AfterInAct_SendAfterTime                           = "";
         public static string  Notifications_Client_AfterInAct_LoyaltyStatuses                         = "";

         public static string  Notifications_Client_AfterPeriodAct_Enabled                             = "";
         public static string  Notifications_Client_AfterPeriodAct_Text                                = "";
         public static string  Notifications_Client_AfterPeriodAct_SendingDelayType                    = "";
         public static string  Notifications_Client_AfterPeriodAct_SendAfterTime                       = "";
         public static string  Notifications_Client_AfterPeriodAct_LoyaltyStatuses                     = "";

         /// <summary>
         /// These settings apply to client notifications in general rather than to one event. Init
         /// gives SendToWhatsapp_Enabled, SendOnlyOne, LegalStatuses and SendAfterTime the default
         /// "0".
         /// </summary>
         public static string  Notifications_Client_SendToWhatsapp_Enabled                             = "";
         public static string  Notifications_Client_SendOnlyOne                                        = "";
         public static string  Notifications_Client_LegalStatuses                                      = "";
         public static string  Notifications_Client_LoyaltyStatuses                                    = "";
         public static string  Notifications_Client_SendAfterTime                                      = "";  
    
        #endregion

        #endregion


        /// <summary>
        /// Unlike the other flag strings, this one starts at "1", and Init also uses "1" as its
        /// default, so period acts are enabled unless a different value is stored. Any text other
        /// than exactly "1" turns them off.
        /// </summary>
        private static string IsPeriodActsEnabledString = "1";
        public static string PeriodActsSizeString = "14";

        public static bool IsPeriodActsEnabled
        {
            get
            {
                return IsPeriodActsEnabledString == "1"; 
            }
        }

        /// <summary>
        /// Parsed on each read from PeriodActsSizeString, with 14 as the fallback for
        /// CommonTools.GetLong. Init uses "14" as the default, so an unset value and an unparsable
        /// value behave the same.
        /// </summary>
        public static long PeriodActsSize
        {
            get
            {

                return CommonTools.GetLong(PeriodActsSizeString, 14);
            }
        }

        /// <summary>
        /// Init loads the repair and maintenance settings below with "0" as the default. The
        /// exceptions are AutoCreateExpensePaymentSource and AutoCreateExpensePaymentCategory,
        /// which default to "-1", and AutoCreateExpensePaymentSubCategory, which defaults to "".
        /// </summary>
        public static string SincMaintranceWithRepairs = "";
        public static string HideMoveToRepairForceButton = "";
	
        public static string ViewRepairInAutoContracts = "";
	    public static string UseSimpleMaintrance = "";
        public static string CreateActsWithSimpleRepairment = "";
        public static string AutoCreateExpensePayment = "";
        public static string AutoCreateExpensePaymentSource = "";
        public static string AutoCreateExpensePaymentCategory = "";
		public static string AutoCreateExpensePaymentSubCategory = "";
        public static string AutoPayExpensePayment = "";
        public static string UseSimpleRepairment = "";
        public static string BlockCreateContractWithPlannedRepair = "";
        public static string DontStartedRepairWithOpenedContract = "";
        public static string IsRecommendateCarService = "";
        public static string IsRequiredRepairResult = "";
        public static string UseAutoDryCostFromAutoClass = "";

        public static string DisableUnaccountedMileage = "";
        public static string NotCalcUnaccountedMileageForRepair = "";
        public static string EnableVehicleAutomaticBlock = "";
        public static string CalculateBalanceOnlyTransfedContracts = "";
        /// <summary>
        /// A comma-separated list of custom property ids. Init loads it with "0" as the default,
        /// which the property below treats as the single id "0".
        /// </summary>
        public static string ContractCustomPropertiesValue = "";
        /// <summary>
        /// This is the cache behind ContractCustomProperties; null means the list has not been
        /// built yet. Init does not clear it, so a value of ContractCustomPropertiesValue loaded
        /// later takes effect only after the cache is reset to null.
        /// </summary>
        public static List<CustomPropertyContainer> _contractCustomProperties = null;
        
        /// <summary>
        /// Builds the list on the first read from ContractCustomPropertiesValue and returns the
        /// same instance on later reads. Assigning null through the setter forces a rebuild on the
        /// next read.
        /// </summary>
        public static List<CustomPropertyContainer> ContractCustomProperties
        {
            get 
            { 
                if (_contractCustomProperties == null) 
                {
                    // The empty list is stored before it is filled. An empty setting therefore
                    // caches an empty list, which is not rebuilt later even if the setting
                    // changes.
                    _contractCustomProperties = new List<CustomPropertyContainer>();

                    if (!string.IsNullOrEmpty(ContractCustomPropertiesValue))
                    {
                        // Empty pieces are dropped, so "3,,7" gives ["3","7"]. Spaces are kept,
                        // and " 7" would not match an id of "7".
                        string[] ids = ContractCustomPropertiesValue.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries);

                        // A setting made only of commas, such as ",,", yields no ids, and the list
                        // stays empty.
                        if (ids.Length > 0)
	                    {
                            // Properties declared for BaseXPContract are added first, followed by
                            // those for ClientInfo. The resulting order reflects the type first
                            // and only then the factory's order within each type; it does not
                            // follow the order of ids in the setting.
                            foreach (CustomPropertyContainer item in CustomPropertiesFactory.GetCustomProperties(typeof(BaseXPContract)))
                            {
                                if (ids.Contains(item.Attribute.PropertyId))
                                {
                                    _contractCustomProperties.Add(item);
                                }
                            }

                            // If the same id exists on both the contract and the client type, both
                            // containers are added, so the list can hold two entries for one id.
                            foreach (CustomPropertyContainer item in CustomPropertiesFactory.GetCustomProperties(typeof(ClientInfo)))
                            {
                                if (ids.Contains(item.Attribute.PropertyId))
                                {
                                    _contractCustomProperties.Add(item);
                                }
                            }
	                    }
                    }
                }
                
                return _contractCustomProperties; 
            }
            set
            {
                // The value is stored as given. Assigning a list bypasses the setting string
                // entirely, and assigning null makes the next read rebuild from
                // ContractCustomPropertiesValue.
                _contractCustomProperties = value;
                
            }
        }
        /// <summary>
        /// Init loads ContractMaxDaysValue, HoldPledgeDays and TimeNotifyCloseContactStartTime with
        /// "" as the default. The remaining settings in this group default to "0".
        /// </summary>
        public static string ContractMaxDaysValue = "";
        public static string AddPledgeFromAutoToContract = "";
        public static string SetFlagToContractAfterConflict = "";
        public static string DontLoadAutoInfoForDaylyPlan = "";
        public static string LoadClientAndAutoInContractModule = "";
		public static string TimeNotifyCloseContactStartTime = "";
        public static string HoldPledgeDays = "";

        /// <summary>
        /// Init loads the ten contract attribute titles with the defaults "Атрибут 1" through
        /// "Атрибут 10", so each title is non-empty after Init unless an empty value is stored.
        /// </summary>
        public static string ContractAttributeTitle1 = "";
        public static string ContractAttributeTitle2 = "";
        public static string ContractAttributeTitle3 = "";
        public static string ContractAttributeTitle4 = "";
        public static string ContractAttributeTitle5 = "";

		public static string ContractAttributeTitle6 = "";
		public static string ContractAttributeTitle7 = "";
		public static string ContractAttributeTitle8 = "";
		public static string ContractAttributeTitle9 = "";
		public static string ContractAttributeTitle10 = "";
		public static string IsLockChandeDaysPledge = "";

        /// <summary>
        /// Init sets these three ids from XL.Base.Flags.Config.CheckSystemFlag and they stay 0
        /// until then. The two GIBDD discount ids share one flag title but are registered
        /// separately for clients and for contracts, so they can hold different values.
        /// </summary>
        public static long AlreadyCreateGIBDDCalculationWithDiscount_Client = 0;
        public static long AlreadyCreateGIBDDCalculationWithDiscount_Contract = 0;
        public static long ContractFlagConflictCode = 0;

	    /// <summary>
	    /// Init seeds the vehicle-events dictionary with these exact strings as its value codes, so
	    /// code that looks up those values must use the same strings. They are static, non-readonly
	    /// fields, and reassigning one before Init changes the code that gets seeded.
	    /// </summary>
	    public class AutoEventsCodes
	    {
		    public static string PeriodCheck = "autoEvent_preriodCheck";
		    public static string PeriodTO = "autoEvent_preriodTO";
		    public static string KASKO = "autoEvent_KASKO";
		    public static string OSAGO = "autoEvent_OSAGO";

		    public static string STS = "autoEvent_STS";
		    public static string PTS = "autoEvent_PTS";
		    public static string TO = "autoEvent_TO";
		    
	    }

        /// <summary>
        /// Init loads both settings with "" as the default. Nothing in this class uses them beyond
        /// loading.
        /// </summary>
        public static string SendAutosToClientUrl = "";
        public static string SendAutosToClientMsgTemplate = "";
        
        public static bool Init(Atis.Aquilon2.Core.User currentUser, out string exception, out string timeLog)
        {
            // exception is both the accumulated error text and the deciding factor for the result:
            // each failing step appends a line to it, and only an empty text at the end makes Init
            // return true.
            exception = "";
            timeLog = "";
            string error = "";
            // result stays false unless the end of the try block is reached. A thrown exception
            // therefore always yields false.
            bool result = false;

            try
            {
                // The && operator means CommonConfig.Instance.Init runs only after the base Init
                // has succeeded. If either one fails, none of the XP setup below runs, and the
                // method returns false with the failing call's message in exception.
                if (XL.Base.Config.Init(currentUser, out exception) && CommonConfig.Instance.Init(out exception))
                {
                    // The project type, the vehicle factory and the acts configuration are set
                    // first, before any setting is loaded or any service or dictionary is seeded.
                    XL.Base.Config.CurrentProjectType = XL.Base.Strategy.ProjectType.XP;
                    XL.Base.Auto.Config.AutoItemsFactory = new XPAutoFactory();
                    ActsConfig.Init(null);

	               // Replaces the whole pack list on each Init. The aliases here must match the
	               // aliases passed to UpdateDocumentPackTitle below, or the title update finds no
	               // pack. The cash, other and additional packs have no alias and keep the titles
	               // written here.
	               DocumentsFactory.Packs = new List<DocumentsPack>
                        {
                          new DocumentsPack {Title = "Прокат ТС", Alias = "prokat", DocumentsIds = new List<long> {70000, 70002, 70003}},
                          new DocumentsPack {Title = "Прокат ТС", Alias = "prokatX", DocumentsIds = new List<long> {71000, 71002, 71003}},
                          new DocumentsPack {Title = "Прокат ТС", Alias = "prokatY", DocumentsIds = new List<long> {72000, 72002, 72003}},
                          new DocumentsPack {Title = "Прокат ТС", Alias = "prokatZ", DocumentsIds = new List<long> {73000, 73002, 73003}},
                          new DocumentsPack {Title = "Прокат ТС", Alias = "prokatD", DocumentsIds = new List<long> {74000, 74002, 74003}},
                          new DocumentsPack {Title = "Прокат ТС", Alias = "prokatS", DocumentsIds = new List<long> {75000, 75002, 75003}},
                          new DocumentsPack {Title = "Прокат ТС", Alias = "prokatT", DocumentsIds = new List<long> {75100, 75102, 75103}},
                          new DocumentsPack {Title = "Прокат ТС", Alias = "prokatU", DocumentsIds = new List<long> {75200, 75202, 75203}},
                          new DocumentsPack {Title = "Прокат ТС", Alias = "prokatV", DocumentsIds = new List<long> {75300, 75302, 75303}},
                          new DocumentsPack {Title = "Прокат ТС", Alias = "prokatW", DocumentsIds = new List<long> {75400, 75402, 75403}},
                          new DocumentsPack {Title = "Прокат ТС", Alias = "prokatW1", DocumentsIds = new List<long> {75500, 75502, 75503}},
                          new DocumentsPack {Title = "Прокат ТС", Alias = "prokatW2", DocumentsIds = new List<long> {75600, 75602, 75603}},
                          new DocumentsPack {Title = "Прокат ТС", Alias = "prokatW3", DocumentsIds = new List<long> {75700, 75702, 75703}},
                          new DocumentsPack {Title = "Прокат ТС", Alias = "prokatW4", DocumentsIds = new List<long> {75800, 75802, 75803}},
                          new DocumentsPack {Title = "Прокат ТС", Alias = "prokatW5", DocumentsIds = new List<long> {75900, 75902, 75903}},
                          new DocumentsPack {Title = "Кассовые документы", DocumentsIds =  new List<long> {998, 997, 996, 995, 999}},
		                     new DocumentsPack {Title = "Прочие документы", DocumentsIds =  new List<long> {5, 9191, 9192, 1818, 100001, 100002}},
                            new DocumentsPack {Title = "Дополнительные документы", DocumentsIds =  new List<long> {90000, 90001, 90002, 90003, 90004, 90005}},
                        };

				    // The base rental pack defaults to "Прокат ТС" and is retitled without the
				    // extra true argument that all the lettered packs below pass. On a failed read
				    // the error is recorded and the pack keeps its current title.
				    if (!XL.Base.Config.InitConfigurationValue("Prokat_DOC_Title", out DocumentTitles.Prokat_Title, "Прокат ТС", out error))
					    exception += error + "\r\n";
				    else
				        DocumentsFactory.UpdateDocumentPackTitle("prokat", DocumentTitles.Prokat_Title);
					
	               // Each lettered pack follows the same pattern: load its title with "" as the
	               // default, and only when the read succeeds pass it to UpdateDocumentPackTitle
	               // with the third argument true. The same sequence repeats for every suffix
	               // through W5.
	               if (!XL.Base.Config.InitConfigurationValue("Prokat_DOC_Title_X", out DocumentTitles.Prokat_Title_X, "", out error))
		               exception += error + "\r\n";
	               else
		               DocumentsFactory.UpdateDocumentPackTitle("prokatX", DocumentTitles.Prokat_Title_X, true);
		    
	               if (!XL.Base.Config.InitConfigurationValue("Prokat_DOC_Title_Y", out DocumentTitles.Prokat_Title_Y, "", out error))
		               exception += error + "\r\n";
	               else
		               DocumentsFactory.UpdateDocumentPackTitle("prokatY", DocumentTitles.Prokat_Title_Y, true);
		    
	               if (!XL.Base.Config.InitConfigurationValue("Prokat_DOC_Title_Z", out DocumentTitles.Prokat_Title_Z, "", out error))
		               exception += error + "\r\n";
	               else
		               DocumentsFactory.UpdateDocumentPackTitle("prokatZ", DocumentTitles.Prokat_Title_Z, true);
		    
	               if (!XL.Base.Config.InitConfigurationValue("Prokat_DOC_Title_D", out DocumentTitles.Prokat_Title_D, "", out error))
		               exception += error + "\r\n";
	               else
		               DocumentsFactory.UpdateDocumentPackTitle("prokatD", DocumentTitles.Prokat_Title_D, true);
		      
	               if (!XL.Base.Config.InitConfigurationValue("Prokat_DOC_Title_S", out DocumentTitles.Prokat_Title_S, "", out error))
		               exception += error + "\r\n";
	               else
		               DocumentsFactory.UpdateDocumentPackTitle("prokatS", DocumentTitles.Prokat_Title_S, true);
		    
	               if (!XL.Base.Config.InitConfigurationValue("Prokat_DOC_Title_T", out DocumentTitles.Prokat_Title_T, "", out error))
		               exception += error + "\r\n";
	               else
		               DocumentsFactory.UpdateDocumentPackTitle("prokatT", DocumentTitles.Prokat_Title_T, true);
		    
	               if (!XL.Base.Config.InitConfigurationValue("Prokat_DOC_Title_U", out DocumentTitles.Prokat_Title_U, "", out error))
		               exception += error + "\r\n";
	               else
		               DocumentsFactory.UpdateDocumentPackTitle("prokatU", DocumentTitles.Prokat_Title_U, true);
		     
	               if (!XL.Base.Config.InitConfigurationValue("Prokat_DOC_Title_V", out DocumentTitles.Prokat_Title_V, "", out error))
		               exception += error + "\r\n";
	               else
		               DocumentsFactory.UpdateDocumentPackTitle("prokatV", DocumentTitles.Prokat_Title_V, true);
		       
	               if (!XL.Base.Config.InitConfigurationValue("Prokat_DOC_Title_W", out DocumentTitles.Prokat_Title_W, "", out error))
		               exception += error + "\r\n";
	               else
		               DocumentsFactory.UpdateDocumentPackTitle("prokatW", DocumentTitles.Prokat_Title_W, true);
		    
	               if (!XL.Base.Config.InitConfigurationValue("Prokat_DOC_Title_W1", out DocumentTitles.Prokat_Title_W1, "", out error))
		               exception += error + "\r\n";
	               else
		               DocumentsFactory.UpdateDocumentPackTitle("prokatW1", DocumentTitles.Prokat_Title_W1, true);
		    
	               if (!XL.Base.Config.InitConfigurationValue("Prokat_DOC_Title_W2", out DocumentTitles.Prokat_Title_W2, "", out error))
		               exception += error + "\r\n";
	               else
		               DocumentsFactory.UpdateDocumentPackTitle("prokatW2", DocumentTitles.Prokat_Title_W2, true);
		    
	               if (!XL.Base.Config.InitConfigurationValue("Prokat_DOC_Title_W3", out DocumentTitles.Prokat_Title_W3, "", out error))
		               exception += error + "\r\n";
	               else
		               DocumentsFactory.UpdateDocumentPackTitle("prokatW3", DocumentTitles.Prokat_Title_W3, true);
		    
	               if (!XL.Base.Config.InitConfigurationValue("Prokat_DOC_Title_W4", out DocumentTitles.Prokat_Title_W4, "", out error))
		               exception += error + "\r\n";
	               else
		               DocumentsFactory.UpdateDocumentPackTitle("prokatW4", DocumentTitles.Prokat_Title_W4, true);
		   
	               if (!XL.Base.Config.InitConfigurationValue("Prokat_DOC_Title_W5", out DocumentTitles.Prokat_Title_W5, "", out error))
		               exception += error + "\r\n";
	               else
		               DocumentsFactory.UpdateDocumentPackTitle("prokatW5", DocumentTitles.Prokat_Title_W5, true);


                    // From here on each setting is read with a default. A failed read adds the
                    // returned error plus a line break to exception, and the loading continues
                    // with the next setting instead of stopping.
                    if (!XL.Base.Config.InitConfigurationValue("SincMaintranceWithRepairs", out SincMaintranceWithRepairs, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("HideMoveToRepairForceButton", out HideMoveToRepairForceButton, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("ViewRepairInAutoContracts", out ViewRepairInAutoContracts, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("UseSimpleMaintrance", out UseSimpleMaintrance, "0", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("CreateActsWithSimpleRepairment", out CreateActsWithSimpleRepairment, "0", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("AutoCreateExpensePayment", out AutoCreateExpensePayment, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("AutoPayExpensePayment", out AutoPayExpensePayment, "0", out error))
                        exception += error + "\r\n";

                    // The expense payment source and category default to "-1", unlike the other
                    // repair settings, which default to "0"; the subcategory below defaults to "".
                    if (!XL.Base.Config.InitConfigurationValue("AutoCreateExpensePaymentSource", out AutoCreateExpensePaymentSource, "-1", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("AutoCreateExpensePaymentCategory", out AutoCreateExpensePaymentCategory, "-1", out error))
                        exception += error + "\r\n";

					if (!XL.Base.Config.InitConfigurationValue("AutoCreateExpensePaymentSubCategory", out AutoCreateExpensePaymentSubCategory, "", out error))
						exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("UseSimpleRepairment", out UseSimpleRepairment, "0", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("BlockCreateContractWithPlannedRepair", out BlockCreateContractWithPlannedRepair, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("DontStartedRepairWithOpenedContract", out DontStartedRepairWithOpenedContract, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("IsRecommendateCarService", out IsRecommendateCarService, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("IsRequiredRepairResult", out IsRequiredRepairResult, "0", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("UseAutoDryCostFromAutoClass", out UseAutoDryCostFromAutoClass, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("DisableUnaccountedMileage", out DisableUnaccountedMileage, "0", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("NotCalcUnaccountedMileageForRepair", out NotCalcUnaccountedMileageForRepair, "0", out error))
                        exception += error + "\r\n";
                     
                    if (!XL.Base.Config.InitConfigurationValue("EnableVehicleAutomaticBlock", out EnableVehicleAutomaticBlock, "0", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("CalculateBalanceOnlyTransfedContracts", out CalculateBalanceOnlyTransfedContracts, "0", out error))
                        exception += error + "\r\n";
                    
                    // The default "0" makes ContractCustomProperties look for a property whose id
                    // is "0". Without such a property, the list is empty.
                    if (!XL.Base.Config.InitConfigurationValue("ContractCustomPropertiesValue", out ContractCustomPropertiesValue, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("ContractMaxDaysValue", out ContractMaxDaysValue, "", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("HoldPledgeDays", out HoldPledgeDays, "", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("AddPledgeFromAutoToContract", out AddPledgeFromAutoToContract, "0", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("SetFlagToContractAfterConflict", out SetFlagToContractAfterConflict, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("DontLoadAutoInfoForDaylyPlan", out DontLoadAutoInfoForDaylyPlan, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("LoadClientAndAutoInContractModule", out LoadClientAndAutoInContractModule, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("TimeNotifyCloseContactStartTime", out TimeNotifyCloseContactStartTime, "", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("ViewOverdueContractsInDaylyPlan", out ViewOverdueContractsInDaylyPlan, "0", out error))
                        exception += error + "\r\n";

					if (!XL.Base.Config.InitConfigurationValue("BlockCreateContractWithExcessMileageForTO", out BlockCreateContractWithExcessMileageForTO, "", out error))
						exception += error + "\r\n";

					if (!XL.Base.Config.InitConfigurationValue("BlockCreateContractWithExcessMileageForTOValue", out BlockCreateContractWithExcessMileageForTOValue, "", out error))
						exception += error + "\r\n";

					// These two reads use keys spelled "ShwoWarning…". The fields they fill are
					// spelled "ShowWarning…".
					if (!XL.Base.Config.InitConfigurationValue("ShwoWarningCreateContractWithExcessMileageForTO", out ShowWarningCreateContractWithExcessMileageForTO, "", out error))
						exception += error + "\r\n";

					if (!XL.Base.Config.InitConfigurationValue("ShwoWarningCreateContractWithExcessMileageForTOValue", out ShowWarningCreateContractWithExcessMileageForTOValue, "", out error))
						exception += error + "\r\n";

					if (!XL.Base.Config.InitConfigurationValue("BlockCreateContractWithClientNegativeBalance", out BlockCreateContractWithClientNegativeBalance, "", out error))
						exception += error + "\r\n";

					if (!XL.Base.Config.InitConfigurationValue("BlockCreateContractWithNegativeBalanceFrom", out BlockCreateContractWithNegativeBalanceFrom, "", out error))
						exception += error + "\r\n";

					if (!XL.Base.Config.InitConfigurationValue("PeriodTypeInVikupContracts", out PeriodTypeInVikupContracts, "0", out error))
						exception += error + "\r\n";

					if (!XL.Base.Config.InitConfigurationValue("FirstPaymentDateTypeInVikupContracts", out FirstPaymentDateTypeInVikupContracts, "0", out error))
						exception += error + "\r\n";

					if (!XL.Base.Config.InitConfigurationValue("ClosedContractDateInVikupContracts", out ClosedContractDateInVikupContracts, "0", out error))
						exception += error + "\r\n";

					if (!XL.Base.Config.InitConfigurationValue("MaxCountMontsInVikupContracts", out MaxCountMontsInVikupContracts, "36", out error))
						exception += error + "\r\n";

					// The key has a capital L in "CLient". It fills
					// ShowWarningWithNegativeClientBalance, whose field name spells "Client"
					// normally.
					if (!XL.Base.Config.InitConfigurationValue("ShowWarningWithNegativeCLientBalance", out ShowWarningWithNegativeClientBalance, "", out error))
						exception += error + "\r\n";

					if (!XL.Base.Config.InitConfigurationValue("ShowWarningWithNegativeCLientBalanceFrom", out ShowWarningWithNegativeCLientBalanceFrom, "", out error))
						exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("AddMovementRequireComment", out AddMovementRequireComment, "", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("ContractMethodOfUseIsRequired", out ContractMethodOfUseIsRequired, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("ContractMethodOfUseType", out ContractMethodOfUseType, "0", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("SendAutosToClientUrl", out SendAutosToClientUrl, "", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("SendAutosToClientMsgTemplate", out SendAutosToClientMsgTemplate, "", out error))
                        exception += error + "\r\n"; 



                    // Damage settings and equipment settings are initialized here, after the XP
                    // vehicle factory has been registered above.
                    AutoDamagesConfig.Init();
                    XL.Base.Auto.Equipment.Config.Init();

                    // Registers the XP types that the base library instantiates for contract
                    // summaries and for vehicles.
                    XL.Base.Config.ContractSimpleInfoType = typeof(ContractSimpleInfo);
                    XL.Base.Auto.Config.AutoType = typeof(XPAuto);
                    
                    // This must match the code used below when the method-of-use dictionary is
                    // created; both read the same field.
                    VehicleConfig.MethodOfUseDictionaryCode = MethodOfUseDictionaryCode;

                    // Registers the XP factories for acts, contracts, contract DTOs and current
                    // operations data, plus the query builder used for contract SMS events. After
                    // this point base code that goes through these hooks creates XP objects.
                    XL.Base.Acts.Config.ActsFactoryType = typeof(XPActItemsFactory);
                    SmsHelper.ContractsQueryBuilderForSmsEvents = XPContractItemsFactory.GetSearchFilter;
                    XL.Base.Dogovors.Config.ContractFactory = new BaseXPContractItemsFactory();
                    XL.Base.Dogovors.Config.ContractDtoFactory = new BaseXPContractModuleDtoItemsFactory();
                    XL.Base.Config.OperationsCurrentDataFactory = new XPOperationsCurrentDataFactory();
					
                    // Assigns the XP implementations to the delegate slots of the shared
                    // StrategyHelper.Instance. Base code that calls through those slots then runs
                    // the XPStrategy methods, and an assignment left out here leaves the base
                    // library's slot in whatever state it already had.
                    StrategyHelper.Instance.PhoneCallBindingStrategyByCollections = XPStrategy.PhoneCallBindingStrategy;
                    StrategyHelper.Instance.ContractsClientLoyaltyStatusStrategy = XPStrategy.ContractsClientLoyaltyStatusStrategy;
                    StrategyHelper.Instance.ClientContractsCountRecalcStrategy = XPStrategy.ClientContractsCountRecalcStrategy;
                    StrategyHelper.Instance.RenderCustomSmsText = XPStrategy.RenderCustomSmsText;
                    StrategyHelper.Instance.GetActualClientsContractsStrategy = XPStrategy.GetActualClientsContractsStrategy;
                    StrategyHelper.Instance.GetDefoltContractsContractsStrategy = XPStrategy.GetDefoltContractsContractsStrategy;
                    StrategyHelper.Instance.GetActualClientsContractsForRecalcBalanceStrategy = XPStrategy.GetActualClientsContractsForRecalcBalanceStrategy;
                    StrategyHelper.Instance.GetDictionaryAdditionalFields = XPStrategy.GetDictionaryAdditionalFields;
                    StrategyHelper.Instance.GetNewGlobalVarsObject = XPStrategy.GetNewGlobalVarsObject;

                    StrategyHelper.Instance.GetActualClientsContractsDtoStrategy = XPStrategy.GetActualClientsContractsDtoStrategy;
                    StrategyHelper.Instance.GetFilterForActualClientContractsDtoStrategy = XPStrategy.GetFilterForActualClientContractsDtoStrategy;
                    StrategyHelper.Instance.GetContractsDtoById = XPStrategy.GetContractsDtoById;
                    StrategyHelper.Instance.AfterClientManualUpdateStrategy = XPStrategy.AfterClientManualUpdateStrategy;

					StrategyHelper.Instance.GetOverPaymentCalculationInfo = XPStrategy.GetOverPaymentCalculationInfo;

                    StrategyHelper.Instance.BusinessTaskUpdateReaction = XPStrategy.BusinessTaskUpdateReaction;

                    StrategyHelper.Instance.CreatePaymentDocumentsStrategy = XPStrategy.CreatePaymentDocumentsStrategy;
                    StrategyHelper.Instance.CreateCalculationAfterPayment = XPStrategy.CreateCalculationAfterPayment;
                    
                    
                    StrategyHelper.Instance.IsAviableSecondaryObjectForPayment = XPStrategy.IsAviableSecondaryObjectForPayment;

                    StrategyHelper.Instance.UpdatePaymentStatisticStrategy = XPStrategy.UpdatePaymentStatisticStrategy;

                    
                    StrategyHelper.Instance.RequestUpdateStrategy = XPStrategy.RequestUpdateStrategy;
                    StrategyHelper.Instance.RecalcClientBalanceStrategy = XPStrategy.RecalcClientBalanceStrategy;


                    StrategyHelper.Instance.SetRequestFieldsStrategy = XPStrategy.SetRequestFieldsStrategy;

                    StrategyHelper.Instance.SetCustomMoneyObjectsParams = XPStrategy.SetCustomMoneyObjectsParams;

                    StrategyHelper.Instance.AppendUnionClientCmdText = XPStrategy.AppendUnionClientCmdText;

                    StrategyHelper.Instance.InitCustomWebApi = XPStrategy.InitCustomWebApi;
                    StrategyHelper.Instance.InitCustomValidationProcessors = XPStrategy.InitCustomValidationProcessors;

                    StrategyHelper.Instance.InitCustomStringFromTask = XPStrategy.InitCustomStringFromTask;

                    StrategyHelper.Instance.GetContractsDtoForSearch = XPStrategy.GetContractsDtoForSearch;

                    StrategyHelper.Instance.GetContractsItemsFactoryByModuleId = XPStrategy.GetContractsItemsFactoryByModuleId;
                    
                    // Events are bound through a new TpsEventsBinder on each Init, replacing any
                    // binder set before.
                    TpsEventsConfig.Instance.EventsBinder = new TpsEventsBinder();

                    #region Дополнительные услуги

                    // Each system service is created only when no cached entry has its code. This
                    // makes the block safe to run on every start, and a service renamed by users
                    // keeps its current settings.
                    if (XL.Base.AddServices.Config.AddServicesCache.Values.Count(x => x.Code == AddServices.Code_AdditionalDriver) == 0)
                    {
                        // The additional driver uses a fixed base price, the ValueConfig
                        // calculation type, no calculation by value and sort index 1. On failure
                        // its error is appended with Environment.NewLine, not the "\r\n" used for
                        // the settings above.
                        if (!AddServices.AddSystemService("Дополнительный водитель", AddServices.Code_AdditionalDriver, true,
                            XL.Base.AddServices.AddCalculationEventTypes.ValueConfig, false, "", 1, out error))
                        {
                            exception += error + Environment.NewLine;
                        }
                    } 

                    if (XL.Base.AddServices.Config.AddServicesCache.Values.Count(x => x.Code == AddServices.Code_AutoDamages) == 0)
                    {
                        // Damage compensation is a manual service without a fixed base price, with
                        // sort index 2.
                        if (!AddServices.AddSystemService("Компенсация повреждений ТС", AddServices.Code_AutoDamages, false,
                            XL.Base.AddServices.AddCalculationEventTypes.Manual, false, "", 2, out error))
                        {
                            exception += error + Environment.NewLine;
                        }
                    } 

                    // The three washing services go through AddWashigService, which does its own
                    // check by code. The codes are prefix plus "Standart", for example
                    // "settings_addservices_Washing_Trunc_Standart". Body washing and trunk
                    // cleaning share sort index 3, and salon cleaning uses 11.
                    if (!AddWashigService(AddServices.CodePrefix_WashingBody + AddServices.CodeSufix_Washing_Standart, "Мойка кузова", 3, out error))
                    {
                        exception += error + Environment.NewLine;
                    }

                    if (!AddWashigService(AddServices.CodePrefix_WashingTrunc + AddServices.CodeSufix_Washing_Standart, "Чистка багажника", 3, out error))
                    {
                        exception += error + Environment.NewLine;
                    }

                    if (!AddWashigService(AddServices.CodePrefix_WashingSalon + AddServices.CodeSufix_Washing_Standart, "Чистка салона", 11, out error))
                    {
                        exception += error + Environment.NewLine;
                    }

                    // Zero liability, unlimited mileage, increased mileage and mileage ++ are all
                    // Default-type services calculated by value, with unit "день". Zero liability
                    // uses sort index 6 and the other three share 7.
                    if (XL.Base.AddServices.Config.AddServicesCache.Values.Count(x => x.Code == AddServices.Code_ZeroLiability) == 0)
                    {
                        if (!AddServices.AddSystemService("Обнуление ответственности", AddServices.Code_ZeroLiability, false,
                            XL.Base.AddServices.AddCalculationEventTypes.Default, true, "день", 6, out error))
                        {
                            exception += error + Environment.NewLine;
                        }
                    } 

                    if (XL.Base.AddServices.Config.AddServicesCache.Values.Count(x => x.Code == AddServices.Code_UnlimMilleage) == 0)
                    {
                        if (!AddServices.AddSystemService("Опция безлимитного пробега", AddServices.Code_UnlimMilleage, false,
                            XL.Base.AddServices.AddCalculationEventTypes.Default, true, "день", 7, out error))
                        {
                            exception += error + Environment.NewLine;
                        }
                    } 

                    if (XL.Base.AddServices.Config.AddServicesCache.Values.Count(x => x.Code == AddServices.Code_OverMilleage) == 0)
                    {
                        if (!AddServices.AddSystemService("Опция увеличенного пробега", AddServices.Code_OverMilleage, false,
                            XL.Base.AddServices.AddCalculationEventTypes.Default, true, "день", 7, out error))
                        {
                            exception += error + Environment.NewLine;
                        }
                    }

                    if (XL.Base.AddServices.Config.AddServicesCache.Values.Count(x => x.Code == AddServices.Code_OverMilleage2) == 0)
                    {
                        if (!AddServices.AddSystemService("Опция пробега ++", AddServices.Code_OverMilleage2, false,
                            XL.Base.AddServices.AddCalculationEventTypes.Default, true, "день", 7, out error))
                        {
                            exception += error + Environment.NewLine;
                        }
                    }

                    // Driving to a region uses the ValueConfig type without calculation by value.
                    // Its sort index of 7 is the same as the mileage options above.
                    if (XL.Base.AddServices.Config.AddServicesCache.Values.Count(x => x.Code == AddServices.Code_DriveInRegion) == 0)
                    {
                        if (!AddServices.AddSystemService("Выезд в регион", AddServices.Code_DriveInRegion, false,
                            XL.Base.AddServices.AddCalculationEventTypes.ValueConfig, false, "", 7, out error))
                        {
                            exception += error + Environment.NewLine;
                        }
                    } 

                    // Excess mileage is the only by-value service here with a fixed base price. It
                    // is manual, with unit "км" and sort index 8.
                    if (XL.Base.AddServices.Config.AddServicesCache.Values.Count(x => x.Code == AddServices.Code_MilleageLimit) == 0)
                    {
                        if (!AddServices.AddSystemService("Перепробег", AddServices.Code_MilleageLimit, true,
                            XL.Base.AddServices.AddCalculationEventTypes.Manual, true, "км", 8, out error))
                        {
                            exception += error + Environment.NewLine;
                        }
                    } 

                    // Fuel and kilowatts are manual by-value services with their own units, "литр"
                    // and "кВт", and both use sort index 9.
                    if (XL.Base.AddServices.Config.AddServicesCache.Values.Count(x => x.Code == AddServices.Code_Fuel) == 0)
                    {
                        if (!AddServices.AddSystemService("Топливо", AddServices.Code_Fuel, false,
                            XL.Base.AddServices.AddCalculationEventTypes.Manual, true, "литр", 9, out error))
                        {
                            exception += error + Environment.NewLine;
                        }
                    } 

                    if (XL.Base.AddServices.Config.AddServicesCache.Values.Count(x => x.Code == AddServices.Code_Kilowatt) == 0)
                    {
                        if (!AddServices.AddSystemService("Киловатты", AddServices.Code_Kilowatt, false,
                            XL.Base.AddServices.AddCalculationEventTypes.Manual, true, "кВт", 9, out error))
                        {
                            exception += error + Environment.NewLine;
                        }
                    }

                    if (XL.Base.AddServices.Config.AddServicesCache.Values.Count(x => x.Code == AddServices.Code_ReductionLiability) == 0)
                    {
                        // Reduction of liability is a Default-type by-value service with unit
                        // "день" and sort index 10.
                        if (!AddServices.AddSystemService("Уменьшение ответственности", AddServices.Code_ReductionLiability, false,
                            AddCalculationEventTypes.Default, true, "день", 10, out error))
                        {
                            exception += error + Environment.NewLine;
                        }
                    }

                    #endregion Дополнительные услуги

                    #region Уведомления

                    #region Уведомления клиенту

                    // The notification settings load in groups of five per event. Enabled defaults
                    // to "0" and the text, delay type, send time and loyalty statuses default to
                    // "".
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterCreateContract_Enabled", out Notifications_Client_AfterCreateContract_Enabled, "0", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterCreateContract_Text", out Notifications_Client_AfterCreateContract_Text, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterCreateContract_SendingDelayType", out Notifications_Client_AfterCreateContract_SendingDelayType, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterCreateContract_SendAfterTime", out Notifications_Client_AfterCreateContract_SendAfterTime, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterCreateContract_LoyaltyStatuses", out Notifications_Client_AfterCreateContract_LoyaltyStatuses, "", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterClosedContract_Enabled", out Notifications_Client_AfterClosedContract_Enabled, "0", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterClosedContract_Text", out Notifications_Client_AfterClosedContract_Text, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterClosedContract_SendingDelayType", out Notifications_Client_AfterClosedContract_SendingDelayType, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterClosedContract_SendAfterTime", out Notifications_Client_AfterClosedContract_SendAfterTime, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterClosedContract_LoyaltyStatuses", out Notifications_Client_AfterClosedContract_LoyaltyStatuses, "", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterProlongationContract_Enabled", out Notifications_Client_AfterProlongationContract_Enabled, "0", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterProlongationContract_Text", out Notifications_Client_AfterProlongationContract_Text, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterProlongationContract_SendingDelayType", out Notifications_Client_AfterProlongationContract_SendingDelayType, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterProlongationContract_SendAfterTime", out Notifications_Client_AfterProlongationContract_SendAfterTime, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterProlongationContract_LoyaltyStatuses", out Notifications_Client_AfterProlongationContract_LoyaltyStatuses, "", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterCancelContract_Enabled", out Notifications_Client_AfterCancelContract_Enabled, "0", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterCancelContract_Text", out Notifications_Client_AfterCancelContract_Text, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterCancelContract_SendingDelayType", out Notifications_Client_AfterCancelContract_SendingDelayType, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterCancelContract_SendAfterTime", out Notifications_Client_AfterCancelContract_SendAfterTime, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterCancelContract_LoyaltyStatuses", out Notifications_Client_AfterCancelContract_LoyaltyStatuses, "", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterOutAct_Enabled", out Notifications_Client_AfterOutAct_Enabled, "0", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterOutAct_Text", out Notifications_Client_AfterOutAct_Text, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterOutAct_SendingDelayType", out Notifications_Client_AfterOutAct_SendingDelayType, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterOutAct_SendAfterTime", out Notifications_Client_AfterOutAct_SendAfterTime, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterOutAct_LoyaltyStatuses", out Notifications_Client_AfterOutAct_LoyaltyStatuses, "", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterInAct_Enabled", out Notifications_Client_AfterInAct_Enabled, "0", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterInAct_Text", out Notifications_Client_AfterInAct_Text, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterInAct_SendingDelayType", out Notifications_Client_AfterInAct_SendingDelayType, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterInAct_SendAfterTime", out Notifications_Client_AfterInAct_SendAfterTime, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterInAct_LoyaltyStatuses", out Notifications_Client_AfterInAct_LoyaltyStatuses, "", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterPeriodAct_Enabled", out Notifications_Client_AfterPeriodAct_Enabled, "0", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterPeriodAct_Text", out Notifications_Client_AfterPeriodAct_Text, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterPeriodAct_SendingDelayType", out Notifications_Client_AfterPeriodAct_SendingDelayType, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterPeriodAct_SendAfterTime", out Notifications_Client_AfterPeriodAct_SendAfterTime, "", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_AfterPeriodAct_LoyaltyStatuses", out Notifications_Client_AfterPeriodAct_LoyaltyStatuses, "", out error))
                        exception += error + "\r\n";

                    // The general send time defaults to "0", whereas the per-event SendAfterTime
                    // settings default to "".
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_SendAfterTime", out Notifications_Client_SendAfterTime, "0", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_SendToWhatsapp_Enabled", out Notifications_Client_SendToWhatsapp_Enabled, "0", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_SendOnlyOne", out Notifications_Client_SendOnlyOne, "0", out error))
                        exception += error + "\r\n";
                    if (!XL.Base.Config.InitConfigurationValue("Notifications_Client_LegalStatuses", out Notifications_Client_LegalStatuses, "0", out error))
                        exception += error + "\r\n";


                    #endregion


                    #endregion
                    
                    
                    // The discount and prolongation settings read keys with a "prokat_" prefix, so
                    // the stored keys differ from the field names. See the field declarations for
                    // the full mapping.
                    if (!XL.Base.Config.InitConfigurationValue("prokat_DiscountMode", out DiscountMode, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("prokat_SearchAutoWithFlags", out SearchAutoWithFlags, "", out error))
                        exception += error + "\r\n"; 
                    
                    if (!XL.Base.Config.InitConfigurationValue("TarifLateRecalcType", out TarifLateRecalcType, "1", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("TarifLateAddMilleageLimit", out TarifLateAddMilleageLimit, "0", out error))
                        exception += error + "\r\n";

					if (!XL.Base.Config.InitConfigurationValue("BlockDefaultFilialSetOnCreateContract", out BlockDefaultFilialSetOnCreateContract, "0", out error))
						exception += error + "\r\n";
					
					if (!XL.Base.Config.InitConfigurationValue("prokat_DisountSumType", out DisountSumType, "0", out error))
                        exception += error + "\r\n";

                    // With the default "30", DiscountMaxLimit returns 30. A stored value above 100
                    // is capped by that property when it is read, not here.
                    if (!XL.Base.Config.InitConfigurationValue("prokat_DiscountMaxLimit", out DiscountMaxLimitValue, "30", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("TarifLateAlowHoursValue", out TarifLateAlowHoursValue, "1", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("prokat_OverDiscountLimitActionType", out OverDiscountLimitActionType, "1", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("prokat_ContractProlongationType", out ContractProlongationType, "0", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("prokat_ExtendContractAlwaysWithCurrentPrice", out ExtendContractAlwaysWithCurrentPrice, "0", out error))
                        exception += error + "\r\n";

                    // The default formula parts are stored as text exactly as given and are not
                    // validated during Init.
                    if (!XL.Base.Config.InitConfigurationValue("DefaultTarifFormula_Price", out DefaultTarifFormula_Price, "-1%", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("DefaultTarifFormula_Limit", out DefaultTarifFormula_Limit, "+50", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("DefaultTarifFormula_LimitUpper", out DefaultTarifFormula_LimitUpper, "+300", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("DefaultTarifFormula_LimitUpper2", out DefaultTarifFormula_LimitUpper2, "+400", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("DefaultTarifFormula_Interval", out DefaultTarifFormula_Interval, "29:1", out error))
                        exception += error + "\r\n";

                    // The hour formula default is a semicolon-separated text passed unchanged.
                    // This class does not parse or check it.
                    if (!XL.Base.Config.InitConfigurationValue("HourTarifFormula", out HourTarifFormula, "1.01:(CP/8)*CH;4:CP/2;14:CP;", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("HourTarifCalculationType", out HourTarifCalculationType, "0", out error))
                        exception += error + "\r\n";

					if (!XL.Base.Config.InitConfigurationValue("HourTarifFormulaOpen", out HourTarifFormulaOpen, "1.01:CP;", out error))
						exception += error + "\r\n";

					if (!XL.Base.Config.InitConfigurationValue("HourTarifCalculationTypeOpen", out HourTarifCalculationTypeOpen, "0", out error))
						exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("DefaultTarifFormula_FormulasString", out TarifFormulasString, "", out error))
                        exception += error + "\r\n";

                    // Each attribute title defaults to "Атрибут" plus its number, so screens show
                    // a placeholder rather than an empty label.
                    if (!XL.Base.Config.InitConfigurationValue("ContractAttributeTitle1", out ContractAttributeTitle1, "Атрибут 1", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("ContractAttributeTitle2", out ContractAttributeTitle2, "Атрибут 2", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("ContractAttributeTitle3", out ContractAttributeTitle3, "Атрибут 3", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("ContractAttributeTitle4", out ContractAttributeTitle4, "Атрибут 4", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("ContractAttributeTitle5", out ContractAttributeTitle5, "Атрибут 5", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("ContractAttributeTitle6", out ContractAttributeTitle6, "Атрибут 6", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("ContractAttributeTitle7", out ContractAttributeTitle7, "Атрибут 7", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("ContractAttributeTitle8", out ContractAttributeTitle8, "Атрибут 8", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("ContractAttributeTitle9", out ContractAttributeTitle9, "Атрибут 9", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("ContractAttributeTitle10", out ContractAttributeTitle10, "Атрибут 10", out error))
                        exception += error + "\r\n";

					if (!XL.Base.Config.InitConfigurationValue("IsLockChandeDaysPledge", out IsLockChandeDaysPledge, "0", out error))
						exception += error + "\r\n";

                    // The JSON is loaded last among the formula settings and parsed immediately
                    // below into DefaultTarifFormula_TarifsFormula.
                    if (!XL.Base.Config.InitConfigurationValue("DefaultTarifFormula_FormulasJson", out TarifFormulasJson, "", out error))
                        exception += error + "\r\n";


                    // An empty or missing JSON skips parsing and resets the list to empty in the
                    // else branch. Malformed JSON makes DeserializeObject throw, and the outer
                    // catch then replaces exception and skips every later step.
                    if (!String.IsNullOrEmpty(TarifFormulasJson))
                    {
                        DefaultTarifFormula_TarifsFormula = JsonConvert.DeserializeObject(TarifFormulasJson, typeof (List<BaseTarifTemplate>)) as List<BaseTarifTemplate>;

                        // This is a single pass in list order. A template whose ParentTarifId is 0
                        // keeps its own values, and one with a nonzero ParentTarifId copies from
                        // its parent as the parent stands at that moment.
                        for (int i = 0; i < DefaultTarifFormula_TarifsFormula.Count; i++)
                        {
                            if (DefaultTarifFormula_TarifsFormula[i].ParentTarifId != 0)
                            {
                                // The parent is the first template whose Id equals ParentTarifId,
                                // so with duplicate ids the earliest one wins. A parent id that
                                // matches nothing leaves the template unchanged.
                                BaseTarifTemplate parent = DefaultTarifFormula_TarifsFormula.FirstOrDefault(x => x.Id == DefaultTarifFormula_TarifsFormula[i].ParentTarifId);
                                if (parent != null)
                                {
                                    // Six fields are copied from the parent: class codes, formula,
                                    // hour formula, open hour formula, late hour formula and
                                    // tariff type. Given [A(Id 1), B(Id 2, parent 1)], B ends up
                                    // with A's formulas. If B came before A, and A itself had a
                                    // parent, B would receive A's values from before A's own copy.
                                    DefaultTarifFormula_TarifsFormula[i].AutoClassCodes = parent.AutoClassCodes;
                                    DefaultTarifFormula_TarifsFormula[i].Formula = parent.Formula;
                                    DefaultTarifFormula_TarifsFormula[i].HourFormula = parent.HourFormula;
                                    DefaultTarifFormula_TarifsFormula[i].HourFormulaOpen = parent.HourFormulaOpen;
                                    DefaultTarifFormula_TarifsFormula[i].LateHourFormula = parent.LateHourFormula;
                                    DefaultTarifFormula_TarifsFormula[i].TarifType = parent.TarifType;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Clears templates left over from an earlier Init, so removing the JSON
                        // setting also removes its templates.
                        DefaultTarifFormula_TarifsFormula = new List<BaseTarifTemplate>();
                    }



                    if (!XL.Base.Config.InitConfigurationValue("DefaultTarifFormula_UseBaseTarif", out DefaultTarifFormula_UseBaseTarif, "0", out error))
                        exception += error + "\r\n";

                    // These keys keep the "String" suffix of the field names, for example
                    // "IsSimplifiedDeliveriesString". Renaming a field without keeping its key
                    // would cut it off from stored values.
                    if (!XL.Base.Config.InitConfigurationValue("IsSimplifiedDeliveriesString", out IsSimplifiedDeliveriesString, "0", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("IsPrepareActAutoCreateString", out IsPrepareActAutoCreateString, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("IsPrepareActHideSchemeString", out IsPrepareActHideSchemeString, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("MinMileageGapSizeString", out MinMileageGapSizeString, "5", out error))
                        exception += error + "\r\n"; 
                    
                    if (!XL.Base.Config.InitConfigurationValue("AutoSearchParamViewRepairsString", out AutoSearchParamViewRepairsString, "0", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("AutoSearchParamViewMovementsString", out AutoSearchParamViewMovementsString, "0", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("SearchParams_DefaultSearchByAllFilialsString", out SearchParams_DefaultSearchByAllFilialsString, "0", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("AutoSearchParamCleanRequestString", out AutoSearchParamCleanRequestString, "0", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("AutoSearchViewInDayString", out AutoSearchViewInDayString, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("AutoSearchParamExpectedProlongationString", out AutoSearchParamExpectedProlongationString, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("NotVisibleMovementDailyPlanString", out NotVisibleMovementDailyPlanString, "0", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("NotVisibleTerminatedDailyPlanString", out NotVisibleTerminatedDailyPlanString, "0", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("ReportCodeDailyPlan", out ReportCodeDailyPlan, "0", out error))
                        exception += error + "\r\n";
                    
                    if (!XL.Base.Config.InitConfigurationValue("NotVisibleRepairDailyPlanString", out NotVisibleRepairDailyPlanString, "0", out error))
                        exception += error + "\r\n";

                    // Period act size and enablement default to "14" and "1", which match the
                    // initial values of the fields.
                    if (!XL.Base.Config.InitConfigurationValue("PeriodActsSizeString", out PeriodActsSizeString, "14", out error))
                        exception += error + "\r\n";

                    if (!XL.Base.Config.InitConfigurationValue("IsPeriodActsEnabledString", out IsPeriodActsEnabledString, "1", out error))
                        exception += error + "\r\n";

                    // The raw text is kept only in this local variable. UseDamageWebInterface
                    // stores just the comparison with "1".
                    string useDamageWebInterfaceValue = "";
                    if (!XL.Base.Config.InitConfigurationValue("UseDamageWebInterface", out useDamageWebInterfaceValue, "0", out error))
                        exception += error + "\r\n";

                    UseDamageWebInterface = useDamageWebInterfaceValue == "1";

                    // Initializes tariffs with this project's TarifInfo type, a new Calculator and
                    // the group code "prokattarifsbasegroup". A false result appends "tarifs init
                    // fail" without stopping the rest of Init.
                    if (!XL.Base.Tarifs.Config.Init(typeof(Tarifs.TarifInfo), new Tarifs.Calculator(), "prokattarifsbasegroup"))
                        exception += "tarifs init fail" + Environment.NewLine;

                    if (!XL.Base.Config.InitConfigurationValue("UrlToModels", out UrlToModels, "", out error))
                        exception += error + "\r\n";
                   
                    #region Заполнение справочников

                    // Creates the expected-action dictionary when it is missing. The values below
                    // are added only when they do not exist yet, each with its sort index and
                    // display color.
                    DictInfo clientEventsDict = XL.Base.Dictionaries.Config.AddDictIfNotExist("Ожидаемое действие", ContractClientEventsDictionaryCode, true, false);
		    
	                clientEventsDict.AddValueIfNotExists("Ожидается продление", "contractClientEvent_extend", 0, "#fff9c1");
	                clientEventsDict.AddValueIfNotExists("Ожидается возврат", "contractClientEvent_close", 1, "#c9ebff");
		    		clientEventsDict.AddValueIfNotExists("Недозвон клиенту", "contractClientEvent_notcall", 2, "#FFC0CB");

	                // Registers an auto-specific task dictionary with the title "Задачи по авто"
	                // and the code "user_dicts_tasks_on_the_auto". It is done before the values
	                // below are added to that code.
	                XL.Base.Dictionaries.Config.AddSpecificTaskDictionaries(
		                new Dictionary<BaseObjectTypes, Tuple<string, string>>()
			                {
				                {BaseObjectTypes.Auto, new Tuple<string, string>("Задачи по авто", "user_dicts_tasks_on_the_auto")},
			                });

		    
	                // One list of delivery and return values is reused for the contract task
	                // dictionary and for the auto task dictionary, so both receive the same codes,
	                // sort indexes and colors.
	                var addValues = new List<Tuple<string, string, long, string, bool>>()
		                {
			                new Tuple<string, string, long, string, bool>("Доставка ТС", "auto_delivery", 1, "#fff9c1", true),
			                new Tuple<string, string, long, string, bool>("Забор ТС", "auto_return", 2, "#c9ebff", true)
		                };

	                XL.Base.Dictionaries.Config.AddSpecificValuesToDict("user_dicts_tasks_on_the_contract", addValues);
	                XL.Base.Dictionaries.Config.AddSpecificValuesToDict("user_dicts_tasks_on_the_auto", addValues);

                    // Creates the vehicle-events dictionary and seeds it with the AutoEventsCodes
                    // strings. Scheduled maintenance and KASKO renewal share sort index 1.
                    DictInfo eventsWithCars = XL.Base.Dictionaries.Config.AddDictIfNotExist("Действия с ТС", Config.AutoEventsDictionaryCode, true, false);
	                eventsWithCars.AddValueIfNotExists("Плановый осмотр", Config.AutoEventsCodes.PeriodCheck, 0, "#c5f442");
	                eventsWithCars.AddValueIfNotExists("Плановое ТО", Config.AutoEventsCodes.PeriodTO, 1, "#f44173");
	                eventsWithCars.AddValueIfNotExists("Продление КАСКО", Config.AutoEventsCodes.KASKO, 1, "#f4df41");
	                eventsWithCars.AddValueIfNotExists("Продление ОСАГО", Config.AutoEventsCodes.OSAGO, 2, "#f46d41");

		    
	                eventsWithCars.AddValueIfNotExists("Замена диагностической карты", Config.AutoEventsCodes.TO, 3, "#c9ebff");
	                eventsWithCars.AddValueIfNotExists("Замена СТС", Config.AutoEventsCodes.STS, 4, "#41b8f4");
	                eventsWithCars.AddValueIfNotExists("Замена ПТС", Config.AutoEventsCodes.PTS, 5, "#c441f4");
		    

					// The damage-details dictionary is created without seed values, so its
					// contents come only from users.
					XL.Base.Dictionaries.Config.AddDictIfNotExist("Детали при повреждении", Config.AutoDetailsDictionaryCode, true, false);

                // The repair types use the codes "1" to "7", matching their sort indexes. They are
                // added only if missing, so edits to existing values made by users persist across
                // starts.
                DictInfo repairmentTypeAutoService = XL.Base.Dictionaries.Config.AddDictIfNotExist("Тип ремонта авто", Config.RepairmentTypeDictionaryCode, true, false);
                repairmentTypeAutoService.AddValueIfNotExists("Кузовной ремонт", "1", 1, "", null, true);
                repairmentTypeAutoService.AddValueIfNotExists("Слесарный ремонт", "2", 2, "", null, true);
                repairmentTypeAutoService.AddValueIfNotExists("ТО", "3", 3, "", null, true);
                repairmentTypeAutoService.AddValueIfNotExists("Шиномонтаж", "4", 4, "", null, true);
                repairmentTypeAutoService.AddValueIfNotExists("Химчистка", "5", 5, "", null, true);
                repairmentTypeAutoService.AddValueIfNotExists("Полировка", "6", 6, "", null, true);
                repairmentTypeAutoService.AddValueIfNotExists("Другое", "7", 7, "", null, true);

	            // The vehicle-class dictionary is created empty, under the const
	            // AutoClassDictionaryCode.
	            XL.Base.Dictionaries.Config.AddDictIfNotExist("Класс ТС", AutoClassDictionaryCode, true, false);

	            // The oil, fuel and antifreeze dictionaries use numeric text codes matching their
	            // sort order. The one exception is electricity in the fuel dictionary, whose code
	            // is "energy".
	            DictInfo motorOilTypeDict = XL.Base.Dictionaries.Config.AddDictIfNotExist("Типы моторного масла", Config.MotorOilTypeDictionaryCode, true, false);

                motorOilTypeDict.AddValueIfNotExists("0W-30", "1", 1, "", null, true);
                motorOilTypeDict.AddValueIfNotExists("0W-40", "2", 2, "", null, true);
                motorOilTypeDict.AddValueIfNotExists("5W-30", "3", 3, "", null, true);
                motorOilTypeDict.AddValueIfNotExists("5W-40", "4", 4, "", null, true);
                motorOilTypeDict.AddValueIfNotExists("10W-30", "5", 5, "", null, true);
                motorOilTypeDict.AddValueIfNotExists("10W-40", "6", 6, "", null, true);
                motorOilTypeDict.AddValueIfNotExists("15W-40", "7", 7, "", null, true);
                motorOilTypeDict.AddValueIfNotExists("20W-40", "8", 8, "", null, true);

                DictInfo fuelTypeDict = XL.Base.Dictionaries.Config.AddDictIfNotExist("Типы топлива", Config.FuelTypeDictionaryCode, true, false);
                fuelTypeDict.AddValueIfNotExists("АИ92", "1", 1, "", null, true);
                fuelTypeDict.AddValueIfNotExists("АИ95", "2", 2, "", null, true);
                fuelTypeDict.AddValueIfNotExists("АИ98", "3", 3, "", null, true);
                fuelTypeDict.AddValueIfNotExists("АИ100", "4", 4, "", null, true);
                fuelTypeDict.AddValueIfNotExists("ДТ", "5", 5, "", null, true);
                fuelTypeDict.AddValueIfNotExists("Газ", "6", 6, "", null, true);
                fuelTypeDict.AddValueIfNotExists("Электричество", "energy", 7, "", null, true);

                DictInfo antifreezeTypeDict = XL.Base.Dictionaries.Config.AddDictIfNotExist("Типы антифриза", Config.AntifreezeTypeDictionaryCode, true, false);
                antifreezeTypeDict.AddValueIfNotExists("Синий", "1", 1, "", null, true);
                antifreezeTypeDict.AddValueIfNotExists("Красный", "2", 2, "", null, true);
                antifreezeTypeDict.AddValueIfNotExists("Зеленый", "3", 3, "", null, true);
                antifreezeTypeDict.AddValueIfNotExists("Фиолетовый", "4", 4, "", null, true);

                // These method-of-use values live in the dictionary whose code was handed to
                // VehicleConfig earlier in Init.
                DictInfo methodOfUse = XL.Base.Dictionaries.Config.AddDictIfNotExist("Способ использования", Config.MethodOfUseDictionaryCode, true, false);
                methodOfUse.AddValueIfNotExists("Прокат", "1", 1, "", null, true);
                methodOfUse.AddValueIfNotExists("Аренда с выкупом", "2", 2, "", null, true);
                methodOfUse.AddValueIfNotExists("Такси", "3", 3, "", null, true);

                // The body scheme values use text codes such as "sedan" or "pickup" instead of
                // numbers, so code that looks them up must use these exact strings.
                DictInfo bodySchemeType = XL.Base.Dictionaries.Config.AddDictIfNotExist("Схемы кузова", Config.BodySchemeTypeDictionaryCode, true, false);
                bodySchemeType.AddValueIfNotExists("Седан", "sedan", 1, "", null, true);
                bodySchemeType.AddValueIfNotExists("Фургон", "minivan", 2, "", null, true);
                bodySchemeType.AddValueIfNotExists("Фургон-шатл", "gazelle", 3, "", null, true);
                bodySchemeType.AddValueIfNotExists("Фургон-кузовной", "track", 4, "", null, true);
                bodySchemeType.AddValueIfNotExists("Хэтчбек трёхдверный", "hatchback_3_doors", 5, "", null, true);
                bodySchemeType.AddValueIfNotExists("Хэтчбек пятидверный", "hatchback_5_doors", 6, "", null, true);
                bodySchemeType.AddValueIfNotExists("Внедорожник", "cruiser", 7, "", null, true);
                bodySchemeType.AddValueIfNotExists("Бортовая газель", "track_flatbed", 8, "", null, true);
                bodySchemeType.AddValueIfNotExists("Пикап", "pickup", 9, "", null, true);
		    
                    #endregion

                    // CheckSystemFlag returns the flag's id, which is stored for later use. The
                    // same title is registered once for clients and once for contracts.
                    AlreadyCreateGIBDDCalculationWithDiscount_Client = XL.Base.Flags.Config.CheckSystemFlag("Всегда начислять штраф ГИБДД со скидкой",
                    "Всегда начислять штраф ГИБДД со скидкой", "#C0C0C0", XL.Base.Common.BaseObjects.BaseObjectTypes.Client , null);

                    AlreadyCreateGIBDDCalculationWithDiscount_Contract = XL.Base.Flags.Config.CheckSystemFlag("Всегда начислять штраф ГИБДД со скидкой",
                    "Всегда начислять штраф ГИБДД со скидкой", "#C0C0C0", XL.Base.Common.BaseObjects.BaseObjectTypes.Contract , null);

                    // The reservation-conflict flag is registered for contracts with its own
                    // color, and its id is kept in ContractFlagConflictCode.
                    ContractFlagConflictCode = XL.Base.Flags.Config.CheckSystemFlag("Конфликт резерва",
                   "Конфликт резерва", "#FF99FF", XL.Base.Common.BaseObjects.BaseObjectTypes.Contract, null);

                    #region Скрытые категории

                    // Hiding happens in two passes. Matching categories are collected while
                    // CategoriesBuffer.Values is being enumerated and removed only afterwards, so
                    // the buffer does not change during that enumeration.
                    List<FinCategory> toHide = new List<FinCategory>();

                    foreach (FinCategory item in XL.Base.PaymentCategories.Config.CategoriesBuffer.Values)
                    {
                        // Only the two standard categories, DogovorBaseSummPay and
                        // DogovorPercentPay, are hidden.
                        if (item.ItemID == PaysStandartCategories.DogovorBaseSummPay || item.ItemID == PaysStandartCategories.DogovorPercentPay)
                        {
                            // The excluded mark is saved only when it is not already set, so
                            // restarts do not rewrite categories that are already excluded.
                            if (!item.IsExcluded)
                            {
                                item.IsExcluded = true;
                                item.Update();
                            }

                            // Both categories are queued for removal whether or not they were just
                            // updated, so they are dropped from the in-memory buffer on every
                            // Init.
                            toHide.Add(item);
                        }
                    }

                    foreach (var item in toHide)
                    {
                        // The ContainsKey check skips a category that has already been removed
                        // from the buffer.
                        if (XL.Base.PaymentCategories.Config.CategoriesBuffer.ContainsKey(item.ItemID))
                        {
                            XL.Base.PaymentCategories.Config.CategoriesBuffer.Remove(item.ItemID);
                        }
                    }
                    #endregion

                    // The DTO module manager is replaced and its modules are initialized last,
                    // after every factory, strategy, setting and dictionary above has been set up.
                    BaseDtoModuleManager.Instance = new XpDtoModuleManagercs();
                    BaseDtoModuleManager.Instance.InitModules();
                }

                // True only when no step appended anything to exception. A single failed read
                // among the many settings is enough to make Init return false, even though every
                // other step was done.
                result = String.IsNullOrEmpty(exception);
            }
            catch (Exception ex)
            {
                // The exception message replaces all errors collected so far, and result stays
                // false. Steps after the throwing one do not run, so their settings keep their
                // previous values.
                exception = ex.Message;
            }

            return result;
        }
    }
}
