// Plain stand-in of the absent car-rental server platform: number, date, text, colour and JSON helpers.
using System.Drawing;
using System.Globalization;

namespace XL.Base.Utils
{
    public static class CommonTools
    {
        private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        public static long GetLong(string value, long defaultValue = 0) => long.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : defaultValue;
        public static int GetInt(string value, int defaultValue = 0) => int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : defaultValue;
        public static int GetInt(string value, bool zeroIfEmpty) => GetInt(value, 0);
        public static double GetDouble(object value, double defaultValue = 0) => double.TryParse(value?.ToString()?.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : defaultValue;
        public static decimal GetDecimal(object value, decimal defaultValue = 0) => decimal.TryParse(value?.ToString()?.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : defaultValue;
        public static DateTime GetDate(string value, bool timeOnly, string format)
        {
            if (!string.IsNullOrEmpty(format) && DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return timeOnly ? DateTime.Today.Add(d.TimeOfDay) : d;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : A2.Libs.DateTime2.MinSystemDate;
        }

        // The part as a percentage of the total: GetPercent(100, 80) = 80.
        public static double GetPercent(double total, double part) => total == 0 ? 0 : part * 100.0 / total;
        public static double GetFloatPercentSumm(double sum, double percent) => sum * percent / 100.0;
        public static long GetPercentSumWithRound(double sum, double percent) => (long)Math.Round(sum * percent / 100.0, 0);
        // Rounds a sum to whole roubles when the round type asks it.
        public static double CustomRound(XL.Base.Money.RoundTypes roundType, double value)
            => roundType == XL.Base.Money.RoundTypes.rtRoundOne ? Math.Round(value, 0, MidpointRounding.AwayFromZero) : value;
        public static long CustomRound(XL.Base.Money.RoundTypes roundType, long value) => value;

        public static string FormatSumm(object value, string format = null)
        {
            var d = GetDecimal(value, 0);
            return d.ToString(string.IsNullOrEmpty(format) ? (d == Math.Truncate(d) ? "#,0" : "#,0.00") : format, Ru);
        }
        public static string GetTimeIntervalString(TimeSpan interval, bool useDays = true, bool useHours = true, bool forMinutesUseHours = false)
        {
            var parts = new List<string>();
            var hours = useDays ? interval.Hours : (int)interval.TotalHours;
            if (useDays && interval.Days != 0) parts.Add($"{interval.Days} дн.");
            if (useHours && hours != 0) parts.Add($"{hours} ч.");
            if (forMinutesUseHours && interval.Minutes != 0) parts.Add($"{interval.Minutes} мин.");
            return parts.Count == 0 ? "0 ч." : string.Join(" ", parts);
        }
        public static string GetPeriodLengthString(int days) => $"{days} дн.";
        public static string GetSmartTimeString(DateTime time) => time.ToString(time.Date == DateTime.Today ? "HH:mm" : "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        public static string GetSmartYearTimeString(DateTime time) => time.ToString(time.Year == DateTime.Today.Year ? "dd.MM HH:mm" : "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        public static string JoinSeparator(IEnumerable<string> values, string separator = ", ") => string.Join(separator, values ?? Enumerable.Empty<string>());
        public static IEnumerable<List<T>> SplitArray<T>(IEnumerable<T> values, int size)
        {
            var chunk = new List<T>();
            foreach (var v in values ?? Enumerable.Empty<T>()) { chunk.Add(v); if (chunk.Count == size) { yield return chunk; chunk = new List<T>(); } }
            if (chunk.Count > 0) yield return chunk;
        }
        // "code:title;code:title" to a dictionary.
        public static Dictionary<string, string> GetDictValuesFromString(string values)
            => (values ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(new[] { ':' }, 2)).GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.First().Length > 1 ? g.First()[1].Trim() : g.Key);
    }

    public static class CommonToolsExtensions
    {
        public static long GetLong(this string value, long defaultValue = 0) => CommonTools.GetLong(value, defaultValue);
        public static decimal GetDecimal(this string value, decimal defaultValue = 0) => CommonTools.GetDecimal(value, defaultValue);
        public static string FormatSumm(this decimal value, string format = null) => CommonTools.FormatSumm(value, format);
        public static string FormatSumm(this double value, string format = null) => CommonTools.FormatSumm(value, format);
        public static string FormatSumm(this int value, string format = null) => CommonTools.FormatSumm(value, format);
        public static string FormatSumm(this long value, string format = null) => CommonTools.FormatSumm(value, format);
        public static DateTime RemoveSeconds(this DateTime date) => DateTools.TrimSeconds(date);
        public static int GetWholeDaysBeetwenDates(this DateTime from, DateTime to) => DateTools.GetWholeDaysBeetwenDates(from, to);
        public static double GetPercentSummWithKop(this double sum, double percent) => Math.Round(sum * percent / 100.0, 2);
        public static IEnumerable<List<T>> SplitArray<T>(this IEnumerable<T> values, int size) => CommonTools.SplitArray(values, size);
        public static string ConvertColorToHex(this Color color) => ColorUtils.ConvertColorToHex(color);
    }

    public static class DateTools
    {
        public static DateTime TrimSeconds(DateTime date) => new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0, date.Kind);
        public static DateTime RemoveSeconds(DateTime date) => TrimSeconds(date);
        public static DateTime RoundToUpperCompliteHour() { var now = DateTime.Now; var h = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0); return h < now ? h.AddHours(1) : h; }
        public static DateTime GetFirstDayOfMonth(DateTime date) => new DateTime(date.Year, date.Month, 1);
        public static DateTime GetLastDayOfMonth(DateTime date) => GetFirstDayOfMonth(date).AddMonths(1).AddDays(-1);
        // Whole days between two moments: 1.5 days is 1.
        public static int GetWholeDaysBeetwenDates(DateTime from, DateTime to) => (int)Math.Floor((to - from).TotalDays);
        // Calendar days between two dates.
        public static int GetStrictDaysBeetwenDates(DateTime from, DateTime to) => (to.Date - from.Date).Days;
        public static double GetRoundedCountDaysBetweenDates(DateTime from, DateTime to) => Math.Round((to - from).TotalDays, 0, MidpointRounding.AwayFromZero);
        // Hours beyond the whole days between two moments, a started hour counting as a whole one.
        public static int GetUpperCountHours(DateTime from, DateTime to) => (int)Math.Ceiling((to - from).TotalHours - GetWholeDaysBeetwenDates(from, to) * 24.0);
        public static double HoursPartOfDay(int hours) => hours / 24.0;
    }

