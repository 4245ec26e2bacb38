using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using A2.Libs;
using Atis.Aquilon2.Core;
using Atis.Aquilon2.Net.Helpers.ExtensionMethods;
using BD.Fields;
using Newtonsoft.Json;
using XL.Base;
using XL.Base.Acts;
using XL.Base.Auto;
using XL.Base.AddServices;
using XL.Base.BusinessTasks;
using XL.Base.Classes.Documents;
using XL.Base.Common;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.Core;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Transactions;
using XL.Base.Common.Utils.ASCache;
using XL.Base.Common.Utils.Exceptions;
using XL.Base.Common.Utils.Json;
using XL.Base.Dictionaries;
using XL.Base.Dogovors;
using XL.Base.Filials;
using XL.Base.Money;
using XL.Base.Observers;
using XL.Base.Settings;
using XL.Base.Tarifs;
using XL.Base.Utils;
using MELVANOR.Common.Acts;
using MELVANOR.Common.Auto;
using static MELVANOR.Common.Config;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Contracts.Dogovors;
using MELVANOR.Common.Contracts.Dogovors.CompanySet;
using MELVANOR.Common.Contracts.Dogovors.Repairment;
using MELVANOR.Common.Contracts.Dogovors.Calvivan;
using MELVANOR.Common.Contracts.Updaters;
using MELVANOR.Common.Dogovors;
using MELVANOR.Common.Dogs;
using MELVANOR.Common.IntegrationApi.V100.Contracts;
using MELVANOR.Common.Tarifs;
using FilialsConfig = XL.Base.Filials.Config;
using DictionariesConfig = XL.Base.Dictionaries.Config;
using AddServicesConfig = XL.Base.AddServices.Config;

namespace MELVANOR.Common.Auto
{
    /// <summary>
    /// Keeps per-instance caches for JSON-backed properties. Most of them are filled on first read
    /// and replaced or cleared by the matching setter, so code that writes the underlying string
    /// property directly with SetProperty is not reflected in a cache that is already filled.
    /// </summary>
    public class XPAuto : AutoInfo, IAnnotationHolder
    {
        /// <summary>
        /// Cache of Observers parsed from GPSObserversRawData; null means not parsed yet. The
        /// Observers setter puts it back to null after writing the JSON, so the next read parses
        /// the stored text again.
        /// </summary>
        private List<ObserverItem> _observers;
        private XPActJsonInfo _lastActInfo;
        /// <summary>
        /// The two reservation caches are protected, so derived types can reach them. They hold the
        /// parsed reservedInfo and requestReservedInfo JSON lists, and null means the property has
        /// not been read yet.
        /// </summary>
        protected List<ReservedJson> _reservedInfo;
        protected List<ReservedJson> _requestReservedInfo;
        private List<MileageGap> _milGaps;
        private List<DetailDamagePrice> _detailDamagePrices;

        public XPAuto(Item item) : base(item) { }

        #region Поля (в БД)

        public string ParkingPlaceNumber
        {
            get
            {
                return GetStringPropertyValue("ParkingPlaceNumber");
            }
            set
            {
                SetProperty("ParkingPlaceNumber", value);
            }
        }

        public bool AutoIsAlreadyDisabled
        {
            get => GetBoolPropertyValue("AutoIsAlreadyDisabled");
            set => SetProperty("AutoIsAlreadyDisabled", value);
        }

        public ObserverLocationUsingTerritory OutOfUsingTerritoryType
        {
            // Stored as a long and cast back to the enum without a range check, so an unknown
            // stored number gives an unnamed enum value rather than an error.
            get => (ObserverLocationUsingTerritory)GetLongPropertyValue("OutOfUsingTerritoryType");
            set => SetProperty("OutOfUsingTerritoryType", (long)value);
        }

        public decimal CurrentDayPriceForCurrentConract
        {
            get
            {
                // Filled by FixAutoState from the CurrentDayPrice column of the current
                // TransferToClient contract, and reset to 0 by ResetCurrentContractValues when
                // there is none.
                return GetDecimalPropertyValue("CurrentDayPriceForCurrentConract");
            }
            set
            {
                SetProperty("CurrentDayPriceForCurrentConract", value);
            }
        }

        public bool AutomaticStopEngine
        {
            get
            {
                return GetBoolPropertyValue("AutomaticStopEngine");
            }

            set
            {
                SetProperty("AutomaticStopEngine", value);
            }
        }

        public DateTime ObserverStateLastChangeTime
        {
            get { return GetDateTimePropertyValue("ObserverStateLastChangeTime"); }
            set { SetProperty("ObserverStateLastChangeTime", value); }
        }

        public DateTime ObserverOnStateLastChangeTime
        {
            get { return GetDateTimePropertyValue("ObserverOnStateLastChangeTime"); }
            set { SetProperty("ObserverOnStateLastChangeTime", value); }
        }

        public DateTime ObserverOffStateLastChangeTime
        {
            get { return GetDateTimePropertyValue("ObserverOffStateLastChangeTime"); }
            set { SetProperty("ObserverOffStateLastChangeTime", value); }
        }

        public ObserverTotalStates ObserverTotalState
        {
            get
            {
                return (ObserverTotalStates)GetLongPropertyValue("ObserverTotalState");
            }
            set
            {
                SetProperty("ObserverTotalState", (long)value);
            }
        }

        /// <summary>
        /// На текущем state (Client есть ли ещё текущие действия, если да, то состояние не меняется - остаётся On,
        /// иначе - меняется)
        /// </summary>
        public bool ObserverExistsOnState
        {
            get { return GetBoolPropertyValue("ObserverExistsOnState"); }
            set { SetProperty("ObserverExistsOnState", value); }
        }

        /// <summary>
        /// Последнее время обновления инфы
        /// </summary>
        public DateTime ObserverLastActiveTime
        {
            get { return GetDateTimePropertyValue("ObserverLastActiveTime"); }
            set { SetProperty("ObserverLastActiveTime", value); }
        }

        public List<ObserverItem> Observers
        {
            get
            {
                // Parses GPSObserversRawData only on the first read after construction or after a
                // set. An empty stored string gives a new empty list, and that list is cached, so
                // items added to it stay in memory but are not written back until Observers is
                // assigned.
                if (_observers == null)
                {
                    if (!string.IsNullOrEmpty(GPSObserversRawData))
                    {
                        _observers = JsonConvert.DeserializeObject(GPSObserversRawData, typeof(List<ObserverItem>), Config.JsonDateFormatSettings) as List<ObserverItem>;
                    }
                    else
                    {
                        _observers = new List<ObserverItem>();
                    }
                }
                return _observers;
            }
            set
            {
                // A null value is stored as the empty string, which the getter later turns into an
                // empty list. The cache is cleared instead of keeping value, so the list passed in
                // is not the one returned afterwards: the next read deserializes a new copy.
                var jsonObservers = "";
                if (value == null)
                {
                    jsonObservers = "";
                }
                else
                {
                    jsonObservers = JsonConvert.SerializeObject(value, Config.JsonDateFormatSettings);
                }
                GPSObserversRawData = jsonObservers;
                _observers = null;
            }
        }

        public string GPSObserversRawData
        {
            get => GetStringPropertyValue("GPSObserversRawData");
            // Null is stored as the empty string, which the Observers getter reads as no
            // observers.
            set => SetProperty("GPSObserversRawData", value ?? "");
        }

        /// <summary>
        /// Парнёр. Значение из enum (уже прописанные значения - не изменяй, добавляй новые строчки в конец списка)
        /// </summary>
        public PartnerPeriodTypes PartnerPeriodType
        {
            // The stored long is narrowed to int before the enum cast and widened back through int
            // on write, so an unchecked long outside the int range would be truncated.
            get => (PartnerPeriodTypes)(int)GetLongPropertyValue("PartnerPeriodType");
            set { SetProperty("PartnerPeriodType", (long)(int)value); }
        }

        /// <summary>
        /// Парнёр. Значение из enum (уже прописанные значения - не изменяй, добавляй новые строчки в конец списка)
        /// </summary>
        public PartnerShemeTypes PartnerShemeType
        {
            get => (PartnerShemeTypes)(int)GetLongPropertyValue("PartnerShemeType");
            set { SetProperty("PartnerShemeType", (long)(int)value); }
        }

        /// <summary>
        /// Парнёр. Имя получателя.
        /// </summary>
        public string PartnerShemePaymentReceiver
        {
            get => GetStringPropertyValue("PartnerShemePaymentReceiver");
            set { SetProperty("PartnerShemePaymentReceiver", value); }
        }

        /// <summary>
        /// Парнёр.
        /// </summary>
        public decimal PartnerShemeValue
        {
            get => GetDecimalPropertyValue("PartnerShemeValue");
            set { SetProperty("PartnerShemeValue", value); }
        }


        /// <summary>
        /// НЕ Парнёр.
        /// </summary>
        public decimal PartnerShemeValue2
        {
            get => GetDecimalPropertyValue("PartnerShemeValue2");
            set { SetProperty("PartnerShemeValue2", value); }
        }


        public decimal ClientBalanceSt
        {
            // A snapshot that FixAutoState copies from the ClientBalanceSt column of the current
            // contract; ResetCurrentContractValues puts it back to 0 when no contract is with the
            // client.
            get => GetDecimalPropertyValue("ClientBalanceSt");
            set => SetProperty("ClientBalanceSt", value);
        }

        public List<LowPriceParams> LowPercentItems
        {
            get
            {
                // Not cached: every read deserializes LowPercentItemsValue into a new list.
                // Changes to the returned list are lost unless the list is assigned back through
                // the setter. Empty text gives an empty list.
                if (!string.IsNullOrEmpty(LowPercentItemsValue))
                {
                    return JsonConvert.DeserializeObject(LowPercentItemsValue, typeof(List<LowPriceParams>), Config.JsonDateFormatSettings) as List<LowPriceParams>;
                }
                else
                {
                    return new List<LowPriceParams>();
                }
            }
            set
            {
                // Null clears the stored text. An empty list is serialized to JSON array text,
                // unlike the reservation setters below, which store the empty string for an empty
                // list.
                if (value != null)
                {
                    var str = JsonConvert.SerializeObject(value, Config.JsonDateFormatSettings);
                    LowPercentItemsValue = str;
                }
                else
                {
                    LowPercentItemsValue = "";
                }
            }
        }

