/*
 * Declares a plain data holder for a rental day entry and an extension method that maps a
 * vehicle's state to a display color.
 */
using System;
using System.Drawing;
using A2.Libs;
using BD.KORM;
using BD.Fields;
using MELVANOR.Common;
using MELVANOR.Common.Auto;

using XL.Validator;
using BD.KORM.XLQuery;
using BD.KORM.Wheres._Extensions;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Cache.Auto;
using XL.Base.Dictionaries;

namespace MELVANOR.Common.Auto
{
    public class RentPartDayInfo
    {
        public string Title { get; set; }
        public DateTime Time { get; set; }
        public long ContractId { get; set; }
        /// <summary>
        /// Nullable, so an entry can carry no contract type at all.
        /// </summary>
        public XPContractBaseTypes? ContractType { get; set; }
        public long FilialId { get; set; }
        /// <summary>
        /// Starts at DateTime2.MinSystemDate instead of default(DateTime), so an unset end time
        /// reads as that system minimum.
        /// </summary>
        public DateTime RentTimeTo { get; set; } = DateTime2.MinSystemDate;
        public SimpleEvent ExpectedAction { get; set; }
    }

    public static class Utils
    {

        /// <summary>
        /// Defective and Repairs share pink, and any state not listed falls back to
        /// SystemColors.Window.
        /// </summary>
        public static Color GetAutoStatesColor(this XPAuto auto)
        {
            switch (auto.AutoState)
            {
                case AutoStates.Moving: return Color.Aqua;
                case AutoStates.City: return Color.FromArgb(172, 218, 230);
                case AutoStates.Defective: return Color.Pink;
                case AutoStates.Repairs: return Color.Pink;
                case AutoStates.Client: return Color.Aquamarine;
                case AutoStates.Archive: return Color.Yellow;
                default: return SystemColors.Window;
            }
        }
    }
}
