/*
 * Each public method builds one SQL statement for PostgreSQL and passes it to ExecuteQuery. For
 * every call, ExecuteQuery opens a new connection from the configured connection string, binds the
 * named parameters, and loads the whole result into a DataTable that outlives the connection. In
 * these methods, caller values always travel as NpgsqlParameter objects; only fixed fragments such
 * as SelectPeriod and CurrentPeriodCondition are concatenated into the text. Lookups that match
 * nothing return an empty table, except SelectReport, which needs a row.
 */
using System.Data;
using IBM.TUAM.Common;
using Npgsql;

namespace IBM.TUAM.Data
{
    /* the queries of the batch on the product's database */
    class DataCollection
    {
        /// <summary>
        /// This condition is shared by CurrentPeriod and PreviousPeriod; current_date is the
        /// database server's date, so the period chosen follows the server's clock, not the batch
        /// machine's.
        /// </summary>
        private const string CurrentPeriodCondition = "current_date between PeriodBeginDate and PeriodEndDate";
        /* timestamps: Npgsql reads a date as DateOnly, the callers cast the period's dates to DateTime */
        private const string SelectPeriod = "select Year, Period, PeriodBeginDate::timestamp as PeriodBeginDate, " +
            "PeriodEndDate::timestamp as PeriodEndDate from Calendar ";

        public static DataTable SelectReportDistributionCycles()
        {
            return ExecuteQuery("select * from ReportDistributionCycle order by ReportCycleID");
        }

        public static DataTable SelectReportDistributionCycle(string reportCycleName)
        {
            // An unknown cycle name gives an empty table rather than an error.
            return ExecuteQuery("select * from ReportDistributionCycle where ReportCycleName = @reportCycleName",
                new NpgsqlParameter("reportCycleName", reportCycleName));
        }

        public static DataTable SelectReportDistributionRequests(int reportCycleID)
        {
            return ExecuteQuery("select * from ReportDistributionRequest where ReportCycleID = @reportCycleID order by RequestID",
                new NpgsqlParameter("reportCycleID", reportCycleID));
        }

        public static DataTable SelectReportDistributionOverrideParameters(int reportCycleID, int requestID, int reportID)
        {
            // These are the parameters set for one request of one report, as opposed to the
            // cycle-wide rows that the default query reads.
            return ExecuteQuery("select ParmName, ParmValue from ReportDistributionParameter " +
                "where ReportCycleID = @reportCycleID and RequestID = @requestID and ReportID = @reportID",
                new NpgsqlParameter("reportCycleID", reportCycleID), new NpgsqlParameter("requestID", requestID),
                new NpgsqlParameter("reportID", reportID));
        }

        public static DataTable SelectReportDistributionDefaultParameters(int reportCycleID, int reportID)
        {
            // The test must be "is null", because "= null" never matches in SQL; these rows hold
            // the report's defaults for the whole cycle.
            return ExecuteQuery("select ParmName, ParmValue from ReportDistributionParameter " +
                "where ReportCycleID = @reportCycleID and RequestID is null and ReportID = @reportID",
                new NpgsqlParameter("reportCycleID", reportCycleID), new NpgsqlParameter("reportID", reportID));
        }

        public static DataTable SelectUsers(string groupID)
        {
            // A group with no members, or an unknown group, yields no rows.
            return ExecuteQuery("select Users.* from Users join UserGroupMember on UserGroupMember.UserID = Users.UserID " +
                "where UserGroupMember.GroupID = @groupID order by Users.UserID", new NpgsqlParameter("groupID", groupID));
        }

        public static DataTable SelectUser(string userID)
        {
            return ExecuteQuery("select * from Users where UserID = @userID", new NpgsqlParameter("userID", userID));
        }

        public static DataRow SelectReport(int reportID)
        {
            // Rows[0] throws IndexOutOfRangeException when no report has this ID, unlike the other
            // lookups, which return empty tables.
            return ExecuteQuery("select * from Report where ReportID = @reportID",
                new NpgsqlParameter("reportID", reportID)).Rows[0];
        }

