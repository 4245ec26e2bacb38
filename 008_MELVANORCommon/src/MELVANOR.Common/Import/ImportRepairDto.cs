/*
 * Describes one imported repair row for a car: sum, begin and end dates, recommendation, note,
 * mileage, defects and work done, plus the auto's external code and an XPAuto field.
 */
using System;
using A2.Libs;
using MELVANOR.Common.Auto;

namespace MELVANOR.Common.Import
{
    public class ImportRepairDto : BaseImportDto
    {
        #region Ремонт

        public double Sum { get; set; } = 0;

        /// <summary>
        /// Both repair dates start at DateTime2.MinSystemDate, the same default the other import
        /// records use for unset dates.
        /// </summary>
        public DateTime RepairDateBegin { get; set; } = DateTime2.MinSystemDate;
        
        public DateTime RepairDateEnd { get; set; } = DateTime2.MinSystemDate;

        public string Recomendation { get; set; } = "";

        public string Annotation { get; set; } = "";

        public long Milleage { get; set; } = 0;

        public string Defects { get; set; } = "";

        public string RepairJob { get; set; } = "";

        #endregion

        #region Авто

        public string AutoExternalCode { get; set; } = "";

        public XPAuto Auto { get; set; }

        #endregion
    }
}
