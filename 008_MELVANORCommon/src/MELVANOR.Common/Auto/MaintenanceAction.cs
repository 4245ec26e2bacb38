/*
 * Describes one planned maintenance job on a vehicle: planned and actual work, mileage, worker and
 * date, serialized with Newtonsoft.Json. Create gives a new action a GUID Id. MilleageState is not
 * serialized and keeps its default until SetCurrentMilleageState is called with the vehicle's
 * current mileage, so that call must come before the state is read.
 */
using System;
using A2.Libs;
using Newtonsoft.Json;
using XL.Base;

namespace MELVANOR.Common.Auto
{
	public class MaintenanceAction
	{
		public string Id { get; set; } = "";

		public string PlannedWork { get; set; } = "";

		public string WorkerName { get; set; } = "";

		public string ActualWork { get; set; } = "";

		public DateTime MaintenanceDate { get; set; } = DateTime2.MinSystemDate;

		public static MaintenanceAction Create()
		{
			return new MaintenanceAction() { Id = Guid.NewGuid().ToString() };
		}

		[JsonIgnore]
		public bool IsOverdue
		{
			get
			{
				if (IsActual && ActualMilleage > PlannedMilleage)
				{
					return true;
				}
				return false;
			}
		}

		[JsonIgnore]
		public MaintranceCurrentMilleageStates MilleageState { get; private set; }

		/// <summary>
		/// A completed action gets None. Otherwise, mileage at or past the plan is Overdue, within
		/// 1000 of it is Near, and anything further is Far. For example, planned 60000 and current
		/// 59200 leaves 800, which gives Near; current 58500 gives Far.
		/// </summary>
		public void SetCurrentMilleageState(long currentMilleage)
		{
			if (IsActual)
			{
				MilleageState = MaintranceCurrentMilleageStates.None;
				return;
			}

			if (currentMilleage >= PlannedMilleage)
			{
				MilleageState = MaintranceCurrentMilleageStates.Overdue;
				return;
			}

			if ((PlannedMilleage - currentMilleage) <= 1000)
				MilleageState = MaintranceCurrentMilleageStates.Near;
			else
				MilleageState = MaintranceCurrentMilleageStates.Far;
		}

		public long PlannedMilleage { get; set; }

		public long ActualMilleage { get; set; }

		public bool IsActual { get; set; }

		public bool IsSkipped { get; set; }

		[JsonIgnore]
		public string Json
		{
			get
			{
				return JsonConvert.SerializeObject(this, XL.Base.Config.JsonDateFormatSettings);
			}
		}

		/// <summary>
		/// The copy is built from the argument, not from this instance. Id, IsActual and IsSkipped
		/// keep their defaults.
		/// </summary>
		public MaintenanceAction Clone(MaintenanceAction current)
		{
			return new MaintenanceAction()
			{
				PlannedMilleage = current.PlannedMilleage,
				PlannedWork = current.PlannedWork,
				WorkerName = current.WorkerName,
				ActualMilleage = current.ActualMilleage,
				ActualWork = current.ActualWork,
				MaintenanceDate = current.MaintenanceDate
			};
		}
	}
}