        public static DataTable CurrentPeriod()
        {
            // The result is empty when today falls in no Calendar period.
            return ExecuteQuery(SelectPeriod + "where " + CurrentPeriodCondition);
        }

        public static DataTable PreviousPeriod()
        {
            // This takes the latest period that ends before the current one begins. If today is in
            // no period, the subquery yields null, the comparison is never true, and the table is
            // empty.
            return ExecuteQuery(SelectPeriod + "where PeriodEndDate < " +
                "(select PeriodBeginDate from Calendar where " + CurrentPeriodCondition + ") " +
                "order by PeriodEndDate desc limit 1");
        }

        /* the years that have usage, newest first */
        public static DataTable CalendarYears()
        {
            // The cast makes Year an integer column instead of the non-integer type that extract
            // returns.
            return ExecuteQuery("select distinct extract(year from UsageDate)::integer as Year from Usage order by Year desc");
        }

        /* the levels of the structure when a group of the user may use it */
        public static DataTable SelectAccountCodeStructure(string accountStructureName, string userID)
        {
            // Both @name references bind to the one parameter called name. The exists test does
            // not depend on the outer row, so it passes either every level of the structure or
            // none: a user whose groups are not granted the structure gets an empty table, as for
            // an unknown structure.
            return ExecuteQuery("select * from AccountStructureLevel where AccountStructureName = @name and exists " +
                "(select 1 from UserGroupAccountStructure join UserGroupMember on UserGroupMember.GroupID = " +
                "UserGroupAccountStructure.GroupID where AccountStructureName = @name and UserID = @userID) " +
                "order by AccountLevel",
                new NpgsqlParameter("name", accountStructureName), new NpgsqlParameter("userID", userID));
        }

        public static DataTable DefaultAcctStructureForUser(string userID)
        {
            // Among the user's grants flagged IsDefault, the query takes the structure of the
            // lowest group ID. With no such grant the subquery is null and no levels come back.
            return ExecuteQuery("select * from AccountStructureLevel where AccountStructureName = " +
                "(select AccountStructureName from UserGroupAccountStructure join UserGroupMember on " +
                "UserGroupMember.GroupID = UserGroupAccountStructure.GroupID where UserID = @userID and IsDefault " +
                "order by UserGroupMember.GroupID limit 1) order by AccountLevel", new NpgsqlParameter("userID", userID));
        }

        public static DataTable SelectUsedRateGroups()
        {
            // The join keeps only rate groups that have at least one usage row, and distinct
            // collapses the one row per usage that the join produces.
            return ExecuteQuery("select distinct Rate.RateGroupID from Rate join Usage on Usage.RateCode = Rate.RateCode " +
                "order by Rate.RateGroupID");
        }

        public static DataTable SelectUsedRates(int rateGroupID)
        {
            // As above, this is limited to one group: only rate codes that appear in usage are
            // listed, each once.
            return ExecuteQuery("select distinct Rate.RateCode from Rate join Usage on Usage.RateCode = Rate.RateCode " +
                "where Rate.RateGroupID = @rateGroupID order by Rate.RateCode", new NpgsqlParameter("rateGroupID", rateGroupID));
        }

        public static DataTable SelectRateGroup(int rateGroupID)
        {
            return ExecuteQuery("select * from RateGroup where RateGroupID = @rateGroupID",
                new NpgsqlParameter("rateGroupID", rateGroupID));
        }

        /* runs a query with its parameters bound by name */
        public static DataTable ExecuteQuery(string commandText, params NpgsqlParameter[] parameters)
        {
            // Nothing is held open between calls; the using block closes the connection even when
            // the query throws.
            using (NpgsqlConnection connection = new NpgsqlConnection(new ConfigurationSettings().ConnectionString))
            {
                connection.Open();
                NpgsqlCommand command = new NpgsqlCommand(commandText, connection);
                // Each parameter name must match an @name in the command text, without the @.
                command.Parameters.AddRange(parameters);
                DataTable result = new DataTable();
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    // Load reads every row before the reader is disposed, so the table stays
                    // usable after the connection closes.
                    result.Load(reader);
                }
                return result;
            }
        }
    }
}
