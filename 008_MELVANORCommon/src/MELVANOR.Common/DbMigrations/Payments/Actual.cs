/*
 * Holds no migrations, because the Actual class in the payments namespace is empty and so changes
 * no data.
 */
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using XL.Base.Common.Transactions;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Models.CoreLink;
using XL.Base.Common;
using MELVANOR.Projects.Common.XtraPayment;
using XL.Base.Common.Models.CoreLink.Query;
using XL.Base.Erp.Common.WinFormsHelper;
using XL.SQL.Fields;
using XL.Base.Common.Utils;

namespace MELVANOR.Common.DbMigrations.Payments
{
    public class Actual
    {
    }
}
