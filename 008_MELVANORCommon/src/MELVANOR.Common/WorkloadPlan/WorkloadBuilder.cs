/*
 * Builds per-vehicle, per-day timeline panels for a workload chart, and selects which vehicles
 * that chart shows. BuildDays loads usage intervals for every given vehicle in one batched call.
 * For each vehicle and day it walks the 24 hours, merging consecutive hours that have the same
 * leading contract and the same overlapping-contract list into one panel sized in pixels by
 * HourWidth. It also sums daily load hours across all vehicles. CreatePanel fills each panel's
 * color and contract fields. GetAutos narrows the vehicle list step by step: a repository filter,
 * free-interval and reservation checks, creation and archive dates, configured flag templates, and
 * an optional SQL query for matching active contracts.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using Atis.Aquilon2.Core;
using XL.Base;
using XL.Base.Auto;
using XL.Base.BusinessTasks;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Messages;
using XL.Base.Common.Transactions;
using XL.Base.Dictionaries;
using XL.Base.Dogovors;
using XL.Base.Utils;
using MELVANOR.Common;
using MELVANOR.Common.Auto;
using MELVANOR.Common.AutoStatistics;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;

namespace MELVANOR.Common.WorkloadPlan
{
    public class WorkloadBuilder
    {
        public WorkloadBuilder() { }
        
        public void BuildData() {}

        /// <summary>
        /// Returns one list per vehicle, in the order of Autos, each with DateInterval day entries.
        /// The out list loadHours has DateInterval slots, and each slot is the sum over all
        /// vehicles for that day.
        /// </summary>
        public List<List<AutoDayData>> BuildDays(List<XPAuto> Autos, DateTime StartDate, int DateInterval, int HourWidth, out List<double> loadHours)
        {
            var result = new List<List<AutoDayData>>();
            loadHours = new List<double>();
            for (var i = 0; i < DateInterval; i++) { loadHours.Add(0); }
            // One lookup for all vehicles, covering StartDate up to DateInterval days later. With
            // no vehicles the lookup is skipped and the foreach below does not run.
            var autoIntervals = Autos.Count > 0 ? XPAutoFactory.GetUsingIntervalsByAllAuto(Autos.Select(auto => auto.ItemID), StartDate, StartDate.AddDays(DateInterval)) : null;
            
            foreach (var auto in Autos)
            {
                // A vehicle with no intervals gets an empty list, so each of its days becomes one
                // blank panel.
                var intervals = autoIntervals.ContainsKey(auto.ItemID) ? autoIntervals[auto.ItemID] : new List<AutoUsingInterval>();
                var autoPanels = new List<AutoDayData>();

                for (var i = 0; i < DateInterval; i++)
                {
                	var currentStartDt = StartDate.AddDays(i);
            		var currentEndDate = StartDate.AddDays(i + 1);
            		// Keeps intervals that begin before the next midnight and end at or after this
            		// midnight, so an interval ending exactly at midnight also counts for the day
            		// it ends on.
            		var currentIntervals = intervals.Where(item => item.TimeBegin < currentEndDate && item.TimeEnd >= currentStartDt).ToList();
            		// Load counts only Regular contracts whose state lies in the enum range
            		// TransferToClient through Closed.
            		var loadHour = WorkLoadCalculator.GetLoadHours(currentIntervals.Where(item => item.ContractType == XPContractBaseTypes.Regular && item.ContractCustomState >= XPContractStates.TransferToClient && item.ContractCustomState <= XPContractStates.Closed).ToList(), currentStartDt, currentEndDate);
	                loadHours[i] += loadHour;
	                if (i == 0)
	                    System.Console.WriteLine(loadHour+";"+auto.ItemID);
	                
                    var panelCollection = new List<AutoDayPanelInfo>();
                    // With nothing booked, the day is one blank panel at x 2, y 5, spanning 24
                    // hours; for example, HourWidth 20 gives a width of 480.
                    if (currentIntervals.Count == 0)
                    {
                        var panel = CreatePanel(null, HourWidth);
                        panel.Location = new Point(2, 5);
                        panel.Width = 24 * HourWidth;
                        panelCollection.Add(panel);               
                    }
                    else
                    {
                    	var currentTime = StartDate.AddDays(i);
                        var lastIds = new List<long>();
                        AutoUsingInterval lastInterval = null;
                        AutoDayPanelInfo currentPanel = null;
                        var lastCollection = new List<AutoUsingInterval>();
                        
                        // Hourly sweep: a panel boundary falls at hour j whenever the leading
                        // interval or the id list changes from the previous hour.
                        for (int j = 0; j < 24; j++)
                        {
                        	// An interval belongs to hour j if it begins before the hour ends and
                        	// its end minus one minute is at or after the hour start, so one
                        	// ending exactly on the hour is not counted in the next hour. Sorting
                        	// by start and then type makes the earliest interval the leader.
                        	var orderedIntervals = currentIntervals.Where(item => item.TimeBegin < currentTime.AddHours(j + 1) && item.TimeEnd.AddMinutes(-1) >= currentTime.AddHours(j)).OrderBy(item => item.TimeBegin).ThenBy(c => c.ContractType).ToList();
                        	var currentIds = new List<long>();
                        	var interval = orderedIntervals.FirstOrDefault();
                        	
                        	if (interval != null)
                        	{
                        		// The leader's id comes first; the others are intervals starting
                        		// before the leader ends, excluding Delivery contracts.
                        		currentIds.Add(interval.ContractId);
                        		var intervalsList = orderedIntervals.ToList();
                        		intervalsList.Remove(interval);
                        		if (intervalsList.Count > 0)
                        			currentIds.AddRange(intervalsList.Where(x => x.TimeBegin < interval.TimeEnd && x.ContractType != XPContractBaseTypes.Delivery).Select(y => y.ContractId));
                       		}

                        	// Compares interval references and the id sequence in order. At hour 0
                        	// with no bookings, both sides are null and empty, so control falls to
                        	// the branches below.
                        	if (lastInterval != interval || !lastIds.SequenceEqual(currentIds))
                            {   	
                                if (currentPanel != null)
                                {
                                	// Before closing the previous panel, attaches its auto_return
                                	// tasks for intervals that ended by the start of hour j, and
                                	// flags an overdue finish when a TransferToClient interval
                                	// ended before now and by this hour.
                                	foreach (var item in lastCollection.Where(x => x.TasksInfo?.FirstOrDefault(t => t.TaskItemCode == "auto_return") != null).Where(x => x.TimeEnd <= currentTime.AddHours(j)))
                                		currentPanel?.Tasks.Add(item.TasksInfo.FirstOrDefault(t => t.TaskItemCode == "auto_return"));
                                	if (currentPanel != null)
                                		currentPanel.IsOverdueFinish = lastCollection.FirstOrDefault(x => x.ContractCustomState == XPContractStates.TransferToClient && x.TimeEnd < DateTime.Now && x.TimeEnd <= currentTime.AddHours(j)) != null;
                                    panelCollection.Add(currentPanel);
                                }

                                // Copies are kept so the next hour's comparisons use this hour's
                                // state.
                                lastCollection = orderedIntervals.ToList();
                                lastIds = currentIds.ToList();
                                lastInterval = interval;
                                currentPanel = CreatePanel(lastInterval, HourWidth);
                               	// The conflict list holds the other contracts in the slot, without
                               	// the leading one.
                               	currentPanel.ConflictedContractIds = lastIds.ToList();
                               	if (lastInterval != null)
                               		currentPanel.ConflictedContractIds.Remove(lastInterval.ContractId);
                               	// Looks at the last panel of this vehicle's previous day. If that
                               	// panel held a contract, k is 0; otherwise k is 1, widening the
                               	// delivery window back one hour. For example, at j = 0 after a
                               	// blank evening, deliveries starting from 23:00 of the previous
                               	// day are attached here.
                               	var lastOrDefault = autoPanels.LastOrDefault();
                               	AutoDayPanelInfo lastOrDefault1;
                               	if (lastOrDefault == null)
                               		lastOrDefault1 = null;
                               	else
                               	    lastOrDefault1 = lastOrDefault.Panels.LastOrDefault();
                               	
                               	var k = lastOrDefault1 != null && lastOrDefault1.ContractId > 0 ? 0 : 1;
                                
                                foreach (var item in lastCollection.Where(x => x.TasksInfo?.FirstOrDefault(t => t.TaskItemCode == "auto_delivery") != null).Where(x => x.TimeBegin >= currentTime.AddHours(j - k)))      
                                	currentPanel.Tasks.Add(item.TasksInfo.FirstOrDefault(t => t.TaskItemCode == "auto_delivery"));
                                
                                // Overdue start: a ReadyToClient interval that began before now
                                // and inside the same window used for deliveries.
                                currentPanel.IsOverdueStart = lastCollection.FirstOrDefault(x => x.ContractCustomState == XPContractStates.ReadyToClient && x.TimeBegin < DateTime.Now && x.TimeBegin >= currentTime.AddHours(j - k)) != null;
                                // x position is 2 + j × HourWidth; for example, j = 5 with
                                // HourWidth 20 gives 102.
                                currentPanel.Location = new Point(2 + j * HourWidth, 5);
                            }
                            else if (currentPanel != null)
                                currentPanel.Width += HourWidth;
                            else
                            {                      
                                // Reached only while no panel is open, which means the leading
                                // empty hours of a day that has bookings later.
                                currentPanel = CreatePanel(null, HourWidth);
                                currentPanel.Location = new Point(2 + j * HourWidth, 5);
                            }
                        }
                        
                       	// After hour 23 the open panel is closed with the same return and overdue
                       	// checks, using the next midnight as the cutoff.
                       	if (currentPanel != null)
                        {
                        	foreach (var item in lastCollection.Where(x => x.TasksInfo?.FirstOrDefault(t => t.TaskItemCode == "auto_return") != null).Where(x => x.TimeEnd <= currentTime.AddHours(24))) 
                                currentPanel?.Tasks.Add(item.TasksInfo.FirstOrDefault(t => t.TaskItemCode == "auto_return"));
                        	if (currentPanel != null)
                        		currentPanel.IsOverdueFinish = lastCollection.FirstOrDefault(x => x.ContractCustomState == XPContractStates.TransferToClient && x.TimeEnd < DateTime.Now && x.TimeEnd <= currentTime.AddHours(24)) != null;
                            panelCollection.Add(currentPanel);
                        }
                    }

                    autoPanels.Add(new AutoDayData
                                   			{
				                                Panels = panelCollection,
				                                Date = StartDate.AddDays(i),
				                                Auto = auto
				                            });
                }
                
                // Flattens all of the vehicle's days so that IsFirst is judged across midnight. A
                // panel is marked when its ContractId differs from the one before it, so a
                // contract running over several days is marked only on its first panel. The very
                // first panel is marked only if it holds a contract.
                var list = new List<AutoDayPanelInfo>();
                foreach (var autoDayData in autoPanels)
                	list.AddRange(autoDayData.Panels);
                
                if (list.Count > 0)
                {
                	var first = list.First();
                	if (first.ContractId > 0)
			                    first.IsFirst = true;
                	for (int i = 1; i < list.Count; i++)
                	{
                		if (first.ContractId != list[i].ContractId)
                			list[i].IsFirst = true;
                		
                		first = list[i];
                	}
                }
                
                result.Add(autoPanels);
            }
            return result;
        }
        
        /// <summary>
        /// Every panel starts one hour wide and 20 high. With a null interval it gets
        /// SystemColors.Control and its contract fields are left at their defaults.
        /// </summary>
        private AutoDayPanelInfo CreatePanel(AutoUsingInterval interval, int HourWidth)
        {         
            var newPanelInfo = new AutoDayPanelInfo();
            newPanelInfo.Width = HourWidth;
            newPanelInfo.Height = 20;
            
            if (interval != null)
            {
                // A handed-over contract with an expected client action takes that action's color
                // code, passing the state color as ConvertToColor's second argument.
                if (interval.ContractCustomState == XPContractStates.TransferToClient && interval.ExpectedClientAction != null)
            	    newPanelInfo.BackColor = ColorUtils.ConvertToColor(interval.ExpectedClientAction.ColorCode, XpContractsHelper.GetStateColor(interval.ContractCustomState, interval.ContractType));
                else 
            	    newPanelInfo.BackColor = XpContractsHelper.GetStateColor(interval.ContractCustomState, interval.ContractType);
            
	            newPanelInfo.ContractState = interval.ContractCustomState;
	            newPanelInfo.Balance = interval.TotalBalanceSumSt;
	            newPanelInfo.ContractType = interval.ContractType;	            
	            newPanelInfo.ContractId = interval.ContractId;
	            newPanelInfo.FilialFromPrefix = interval.ContractFilialFromPrefix;
	            newPanelInfo.FilialToPrefix = interval.ContractFilialToPrefix;
            }
            else
                newPanelInfo.BackColor = SystemColors.Control;
            
            return newPanelInfo;
        }
        
        /// <summary>
        /// Trim means a null txtAutoFilter throws. Each step below narrows the list produced by the
        /// previous one.
        /// </summary>
        public List<XPAuto> GetAutos(List<long> filialIds, string txtAutoFilter, List<AutoStates?> ddlAutoState, List<string> ddlFlags, List<string> ddlAutoClass, bool chbInterval, DateTime dateFrom, DateTime dateTo, bool dtTo, int daysCount, DateTime dateStartFrom, bool chbCurrentContracts, XPContractBaseTypes? ddlContractType,
                                          bool chbClose, bool chbProlong, bool chbDelivery, bool chbReturn, bool chbOverdueStart, bool chbOverdueFinish, bool chbConflict, bool chbNegativeBalance)
        {
            txtAutoFilter = txtAutoFilter.Trim();
            var filter = XPAutoFactory.GetAutoFilter(ClientSession.Instance.PartnerCode, txtAutoFilter, ddlAutoState, ddlFlags, null, null, ddlAutoClass, filialIds);

            var autos = new List<XPAuto>();

            // Interval mode keeps vehicles whose current contract ends before dateFrom and that
            // have no conflicting reservation.
            if (chbInterval)
            {
                autos = new VehicleItemsFactory().GetByFilter(filter, null).OfType<XPAuto>().ToList();
                autos = autos.Where(x => x.CurrentContractToTime < dateFrom).ToList();
                // With dtTo, a reservation conflicts if dateTo or dateFrom falls strictly inside
                // it, or if it lies wholly within the range. Without dtTo, any reservation ending
                // at or after dateFrom excludes the vehicle.
                if (dtTo)
                    autos = autos.Where(x => x.ReservedInfo.FirstOrDefault(r => dateTo < r.ReservTo && dateTo > r.ReservFrom ||
                                                                                dateFrom < r.ReservTo && dateFrom > r.ReservFrom ||
                                                                                r.ReservFrom >= dateFrom && r.ReservTo <= dateTo) == null).ToList();
                else
                    autos = autos.Where(c => c.ReservedInfo.FirstOrDefault(r => r.ReservTo >= dateFrom) == null).ToList();
            }
            else
                autos = new List<XPAuto>(new VehicleItemsFactory().GetByFilter(filter, null).OfType<XPAuto>());

            // Keeps vehicles created no later than daysCount days after dateStartFrom, and drops
            // archived ones whose archive time is before dateStartFrom.
            autos = autos.Where(a => a.DBItem.CreationDate.Date <= dateStartFrom.Date.AddDays(daysCount) && (a.AutoState != AutoStates.Archive || a.AutoState == AutoStates.Archive && a.ArchiveDateTime >= dateStartFrom)).ToList();

            if (Config.SearchAutoWithFlagsCodes != null && Config.SearchAutoWithFlagsCodes.Count > 0)
            {
                // Configured codes are turned into longs, and non-positive results are dropped. A
                // vehicle is kept once any of its flags matches any code, and the break prevents
                // adding it twice.
                var longFlag = Config.SearchAutoWithFlagsCodes.Select(x => x.GetLong(0)).Where(x => x > 0).ToList();
                var newList = new List<XPAuto>();
                autos = autos.Where(x => x.Flags.Count() > 0).ToList();
                foreach (var x in autos)
                {
                    foreach (var y in longFlag)
                        if (x.Flags.Count(v => v.TemplateId == y) > 0)
                        {
                            newList.Add(x);
                            break;
                        }
                }
                autos = newList;
            }

            if (chbCurrentContracts)
            {
                // Looks up contract-table property ids by name; each property maps to a column
                // named property_1_{id}.
                var expectedClientActionId = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "ExpectedClientAction");
                var itemTasksInfo = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "BusinessTasksInfo");
                var contractStatePropName = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "contractCustomState");
                var contractDateFromPropName = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "DateTimeFrom");
                var contractDateToPropName = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "DateTimeTo");
                var propIdConflictedContractsString = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "ConflictedContractsString");
                var prop_TotalBalanceSumSt = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "TotalBalanceSumSt");
                var contractTypeProp = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "XPContractBaseType");

                // Base query: contracts in ReadyToClient or TransferToClient whose date span meets
                // the window through any of the four overlap cases. The second selected column is
                // read as the vehicle id.
                var contractQuery = "select id, property_1_5 " +
                                    $"from Items_{ContractItemsFactory.TableIdConst} " +
                                    $"where (property_1_{contractStatePropName} = {XPContractStates.ReadyToClient:d} or property_1_{contractStatePropName} = {XPContractStates.TransferToClient:d}) " +
                                    "and (" +
                                    $"  (property_1_{contractDateFromPropName} <= @dateFrom and property_1_{contractDateToPropName} >= @dateFrom) or " +
                                    $"  (property_1_{contractDateFromPropName} <= @dateTo and property_1_{contractDateToPropName} >= @dateTo) or" +
                                    $"  (property_1_{contractDateFromPropName} >= @dateFrom and property_1_{contractDateToPropName} <= @dateTo) or " +
                                    $"  (property_1_{contractDateFromPropName} <= @dateFrom and property_1_{contractDateToPropName} >= @dateTo)" +
                                    ") ";
                
                // Optional criteria are joined with OR and then ANDed onto the base query; with
                // none selected, the base query runs alone.
                string where = "";

                if (ddlContractType != null)
                {
                    if (!string.IsNullOrEmpty(where)) { where += " OR "; }
                    where += $"property_1_{contractTypeProp} = {(int)ddlContractType}";
                }
                    
                if (chbClose)
                {
                    if (!string.IsNullOrEmpty(where)) { where += " OR "; }
                    where += $"property_1_{expectedClientActionId} LIKE '%contractClientEvent_close%'";
                }

                if (chbProlong)
                {
                    if (!string.IsNullOrEmpty(where)) { where += " OR "; }
                    where += $"property_1_{expectedClientActionId} LIKE '%contractClientEvent_extend%'";
                }

                if (chbDelivery)
                {
                    // Task and client-action criteria are substring matches on the stored text of
                    // those properties.
                    if (!string.IsNullOrEmpty(where)) { where += " OR "; }
                    where += $"property_1_{itemTasksInfo} LIKE '%\"TaskItemCode\":\"auto_delivery\"%'";
                }

                if (chbReturn)
                {
                    if (!string.IsNullOrEmpty(where)) { where += " OR "; }
                    where += $"property_1_{itemTasksInfo} LIKE '%\"TaskItemCode\":\"auto_return\"%'";
                }

                // The overdue criteria compare against @dateNow, which is set to the current time
                // when the command runs.
                if (chbOverdueStart)
                {
                    if (!string.IsNullOrEmpty(where)) { where += " OR "; }
                    where += $"(property_1_{contractDateFromPropName} < @dateNow AND property_1_{contractStatePropName} = {(int)XPContractStates.ReadyToClient})";
                }

                if (chbOverdueFinish)
                {
                    if (!string.IsNullOrEmpty(where)) { where += " OR "; }
                    where += $"(property_1_{contractDateToPropName} < @dateNow AND property_1_{contractStatePropName} = {(int)XPContractStates.TransferToClient})";
                }

                if (chbConflict)
                {
                    if (!string.IsNullOrEmpty(where)) { where += " OR "; }
                    where += $"(property_1_{propIdConflictedContractsString} <> '')";
                }

                if (chbNegativeBalance)
                {
                    if (!string.IsNullOrEmpty(where)) { where += " OR "; }
                    where += $"(property_1_{prop_TotalBalanceSumSt} < 0)";
                }
            
                if (!string.IsNullOrEmpty(where))
                        contractQuery += " and (" + where + ")";

                var autoIds = TransactionHelper.InTransaction(t =>
                {
                    var list = new List<long>();
                    using (var loadProgressCmd = new SqlCommand(contractQuery, (SqlConnection)t.Connection, (SqlTransaction)t))
                    {
                        // The window runs from 00:01 of the start day to 23:59 of the last of the
                        // daysCount days.
                        loadProgressCmd.Parameters.AddWithValue("@dateFrom", dateStartFrom.Date.AddMinutes(1));
	                    loadProgressCmd.Parameters.AddWithValue("@dateTo", dateStartFrom.Date.AddDays(daysCount).AddMinutes(-1));
                        loadProgressCmd.Parameters.AddWithValue("@dateNow", DateTime.Now);
                        using (var loadProgressReader = loadProgressCmd.ExecuteReader())
                        {
                            // With no rows the id list is empty, so every vehicle is filtered out
                            // below.
                            if (loadProgressReader.HasRows)
                                while (loadProgressReader.Read())
                                    list.Add(Convert.ToInt64(loadProgressReader[1]));
                            else
                                return list;
                        }
                    }
                    return list;
                });

                // Keeps vehicles that have at least one matching contract.
                autos = autos.Where(a => autoIds.Contains(a.ItemID)).ToList();
            }
            
            return autos;
        }
    }
}
