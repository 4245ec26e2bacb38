/*
 * Boolean switches for which sections an act form displays and whether it sets a repair state.
 */
namespace MELVANOR.Common.ModulesConfig
{
    public class ActVisibleConfig
    {
        public bool ShowFuelCount { get; set; }
        public bool ShowBodyStatus { get; set; }
        public bool ShowSalonStatus { get; set; }
        public bool ShowTrunkStatus { get; set; }

        public bool ShowNewDamages { get; set; }

        public bool SetRepairState { get; set; }
        public bool ShowAutoSchema { get; set; }
    }
}
