/*
 * One-time data migrations that bring business tasks, and the vehicles and dictionary entries tied
 * to them, in line with current rules. Each public method runs its whole body through
 * TransactionHelper.InTransaction and passes on the optional caller transaction. Every factory
 * call and raw SqlCommand inside uses that same transaction t, so one method's reads see its own
 * earlier writes. Some steps go through factories (re-saving tasks, updating vehicles). Others
 * send raw SQL against the Items_/Groups_ tables, using CoreValues.GetPropertyId to find property
 * column numbers.
 */
using System.Data;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using Atis.Aquilon2.Core;
using XL.Base.Common.Transactions;
using XL.Base.Common.Utils.Extensions;
using XL.Base.Common.CoreLink;
using XL.Base.BusinessTasks;
using XL.Base.Auto;
using XL.Base.Common.BaseObjects;
using XL.Base.Dogovors;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts.Base;

namespace MELVANOR.Common.DbMigrations.BusinessTasks
{
	/// <summary>
	/// Has no fields: each static method is a separate step whose only input is the optional
	/// transaction.
	/// </summary>
	public class Actual
	{
		public static void UpdateAllBusinessTasks(IDbTransaction transaction = null)
		{
			TransactionHelper.InTransaction(t =>
			{
				var businessTasksFactory = new BusinessTaskItemsFactory();
				// Loads every business task and re-saves each through
				// ModifyOrAddTaskWithLinkedObject, so the linked-object side is rewritten for all
				// tasks, not a filtered subset.
				var tasks = businessTasksFactory.GetAll(t);
				foreach (var task in tasks)
				{
					businessTasksFactory.ModifyOrAddTaskWithLinkedObject(task, t);
				}
			}, transaction);
		}

		public static void UpdateAutoBusinessTasks(IDbTransaction transaction = null)
		{
			TransactionHelper.InTransaction(t =>
			{
				var businessTasksFactory = new BusinessTaskItemsFactory();
				var autoFactory = new VehicleItemsFactory();
				var filter = autoFactory.CreateNewFilter();
				// Both conditions must hold: AutoState equal to 20 and BusinessTasksInfo equal to
				// an empty string.
				filter.Condition("AutoState", SearchSign.Equal, 20L);
				filter.Condition("BusinessTasksInfo", SearchSign.Equal, "");
				var autos = autoFactory.GetByFilter(filter, t);
				foreach (var auto in autos)
				{
					var haveOldTaskInfo = false;
					// Works on a copy of the list so entries can be removed while the loop below
					// still walks the vehicle's own TasksInfo.
					var tasksInfo = auto.TasksInfo.ToList();
					foreach (var taskInfo in auto.TasksInfo)
					{
						var task = businessTasksFactory.GetById(taskInfo.BusinessTaskId, t);
						// An entry is dropped when its task no longer exists, belongs to another
						// vehicle (SecondaryObjectCode differs from ItemID), or is Completed or
						// Doing.
						if (task == null || task.SecondaryObjectCode != auto.ItemID || 
						    task.Status == BusinessTaskStatuses.Completed || 
						    task.Status == BusinessTaskStatuses.Doing)
						{
							tasksInfo.Remove(taskInfo);
							haveOldTaskInfo = true;
						}
					}

					// The vehicle is saved only if at least one entry was removed, so unchanged
					// vehicles get no write.
					if (haveOldTaskInfo)
					{
						auto.TasksInfo = tasksInfo;
						var result = auto.Update(t);
						// A failed Update throws, so the vehicles after this one in the loop are
						// not processed.
						if (!result)
							throw new System.Exception("FAIL");
					}
				}
			}, transaction);
		}

