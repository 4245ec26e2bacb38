/*
 * Fills the empty MonitoringIdStr of kenejda_service rows with the text form of MonitoringId.
 */
using System.Data;
using System.Data.SqlClient;
using XL.Base.Common.Transactions;

namespace MELVANOR.Common.DbMigrations.Geovisor
{
	public static class Actual
	{
		public static void UpdateMonitoringIdStr(IDbTransaction transaction = null)
		{
			TransactionHelper.InTransaction(t =>
			{
				// Only rows with an empty string and a MonitoringId above zero are touched, so
				// running it again changes nothing already filled.
				using (var cmd = new SqlCommand(@"UPDATE kenejda_service
                                  SET MonitoringIdStr = CAST(MonitoringId as VARCHAR(255))
                                  WHERE MonitoringIdStr = '' AND MonitoringId > 0;",
					(SqlConnection)t.Connection, (SqlTransaction)t))
				{
					cmd.ExecuteNonQuery();
				}
			}, transaction);
		}
	}
}
