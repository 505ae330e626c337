/*
 * Tests of ReportParameters computing derived parameters from a request's rows, using the
 * calendar, account code structures and rate data in the test database. Calculate adds the
 * name/value pairs, then the fixed UserID, ServerUrl and ReportTitle, calls
 * addCalculatedParameters and asserts its boolean result. Expected dates are built from today's
 * date, so the tests hold whatever month they run in. One test removes the current calendar period
 * and restores it, relying on the serialized test run.
 */
using System;
using System.IO;
using IBM.TUAM.Common;
using IBM.TUAM.Messages;
using Xunit;

namespace IBM.TUAM.Reporting.Tests
{
    public class ReportParametersTests
    {
        private static readonly DateTime monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        /// <summary>
        /// The first day of next month minus one day is the last day of this month, for example day
        /// 30 in a 30-day month.
        /// </summary>
        private static readonly DateTime monthEnd = monthStart.AddMonths(1).AddDays(-1);

        /* as ProcessReportRequest gives them: the request's rows, UserID, ServerUrl and ReportTitle, then the calculated ones */
        private static ReportParameters Calculate(bool success, params string[] rows)
        {
            ReportParameters parameters = new ReportParameters();
            // Rows are read as name/value pairs, so an odd count throws when rows[i + 1] is read.
            for (int i = 0; i < rows.Length; i += 2)
            {
                parameters.addParameter(rows[i], rows[i + 1]);
            }
            parameters.addParameter("UserID", "alice");
            parameters.addParameter("ServerUrl", "http://localhost/TUAM/");
            parameters.addParameter("ReportTitle", "Account Summary");
            Assert.Equal(success, parameters.addCalculatedParameters());
            return parameters;
        }

        private static string Date(DateTime date)
        {
            // Expected values go through the same display conversion the code uses, so the tests
            // do not depend on the display format.
            return DateUtil.ConvertDateToShortDisplay(date);
        }

        [Fact]
        public void DateKeywordGivesItsRange()
        {
            // Expected start year for ALL: in January of year Y, thirteen months back is December
            // of Y-2, so the range starts on 1 January of Y-2.
            int firstUsageYear = monthStart.AddMonths(-13).Year;
            string[][] ranges = {
                new[] { "CURPERIOD", Date(monthStart), Date(monthEnd) },
                new[] { "PREPERIOD", Date(monthStart.AddMonths(-1)), Date(monthStart.AddDays(-1)) },
                new[] { "ALL", firstUsageYear + "-01-01", DateTime.Today.Year + "-12-31" },
                new[] { "CURMONTH", Date(monthStart), Date(monthEnd) },
                new[] { "PREYEAR", (DateTime.Today.Year - 1) + "-01-01", (DateTime.Today.Year - 1) + "-12-31" } };
            foreach (string[] range in ranges)
            {
                ReportParameters parameters = Calculate(true, "DateKeyword", range[0]);
                Assert.Equal(range[1], parameters.getParameterValue("DateStart"));
                Assert.Equal(range[2], parameters.getParameterValue("DateEnd"));
            }
            // An unknown keyword throws an ArgumentException naming it, instead of making
            // addCalculatedParameters return false.
            Assert.Contains("NEXTYEAR", Assert.Throws<ArgumentException>(() => Calculate(true, "DateKeyword", "NEXTYEAR")).Message);
        }

        [Fact]
        public void NoCalendarPeriodHoldingTodayFails()
        {
            // The period rows holding today are copied aside, then deleted; the finally block puts
            // them back and drops the copy.
            Batch.Sql("create table SavedPeriod as select * from Calendar where current_date between PeriodBeginDate and PeriodEndDate;" +
                "delete from Calendar where current_date between PeriodBeginDate and PeriodEndDate");
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            // The error message goes to the console, so output is captured here and restored
            // before the assertion.
            Console.SetOut(log);
            try
            {
                Calculate(false, "DateKeyword", "CURPERIOD");
            }
            finally
            {
                Console.SetOut(console);
                Batch.Sql("insert into Calendar select * from SavedPeriod; drop table SavedPeriod");
            }
            Assert.Contains(string.Format(BatchMessages.CALENDAR_IS_NOT_DEFINED, "CURPERIOD"), log.ToString());
        }