		public static void UpdateAutoMovingBusinessTasks(IDbTransaction transaction = null)
		{
			TransactionHelper.InTransaction(t =>
			{
				// Builds one batch of four UPDATEs that rename two titles in the Items_17 rows of
				// two dictionary groups, 'авто' wording becoming 'ТС'.
				var updateDictValue = "update i set i.Title_1 = 'Доставка ТС' " +
				                      "from Items_17 i " +
				                      "inner join [Groups_17] g ON g.Id = i.GroupId " +
				                      "where g.Property_1_2 = 'user_dicts_tasks_on_the_auto' " +
				                      "and i.Title_1 = 'Доставка авто';";
				updateDictValue += "update i set i.Title_1 = 'Забор ТС' " +
				                   "from Items_17 i " +
				                   "inner join [Groups_17] g ON g.Id = i.GroupId " +
				                   "where g.Property_1_2 = 'user_dicts_tasks_on_the_auto' " +
				                   "and i.Title_1 = 'Забор авто';";
				updateDictValue += "update i set i.Title_1 = 'Доставка ТС' " +
				                   "from Items_17 i " +
				                   "inner join [Groups_17] g ON g.Id = i.GroupId " +
				                   "where g.Property_1_2 = 'user_dicts_tasks_on_the_contract' " +
				                   "and i.Title_1 = 'Доставка авто';";
				updateDictValue += "update i set i.Title_1 = 'Забор ТС' " +
				                   "from Items_17 i " +
				                   "inner join [Groups_17] g ON g.Id = i.GroupId " +
				                   "where g.Property_1_2 = 'user_dicts_tasks_on_the_contract' " +
				                   "and i.Title_1 = 'Забор авто';";
				using (var cmd = new SqlCommand(updateDictValue, (SqlConnection)t.Connection, (SqlTransaction)t))
					cmd.ExecuteNonQuery();

				// The state column name is derived from the property id: if GetPropertyId returns
				// 7, the column is Property_1_7.
				var autoStatePropertyId = CoreValues.GetPropertyId(12, "AutoState");
				updateDictValue += $"update Items_12 set Property_1_{autoStatePropertyId} = 20 where Property_1_{autoStatePropertyId} = 5";
				using (var cmd = new SqlCommand(updateDictValue, (SqlConnection)t.Connection, (SqlTransaction)t))
					cmd.ExecuteNonQuery();

				var businessTasksFactory = new BusinessTaskItemsFactory();
				var filter = businessTasksFactory.NewFilter;
				var filterQuery = new StringBuilder();
				// AppendFilter writes a NotEqual condition on PrimaryDictValueString against an
				// empty value into filterQuery. The next line adds that text to the filter's
				// AdditionalFilter.
				BusinessTaskItemsFactory.AppendFilter(filter, filterQuery, "", null, XL.Base.Common.OldTasks.Conditions.NotEqual, "PrimaryDictValueString", "PrimaryDictValueString");
				filter.AdditionalFilter += filterQuery.ToString();
				var tasks = businessTasksFactory.GetByFilter(filter, t);
				foreach (var task in tasks)
				{
					// Copies the code and title of the task's primary dictionary value into the
					// task type fields, changing 'авто' to 'ТС' in the title. With no dictionary
					// value, both fields become null.
					task.TaskTypeCode = task.PrimaryDictValue?.Code;
					task.TaskTypeName = task.PrimaryDictValue?.Title.Replace("авто", "ТС");
					businessTasksFactory.Modify(task, t);
				}
			}, transaction);
		}

		public static void UpdateStateAutoBusinessTask(IDbTransaction transaction = null)
		{
			TransactionHelper.InTransaction(t =>
			{
				var businessTasksFactory = new BusinessTaskItemsFactory();
				var autoFactory = new VehicleItemsFactory();
				var filter = autoFactory.CreateNewFilter();
				//истекшая аренда
				filter = filter.Condition("AutoState", SearchSign.Equal, 20L);
				filter = filter.Condition("BusinessTasksInfo", SearchSign.Equal, "");
				// For each matching vehicle, every task listed in its TasksInfo is fetched by id
				// and re-saved with its linked object.
				var autos = autoFactory.GetByFilter(filter, t);
				foreach (var auto in autos)
				{
					foreach (var taskInfo in auto.TasksInfo)
					{
						var task = businessTasksFactory.GetById(taskInfo.BusinessTaskId, t);
						businessTasksFactory.ModifyOrAddTaskWithLinkedObject(task, t);
					}
				}
			}, transaction);
		}

		public static void RemoveAutoMovingBusinessTasks(IDbTransaction transaction = null)
		{
			TransactionHelper.InTransaction(t =>
			{
				var businessTasksFactory = new BusinessTaskItemsFactory();
				var taskFilter = businessTasksFactory.NewFilter;
				var taskFilterQuery = new StringBuilder();
				// Selects the tasks whose PrimaryDictValueString equals 'auto_moving'.
				BusinessTaskItemsFactory.AppendFilter(taskFilter, taskFilterQuery, "auto_moving", null, XL.Base.Common.OldTasks.Conditions.Equal, "PrimaryDictValueString", "PrimaryDictValueString");
				taskFilter.AdditionalFilter += taskFilterQuery.ToString();
				foreach (var task in businessTasksFactory.GetByFilter(taskFilter, t))
				{
					// The vehicle named by PrimaryObjectCode gets its state recalculated before
					// its task is deleted.
					XPAutoFactory.UpdateAutoState(new VehicleItemsFactory().GetById(task.PrimaryObjectCode, t), t);
					businessTasksFactory.Delete(task, t);
				}

				// Once the tasks are gone, the 'auto_moving' value is removed from the vehicle
				// task dictionary, if it is there.
				var changeStateDictValue = XL.Base.Dictionaries.Config.GetTaskDictOnTheObjectCode(BaseObjectTypes.Auto);
				changeStateDictValue.DeleteValueIfExist("auto_moving");
			}, transaction);
		}
	}
}