    public static class ColorUtils
    {
        public static string ConvertColorToHex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        public static Color ConvertToColor(object value, Color defaultColor)
        {
            var s = value?.ToString();
            if (string.IsNullOrEmpty(s)) return defaultColor;
            if (long.TryParse(s, out var argb)) return Color.FromArgb(unchecked((int)(argb | 0xFF000000)));
            try { return ColorTranslator.FromHtml(s); } catch { return defaultColor; }
        }
    }
}

namespace XL.Base.Common.Utils.Json
{
    public static class JsonExtensions
    {
        public static string Serialize(this object value, Newtonsoft.Json.JsonSerializerSettings settings) => Newtonsoft.Json.JsonConvert.SerializeObject(value, settings);
        public static T Deserialize<T>(this string json, Newtonsoft.Json.JsonSerializerSettings settings) => string.IsNullOrEmpty(json) ? default : Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json, settings);
        public static T Deserialize<T>(this string json) => string.IsNullOrEmpty(json) ? default : Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json, XL.Base.Config.JsonDateFormatSettings);
        public static T Deserialize<T>(this string json, T defaultValue) where T : struct { try { return string.IsNullOrEmpty(json) ? defaultValue : Deserialize<T>(json); } catch (Newtonsoft.Json.JsonException) { return defaultValue; } }
        public static string Serialize(this object value) => Newtonsoft.Json.JsonConvert.SerializeObject(value, XL.Base.Config.JsonDateFormatSettings);
    }
}

namespace XL.Base.Common.Utils.String
{
    public static class StringExtensions
    {
        public static string ToBothLikeString(this string value) => "%" + (value ?? "").Trim() + "%";
    }
}

namespace XL.Base.Common.Utils.Enumerable
{
    public static class EnumerableExtensions
    {
        public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) => key != null && dictionary.TryGetValue(key, out var v) ? v : default;
        public static IEnumerable<T> NotNull<T>(this IEnumerable<T> values) where T : class => (values ?? System.Linq.Enumerable.Empty<T>()).Where(v => v != null);
        public static IEnumerable<T?> NotNull<T>(this IEnumerable<T?> values) where T : struct => (values ?? System.Linq.Enumerable.Empty<T?>()).Where(v => v.HasValue);
    }
}

namespace XL.Base.Common.Utils
{
    public static class FieldGroupsExtensions
    {
        public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) => key != null && dictionary.TryGetValue(key, out var v) ? v : default;
        public static object GetValueByFieldCode(this IEnumerable<BD.Fields.FieldGroup> groups, string code, bool complex)
        { var f = (groups ?? System.Linq.Enumerable.Empty<BD.Fields.FieldGroup>()).SelectMany(g => g.Fields).FirstOrDefault(x => x.Code == code); return complex ? f?.GetCompexObject(true) : f?.Value; }
    }
}