        [Fact]
        public void InvoiceLevelSetsAccountLengthsAndRange()
        {
            // HIGHEST fills the end code with this character, repeated to the account length.
            char highest = new ConfigurationSettings().LastSortedSequenceCharacter;
            // alice's group may not use DEPARTMENT: its default structure instead, and level 5 brought down to its 3 levels
            ReportParameters parameters = Calculate(true, "AccountCodeStructureName", "DEPARTMENT", "InvoiceLevel", "5",
                "AccountCodeStart", "LOWEST");
            Assert.Equal("ACCOUNT", parameters.getParameterValue("AccountCodeStructureName"));
            // The structure lists cumulative code lengths per level, so level 3 gives length 6,
            // the subtotal length is level 2's 4, and the last segment starts at 4 + 1 = 5.
            Assert.Equal("2,4,6", parameters.getParameterValue("AccountCodeStructure"));
            Assert.Equal("3", parameters.getParameterValue("InvoiceLevel"));
            Assert.Equal("5", parameters.getParameterValue("AccountStart"));
            Assert.Equal("6", parameters.getParameterValue("AccountLength"));
            Assert.Equal("4", parameters.getParameterValue("SubTotalLength"));
            // LOWEST becomes spaces to the account length, here 6.
            Assert.Equal("      ", parameters.getParameterValue("AccountCodeStart"));
            Assert.Equal(new string(highest, 6), parameters.getParameterValue("AccountCodeEnd"));

            // With no InvoiceLevel, level 1 applies: length 2, and the subtotal length is also 2,
            // since there is no lower level; a single-space start is padded to 2 spaces.
            parameters = Calculate(true, "AccountCodeStart", " ", "AccountCodeEnd", "HIGHEST");
            Assert.Equal("2,4,6", parameters.getParameterValue("AccountCodeStructure"));
            Assert.Equal("1", parameters.getParameterValue("InvoiceLevel"));
            Assert.Equal("2", parameters.getParameterValue("AccountLength"));
            Assert.Equal("2", parameters.getParameterValue("SubTotalLength"));
            Assert.Equal("  ", parameters.getParameterValue("AccountCodeStart"));
            Assert.Equal(new string(highest, 2), parameters.getParameterValue("AccountCodeEnd"));
        }

        [Fact]
        public void YearRateCodesAndComparisonPeriods()
        {
            // A Year value sets both the date range and the year range to that calendar year.
            ReportParameters parameters = Calculate(true, "Year", "2025");
            Assert.Equal("2025-01-01", parameters.getParameterValue("DateStart"));
            Assert.Equal("2025-12-31", parameters.getParameterValue("DateEnd"));
            Assert.Equal("2025-01-01", parameters.getParameterValue("YearStart"));
            Assert.Equal("2025-12-31", parameters.getParameterValue("YearEnd"));
            // the first rate group with usage, and its rates with usage
            Assert.Equal("1", parameters.getParameterValue("RateGroup4DetRpts"));
            Assert.Equal("CPU", parameters.getParameterValue("RateCode1"));
            Assert.Equal("MEM", parameters.getParameterValue("RateCode2"));
            // Only two rates in the group have usage, so the third rate code is left unset.
            Assert.Null(parameters.getParameterValue("RateCode3"));
            Assert.Equal("Server Usage", parameters.getParameterValue("GroupTitle"));

            parameters = Calculate(true, "varDateKeyword", "CURMONTH", "CompareToKeyword", "LASTMONTH");
            Assert.Equal(Date(monthStart), parameters.getParameterValue("varDateStart"));
            Assert.Equal(Date(monthEnd), parameters.getParameterValue("varDateEnd"));
            // LASTMONTH expects both ends of the current month moved back one month with
            // AddMonths.
            Assert.Equal(Date(monthStart.AddMonths(-1)), parameters.getParameterValue("varDateStart2"));
            Assert.Equal(Date(monthEnd.AddMonths(-1)), parameters.getParameterValue("varDateEnd2"));

            parameters = Calculate(true, "varDateKeyword", "CURMONTH", "CompareToKeyword", "LASTYEAR");
            // LASTYEAR expects both ends moved back one year.
            Assert.Equal(Date(monthStart.AddYears(-1)), parameters.getParameterValue("varDateStart2"));
            Assert.Equal(Date(monthEnd.AddYears(-1)), parameters.getParameterValue("varDateEnd2"));
        }
    }
}