        public bool SetCompanyByOwner
        {
            get
            {
                return GetBoolPropertyValue("SetCompanyByOwner");
            }
            set
            {
                SetProperty("SetCompanyByOwner", value);
            }
        }

        public string TiresType
        {
            get => GetStringPropertyValue("TiresType");
            set => SetProperty("TiresType", value);
        }

        public decimal MarketPriceStatic
        {
            get => GetDecimalPropertyValue("MarketPriceStatic");
            set => SetProperty("MarketPriceStatic", value);
        }

        public string LowPercentItemsValue
        {
            get => GetStringPropertyValue("LowPercentItemsValue");
            set => SetProperty("LowPercentItemsValue", value);
        }

        protected string MaintenancePlanValue
        {
            get => GetStringPropertyValue("MaintenancePlanValue");
            set => SetProperty("MaintenancePlanValue", value);
        }
        /// <summary>
        /// План службы эксплуатации для автомобиля
        /// </summary>
        public MaintenancePlan MaintenancePlan
        {
            // Each read deserializes MaintenancePlanValue again, so edits to the returned plan
            // must be assigned back to persist. Assigning null stores the empty string, and
            // MaintenancePlan.Deserialize decides what that text becomes.
            get => MaintenancePlan.Deserialize(MaintenancePlanValue);
            set => MaintenancePlanValue = value != null ? value.Json : "";
        }
        #endregion

        #region Кэширование Событий ТО

        /// <summary>
        /// Текущий пробег авто
        /// </summary>
        public override long Milleage
        {
            get => base.Milleage;
            set
            {
                // The base value is written first because CheckPeriodTO reads Milleage back and
                // must see the new mileage. The changed flag is discarded here; callers that need
                // to know whether AutoTOEvents was altered call CheckPeriodTO themselves.
                base.Milleage = value;
                CheckPeriodTO(out var changed);
            }
        }

        /// <summary>
        /// Проверяет условия для создания "Периодичность ТО"
        /// </summary>
        public void CheckPeriodTO(out bool changed)
        {
            // Adds a PeriodTO event when fewer than 1000 km remain before NextTOMilleage and none
            // exists yet, and removes PeriodTO events when at least 1000 km remain. changed
            // reports whether AutoTOEvents was altered.
            changed = false;
            SimpleEvent newEvent = null;
            // Example: Milleage 49,500 and NextTOMilleage 50,000 give 50,000 < 50,500, so the
            // event is due. With NextTOMilleage 50,500 the test is false, so exactly 1000 km left
            // counts as enough reserve and leads to removal.
            if (NextTOMilleage < Milleage + 1000)
            {
                //Слишком мало пробега до ТО
                if (AutoTOEvents.Count(x => x.ValueCode == Config.AutoEventsCodes.PeriodTO) == 0)
                {
                    // The new event is dated three days from now. A null result from CreateEvent
                    // is skipped, and changed then stays false.
                    newEvent = SimpleEvent.CreateEvent(
                        Config.AutoEventsDictionaryCode,
                        Config.AutoEventsCodes.PeriodTO,
                        DateTime.Now.AddDays(3));
                    if (newEvent != null)
                    {
                        AutoTOEvents.Add(newEvent);
                        changed = true;
                    }
                }
            }
            else
            {
                //Запас по пробегу для ТО более 1000 км
                if (AutoTOEvents.Count(x => x.ValueCode == Config.AutoEventsCodes.PeriodTO) > 0)
                {
                    // changed comes from the result of RemoveSimpleEvent instead of being forced
                    // to true.
                    changed = XPAutoFactory.RemoveSimpleEvent(AutoTOEvents, Config.AutoEventsCodes.PeriodTO);
                }
            }
        }
        /// <summary>
        /// Пробег, при котором нужно проходить ТО
        /// </summary>
        public override long NextTOMilleage
        {
            get => base.NextTOMilleage;
            set
            {
                // Same order as in Milleage: store the new threshold first, then re-evaluate the
                // PeriodTO event against it.
                base.NextTOMilleage = value;
                CheckPeriodTO(out var changed);
            }
        }
        #endregion Кэширование Событий ТО

        #region Тарифы (Сбор автоматических тарифов)

        /// <summary>
        /// Пересобирает (перегенерирует) автоматические (базовые) тарифы для автомобиля по текущим параметрам формул для тарифов
        /// Запускать надо при:
        /// 1) Добавлении и сохранении авто
        /// 2) При изменении формул в настройках
        /// 3) При изменении формулы цены тарифов для конкретного авто (базовая цена авто)
        /// 4) При изменении пробега или других влияющих на тариф параметров авто.
        /// </summary>
        public void RebuildTarifs()
        {
            // Clearing first means that when base tariffs are off, or when no formula matches this
            // car, the stored generated tariffs end up empty. Only the stored JSON changes; the
            // merged Tarifs cache keeps its old contents until RefreshTarifs is called.
            AutoGeneratedTarifsValue = "";
            if (Config.UseBaseTarif)
            {
                var newTarif = new List<TarifDto>();

                foreach (var newT in Config.DefaultTarifFormula_TarifsFormula)
                {
                    // A formula applies when this car has no class code, when the formula lists no
                    // classes, or when its class list contains AutoClassCode. Formulas with empty
                    // Formula text are then skipped.
                    if (string.IsNullOrEmpty(AutoClassCode) || newT.AutoClassCodes == null || newT.AutoClassCodes.Count <= 0 || newT.AutoClassCodes.Count(x => x == AutoClassCode) != 0)
                    {
                        if (!string.IsNullOrEmpty(newT.Formula))
                        {
                            // The base price defaults to the car's DefaultPrice and is replaced by
                            // the formula's FixedBasePrice when that is positive. The mileage
                            // limit works the same way with FixedMilleageLimit.
                            var basePrice = DefaultPrice;
                            if (newT.FixedBasePrice > 0)
                            {
                                basePrice = newT.FixedBasePrice;
                            }
                            var milleageLimit = MileageLimit;
                            if (newT.FixedMilleageLimit > 0)
                            {
                                milleageLimit = newT.FixedMilleageLimit;
                            }
                            // The price given to TarifFormula is basePrice times TarifCoefficient,
                            // rounded to whole units with the default to-even rule of Math.Round.
                            // Example: 2000 × 1.15 = 2300. With a coefficient of 0 the car's
                            // DefaultPrice is used directly, so FixedBasePrice has no effect then.
                            var newFormula = new TarifFormula(newT.Formula, newT.TarifCoefficient != 0 ? Math.Round(basePrice * newT.TarifCoefficient, 0) : DefaultPrice,
                                milleageLimit, MileageLimitOver, MileageLimitOver2, newT.RoundType);
                            var newTar = new TarifInfo(null);

                            var neTarDto = new TarifDto();

                            neTarDto.Title = newT.Title;
                            neTarDto.TarifType = newT.TarifType;
                            // For NoLimits formulas all three over-limit values of every item are
                            // zeroed, which also makes the type check below keep the tariff as
                            // NoLimits.
                            if (neTarDto.TarifType == TarifTypes.NoLimits)
                            {
                                foreach (var v in newFormula.Vals)
                                {
                                    v.OverValue = 0;
                                    v.UpperOverValue = 0;
                                    v.UpperOverValue2 = 0;
                                }
                            }

                            #region Для создания тарифа по типу TarifDto
                            neTarDto.Id = newT.Id;
                            neTarDto.Items = newFormula.Vals;

                            // The final TarifType comes from the first formula value and overrides
                            // the type copied from the formula: a positive OverValue gives
                            // LimitByDistance, anything else gives NoLimits. Example: a
                            // LimitByDistance formula whose first value has OverValue 0 is stored
                            // as NoLimits.
                            var testVal = newFormula.Vals.ElementAt(0);
                            if (testVal != null && testVal.OverValue > 0)
                            {
                                neTarDto.TarifType = TarifTypes.LimitByDistance;
                            }
                            else
                            {
                                neTarDto.TarifType = TarifTypes.NoLimits;
                            }
                            #endregion Для создания тарифа по типу TarifDto

                            // ExcessMileageCost is turned into a long with Convert's round-to-even
                            // rule, so 12.5 becomes 12 and 13.5 becomes 14.
                            neTarDto.OverSumm = Convert.ToInt64(ExcessMileageCost);
                            neTarDto.IsAutoGenTarif = true;
                            neTarDto.Formula = newT.Formula;
                            neTarDto.RoundType = newT.RoundType;
                            neTarDto.HourFormula = newT.HourFormula;
                            neTarDto.HourFormulaOpen = newT.HourFormulaOpen;
                            neTarDto.LateHourFormula = newT.LateHourFormula;
                            neTarDto.ParentTarifId = newT.ParentTarifId;
                            neTarDto.TarifCoefficient = newT.TarifCoefficient;
                            neTarDto.EnabledInFilials = newT.EnabledInFilials;

                            newTarif.Add(neTarDto);
                        }
                    }
                }

                if (newTarif.Count > 0)
                {
                    AutoGeneratedTarifsValue = JsonConvert.SerializeObject(newTarif, Config.JsonDateFormatSettings);
                }
            }
        }

        /// <summary>
        /// Возвращает список автоматических (базовых) тарифов.
        /// </summary>
        protected List<TarifDto> GetAutoGeneratedTarifs()
        {
            // Deserializes on every call with no caching, so each caller gets a new list. An empty
            // stored string gives an empty list.
            if (!string.IsNullOrEmpty(AutoGeneratedTarifsValue))
            {
                return JsonConvert.DeserializeObject(AutoGeneratedTarifsValue, typeof(List<TarifDto>), Config.JsonDateFormatSettings) as List<TarifDto>;
            }
            else
            {
                return new List<TarifDto>();
            }
        }

