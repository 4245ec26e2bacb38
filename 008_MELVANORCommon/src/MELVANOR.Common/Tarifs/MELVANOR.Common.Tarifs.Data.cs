/*
 * Holds the rental tariff model and the daily-price arithmetic built on it. A tariff is a list of
 * TarifValue rows, each holding a per-day price that applies from its BeginValue day count onward.
 * TarifInfo keeps that list as JSON in its database item's Description, unless a TarifDto has been
 * attached, in which case the DTO's values take over. Calculator picks a row with
 * TarifDto.GetValue and multiplies its price by the contract length. TarifDto.Rebuild can
 * regenerate the rows from a formula, and TarifHourFormula turns a "hours:expression" string into
 * a price for part-day rentals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Atis.Aquilon2.Core;
using XL.Base.Common;
using XL.Base.Common.Utils.Strings;
using XL.Base.Utils;
using XL.Base.Money;
using XL.Base.Tarifs;
using MELVANOR.Common.Autos;
using MELVANOR.Common.Base.Tarifs;
using XL.Base.Common.Catalogs;
using XL.Base.Common.CoreLink;
using XL.Base.Auto;
using XL.Base.Common.Transactions;
using static Atis.Aquilon2.Core.ViewItems;
using Newtonsoft.Json;
using XL.Base.Dogovors;
using XL.Base;
using static XL.Base.Auto.AutoClasses;
using XL.Base.Catalogs;
using XL.Base.Subscriptions;
using XL.Base.FinTech;
using XL.Base.FinTech.PaymentGraph;
using System.Diagnostics.CodeAnalysis;
using XL.Base.FinTech.Discounts;
using XL.Base.Common.Services;
using XL.Base.Common.Services.WPF;

namespace MELVANOR.Common.Tarifs
{
    public class Config
    {
    }

    public class Calculator : ICalc
    {
        /// <summary>
        /// The row is chosen by tarifCountDays, but the total is contractCountDays times that row's
        /// daily price. Example: rows starting at day 1 and day 7 with prices 3000 and 2500, and
        /// both counts 10, pick the day-7 row, so currentPrice is 2500 and the result is 25000. If
        /// tarif is null or not a TarifDto, or no row matches, the method returns 0, currentPrice
        /// is 0 and tarifValue is null.
        /// </summary>
        public double Calc(int contractCountDays, int tarifCountDays, object tarif, double customCurrentPrice, out double currentPrice, out object tarifValue)
        {
            // A non-positive tariff length means the row is chosen by the contract length itself.
            if (tarifCountDays <= 0)
                tarifCountDays = contractCountDays;

            currentPrice = 0;
            tarifValue = null;
            var totalSumm = 0.0;
            var currSumm = 0d; ;
            if (null != tarif)
            {
                if (tarif is TarifDto td)
                {
                    var val = TarifDto.GetValue(td.TarifType, td.Items, tarifCountDays);

                    if (null != val)
                    {
                        // The matching row is cloned, so overriding Summ below does not change the
                        // tariff's own list.
                        tarifValue = val.Clone();
                        // A positive customCurrentPrice replaces the row price but keeps the row's
                        // day range and over values.
                        if (customCurrentPrice > 0)
                            (tarifValue as TarifValue).Summ = customCurrentPrice;
                        currSumm = (tarifValue as TarifValue).Summ;
                    }
                }
            }

            // A zero price leaves both the total and currentPrice at 0.
            if (currSumm > 0)
            {
                currentPrice = currSumm;
                totalSumm = contractCountDays * currSumm;
            }

            return totalSumm;
        }

        /// <summary>
        /// Returns the first entry, or null for an empty list; the list order decides which entry
        /// is the default.
        /// </summary>
        public TarifSettingsItem GetDefaultTarif(List<TarifSettingsItem> tarifs)
        {
            if (tarifs.Count > 0)
                return tarifs[0];
            return null;
        }
    }

    /// <summary>
    /// One tariff row, giving the per-day price that applies from BeginValue days onward, plus the
    /// over values carried with it.
    /// </summary>
    public class TarifValue
    {
        protected int _beginValue;
        protected int _endValue;
        protected double _summ;
        protected double _overValue;
        protected double _upperOverValue;
        protected double _upperOverValue2;

        public int BeginValue
        {
            get
            {
                return _beginValue;
            }
            set
            {
                _beginValue = value;
            }
        }

        public int EndValue
        {
            get
            {
                return _endValue;
            }
            set
            {
                _endValue = value;
            }
        }

        /// <summary>
        /// SumWithDiscount is not copied, so a clone starts with 0 there.
        /// </summary>
        public TarifValue Clone()
        {
            return new TarifValue
            {
                BeginValue = BeginValue,
                EndValue = EndValue,
                Summ = Summ,
                OverValue = OverValue,
                UpperOverValue = UpperOverValue,
                UpperOverValue2 = UpperOverValue2
            };
        }

        public double Summ
        {
            get
            {
                // A NaN value left by deserialization or arithmetic is reset to 0 on first read,
                // so callers never get NaN. The other double getters below do the same.
                if (Double.IsNaN(_summ)) _summ = 0;
                return _summ;
            }
            set
            {
                _summ = value;
            }
        }

        public double SumWithDiscount { get; set; }

        public double OverValue
        {
            get
            {
                if (Double.IsNaN(_overValue)) _overValue = 0;
                return _overValue;
            }
            set
            {
                _overValue = value;
            }
        }

        public double UpperOverValue
        {
            get
            {
                if (Double.IsNaN(_upperOverValue)) _upperOverValue = 0;
                return _upperOverValue;
            }
            set
            {
                _upperOverValue = value;
            }
        }

        public double UpperOverValue2
        {
            get
            {
                if (Double.IsNaN(_upperOverValue2)) _upperOverValue2 = 0;
                return _upperOverValue2;
            }
            set
            {
                _upperOverValue2 = value;
            }
        }
    }

    /// <summary>
    /// A tariff stored as a core database item. Type and over sum sit in the intValue0 and
    /// intValue1 properties, and the rows sit as JSON in Description. When TarifDto is set, the
    /// getters below return its values instead, and the setters only change the stored item.
    /// </summary>
    public class TarifInfo : TarifSettingsItem
    {
        protected List<TarifValue> _items;

        public TarifInfo(Atis.Aquilon2.Core.Item item) : base(item) { }

        /// <summary>
        /// Items is passed by reference, so the DTO and this object share one row list.
        /// </summary>
        public TarifDto GetTarifDto()
        {
            return new TarifDto
            {
                Id = this.TarifId,
                Title = this.Title,
                TarifGroup = this.TarifGroup,
                TarifType = this.TarifType,
                OverSumm = this.OverSumm,
                Items = this.Items
            };
        }

        public TarifDto TarifDto { get; set; }

        public override long TarifId
        {
            get
            {
                if (this.TarifDto != null)
                    return this.TarifDto.Id;
                return base.TarifId;
            }
        }

        public TarifTypes TarifType
        {
            get
            {
                if (this.TarifDto != null)
                    return this.TarifDto.TarifType;
                TarifTypes tarifType = TarifTypes.None;
                // A negative stored value means no type was set and gives TarifTypes.None.
                var tt = this.GetLongPropertyValue("intValue0");
                if (tt >= 0)
                    tarifType = (TarifTypes)tt;
                return tarifType;
            }
            set
            {
                // The value is only written when a database item is attached.
                if (DBItem != null)
                    this.SetProperty("intValue0", (long)value);
            }
        }

        public long OverSumm
        {
            get
            {
                if (this.TarifDto != null)
                    return this.TarifDto.OverSumm;
                return this.GetLongPropertyValue("intValue1");
            }
            set
            {
                if (DBItem != null)
                    this.SetProperty("intValue1", value);
            }
        }

        /// <summary>
        /// Only the two limit types get a label; any other type gives an empty string, so FullTitle
        /// ends with ", ".
        /// </summary>
        public string TarifTypeTitle
        {
            get
            {
                string ret = "";
                switch (this.TarifType)
                {
                    case TarifTypes.NoLimits:
                        ret = "без лимита";
                        break;
                    case TarifTypes.LimitByDistance:
                        ret = "с лимитом";
                        break;
                }
                return ret;
            }
        }
        
        /// <summary>
        /// Returns the first row's price, or 0 when there are no rows.
        /// </summary>
        public double MinTarifSumm
        {
            get
            {
                if (this.Items != null && Items.Count > 0)
                    return Items[0].Summ;
                return 0;
            }
        }

        [JsonIgnore]
        public List<TarifValue> BufferedItems { get; set; }
        
        /// <summary>
        /// Содержит список записей для вычисления стоимости за 1 день при сроке аренды соответствующем ключу <see cref="TarifValue.BeginValue"/>
        /// </summary>
        public List<TarifValue> Items
        {
            get
            {
                // The list is built once and cached, so setting TarifDto afterwards does not
                // replace rows already loaded. A blank Description or JSON that fails to parse
                // gives an empty list rather than an exception.
                if (_items == null)
                {
                    if (this.TarifDto != null)
                        _items = this.TarifDto.Items;
                    else if (String.IsNullOrEmpty(this.DBItem.Description))
                        _items = new List<TarifValue>();
                    else
                    {
                        try
                        {
                            _items = (List<TarifValue>)Newtonsoft.Json.JsonConvert.DeserializeObject(this.DBItem.Description, typeof(List<TarifValue>));
                        }
                        catch
                        {
                            _items = new List<TarifValue>();
                        }
                    }
                }
                return _items;
            }
            set
            {
                _items = value;
            }
        }

        /// <summary>
        /// The rows are written back into Description as JSON before the base update, so row edits
        /// are saved only through this call.
        /// </summary>
        public override bool Update(IDbTransaction tran = null, StringBuilder operationLog = null)
        {
            this.DBItem.Description = Newtonsoft.Json.JsonConvert.SerializeObject(Items);
            return base.Update(tran, operationLog);
        }

        public bool Delete(System.Data.SqlClient.SqlTransaction tran = null)
        {
            return CoreValues.DeleteCoreItem(this.DBItem, tran);
        }

        /// <summary>
        /// Returns null when no tariff base group is configured or the core item cannot be created;
        /// the new item is placed in that group.
        /// </summary>
        public static TarifInfo Add(System.Data.IDbTransaction tran = null)
        {
            TarifInfo ret = null;
            if (XL.Base.Tarifs.Config.TarifsBaseGroup != null)
            {
                var coreItem = CoreValues.AddCoreItem(17L, XL.Base.Tarifs.Config.TarifsBaseGroup.ID, tran);
                if (coreItem != null)
                    ret = new TarifInfo(coreItem);
            }
            return ret;
        }

        public override string Title
        {
            get
            {
                if (this.TarifDto != null)
                    return this.TarifDto.Title;
                return base.Title;
            }
            set
            {
                // While a TarifDto is attached the title comes from it, so writes are ignored.
                if (TarifDto == null)
                    base.Title = value;
            }
        }

        /// <summary>
        /// With a DTO attached only the DTO title is shown; otherwise the type label is appended,
        /// for example "Standard, " followed by the limit label.
        /// </summary>
        public override string FullTitle
        {
            get
            {
                if (this.TarifDto != null)
                    return this.TarifDto.Title;
                return Title + ", " + TarifTypeTitle;
            }
        }

        public override string ToString()
        {
            return FullTitle;
        }
    }
    
    public class BaseTarifTemplate
    {
        public long Id { get; set; }

        public string Title { get; set; } = "";

        [JsonIgnore]
        public bool IsChanged { get; set; }

        public RoundTypes RoundType { get; set; }

        public string Formula { get; set; } = "";

        public string HourFormula { get; set; } = "";

        public string HourFormulaOpen { get; set; } = "";

        public string LateHourFormula { get; set; } = "";

        public List<string> AutoClassCodes { get; set; } = new List<string>();

        public string ParentTarifTitle { get; set; } = "";

        public long ParentTarifId { get; set; }

        public double TarifCoefficient { get; set; } = 1;

        public TarifTypes TarifType { get; set; }

        public long FixedBasePrice { get; set; }

        public List<long> EnabledInFilials { get; set; } = new List<long>();

        public long FixedMilleageLimit { get; set; }
        
        public override string ToString()
        {
            return Title;
        }
    }

    /// <summary>
    /// Serializable tariff description that can carry a formula for building its rows and the list
    /// of branches where it is enabled.
    /// </summary>
    public class TarifDto
    {
        public long Id { get; set; }

        public TarifTypes TarifType { get; set; }

        public long OverSumm { get; set; }

        public bool IsAutoGenTarif { get; set; }

        public string TarifGroup { get; set; } = "";

        public string Title { get; set; } = "";

        public List<TarifValue> Items { get; set; } = new List<TarifValue>();

        public string Formula { get; set; } = "";

        public string HourFormula { get; set; } = "";

        public string HourFormulaOpen { get; set; } = "";

        public string LateHourFormula { get; set; } = "";

        public double TarifCoefficient { get; set; } = 1;

        public RoundTypes RoundType { get; set; }

        public long ParentTarifId { get; set; }

        public List<long> EnabledInFilials { get; set; } = new List<long>();

        /// <summary>
        /// When Formula is set, the rows are rebuilt by TarifFormula from basePrice and the over
        /// values of the first existing row. Otherwise the existing rows are cloned. The result is
        /// never null and never the live Items list.
        /// </summary>
        public List<TarifValue> Rebuild(double basePrice)
        {
            List<TarifValue> val = null;
            if (!String.IsNullOrEmpty(Formula))
            {
                var overVal = 0d;
                var upperOverVal = 0d;
                var upperVal2 = 0d;
                if (Items.Count > 0)
                {
                    overVal = Items[0].OverValue;
                    upperOverVal = Items[0].UpperOverValue;
                    upperVal2 = Items[0].UpperOverValue2;
                }
                var frm = new TarifFormula(Formula, basePrice, overVal, upperOverVal, upperVal2, RoundType);
                // Titles containing the substring "безлимит" in any letter case get all over
                // values zeroed on the generated rows.
                if(Title.ToLower().Contains("безлимит"))
                {
                    foreach (var t in frm.Vals)
                    {
                        t.OverValue = 0;
                        t.UpperOverValue = 0;
                        t.UpperOverValue2 = 0;
                    }
                }
                val = frm.Vals;
            }
            // This also covers a formula that produced no rows.
            if (val == null)
                val = Items?.Select(x => x.Clone())?.ToList();

            if (val == null)
                val = new List<TarifValue>();
            return val;
        }

        /// <summary>
        /// Returns the last row, in list order, whose BeginValue is at most value, so rows must be
        /// sorted by ascending BeginValue. Example: rows starting at 1, 3 and 7 with value 5 give
        /// the row starting at 3, and value 0 gives null.
        /// </summary>
        public static TarifValue GetValue(TarifTypes tarifType, List<TarifValue> items, int value)
        {
            TarifValue ret = null;
            if (items.Count > 0)
                ret = items.Where(x => value >= x.BeginValue).LastOrDefault();
            return ret;
        }
    }

    /// <summary>
    /// Parses a string such as "1:CP*CH;24:CP" into hour thresholds, each mapped to an expression.
    /// In the expression, CH stands for the rounded hour count and CP for the current price.
    /// </summary>
    public class TarifHourFormula
    {
        public Dictionary<double, string> Intervals { get; private set; }

        public TarifHourFormula(string formula)
        {
            Intervals = new Dictionary<double, string>();
            foreach (var it in formula.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the text between the first and second colon is kept as the expression.
                var str = it.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (str.Length > 1)
                {
                    var hour = CommonTools.GetDouble(str[0], 0);
                    // Thresholds that are not positive, fail to parse (which gives 0) or repeat an
                    // earlier hour are skipped; for a repeat the first entry wins.
                    if (hour > 0 && !String.IsNullOrEmpty(str[1]) && !Intervals.ContainsKey(hour))
                        Intervals.Add(hour, str[1]);
                }
            }
        }

        /// <summary>
        /// Returns the rounded value of the expression for the highest threshold not above hours,
        /// or 0 when hours is below every threshold. With "1:CP*CH;24:CP" and price 100, 5.3 hours
        /// gives 100*5 = 500, 30 hours gives 100, and 0.5 hours gives 0.
        /// </summary>
        public double Calc(double hours, double currentPrice)
        {
            double retCalc = 0;
            hours = Math.Round(hours, 2);

            string form = "";
            // The loop stops at the first threshold above hours. This relies on the dictionary
            // giving back keys in the order they appeared, so thresholds must be written in
            // ascending order.
            foreach (var it in Intervals.Keys)
            {
                if (!(hours >= it))
                    break;
                form = Intervals[it];
            }

            if (!String.IsNullOrEmpty(form))
            {
                // Math.Round rounds halves to even by default, so 2.5 hours becomes 2.
                var ih = (int)Math.Round(hours, 0);
                form = form.Replace("CH", ih.ToString());
                // A decimal comma from the current culture is swapped for a point so the parser
                // reads, for example, 1500,5 as 1500.5.
                form = form.Replace("CP", currentPrice.ToString().Replace(",", "."));
                retCalc = Math.Round(new org.mariuszgromada.math.mxparser.Expression(form).calculate(), 0);
            }
            return retCalc;
        }
    }
}
