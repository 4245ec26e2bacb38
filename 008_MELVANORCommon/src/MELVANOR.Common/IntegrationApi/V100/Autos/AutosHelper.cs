/*
 * Turns an XPAuto into a small LinkedAutoDTO that holds its id, its list of TO events, its
 * scheduled-repair flag and its state.
 */
using System.Collections.Generic;
using XL.Base.Dictionaries;
using MELVANOR.Common.Auto;

namespace MELVANOR.Common.IntegrationApi.V100.Autos
{
	public static class AutosHelper
	{
		public static LinkedAutoDTO ToLinkedAutoDto(this XPAuto instance)
		{
			return new LinkedAutoDTO
			{
				AutoId = instance.ItemID,
				AutoTOEvents = instance.AutoTOEvents,
				IsScheduledRepair = instance.IsScheduledRepair,
				AutoState = instance.AutoState,
			};
		}
	}

	public class LinkedAutoDTO
	{
		/// <summary>
		/// Stays at -1 unless it is set from an XPAuto's ItemID.
		/// </summary>
		public long AutoId { get; set; } = -1;

		public List<SimpleEvent> AutoTOEvents { get; set; }

		public bool IsScheduledRepair { get; set; }

		public AutoStates AutoState { get; set; }
	}
}