        public string AutoGeneratedTarifsValue
        {
            get => GetStringPropertyValue("AutoGeneratedTarifsValue");
            set => SetProperty("AutoGeneratedTarifsValue", value);
        }

        public void RefreshTarifs()
        {
            _tarifs = null;
        }
        public override List<TarifSettingsItem> Tarifs
        {
            get
            {
                if (_tarifs == null)
                {
                    _tarifs = TarifsFactory.DeserializeTarifs(DBItem.Description, true);
                    var autoTarifs = GetAutoGeneratedTarifs();

                    var index = 0;
                    foreach (var autoTarif in autoTarifs)
                    {
                        var exT = new TarifInfo(null);
                        exT.TarifDto = autoTarif;
                        // A positive ExcessMileageCost overrides the overage sum on both the
                        // wrapper and its DTO. Otherwise the OverSumm stored in the generated JSON
                        // is kept.
                        if (ExcessMileageCost > 0)
                        {
                            exT.OverSumm = Convert.ToInt64(ExcessMileageCost);
                            if (exT.TarifDto != null)
                            {
                                exT.TarifDto.OverSumm = Convert.ToInt64(ExcessMileageCost);
                            }
                        }

                        // Inserting at a running index puts the generated tariffs first and keeps
                        // their order. Example: stored [S1, S2] and generated [A, B] give [A, S1,
                        // S2], then [A, B, S1, S2]. With no stored tariffs, Add and then Insert at
                        // the end give the same [A, B].
                        if (_tarifs.Count > 0)
                        {
                            _tarifs.Insert(index, exT);
                        }
                        else
                        {
                            _tarifs.Add(exT);
                        }
                        index++;
                    }
                }
                return _tarifs;
            }
            set
            {
                // Assigning replaces the cache directly. Nothing is written to the item, and a
                // later RefreshTarifs discards the assigned list.
                _tarifs = value;
            }
        }

        public long DefaultTarifId
        {
            get { return GetLongPropertyValue("DefaultTarifId"); }
            set { SetProperty("DefaultTarifId", value); }
        }

        #endregion

        #region Текущий контракт

        /// <summary>
        /// Текущий действующий договор (если это не договор на аренду, то он не должен быть заполнен)
        /// </summary>
        public BaseXPContract CurrentDogovor
        {
            get
            {
                // Hides the base property with an as-cast, so the result is null when the base
                // contract is not a BaseXPContract.
                return base.CurrentDogovor as BaseXPContract;
            }
        }

        /// <summary>
        /// Сбрасывает значения связанные с текущим контрактом на дефолтные
        /// </summary>
        protected void ResetCurrentContractValues()
        {
            // Ids use -1 and times use DateTime2.MinSystemDate as the markers for no current
            // contract. Setting ExpectedClientAction through its property clears both its cached
            // event and the stored text.
            CurrentDogovorId = -1;
            CurrentDayPriceForCurrentConract = 0;
            CurrentContractToTime = DateTime2.MinSystemDate;
            CurrentContractFromTime = DateTime2.MinSystemDate;
            ContractNumberSt = "";
            CurrentClientId = -1;
            ClientBalanceSt = 0;
            ClientFioSt = "";
            ClientPhoneSt = "";
            ExpectedClientAction = null;
            FinesGBDDBalanceSt = 0;
            CurrentContractType = XPContractBaseTypes.Regular;
        }

