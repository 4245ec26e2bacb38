/*
 * Fetches the business tasks that are in one smart state, have one task type and match a text
 * filter, newest first. The list is scoped to the given user and that user's roles.
 */
using System.Collections.Generic;
using System.Linq;

using Atis.Aquilon2.Core;
using Atis.Aquilon2.Core.Services;
using XL.Base.BusinessTasks;
using XL.Base.BusinessTasks.View;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.MyTasks;
using XL.Base.Common.Services.WPF;
using XL.Base.Common.Utils.Logging;
using XL.Base.FinTech;
using XL.Base.FinTech.PaymentGraph;
using XL.Base.FinTech.PaymentOrder;
using XL.Base.Dogovors;
using static Atis.Aquilon2.Core.ViewItems;
using XL.Base.Common.DataRestriction;
using System.Data.SqlClient;
using XL.Base.Common;
using XL.Base.Common.Web;
using static XL.Base.ClientSession;
using XL.Base.Users;

namespace MELVANOR.Common.WebHelpers.BusinessTasks
{
    public class AutoMovingHelpers
    {
        /// <summary>
        /// A null user is passed as id -1 with no role list. The state and the task type are each
        /// wrapped in a one-item list, and sorting is by CreationDateTimeDt descending.
        /// </summary>
        public static List<BusinessTask> GetTasksByTypes(Atis.Aquilon2.Core.User user, BusinessTaskSmartStates state, string taskType, string textFilter )
        {
            var factory = new BusinessTaskItemsFactory();

            var filter = factory.GetItemsFilter(null, "CreationDateTimeDt", SortOrder.Descending,
                  null, null, null, null, null, new List<BusinessTaskSmartStates> { state }, null, user?.ID ?? -1, user?.GetUserRoleIds().ToList(),
                  textFilter, null, null, null, null, null, null, new List<string> { taskType }, true, false);
            return factory.GetByFilter(filter).ToList();
        }
    }
}
