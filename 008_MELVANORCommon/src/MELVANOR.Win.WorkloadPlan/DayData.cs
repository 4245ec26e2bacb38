/*
 * Pairs a date with a load percentage; both start at their defaults.
 */
using System;

namespace MELVANOR.Win.WorkloadPlan {
    public class DayData {
        public DateTime Date { get; set; }
        public double LoadPercent { get; set; }

        public DayData() {

        }
    }
}