        public override void FixAutoState(IDbTransaction transaction, StringBuilder operationLog = null)
        {
            // Archived vehicles keep their stored state; nothing below runs for them.
            if (AutoState == AutoStates.Archive)
            {
                return;
            }
            // Column names are built from property ids of the contracts table. Ids taken from
            // names are looked up at run time, while the others are fixed literals. If either time
            // column cannot be resolved, the method returns without changing anything.
            var fromTimeId = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "DateTimeFrom");
            var toTimeId = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "DateTimeTo");
            var contractCustomStatePropertyId = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "contractCustomState");
            long autoPropertyId = 5; //auto
            long contractNumberPropertyId = 133;//номер
            var clientFioPropertyId = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "fullClientFIO");
            var currentDayPriceForCurrentConract = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "CurrentDayPrice");
            long clientIdPropertyId = 11; //client
            long clientPhonePropertyId = 17; //clientPhone
            var contractTypeColumnName = CoreValues.GetPropertyColumnName(ContractItemsFactory.TableIdConst, "XPContractBaseType");
            int filialPropertyId = 52; //filialId
            var clientActionId = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "ExpectedClientAction");
            var finesBalanceId = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "FinesGBDDBalanceSt");
            var clientBalanceId = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "ClientBalanceSt");

            var fromFilialId = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "fromFilialId");

            if (fromTimeId <= 0 || toTimeId <= 0)
            {
                return;
            }
            // When ExceptionsEater.TryCallDefault reports a failure, a SimpleErrorMessageException
            // built from the caught exception's stack trace is thrown, so callers see that
            // exception type rather than the original one.
            if (!ExceptionsEater.TryCallDefault(() =>
            {
                // The supplied transaction is handed to TransactionHelper.InTransaction, and all
                // three queries below run on the connection and transaction t that it provides.
                TransactionHelper.InTransaction(t =>
                {
                    // The state starts as Company, and the free-time and scheduled-repair fields
                    // are cleared. A vehicle with no open contract therefore ends as Company with
                    // empty schedule values.
                    var state = AutoStates.Company;
                    NearestFreeTime = DateTime2.MinSystemDate;
                    NearestFreeInterval = TimeSpan.Zero;
                    IsScheduledRepair = false;
                    ScheduledRepairDate = DateTime2.MinSystemDate;
                    var toInsertToReserved = new List<ReservedJson>();

                    // The column order of this select fixes the reader indexes used below: 0 id, 1
                    // start, 2 end, 3 contract number, 6 contract type, 7 filial, 11 custom state,
                    // 12 from-filial, 13 client balance, 14 day price. Adding or moving a column
                    // means updating every reader[n]. Rows come in start-time order.
                    var cmdText = $@"select id, property_1_{fromTimeId}, property_1_{toTimeId}, property_1_{contractNumberPropertyId}, " +
                                  $@"property_1_{clientFioPropertyId}, property_1_{clientPhonePropertyId}, {contractTypeColumnName}, " +
                                  $@"property_1_{filialPropertyId}, property_1_{clientIdPropertyId}, property_1_{clientActionId}, " +
                                  $@"property_1_{finesBalanceId}, property_1_{contractCustomStatePropertyId}, " +
                                  $@"property_1_{fromFilialId}, property_1_{clientBalanceId}, property_1_{currentDayPriceForCurrentConract} " +
                                  $@"from items_{ContractItemsFactory.TableIdConst} where " +
                                  $@"property_1_{autoPropertyId} = {ItemID} and " +
                                  //Только договоры, которые точно не отменённые
                                  $@"property_1_{contractCustomStatePropertyId} < @stateValue " +
                                  $@" order by property_1_{fromTimeId} asc";

                    #region выборка из базы
                    // Timings go to operationLog only when a log is passed in. sw is restarted
                    // before each timed step, so each entry measures only that step.
                    var sw = DateTime.Now;
                    using (var cmd = new System.Data.SqlClient.SqlCommand(cmdText, (System.Data.SqlClient.SqlConnection)t.Connection, (System.Data.SqlClient.SqlTransaction)t))
                    {
                        // Only contracts whose contractCustomState is numerically below
                        // ReturnedFromClient are read, so the split between open and finished
                        // contracts depends on the numeric order of the XPContractStates members.
                        cmd.Parameters.AddWithValue("@stateValue", XPContractStates.ReturnedFromClient);
                        sw = DateTime.Now;
                        using (var reader = cmd.ExecuteReader())
                        {
                            operationLog?.AppendLine($"ExecuteReader contracts: {(DateTime.Now - sw).TotalSeconds}");
                            bool stateGot = false;
                            bool isEmptyTimeGot = false;
                            sw = DateTime.Now;
                            while (reader.Read())
                            {
                                // Enum values are cast from long through int. Convert.ToInt64 and
                                // Convert.ToDateTime throw on DBNull, so a null in any of these
                                // columns ends in the exception path above.
                                var conStatus = (XPContractBaseTypes)(int)Convert.ToInt64(reader[6]);
                                var movementFilId = Convert.ToInt64(reader[7]);
                                var conCustomState = (XPContractStates)(int)Convert.ToInt64(reader[11]); //contractCustomState

                                var conId = Convert.ToInt64(reader[0]);
                                var fromFilId = Convert.ToInt64(reader[12]);
                                var conFromTime = Convert.ToDateTime(reader[1]);
                                var conToTime = Convert.ToDateTime(reader[2]);

                                // Every TransferToClient row moves the vehicle's FilialId to that
                                // row's filial at index 7, so with several such rows the
                                // latest-starting one wins. Repair contracts do this only when
                                // Config.UseSimpleRepairment is not "1".
                                if (conCustomState == XPContractStates.TransferToClient)
                                {
                                    //если договор на ремонт и ремонт не перемещением аппарата, то не надо обновлять филилал аппарата
                                    if (conStatus != XPContractBaseTypes.Repairment)
                                    {
                                        FilialId = movementFilId;
                                    }
                                    else
                                    {
                                        if (Config.UseSimpleRepairment != "1")
                                        {
                                            FilialId = movementFilId;
                                        }
                                    }

                                    // Only the earliest-starting TransferToClient contract fills
                                    // the current-contract snapshot and decides the state. Later
                                    // ones still update FilialId but not these fields.
                                    if (!stateGot)
                                    {
                                        CurrentContractToTime = conToTime;
                                        CurrentContractFromTime = conFromTime;
                                        CurrentContractType = conStatus;
                                        CurrentDogovorId = conId;
                                        ContractNumberSt = reader[3].ToString();
                                        ClientFioSt = reader[4].ToString();
                                        ClientPhoneSt = reader[5].ToString();
                                        CurrentClientId = Convert.ToInt64(reader[8]);
                                        FinesGBDDBalanceSt = Convert.ToDecimal(reader[10]);
                                        ClientBalanceSt = Convert.ToDecimal(reader[13]);
                                        CurrentDayPriceForCurrentConract = Convert.ToDecimal(reader[14]);
                                        // ExpectedClientAction is written as raw text straight
                                        // into the item property, not through its typed setter.
                                        SetProperty("ExpectedClientAction", reader[9].ToString());

                                        // Contract types map to states: Regular to Client,
                                        // Repairment to Repairs, VehicleMovement and Delivery to
                                        // Moving. Any other type leaves the state at Company, but
                                        // stateGot still becomes true, so the snapshot is kept.
                                        switch (conStatus)
                                        {
                                            case XPContractBaseTypes.Regular:
                                                state = AutoStates.Client;
                                                break;
                                            case XPContractBaseTypes.Repairment:
                                                state = AutoStates.Repairs;
                                                break;
                                            case XPContractBaseTypes.VehicleMovement:
                                                state = AutoStates.Moving;
                                                break;
                                            case XPContractBaseTypes.Delivery:
                                                state = AutoStates.Moving;
                                                break;
                                        }
                                        stateGot = true;
                                    }
                                }
                                else if (conCustomState == XPContractStates.ReadyToClient)
                                {
                                    // ReadyToClient contracts become reservations carrying both
                                    // filials: FromFilialId from index 12 and ToFilialId from the
                                    // filial at index 7. A ReadyToClient repair marks a scheduled
                                    // repair, and because rows come in start order, the start of
                                    // the last such repair is kept.
                                    var rjson = new ReservedJson()
                                    {
                                        AutoId = ItemID,
                                        AutoTitle = TitleSt,
                                        ReservedId = conId,
                                        ReservFrom = conFromTime,
                                        ReservTo = conToTime,
                                        ContractType = conStatus,
                                        FromFilialId = fromFilId,
                                        ToFilialId = movementFilId
                                    };
                                    toInsertToReserved.Add(rjson);
                                    if (conStatus == XPContractBaseTypes.Repairment)
                                    {
                                        IsScheduledRepair = true;
                                        ScheduledRepairDate = conFromTime;
                                    }
                                }
                                // Finds the first free window from the ordered rows. While
                                // NearestFreeTime is still the minimum marker, a row that has
                                // already started sets it to that row's end, and a future row
                                // leaves the marker so the next row is tested the same way. After
                                // that, the first row starting more than 12 hours after
                                // NearestFreeTime records the gap and ends the search. Later rows
                                // never move NearestFreeTime.
                                if (!isEmptyTimeGot)
                                {
                                    if (NearestFreeTime == DateTime2.MinSystemDate)
                                    {
                                        if (conFromTime > DateTime.Now)
                                        {
                                            NearestFreeTime = DateTime2.MinSystemDate;
                                        }
                                        else
                                        {
                                            NearestFreeTime = conToTime;
                                        }
                                    }
                                    else
                                    {
                                        if (conFromTime > NearestFreeTime)
                                        {
                                            // Example: the current contract ends today at 18:00
                                            // and the next one starts tomorrow at 10:00. The
                                            // 16-hour gap is recorded as NearestFreeInterval. If
                                            // the next one started at 04:00 instead (10 hours),
                                            // nothing is recorded, and later rows are compared
                                            // with 18:00 again.
                                            if ((conFromTime - NearestFreeTime).TotalHours > 12)
                                            {
                                                NearestFreeInterval = conFromTime - NearestFreeTime;
                                                isEmptyTimeGot = true;
                                            }
                                        }
                                    }
                                }
                            }
                            // With no contract at the client, the snapshot fields are cleared, so
                            // values from an earlier run do not remain.
                            if (!stateGot)
                            {
                                ResetCurrentContractValues();
                            }
                            // The reader is closed before the command is reused, because SqlClient
                            // allows only one open reader per connection unless multiple active
                            // result sets are enabled.
                            reader.Close();
                            operationLog?.AppendLine($"Primary Reader cycle: {(DateTime.Now - sw).TotalSeconds}");
                        }
                        //Ищем LastClosedContractId
                        LastClosedContractId = -1;
                        // The same command object serves the next two queries. @stateValue is
                        // still ReturnedFromClient here, so this picks the contract with the
                        // latest DateTimeTo among those at or past ReturnedFromClient, excluding
                        // Future. LastClosedContractId stays -1 when there is none.
                        cmdText =
                            $@"select top 1 id " +
                            $@"from items_{ContractItemsFactory.TableIdConst} where " +
                            $@"property_1_{autoPropertyId} = {ItemID} and " +
                            $@"property_1_{contractCustomStatePropertyId} >= @stateValue and " +
                            $@"property_1_{contractCustomStatePropertyId} <> {(long) XPContractStates.Future} " +
                            $@" order by property_1_{toTimeId} desc";
                        cmd.CommandText = cmdText;
                        sw = DateTime.Now;
                        using (var sdr = cmd.ExecuteReader())
                        {
                            operationLog?.AppendLine($"first select top 1 from contracts: {(DateTime.Now - sw).TotalSeconds}");
                            sw = DateTime.Now;
                            if (sdr.HasRows)
                            {
                                // Only the first row is read; the loop breaks at once, matching
                                // top 1 in the query.
                                while (sdr.Read())
                                {
                                    LastClosedContractId = Convert.ToInt64(sdr[0]);
                                    break;
                                }
                            }
                            sdr.Close();
                            operationLog?.AppendLine($"Primary Reader cycle: {(DateTime.Now - sw).TotalSeconds}");
                        }
                        //Ищем LastContractDateTimeTo
                        LastContractDateTimeTo = DateTime2.MinSystemDate;
                        var NewContractDateTimeToId = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "ContractDateTimeTo");
                        cmdText =
                            $@"select top 1 id, " +
                            $@"property_1_{toTimeId}, property_1_{NewContractDateTimeToId} " +
                            $@"from items_{ContractItemsFactory.TableIdConst} where " +
                            $@"property_1_{autoPropertyId} = {ItemID} and " +
                            $@"{contractTypeColumnName} = {(long) XPContractBaseTypes.Regular} and " +
                            $@"property_1_{contractCustomStatePropertyId} >= @stateValue and " +
                            $@"property_1_{contractCustomStatePropertyId} <> {(long) XPContractStates.Future} " +
                            $@" order by property_1_{toTimeId} desc";
                        cmd.CommandText = cmdText;
                        // Changing the parameter to ReadyToClient lowers the bound for this query.
                        // ReadyToClient rows pass the first query's below-ReturnedFromClient test,
                        // so this query also admits reserved and running Regular contracts, again
                        // excluding Future, with the newest DateTimeTo first.
                        cmd.Parameters["@stateValue"].Value = XPContractStates.ReadyToClient;
                        sw = DateTime.Now;
                        using (var sdr = cmd.ExecuteReader())
                        {
                            operationLog?.AppendLine($"second select top 1 from contracts: {(DateTime.Now - sw).TotalSeconds}");
                            sw = DateTime.Now;
                            if (sdr.HasRows)
                            {
                                while (sdr.Read())
                                {
                                    // LastContractDateTimeTo takes the later of the two end
                                    // columns of that single row. Example: DateTimeTo 18:00 and
                                    // ContractDateTimeTo 20:00 on the same day give 20:00.
                                    var values = new List<DateTime>();
                                    values.Add(Convert.ToDateTime(sdr[1]));
                                    values.Add(Convert.ToDateTime(sdr[2]));
                                    LastContractDateTimeTo = values.Max();
                                    break;
                                }
                            }
                            sdr.Close();
                            operationLog?.AppendLine($"Primary Reader cycle: {(DateTime.Now - sw).TotalSeconds}");
                        }
                        // The computed state is assigned only after all three queries succeed. An
                        // exception in them leaves AutoState as it was, although fields set
                        // earlier in the loop, such as FilialId and NearestFreeTime, may already
                        // have changed.
                        AutoState = state;

                        if (AutoState == AutoStates.Company)
                        {
                            // A vehicle that would otherwise be Company becomes City when its last
                            // act was a Return on a Delivery contract whose delivery type is
                            // DeliveryTo. This costs two extra lookups inside the same
                            // transaction.
                            if (LastActInfo?.XPContractType == XPContractBaseTypes.Delivery && LastActInfo?.ActType == ActTypes.Return)
                            {
                                sw = DateTime.Now;
                                var doc = new Common.Acts.XPActItemsFactory().GetById(LastActInfo.ObjectId, t);
                                if (doc != null)
                                {
                                    var con = new Common.Contracts.Delivery.DeliveryContractItemsFactory().GetById(doc.ContractId, t);
                                    if (con.DeliveryType == Common.Contracts.Delivery.DeliveryContractType.DeliveryTo)
                                    {
                                        AutoState = AutoStates.City;
                                    }
                                };
                                operationLog?.AppendLine($"Get Delivery Act: {(DateTime.Now - sw).TotalSeconds}");
                            }
                        }
                        sw = DateTime.Now;
                        //Сохранение свойства описывающего будущие броски и тек. состояния
                        ReservedInfo = toInsertToReserved;
                        // Reservations are in start-time order, so MinReservFromFilialId is the
                        // pick-up filial of the earliest Regular reservation, or -1 if there is
                        // none. IsNeedChangeFilial is true only when that filial is positive and
                        // differs from the current FilialId.
                        MinReservFromFilialId = toInsertToReserved.FirstOrDefault(x => x.ContractType == XPContractBaseTypes.Regular)?.FromFilialId ?? -1;
                        IsNeedChangeFilial = MinReservFromFilialId > 0 && MinReservFromFilialId != FilialId;
                        operationLog?.AppendLine($"Finally set properties: {(DateTime.Now - sw).TotalSeconds}");
                        //Сохранение изменений перенесено в метод, в котором была вызвана функция проверки текущего состояния аппарата
                    }
                    #endregion выборка из базы
                }, transaction);
            }, out var exception))
            {
                throw new SimpleErrorMessageException(exception.StackTrace);
            }
        }

        /// <summary>
        /// Ближайшее время когда наиболее целесообразно бронировать аппарат
        /// </summary>
        private string NearestReserveTimeString
        {
            get
            {
                // Filial prefixes are added only when more than one filial is visible in lists,
                // and only to reservations with a positive ToFilialId.
                var needFilialPrefix = FilialsConfig.FilialsBuffer.Values.Count(x => !x.AdditionalSettings.NotViewFilialInLists) > 1;

                var criteria = ReservedInfo.Where(x => x.ContractType == XPContractBaseTypes.Regular)
                                           .OrderBy(x => x.ReservFrom).ToList();

                // Each Regular reservation, in start order, becomes "start / end day" with the
                // start in Config.NotYearTimeMediumFormat and the end as day.month, and the
                // entries are joined with ", ". SetCustomFields copies the result into
                // NearestReserveTimeStringSt.
                var result = criteria.Select(x =>
                        x.ReservFrom.ToString(Config.NotYearTimeMediumFormat) + " / " + x.ReservTo.ToString("dd.MM") +
                        (needFilialPrefix && x.ToFilialId > 0 ? " (" + FilialsFactory.GetFilialPrefixFromBuffer(x.ToFilialId) + ")" : ""))     //Если у аппарата нет будущих бронированний, то свойство возвращает пустую строку
                                            .ToList();

                return string.Join(", ", result);
            }
        }

        public string NearestReserveTimeStringSt
        {
            get => GetStringPropertyValue("NearestReserveTimeStringSt");
            set => SetProperty("NearestReserveTimeStringSt", value);
        }

        public string RequestReservedString
        {
            get
            {
                // Unlike NearestReserveTimeString, every request reservation is listed whatever
                // its contract type, and only its start time is shown, with no end date or filial
                // prefix.
                var criteria = RequestReservedInfo.OrderBy(x => x.ReservFrom).ToList();
                var result = criteria.Select(x => x.ReservFrom.ToString(Config.NotYearTimeMediumFormat))         //Если у аппарата нет будущих бронированний, то свойство возвращает пустую строку
                                                     .ToList();

                return string.Join(", ", result);
            }
        }

        public string RequestReservedStringSt
        {
            get => GetStringPropertyValue("RequestReservedStringSt");
            set => SetProperty("RequestReservedStringSt", value);
        }

        public XPActJsonInfo LastActInfo
        {
            get
            {
                // Once a value is cached it is returned without reading the property again. If the
                // stored text is empty the cache stays null, and the property is read again on
                // each access. RestoreObject's result goes through an as-cast, so an object of
                // another type also gives null.
                if (_lastActInfo != null)
                {
                    return _lastActInfo;
                }
                var lastAct = GetStringPropertyValue("LastActInfo");
                if (!string.IsNullOrEmpty(lastAct))
                {
                    _lastActInfo = lastAct.RestoreObject(typeof(XPActJsonInfo), false) as XPActJsonInfo;
                }
                return _lastActInfo;
            }
            set
            {
                // Null is stored as the empty string, which the getter reads as no last act.
                _lastActInfo = value;
                SetProperty("LastActInfo", _lastActInfo != null ? _lastActInfo.Serialize(Config.JsonDateFormatSettings) : "");
            }
        }

        /// <summary>
        /// Больше не работает для списка бронирований (для парка СТО это минимальное время, на когда аппарат отправят на ремонт), т.к. в svc-gates
        /// теперь учтены все парки для отображения минимального времени.
        /// </summary>
        public DateTime MinReservedTimeFrom
        {
            get
            {
                // Returns DateTime2.MinSystemDate when there are no Regular reservations,
                // otherwise the earliest ReservFrom among them. SetCustomFields copies it into
                // MinReservedTimeFromSt.
                var minDate = DateTime2.MinSystemDate;
                var criteria = ReservedInfo.Where(r => r.ContractType == XPContractBaseTypes.Regular).ToList();
                if (criteria.Count > 0)
                {
                    minDate = criteria.Min(x => x.ReservFrom);
                }
                return minDate;
            }
        }

        /// <summary>
        /// Сохранение свойства описывающего будущие броски и текущие состояния SQL-оператором (через поток) в методе XPAutoFactory.GetById
        /// NOTE Больше не работает для списка бронирований (для парка СТО это минимальное время, на когда аппарат отправят на ремонт),
        /// т.к. в svc-gates теперь учтены все парки для отображения минимального времени.
        /// </summary>
        public DateTime MinReservedTimeFromSt
        {
            get => GetDateTimePropertyValue("MinReservedTimeFromSt");
            set => SetProperty("MinReservedTimeFromSt", value);
        }

        public long MinReservFromFilialId
        {
            get { return GetLongPropertyValue("MinReservFromFilialId"); }
            set { SetProperty("MinReservFromFilialId", value); }
        }

        public Filial MinReservFromFilial
        {
            get
            {
                // Returns null for the -1 marker set by FixAutoState and for any id that is not
                // present in FilialsConfig.FilialsBuffer.
                if (MinReservFromFilialId > 0)
                {
                    if (FilialsConfig.FilialsBuffer.ContainsKey(MinReservFromFilialId))
                    {
                        return FilialsConfig.FilialsBuffer[MinReservFromFilialId];
                    }
                }
                return null;
            }
        }

        public List<ReservedJson> ReservedInfo
        {
            get
            {
                // A parse failure of the stored JSON is swallowed and replaced by an empty list,
                // which is then cached. The unreadable text stays in the property until
                // ReservedInfo is assigned.
                if (_reservedInfo == null)
                {
                    var stringReservedInfo = GetStringPropertyValue("reservedInfo");
                    if (!string.IsNullOrEmpty(stringReservedInfo))
                    {
                        try
                        {
                            _reservedInfo = JsonConvert.DeserializeObject(stringReservedInfo, typeof(List<ReservedJson>), Config.JsonDateFormatSettings) as List<ReservedJson>;
                        }
                        catch
                        {
                            _reservedInfo = new List<ReservedJson>();
                        }
                    }
                    else
                    {
                        _reservedInfo = new List<ReservedJson>();
                    }
                }
                return _reservedInfo;
            }
            set
            {
                // The cache keeps exactly the assigned reference, including null. After null is
                // assigned, the next read finds the empty string and caches a new empty list.
                // Empty lists are stored as the empty string, not as a JSON array.
                _reservedInfo = value;
                if (_reservedInfo != null)
                {
                    if (_reservedInfo.Count == 0)
                    {
                        SetProperty("reservedInfo", "");
                    }
                    else
                    {
                        var serData = JsonConvert.SerializeObject(_reservedInfo, Config.JsonDateFormatSettings);
                        SetProperty("reservedInfo", serData);
                    }
                }
                else
                {
                    SetProperty("reservedInfo", "");
                }
            }
        }

        public List<ReservedJson> RequestReservedInfo
        {
            get
            {
                if (_requestReservedInfo == null)
                {
                    var requestReservedInfo = GetStringPropertyValue("requestReservedInfo");
                    if (!string.IsNullOrEmpty(requestReservedInfo))
                    {
                        // A null result from Deserialize falls back to an empty list. Unlike
                        // ReservedInfo, there is no try/catch around this parse.
                        _requestReservedInfo = requestReservedInfo.Deserialize<List<ReservedJson>>(Config.JsonDateFormatSettings) ?? new List<ReservedJson>();
                    }
                    else
                    {
                        _requestReservedInfo = new List<ReservedJson>();
                    }
                }
                return _requestReservedInfo;
            }
            set
            {
                _requestReservedInfo = value;
                if (_requestReservedInfo != null)
                {
                    // Same storage rule as ReservedInfo: null and empty lists both store the empty
                    // string.
                    SetProperty("requestReservedInfo", _requestReservedInfo.Count == 0 ? "" : JsonConvert.SerializeObject(_requestReservedInfo, Config.JsonDateFormatSettings));
                }
                else
                {
                    SetProperty("requestReservedInfo", "");
                }
            }
        }

        public IEnumerable<MileageGap> MileageGaps
        {
            get
            {
                // Read through _item.AliasProperties rather than GetStringPropertyValue. The JSON
                // is parsed once and cached, and a null parse result falls back to an empty list.
                return _milGaps ??
                (_milGaps = !string.IsNullOrEmpty(_item.AliasProperties["MileageGaps"].StringValue)
                    ? _item.AliasProperties["MileageGaps"].StringValue?.Deserialize<List<MileageGap>>() ?? new List<MileageGap>()
                    : new List<MileageGap>());
            }
            set
            {
                // ToList materializes the sequence, so later changes to the source enumerable are
                // not seen. An empty result is stored as the empty string, and the write uses
                // JsonConvert defaults rather than Config.JsonDateFormatSettings.
                _milGaps = value.ToList();
                _item.AliasProperties["MileageGaps"].StringValue = _milGaps?.Count == 0 ? "" : JsonConvert.SerializeObject(_milGaps);
            }
        }

        #endregion

        #region Для сбора информации о том, когда авто будет на филиале (для Филиального клиента)

        /// <summary>
        /// Ближайшее время, когда аппарат приедет на филиал. Об этом времени в качестве информации выводим 
        /// это время в автомобиле + интервал на сколько он будет
        /// </summary>
        public DateTime NearestFreeTime
        {
            // Set by FixAutoState through the protected setter. DateTime2.MinSystemDate means no
            // contract that has already started was found, which NearestFreeTimeString shows as
            // "сейчас".
            get => GetDateTimePropertyValue("nearestFreeTime");
            protected set => SetProperty("nearestFreeTime", value);
        }

        /// <summary>
        /// Ближайий интервал времени, сколько аппарат будет, т.е. период времени автомобиль будет свободен
        /// </summary>
        public TimeSpan NearestFreeInterval
        {
            // Stored as a tick count in a long property. Example: a 16-hour gap is stored as
            // 576,000,000,000 ticks.
            get => new TimeSpan(GetLongPropertyValue("NearestFreeInterval"));
            protected set => SetProperty("NearestFreeInterval", value.Ticks);
        }

        public string NearestFreeTimeString
        {
            get
            {
                // Three outcomes. The minimum marker gives "сейчас". A future time gives the
                // formatted time, followed by " на " and the free interval without days when an
                // interval was found. A time already past, such as the end of an overdue contract,
                // gives "неизвестно".
                string sTimeOut = "";

                //NOTE Ранее показывали дату, когда аппарат может быть доступен. Теперь если уже доступен - сразу показываем, чтобы аппараты
                //появились в списке NearestFreeTime доступных.
                //Логика выбора даты остаётся прежняя, только вместо даты возвращаем строку "сейчас".
                if (NearestFreeTime > DateTime2.MinSystemDate)
                {
                    if (NearestFreeTime > DateTime.Now)
                    {
                        sTimeOut = NearestFreeTime.ToString(Config.NotYearTimeMediumFormat);
                        if (NearestFreeInterval > TimeSpan.Zero)
                        {
                            sTimeOut += " на " + CommonTools.GetTimeIntervalString(NearestFreeInterval, useDays: false,
                                useHours: true, forMinutesUseHours: true);
                        }
                    }
                    else
                    {
                        sTimeOut = "неизвестно";
                    }
                }
                else
                {
                    sTimeOut = "сейчас";
                }
                return sTimeOut;
            }
        }

        public bool NearestFreeTimeToday
        {
            // The minimum marker counts as today, matching the "сейчас" case of
            // NearestFreeTimeString.
            get { return NearestFreeTime == DateTime2.MinSystemDate || NearestFreeTime.Date == DateTime.Now.Date; }
        }

        public bool NearestFreeTimeTomorrow
        {
            get
            {
                // Compares calendar dates only, against local DateTime.Now.
                return NearestFreeTime.Date == DateTime.Now.AddDays(1).Date;
            }
        }


        #endregion

        #region Состояния аппарата

        /// <summary>
        /// Временной период, на которой аппарат доступен (хотя бы в краткосрочную аренду)
        /// </summary>
        public DateTime CurrentContractToTime
        {
            get { return GetDateTimePropertyValue("CurrentContractToTime"); }
            // Written by FixAutoState from the current TransferToClient contract and reset to
            // DateTime2.MinSystemDate when there is none.
            protected set { SetProperty("CurrentContractToTime", value); }
        }

        /// <summary>
        /// Временной период, на которой аппарат доступен (хотя бы в краткосрочную аренду)
        /// </summary>
        public DateTime CurrentContractFromTime
        {
            get => GetDateTimePropertyValue("CurrentContractFromTime");
            set => SetProperty("CurrentContractFromTime", value);
        }

        public AutoStates AutoState
        {
            // Recomputed by FixAutoState; StringState renders this value through
            // AutoHelper.ToBaseViewRepresentation.
            get => (AutoStates)GetLongPropertyValue("AutoState");
            set => SetProperty("AutoState", (long)value);
        }

        public long Deposit
        {
            get => GetLongPropertyValue("Deposit");
            set => SetProperty("Deposit", value);
        }

        /// <summary>
        /// Список детальных цен за повреждения
        /// </summary>
        public List<DetailDamagePrice> DetailDamagePrices
        {
            get
            {
                // Same caching and failure handling as ReservedInfo, but both the parse and the
                // write use default JSON settings instead of Config.JsonDateFormatSettings.
                if (_detailDamagePrices == null)
                {
                    var stringDetailDamagePrices = GetStringPropertyValue("detailDamagePricesStringSt");
                    if (!string.IsNullOrEmpty(stringDetailDamagePrices))
                    {
                        try
                        {
                            _detailDamagePrices = JsonConvert.DeserializeObject(stringDetailDamagePrices, typeof(List<DetailDamagePrice>)) as List<DetailDamagePrice>;
                        }
                        catch
                        {
                            _detailDamagePrices = new List<DetailDamagePrice>();
                        }
                    }
                    else
                    {
                        _detailDamagePrices = new List<DetailDamagePrice>();
                    }
                }
                return _detailDamagePrices;
            }
            set
            {
                _detailDamagePrices = value;
                if (_detailDamagePrices != null)
                {
                    if (_detailDamagePrices.Count == 0)
                    {
                        SetProperty("detailDamagePricesStringSt", "");
                    }
                    else
                    {
                        var serData = JsonConvert.SerializeObject(_detailDamagePrices);
                        SetProperty("detailDamagePricesStringSt", serData);
                    }
                }
                else
                {
                    SetProperty("detailDamagePricesStringSt", "");
                }
            }
        }

        /// <summary>
        /// временное ожидаемое действие сверх договора (в случае если договор просрочен)
        /// </summary>
        public SimpleEvent ExpectedClientAction
        {
            get
            {
                // An empty stored string leaves the cache null, so the property is read again on
                // every access until a value is present.
                if (_expectedClientAction == null)
                {
                    var ea = GetStringPropertyValue("ExpectedClientAction");
                    if (!string.IsNullOrEmpty(ea))
                    {
                        _expectedClientAction = ea.Deserialize<SimpleEvent>();
                    }
                }
                return _expectedClientAction;
            }
            set
            {
                // Null stores the empty string; ResetCurrentContractValues uses this to clear both
                // the cache and the stored text.
                _expectedClientAction = value;
                SetProperty("ExpectedClientAction", _expectedClientAction != null ? _expectedClientAction.Serialize() : "");
            }
        }


        /// <summary>
        /// Строковое значение состояния аппарата
        /// </summary>
        public override string StringState => AutoHelper.ToBaseViewRepresentation(AutoState);

        #endregion

        /// <summary>
        /// Получить список договоров по последней сохранённой редакции item-а
        /// </summary>
        public IEnumerable<BaseXPContract> GetContracts(IDbTransaction tran)
        {
            // Runs the shared per-vehicle filter from GetContractsFilter inside the given
            // transaction, so results come newest-created first.
            var contracts = new BaseXPContractItemsFactory().GetByFilter(GetContractsFilter(), tran);
            return contracts;
        }

        public IEnumerable<BaseXPContractModuleDto> GetContractsDto()
        {
            // Same filter and order as GetContracts, but the rows are loaded as module DTOs and no
            // transaction is passed.
            var contracts = new BaseXPContractModuleDtoItemsFactory().GetByFilter(GetContractsFilter(), "");
            return contracts;
        }

        public IEnumerable<BaseXPContractModuleDto> GetReserveContractsDto()
        {
            // Narrows the shared per-vehicle filter with further conditions on contract type
            // Regular and on contract state, all added to the same query object.
            var filter = GetContractsFilter();
            filter.Condition("XPContractBaseType", (long)XPContractBaseTypes.Regular);
            filter.Condition(48, SearchSign.InList, (long)XPContractStates.CanceledByClient);
            filter.Condition("contractCustomState", SearchSign.Equally, (long)XPContractStates.ClientMustCome);
            var contracts = new BaseXPContractModuleDtoItemsFactory().GetByFilter(filter, "");
            return contracts;
        }

        public IEnumerable<BaseXPContractModuleDto> GetOrdersHistoryContractsDto(bool viewRepair)
        {
            var conFactory = new BaseXPContractItemsFactory();
            var filter = GetContractsFilter();
            // Builds an OR group of contract types: Regular and Delivery, plus Repairment only
            // when viewRepair is true. The group is ANDed into the shared filter, and contracts
            // whose state is ClientMustCome are then excluded.
            Query query = conFactory.CreateNewEmptyFilter().Or().Condition("XPContractBaseType", (long)XPContractBaseTypes.Regular);
            query.Condition("XPContractBaseType", (long)XPContractBaseTypes.Delivery);
            if (viewRepair)
            {
                query.Condition("XPContractBaseType", (long)XPContractBaseTypes.Repairment);
            }
            filter.And(query);
            filter.Condition("contractCustomState", SearchSign.NotInList, (long)XPContractStates.ClientMustCome);
            var contracts = new BaseXPContractModuleDtoItemsFactory().GetByFilter(filter, "");
            return contracts;
        }

        private Query GetContractsFilter()
        {
            // GetContracts and the three DTO queries all start here. Property 5 must equal this
            // vehicle's ItemID, property 48 must not be CanceledByClient, and results are sorted
            // by creation time, newest first.
            var filter = new BaseXPContractItemsFactory().CreateNewFilter();
            filter.Condition(5, ItemID);
            filter.Condition(48, SearchSign.NotInList, (long)XPContractStates.CanceledByClient);
            filter.OrderBy(DbItemField.CreationDateTime, SortModes.Desc);
            return filter;
        }
        /// <summary>
        /// Франшиза (Устаревшее свойство, теперь используйте FranchiseZero. Оно удалится в будущем)
        /// </summary>
        public long FranchiseFull
        {
            // Read and written by numeric property id rather than by alias name.
            set { SetProperty(19, value); }
            get { return GetLongPropertyValue(19); }
        }

        /// <summary>
        /// Имя поля в базе данных, в котором хранится значение (текст услуги) "Гарантийный случай"
        /// </summary>
        public long FranchiseLite
        {
            set { SetProperty(20, value); }
            get { return GetLongPropertyValue(20); }
        }

        /// <summary>
        /// Франшиза в числовом формате
        /// </summary>
        public decimal FranchiseZero
        {
            // Besides direct assignment, the AdditionalServices setter overwrites this with the
            // ZeroLiability service price or its configured default.
            get => GetDecimalPropertyValue("ZeroFranchise");
            set => SetProperty("ZeroFranchise", value);
        }

        public DateTime MinAutoTaskDeadline
        {
            get => GetDateTimePropertyValue("minAutoTaskDeadline");
            set => SetProperty("minAutoTaskDeadline", value);
        }

        #region Set-и полей аппарата

        /// <summary>
        /// Дополнительное заполнение полей аппарата.
        /// </summary>
        protected override void SetCustomFields()
        {
            base.SetCustomFields();
            // Base fields are filled first. Then the computed reservation texts and the earliest
            // reservation start are copied into stored properties; this is the only place in this
            // class that assigns NearestReserveTimeStringSt, RequestReservedStringSt and
            // MinReservedTimeFromSt.
            NearestReserveTimeStringSt = NearestReserveTimeString;
            RequestReservedStringSt = RequestReservedString;
            MinReservedTimeFromSt = MinReservedTimeFrom;
            var fastDeliveryTask = AutoHelper.GetDeliveryTaskCodes();
            // Among tasks whose code is a delivery task code, the earliest MinDeadline wins, and
            // missing deadlines sort last as MaxSystemDate. Example: deadlines 14:00, none and
            // 09:00 give 09:00. If the only match has no deadline the result is MaxSystemDate, and
            // with no matching task it is MinSystemDate.
            var firstDeadlineTask = TasksInfo.Where(x => fastDeliveryTask.Contains(x.TaskItemCode))
             .OrderBy(t => t.MinDeadline ?? DateTime2.MaxSystemDate)
             .FirstOrDefault();
            MinAutoTaskDeadline = firstDeadlineTask != null ? (firstDeadlineTask.MinDeadline ?? DateTime2.MaxSystemDate) : DateTime2.MinSystemDate;
        }

        public override bool Update(IDbTransaction tran = null, StringBuilder operationLog = null)
        {
            // The tariff rebuild, the base save and the title propagation share one transaction
            // from TransactionHelper, which uses tran when it is given.
            return TransactionHelper.InTransaction(t =>
            {
                // The title is captured after the caller's edits but before base.Update, so the
                // comparison below detects only a TitleSt change made during the save itself.
                var title = TitleSt;
                if (DBItem.Properties[44].IsChanged || DBItem.AliasProperties["MileageLimit"].IsChanged || DBItem.AliasProperties["MileageLimitOver"].IsChanged || DBItem.AliasProperties["MileageLimitOver2"].IsChanged)
                {
                    //Перезапуск авторасчета тарифов
                    RebuildTarifs();
                }
                var saveResult = base.Update(t, operationLog);

                if (title != TitleSt)
                {
                    var sw = DateTime.Now;
                    // The new title is passed with this transaction, so the title update is part
                    // of the same save.
                    XPAutoFactory.UpdateAutoTitle(ItemID, TitleSt, t);
                    operationLog?.AppendLine($"UpdateAutoTitle: {(DateTime.Now - sw).TotalSeconds}");
                }

                return saveResult;
            }, tran);
        }

        /// <summary>
        /// Дата помещения аппарата в архив
        /// </summary>
        public DateTime ArchiveDateTime
        {
            get { return GetDateTimePropertyValue("archiveDateTime"); }
            set { SetProperty("archiveDateTime", value); }
        }

        /// <summary>
        /// Код класса автомобиля (dict_xp_AutoClass, свойство AD_AutoClass)
        /// </summary>
        public string AutoClassCode
        {
            get => GetStringPropertyValue("AutoClassCode");
            set => SetProperty("AutoClassCode", value);
        }

        /// <summary>
        /// Строковое представление способа использования (поездки по РФ или за её пределы)
        /// </summary>
        public string AutoMethodOfUse
        {
            get => GetStringPropertyValue("AutoMethodOfUse");
            set => SetProperty("AutoMethodOfUse", value);
        }

        /// <summary>
        /// Способ использования (поездки по РФ или за её пределы)
        /// </summary>
        public DictValue AutoMethodOfUseObject
        {
            get
            {
                if (string.IsNullOrEmpty(AutoMethodOfUse))
                {
                    return null;
                }
                // Looks up the code in the dictionary named by Config.MethodOfUseDictionaryCode on
                // every read. An empty code returns null without a lookup.
                return DictionariesConfig.GetValue(Config.MethodOfUseDictionaryCode, AutoMethodOfUse, false);
            }
        }
        /// <summary>
        /// временное ожидаемое действие сверх договора (в случае если договор просрочен)
        /// </summary>
        private SimpleEvent _expectedClientAction;

        /// <summary>
        /// Текущий статус договора для авто
        /// </summary>
        public XPContractBaseTypes CurrentContractType
        {
            get => (XPContractBaseTypes)GetLongPropertyValue("CurrentContractType");
            protected set => SetProperty("CurrentContractType", value);
        }

        public DictValue AutoClassObject
        {
            get
            {
                if (string.IsNullOrEmpty(AutoClassCode))
                {
                    return null;
                }
                // Looked up on every read with no caching. An empty AutoClassCode returns null
                // without a lookup.
                return DictionariesConfig.GetValue("dict_xp_AutoClass", AutoClassCode, true);
            }
        }

        /// <summary>
        /// AD_IsAutoModel
        /// </summary>
        public bool IsAutoModel
        {
            get { return GetBoolPropertyValue("IsAutoModel"); }
            set { SetProperty("IsAutoModel", value); }
        }

        /// <summary>
        /// Код модели
        /// </summary>
        public long ModelCode
        {
            get => GetLongPropertyValue("ModelCode");
            set => SetProperty("ModelCode", value);
        }

        

        /// <summary>
        /// Внешний код автомобиля
        /// </summary>
        public string ExternalCode
        {
            get { return GetStringPropertyValue("ExternalCode"); }
            set { SetProperty("ExternalCode", value); }
        }

        /// <summary>
        /// Обнуление залога 
        /// </summary>
        public bool IsNullDeposit
        {
            get { return GetBoolPropertyValue("IsNullDeposit"); }
            set { SetProperty("IsNullDeposit", value); }
        }

        /// <summary>
        /// Лимит пробега
        /// </summary>
        public long MileageLimit
        {
            // RebuildTarifs uses this as the default mileage limit unless a formula fixes its own,
            // and a change to it triggers the rebuild in Update.
            get { return GetLongPropertyValue("MileageLimit"); }
            set { SetProperty("MileageLimit", value); }
        }

        /// <summary>
        /// Лимит пробега (километраж) за превышение - включено в цену, его можно будет перебить, указав в контракте другие значения по цене за верхний лимит
        /// </summary>
        public long MileageLimitOver
        {
            // Passed unchanged into each TarifFormula built by RebuildTarifs. A change to it, or
            // to MileageLimitOver2, also triggers the rebuild in Update.
            get { return GetLongPropertyValue("MileageLimitOver"); }
            set { SetProperty("MileageLimitOver", value); }
        }

        /// <summary>
        /// Лимит пробега (километраж) за превышение - включено в цену, его можно будет перебить, указав в контракте другие значения по цене за верхний лимит
        /// </summary>
        public long MileageLimitOver2
        {
            get { return GetLongPropertyValue("MileageLimitOver2"); }
            set { SetProperty("MileageLimitOver2", value); }
        }

        /// <summary>
        /// Стоимость за превышение измерения (в этом случае все имеющиеся в контракте расценки за верхний лимит игнорируются)
        /// </summary>
        public decimal ExcessMileageCost
        {
            // Converted to a whole long for tariff OverSumm in both RebuildTarifs and the Tarifs
            // getter. In the getter only a positive value overrides the stored sum.
            get { return GetDecimalPropertyValue("ExcessMileageCost"); }
            set { SetProperty("ExcessMileageCost", value); }
        }
        /// <summary>
        /// Цена превышения пробега
        /// </summary>
        public decimal MilleageLimitOverPrice
        {
            get => GetDecimalPropertyValue("MilleageLimitOverPrice");
            set => SetProperty("MilleageLimitOverPrice", value);
        }

        /// <summary>
        /// Цена превышения пробега 2
        /// </summary>
        public decimal MilleageLimitOverPrice2
        {
            get => GetDecimalPropertyValue("MilleageLimitOverPrice2");
            set => SetProperty("MilleageLimitOverPrice2", value);
        }

        /// <summary>
        /// Цена безлимита
        /// </summary>
        public decimal UnlimitCost
        {
            // Normally derived by the AdditionalServices setter from the UnlimMilleage service
            // price, or from the configured default when that price is zero.
            get => GetDecimalPropertyValue("UnlimitCost");
            set => SetProperty("UnlimitCost", value);
        }

        /// <summary>
        /// Цена верхнего лимита (превышения пробега)
        /// </summary>
        public decimal UpperLimitCost
        {
            // Derived the same way from the OverMilleage service; UpperLimitCost2 uses
            // OverMilleage2.
            get => GetDecimalPropertyValue("UpperLimitCost");
            set => SetProperty("UpperLimitCost", value);
        }

        /// <summary>
        /// Цена верхнего лимита (превышения пробега) 2
        /// </summary>
        public decimal UpperLimitCost2
        {
            get => GetDecimalPropertyValue("UpperLimitCost2");
            set => SetProperty("UpperLimitCost2", value);
        }

        /// <summary>
        /// Тип собственности контракта на владение автомобиля (от сайта требуется только это)
        /// </summary>
        public OwnContractType OwnContractType
        {
            get => (OwnContractType)GetLongPropertyValue("OwnContractType");
            set => SetProperty("OwnContractType", (long)value);
        }

        /// <summary>
        /// Статус взыскания автомобиля
        /// </summary>
        public AutoOwnStatus AutoOwnStatus
        {
            get => (AutoOwnStatus)GetLongPropertyValue("AutoOwnStatus");
            set => SetProperty("AutoOwnStatus", (long)value);
        }

        /// <summary>
        /// Примечание
        /// </summary>
        public string Annotation
        {
            get => GetStringPropertyValue("Annotation");
            set => SetProperty("Annotation", value);
        }

        /// <summary>
        /// Договор на владение автомобилем
        /// </summary>
        public SimpleContract OwnContract
        {
            get
            {
                // An empty stored value gives a new SimpleContract, which is cached but not
                // written back until OwnContract is assigned.
                if (_ownContract == null)
                {
                    var cn = GetStringPropertyValue("OwnContract");
                    if (!string.IsNullOrEmpty(cn))
                    {
                        _ownContract = cn.Deserialize<SimpleContract>(Config.JsonDateFormatSettings);
                    }
                    else
                    {
                        _ownContract = new SimpleContract();
                    }
                }
                return _ownContract;
            }
            set
            {
                _ownContract = value;
                // Serialized with Config.JsonDateFormatSettings, the same settings the getter uses
                // to parse it.
                SetProperty("OwnContract", _ownContract.Serialize(Config.JsonDateFormatSettings));
            }
        }
        /// <summary>
        /// Договор на владение автомобилем
        /// </summary>
        protected SimpleContract _ownContract;

        /// <summary>
        /// Грязный (устарело)
        /// </summary>
        public bool IsDirty
        {
            get => GetBoolPropertyValue("IsDirty");
            set => SetProperty("IsDirty", value);
        }

        /// <summary>
        /// Подготовленный  - готов к выдаче для клиента.
        /// </summary>
        public bool IsPrepared
        {
            get { return GetBoolPropertyValue("IsPrepared"); }
            set { SetProperty("IsPrepared", value); }
        }

        /// <summary>
        /// Не синхронизировать с штрафовнет
        /// </summary>
        public bool NotSynchWithShtrafovnet
        {
            get { return GetBoolPropertyValue("NotSynchWithShtrafovnet"); }
            set { SetProperty("NotSynchWithShtrafovnet", value); }
        }

        /// <summary>
        /// СПРЯТАТЬ В ШТРАФАХ НЕПРИВЯЗАННЫЕ
        /// </summary>
        public bool IsHideNotBindedFines
        {
            get { return GetBoolPropertyValue("IsHideNotBindedFines"); }
            set { SetProperty("IsHideNotBindedFines", value); }
        }

        /// <summary>
        /// Запланирован ремонт для аппарата
        /// </summary>
        public bool IsScheduledRepair
        {
            // FixAutoState clears this and then recomputes it from ReadyToClient repair contracts,
            // together with ScheduledRepairDate.
            get => GetBoolPropertyValue("IsScheduledRepair");
            set => SetProperty("IsScheduledRepair", value);
        }

        /// <summary>
        /// Дата, на которую запланирован ремонт
        /// </summary>
        public DateTime ScheduledRepairDate
        {
            get => GetDateTimePropertyValue("ScheduledRepairDate");
            set => SetProperty("ScheduledRepairDate", value);
        }

        /// <summary>
        /// Флаг. По нему отслеживаем, в каких филиалах небыло последнее время чтобы запрашивать смену филиала
        /// </summary>
        public bool IsNeedChangeFilial
        {
            // Recomputed by FixAutoState from MinReservFromFilialId and the current FilialId.
            get => GetBoolPropertyValue("IsNeedChangeFilial");
            set => SetProperty("IsNeedChangeFilial", value);
        }
        #endregion



        #region Сборные доп. услуги
        /// <summary>
        /// Сборные доп услуги
        /// </summary>
        public PrimaryAutoInfo PrimaryInfo
        {
            get
            {
                if (_primaryInfo == null)
                {
                    // Parsed from the alias property on first read. A null string or a null parse
                    // result becomes a new PrimaryAutoInfo, which is cached but not stored until
                    // it is assigned.
                    _primaryInfo = _item.AliasProperties["PrimaryAutoInfo"].StringValue?.Deserialize<PrimaryAutoInfo>() ?? new PrimaryAutoInfo();
                }
                return _primaryInfo;
            }
            set
            {
                _primaryInfo = value;

                if (_primaryInfo != null)
                {
                    // Written with JsonConvert defaults; assigning null stores the empty string.
                    _item.AliasProperties["PrimaryAutoInfo"].StringValue = JsonConvert.SerializeObject(_primaryInfo);
                }
                else
                {
                    _item.AliasProperties["PrimaryAutoInfo"].StringValue = "";
                }
            }
        }
        /// <summary>
        /// Сборные доп услуги
        /// </summary>
        private PrimaryAutoInfo _primaryInfo;

        #endregion

        #region Доп. услуги
        /// <summary>
        /// Возвращает список доступных доп услуг с установленными значениями по умолчанию
        /// </summary>
        public List<ServicePriceItemTemplate> GetCurrentAdditionalServices()
        {
            // The list is built from configuration, not from the stored services. Each configured
            // service's template goes through GetCopy, and its current price is set to its base
            // price.
            var currentAddServices = new List<ServicePriceItemTemplate>();

            foreach (var item in AddServicesConfig.GetSortedAddSeviceList(true, null).Select(x => x.GetPriceItemTemplate()))
            {
                var t = item.GetCopy();
                t.CurrentBasePrice = t.BasePrice;
                currentAddServices.Add(t);
            }

            // Stored per-vehicle prices then override by ServiceId. Stored services with no
            // configured counterpart are dropped, and configured services with no stored entry
            // keep their base price.
            foreach (var serviceTemplate in AdditionalServices)
            {
                var temp = currentAddServices.FirstOrDefault(x => x.ServiceId == serviceTemplate.ServiceId);
                if (temp != null)
                {
                    temp.CurrentBasePrice = serviceTemplate.CurrentBasePrice;
                }
            }
            // When Config.UseAutoDryCostFromAutoClass is "1", both standard washing services take
            // the car class's LeftBorder as their price, but only when the class exists and
            // LeftBorder is positive. This runs after the stored overrides and wins over them.
            // Example: LeftBorder 700 sets both prices to 700 even if 500 was stored.
            if (Config.UseAutoDryCostFromAutoClass == "1")
            {
                var pCode = "settings_addservices_Washing_Body_Standart";
                var tmp = currentAddServices.FirstOrDefault(x => x.Code == pCode);
                if (tmp != null)
                {
                    if (AutoClassObject != null && AutoClassObject.LeftBorder > 0)
                    {
                        tmp.CurrentBasePrice = AutoClassObject.LeftBorder;
                    }
                }
                pCode = "settings_addservices_Washing_Salon_Standart";
                tmp = currentAddServices.FirstOrDefault(x => x.Code == pCode);
                if (tmp != null)
                {
                    if (AutoClassObject != null && AutoClassObject.LeftBorder > 0)
                    {
                        tmp.CurrentBasePrice = AutoClassObject.LeftBorder;
                    }
                }
            }
            return currentAddServices;
        }

        /// <summary>
        /// Устанавливает и сохраняет свойство сборных услуг на Item
        /// </summary>
        public List<ServicePriceItemTemplate> AdditionalServices
        {
            get
            {
                // Parsed once with default JSON settings and cached. Empty text gives an empty
                // list that is cached but not written back.
                if (_additionalServices == null)
                {
                    var addServices = GetStringPropertyValue("AdditionalServices");
                    if (!string.IsNullOrEmpty(addServices))
                    {
                        _additionalServices = JsonConvert.DeserializeObject(addServices, typeof(List<ServicePriceItemTemplate>)) as List<ServicePriceItemTemplate>;
                    }
                    else
                    {
                        _additionalServices = new List<ServicePriceItemTemplate>();
                    }
                }
                return _additionalServices;
            }
            set
            {
                _additionalServices = value;
                // A null value only clears the cache. The stored JSON and the derived price fields
                // keep their old values, so the next read parses the old text again.
                if (value != null)
                {
                    // Each derived price takes CurrentBasePrice from the matching service in the
                    // assigned list and falls back to the BasePrice of a configured, in-use
                    // service with the same code when the list has no match or a zero price.
                    // Example: ZeroLiability at 0 with a configured 1500 sets FranchiseZero to
                    // 1500; if neither exists, it stays 0.
                    FranchiseZero = _additionalServices.FirstOrDefault(x => x.Code == "settings_addservices_ZeroLiability")?.CurrentBasePrice ?? 0;
                    if (FranchiseZero == 0)
                    {
                        FranchiseZero = AddServicesConfig.AddServicesCache.Values.FirstOrDefault(x => !x.NonUse && x.Code == "settings_addservices_ZeroLiability")?.BasePrice ?? 0;
                    }
                    UnlimitCost = _additionalServices.FirstOrDefault(x => x.Code == "settings_addservices_UnlimMilleage")?.CurrentBasePrice ?? 0;
                    if (UnlimitCost == 0)
                    {
                        UnlimitCost = AddServicesConfig.AddServicesCache.Values.FirstOrDefault(x => !x.NonUse && x.Code == "settings_addservices_UnlimMilleage")?.BasePrice ?? 0;
                    }

                    UpperLimitCost = _additionalServices.FirstOrDefault(x => x.Code == "settings_addservices_OverMilleage")?.CurrentBasePrice ?? 0;
                    if (UpperLimitCost == 0)
                    {
                        UpperLimitCost = AddServicesConfig.AddServicesCache.Values.FirstOrDefault(x => !x.NonUse && x.Code == "settings_addservices_OverMilleage")?.BasePrice ?? 0;
                    }

                    UpperLimitCost2 = _additionalServices.FirstOrDefault(x => x.Code == "settings_addservices_OverMilleage2")?.CurrentBasePrice ?? 0;
                    if (UpperLimitCost2 == 0)
                    {
                        UpperLimitCost2 = AddServicesConfig.AddServicesCache.Values.FirstOrDefault(x => !x.NonUse && x.Code == "settings_addservices_OverMilleage2")?.BasePrice ?? 0;
                    }

                    // The list is written after the derived fields, with default JSON settings and
                    // exactly as passed in, including items whose prices are zero.
                    var serialized = JsonConvert.SerializeObject(value);

                    SetProperty("AdditionalServices", serialized);
                }
            }
        }
        /// <summary>
        /// Устанавливает и сохраняет свойство сборных услуг на Item
        /// </summary>
        private List<ServicePriceItemTemplate> _additionalServices;
        #endregion
    }
}
