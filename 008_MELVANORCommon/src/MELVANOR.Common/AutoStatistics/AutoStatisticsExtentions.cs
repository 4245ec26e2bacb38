/*
 * Maps each statistics grouping type to a Russian display label and to the SQL expression that
 * GetStatisticsResults selects, groups and orders by. Grouping by date can round the Date column
 * to a period through the dbo.f_TimeRound database function.
 */
using XL.Base.Metrics.Periods;

namespace MELVANOR.Common.AutoStatistics {
    public static class AutoStatisticExtentions {
        /// <summary>
        /// Labels for report headers; None and any unlisted value give an empty string.
        /// </summary>
        public static string ToBaseViewRepresentation(this AutoStatisticGroupingType groupType) {
            switch (groupType) {
                case AutoStatisticGroupingType.Auto:
                    return "Автомобиль";
                case AutoStatisticGroupingType.AutoClass:
                    return "Класс автомобиля";
                case AutoStatisticGroupingType.Brand:
                    return "Марка автомобиля";
                case AutoStatisticGroupingType.Date:
                    return "Время";
                case AutoStatisticGroupingType.AutoModel:
                    return "Модель ТС";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns the column name for vehicle, class, brand and model grouping. For Date it
        /// returns either the raw column or a rounded expression; unknown values give an empty
        /// string.
        /// </summary>
        public static string ToColumnName(this AutoStatisticGroupingType groupType, TimeSpanPeriodType? periodType) {
            switch (groupType) {
                case AutoStatisticGroupingType.Auto:
                    return AutoStatistics.AutoIdFieldName;
                case AutoStatisticGroupingType.AutoClass:
                    return AutoStatistics.AutoClassCodeFieldName;
                case AutoStatisticGroupingType.Brand:
                    return AutoStatistics.AutoBrandFieldName;
                case AutoStatisticGroupingType.Date:
                    if (periodType != null) {
                        var periodInfo = periodType.Value.ToSqlRoundTypes();

                        // ToSqlRoundTypes supplies the rounding arguments: Item1 is an enum
                        // written as its integer value and Item2 is written as is, ahead of the
                        // Date column.
                        return $"dbo.f_TimeRound({ (int) periodInfo.Item1},{periodInfo.Item2},{AutoStatistics.DateFieldName})";
                    }
                    return AutoStatistics.DateFieldName;
                case AutoStatisticGroupingType.AutoModel:
                    return AutoStatistics.AutoModelCodeFieldName;
                case AutoStatisticGroupingType.None:
                    // A quoted SQL string literal rather than a column, so the single ungrouped
                    // result row gets this text as its Title.
                    return "\'ИТОГО\'";
                default:
                    return "";
            }
        }
    }
}
