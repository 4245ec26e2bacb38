/*
 * Holds the agreed terms of a rental contract: period, tariff, car, sums, branches, territories,
 * addresses, extra drivers and opened services. Dates use MinSystemDate as an "unset" marker, and
 * their getters substitute defaults, while the completeness, emptiness and validity checks and
 * ShortValue read the raw backing fields, so defaults never count as entered data. The tariff is
 * stored by id and loaded lazily through TarifsFactory, with the cached object dropped whenever
 * the id changes. Persistence members are reduced to in-memory work: Remove only clears, and
 * LoadData only forwards to the car.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BD.Fields;
using Newtonsoft.Json;
using XL.Base.Classes;
using MELVANOR.Common.Tarifs;

namespace MELVANOR.Common.Contracts
{
    public class ContractSimpleInfo : JsonObject, IContractSimpleInfo
    {
        public const string ClassDescriptionConst = "Условия договора";
        /// <summary>
        /// Always reports no warning, whatever the contract contents are.
        /// </summary>
        public override ObjectWarningState WarningState
        {
            get { return ObjectWarningState.NoWarning; }
        }

        public XL.Base.Classes.AutoField Auto { get; set; }

        /// <summary>
        /// A value of -1 means no tariff; the Tarif getter loads only for ids above zero, so zero
        /// and any negative id also behave as "none".
        /// </summary>
        private long _tarifId = -1;

        private TarifInfo _tarif;

        public double ContractSum { get; set; }

        public double DiscountWithPromo { get; set; }

        public double ClientDiscountWithPromo { get; set; }

        public double CustomCurrentPrice { get; set; }

        public double CurrentPrice { get; set; }

        public double BasePrice { get; set; }

        public long TarifId
        {
            get => _tarifId;
            set
            {
                // Setting the same id keeps the cached tariff; any real change drops it so the
                // next Tarif read loads the tariff for the new id.
                if (_tarifId == value) return;
                _tarif = null;
                _tarifId = value;
            }
        }

        [JsonIgnore]
        public TarifInfo Tarif
        {
            get
            {
                // If the factory returns null, _tarif stays null and the load is retried on every
                // read; a result that is not a TarifInfo makes the cast throw
                // InvalidCastException.
                if (TarifId > 0 && _tarif == null)
                    _tarif = (TarifInfo)XL.Base.Tarifs.TarifsFactory.GetTarif(TarifId);
                return _tarif;
            }
        }

        /// <summary>
        /// MinSystemDate is the "not set" marker that the DateFrom and DateTo getters and the
        /// status checks compare against.
        /// </summary>
        private DateTime _dateFrom = A2.Libs.DateTime2.MinSystemDate;
        public DateTime DateFrom
        {
            // The fallback is computed on each read and never written back, so an unset DateFrom
            // can return a different value on later reads.
            get => A2.Libs.DateTime2.MinSystemDate < _dateFrom ? _dateFrom : XL.Base.Utils.DateTools.RoundToUpperCompliteHour();
            set => _dateFrom = value;
        }

        private DateTime _dateTo = A2.Libs.DateTime2.MinSystemDate;
        public DateTime DateTo
        {
            // An unset DateTo follows DateFrom: with DateFrom set to 1 March 12:00 and DateTo
            // unset, DateTo reads as 2 March 12:00.
            get => A2.Libs.DateTime2.MinSystemDate < _dateTo ? _dateTo : DateFrom.AddDays(1);
            set => _dateTo = value;
        }

        public List<long> AddDriversIds { get; set; } = null;

        public List<XL.Base.AddServices.ServicePriceItem> OpenedServicesList { get; set; } = null;

        public Dictionary<string, string> UsingTerritoryDict { get; set; } = null;

        public long FilialFromId { get; set; } = 0;

        public long FilialToId { get; set; } = 0;

        public XL.Base.Classes.Address DeliveryAddress { get; set; } = null;

        public XL.Base.Classes.Address ReturnAddress { get; set; } = null;

        /// <summary>
        /// Writes the backing fields directly, which puts both dates back under their getter
        /// defaults.
        /// </summary>
        public override void Clear()
        {
            _dateFrom = A2.Libs.DateTime2.MinSystemDate;
            _dateTo = A2.Libs.DateTime2.MinSystemDate;
            _tarifId = -1;
            ContractSum = 0;
            Auto = null;
            OpenedServicesList = null;
            AddDriversIds = null;
            UsingTerritoryDict = null;
            FilialFromId = 0;
            FilialToId = 0;
            DeliveryAddress = null;
            ReturnAddress = null;
        }

        /// <summary>
        /// Uses the raw fields, so the getter defaults do not count: both dates must be set
        /// explicitly, with a tariff id above zero, a positive sum and a non-empty car.
        /// </summary>
        public override bool IsFullyCompleted => A2.Libs.DateTime2.MinSystemDate < _dateFrom && A2.Libs.DateTime2.MinSystemDate < _dateTo && _tarifId > 0 && ContractSum > 0 && Auto != null && !Auto.IsEmpty;

        /// <summary>
        /// The transaction is not used; removal only clears the in-memory values and always reports
        /// success.
        /// </summary>
        public override bool Remove(System.Data.SqlClient.SqlTransaction tran = null)
        {
            Clear();
            return true;
        }

        public override string ClassDescription => ClassDescriptionConst;

        [JsonIgnore]
        public double CountDays => XL.Base.Utils.DateTools.GetRoundedCountDaysBetweenDates(DateFrom, DateTo);

        [JsonIgnore]
        public string FilialFromTitle => XL.Base.Filials.Config.FilialsBuffer.ContainsKey(FilialFromId) ? XL.Base.Filials.Config.FilialsBuffer[FilialFromId].Title : "";

        public override string ShortValue
        {
            get
            {
                var result = new StringBuilder();
                // Unset dates are left out instead of showing their defaults; a midnight time
                // prints with the date-only format, and any other time prints with the format that
                // includes time.
                if (_dateFrom > A2.Libs.DateTime2.MinSystemDate)
                {
                    if (_dateFrom.Hour == 0 && _dateFrom.Minute == 0)
                        result.Append("с " + _dateFrom.ToString(XL.Base.Config.DefaultDateFormat));
                    else
                        result.Append("с " + _dateFrom.ToString(XL.Base.Config.DefaultTimeMediumFormat));
                }
                if (_dateTo > A2.Libs.DateTime2.MinSystemDate)
                {
                    // Each part gets its label only when text precedes it, so a part that comes
                    // first loses its label: with only Auto set, the result is just
                    // Auto.ShortValue.
                    if (result.Length > 0)
                        result.Append(" ");
                    if (_dateTo.Hour == 0 && _dateTo.Minute == 0)
                        result.Append("по " + _dateTo.ToString(XL.Base.Config.DefaultDateFormat));
                    else
                        result.Append("по " + _dateTo.ToString(XL.Base.Config.DefaultTimeMediumFormat));
                }
                if (Auto != null)
                {
                    if (result.Length > 0)
                        result.Append(", авто: ");
                    result.Append(Auto.ShortValue);
                }
                // Reading Tarif here can trigger the lazy factory load.
                if (Tarif != null)
                {
                    if (result.Length > 0)
                        result.Append(", тариф: ");
                    result.Append(Tarif.FullTitle);
                }
                if (FilialFromId > 0)
                {
                    if (result.Length > 0)
                        result.Append(", ф. выдачи: ");
                    // The ?. and ?? operators yield empty text when the buffer entry is null.
                    result.Append(XL.Base.Filials.Config.FilialsBuffer[FilialFromId]?.Title ?? "");
                }
                if (FilialToId > 0)
                {
                    if (result.Length > 0)
                        result.Append(", ф. возврата: ");
                    result.Append(XL.Base.Filials.Config.FilialsBuffer[FilialToId]?.Title ?? "");
                }
                if (UsingTerritoryDict != null && UsingTerritoryDict.Any())
                {
                    if (result.Length > 0)
                        result.Append(", терр.: ");
                    result.Append(string.Join(",", UsingTerritoryDict.Values));
                }
                if (DeliveryAddress?.IsEmpty == false)
                {
                    if (result.Length > 0)
                        result.Append(", адрес доставки: ");
                    result.Append(DeliveryAddress.DisplayAddress);
                }
                if (ReturnAddress?.IsEmpty == false)
                {
                    if (result.Length > 0)
                        result.Append(", адрес забора: ");
                    result.Append(ReturnAddress.DisplayAddress);
                }
                if (AddDriversIds != null && AddDriversIds.Any())
                {
                    if (result.Length > 0)
                        result.Append(", кол-во доп. водителей: ");
                    // The count of extra drivers is formatted through FormatSumm, the same helper
                    // used for money.
                    result.Append(XL.Base.Utils.CommonTools.FormatSumm(AddDriversIds.Count));
                }
                if (OpenedServicesList != null && OpenedServicesList.Any())
                {
                    if (result.Length > 0)
                        result.Append(", кол-во доп. услуг: ");
                    result.Append(XL.Base.Utils.CommonTools.FormatSumm(OpenedServicesList.Count));
                }
                if (ContractSum > 0)
                {
                    if (result.Length > 0)
                        result.Append(", сумма: ");
                    result.Append(XL.Base.Utils.CommonTools.FormatSumm(ContractSum));
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// Only the dates, the sum and the car decide emptiness; tariff, branches, addresses and
        /// lists are not checked.
        /// </summary>
        public override bool IsEmpty => A2.Libs.DateTime2.MinSystemDate >= _dateFrom && A2.Libs.DateTime2.MinSystemDate >= _dateTo && ContractSum <= 0 && (Auto == null || Auto.IsEmpty);

        /// <summary>
        /// Requires only that both dates are set; their order is not checked.
        /// </summary>
        public override bool IsValid => A2.Libs.DateTime2.MinSystemDate < _dateFrom && A2.Libs.DateTime2.MinSystemDate < _dateTo;

        public override void SetFieldsValues(BD.Fields.FieldGroup group)
        {
        }

        public override BD.Fields.FieldGroup GetFieldsValues()
        {
            return null;
        }

        public override void LoadData(System.Data.IDbTransaction tran)
        {
            // Nothing is loaded when Auto is null.
            Auto?.LoadData(tran);
        }
    }
}
