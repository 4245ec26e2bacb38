/*
 * Keeps a vehicle's maintenance schedule as a list of actions plus a period in kilometres, and
 * stores it as JSON. AddOrUpdate and Remove match actions by Id and then call ResortActions, which
 * reorders the list and flags skipped actions. NextMaintranceMilleage depends on that order.
 * CurrentMilleage is not serialized, so after Deserialize it stays 0 until SetCurrentMilleageState
 * is called.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;


namespace MELVANOR.Common.Auto
{
    public class MaintenancePlan
    {
        /// <summary>
        /// Регламент обслуживания
        /// </summary>
        public List<Auto.MaintenanceAction> Actions { get; set; } = new List<MaintenanceAction>();
        /// <summary>
        /// Регламент ТО в километрах
        /// </summary>
        public long MaintrancePeriod { get; set; } = 7500;


        public MaintenancePlan()
        {
        }

        [JsonIgnore]
        public long CurrentMilleage { get; private set; }

        /// <summary>
        /// Passes the mileage to each action in the current list, so actions added afterwards do
        /// not receive it.
        /// </summary>
        public void SetCurrentMilleageState(long currentMilleage)
        {
            CurrentMilleage = currentMilleage;
            foreach (var action in Actions)
            {
                action.SetCurrentMilleageState(currentMilleage);
            }
        }

        [JsonIgnore]
        public long NextMaintranceMilleage
        {
            // Example with period 7500: the last actual action is at 15200, giving 22700. The
            // first unfinished, unskipped action is planned at 22500, and 22700 >= 22500, so the
            // result is 22500. With no actual action, the first unfinished plan wins outright, and
            // an empty or null list gives just the period.
            get
            {
                //Регламент действий заполнен
                var result = 0L;
                if (Actions != null && Actions.Count > 0)
                {
                    //Первое незавершённое и не пропущенное ТО
                    var firstNotActual = Actions.FirstOrDefault(x => !x.IsActual && !x.IsSkipped);
                    //Последнее актуальное ТО
                    var lastActual = Actions.LastOrDefault(x => x.IsActual);
                    if (lastActual != null)
                    {
                        result = lastActual.ActualMilleage + MaintrancePeriod;
                    }
                    else
                    {
                        result = MaintrancePeriod;
                    }
                    //Если следующая расчётная ТО больше первого незавершённого или последнего актуального нет
                    if (firstNotActual != null && (result >= firstNotActual.PlannedMilleage || lastActual == null))
                    {
                        result = firstNotActual.PlannedMilleage;
                    }
                }
                else
                {
                    result = MaintrancePeriod;
                }
                return result;
            }
        }

        public void AddOrUpdate(Auto.MaintenanceAction action, long currentMaintrancePeriod)
        {
            // The period is replaced even when action is null.
            MaintrancePeriod = currentMaintrancePeriod;
            if (action != null)
            {
                // Replacing by Id keeps a single entry per Id. The new action is appended and then
                // moved into place by ResortActions.
                var existsAction = Actions.FirstOrDefault(x => x.Id == action.Id);
                if (existsAction != null)
                {
                    Actions.Remove(existsAction);
                }
                Actions.Add(action);
                ResortActions();
            }
        }

        public void Remove(Auto.MaintenanceAction action)
        {
            if (action != null)
            {
                var existsAction = Actions.FirstOrDefault(x => x.Id == action.Id);
                if (existsAction != null)
                {
                    Actions.Remove(existsAction);
                    ResortActions();
                }
            }
        }


        /// <summary>
        /// Ресортировать действия сначала по дате, потом по планируемому пробегу в конце списка(для нового ТО без даты)
        /// </summary>
        public void ResortActions()
        {
            // Dated actions come first in date order, then undated ones by planned mileage.
            // Undated means a date equal to MinSystemDate, and these are new actions added at the
            // end of the list.
            var withDate = Actions.Where(x => x.MaintenanceDate > A2.Libs.DateTime2.MinSystemDate).OrderBy(x => x.MaintenanceDate).ToList();
            var withOutDate = Actions.Where(x => x.MaintenanceDate == A2.Libs.DateTime2.MinSystemDate).OrderBy(x => x.PlannedMilleage).ToList();

            withDate.AddRange(withOutDate);
            Actions = withDate;

            for (int i = 0; i < Actions.Count; i++)
            {
                // Only an unfinished action directly before a completed one is flagged. IsSkipped
                // is never cleared here, so the flag stays through later resorts.
                if (!Actions[i].IsActual && i < Actions.Count - 1 && Actions[i + 1].IsActual)
                {
                    //Актуальный стоит за ним, считаем, что он пропущен
                    Actions[i].IsSkipped = true;
                }
            }
        }

        [JsonIgnore]
        public string Json
        {
            get
            {
                // Deserialize uses the same settings, so dates are written and read in one format.
                return JsonConvert.SerializeObject(this, XL.Base.Config.JsonDateFormatSettings);
            }
        }

        public static MaintenancePlan Deserialize(string val)
        {
            // A null or empty string yields a new plan with an empty list and a period of 7500.
            if (!string.IsNullOrEmpty(val))
            {
                return JsonConvert.DeserializeObject(val, typeof(MaintenancePlan), XL.Base.Config.JsonDateFormatSettings) as MaintenancePlan;
            }
            else
            {
                return new MaintenancePlan();
            }
        }
    }
}
