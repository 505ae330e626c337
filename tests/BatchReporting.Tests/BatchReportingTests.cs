/*
 * End-to-end tests run the batch program with a cycle name, then check its exit code, its console
 * messages, the report files it publishes and the mails it sends, all against the fixture data
 * already in the database. A test that needs extra rows inserts them under cycle ids 98 or 99 and
 * deletes them in a finally block, so later tests see the fixture unchanged. Exit code 0 marks
 * success, and 16 marks every failure checked here. Published paths and mail subjects include the
 * current month, held in period.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using IBM.TUAM.Common;
using IBM.TUAM.Messages;
using Xunit;

namespace IBM.TUAM.Reporting.Tests
{
    public class BatchReportingTests
    {
        /// <summary>
        /// The month is formatted as four year digits followed by two month digits, matching the
        /// folder name under each user or group.
        /// </summary>
        private static readonly string period = DateTime.Today.ToString("yyyyMM");

        [Fact]
        public void WrongNumberOfArgumentsExits16()
        {
            string output;
            // A single argument, the cycle name, is required, so both zero and two arguments fail.
            Assert.Equal(16, Batch.Run(out output));
            Assert.Contains(BatchMessages.INCORRECT_NUMBER_OF_COMMAND_LINE_PARAMETERS_SUPPLIED, output);
            Assert.Equal(16, Batch.Run(out output, "Monthly", "Yearly"));
            Assert.Contains(BatchMessages.INCORRECT_NUMBER_OF_COMMAND_LINE_PARAMETERS_SUPPLIED, output);
        }

        [Fact]
        public void UnknownCycleExits16()
        {
            string output;
            Assert.Equal(16, Batch.Run(out output, "NoSuchCycle"));
            // The message is formatted with the cycle name, so the check also proves that the name
            // is reported.
            Assert.Contains(string.Format(BatchMessages.REPORT_DISTRIBUTION_CYCLE_NOT_FOUND, "NoSuchCycle"), output);
        }

        [Fact]
        public void MonthlyPublishesEachRequestsReport()
        {
            // Clearing first means that each file found below was written by this run.
            Batch.ClearMailsAndPublishedReports();
            string output;
            Assert.Equal(0, Batch.Run(out output, "Monthly"));
            string folder = Path.Combine(new ConfigurationSettings().PublishedReportsPath, "reports");
            // Each entry is kind/id/format, and it maps to reports/kind/id/period/Account
            // Summary.format; for example "group/FIN/RDL" becomes
            // reports/group/FIN/<period>/Account Summary.RDL.
            foreach (string file in new[] { "user/alice/PDF", "group/FIN/RDL", "user/bob/XLS", "user/alice/RDL",
                "user/carol/PDF", "user/carol/XLS" })
            {
                string[] parts = file.Split('/');
                Assert.True(File.Exists(Path.Combine(folder, parts[0], parts[1], period, "Account Summary." + parts[2])), file);
            }
            // this month's usage totalled at invoice level 2; bob's request asks for all usage at level 1
            string pdf = File.ReadAllText(Path.Combine(folder, "user", "alice", period, "Account Summary.PDF"), Encoding.Latin1);
            Assert.StartsWith("%PDF-", pdf);
            Assert.Contains("(Account Summary) '", pdf);
            Assert.Contains("(InvoiceLevel    2) '", pdf);
            Assert.Contains("(AA01    120.50) '\n(AA02    50.00) '\n(BB01    75.25) '", pdf);
            string xls = File.ReadAllText(Path.Combine(folder, "user", "bob", period, "Account Summary.XLS"));
            // The XLS output is tab-separated text with a header line, and at level 1 the totals
            // are grouped by two-character account codes.
            Assert.Contains("AccountCode\tTotal\nAA\t260.50\nBB\t135.25\n", xls);
            // the RDL holds the values used as its parameters' defaults: the group's report is run for its first member
            XDocument rdl = XDocument.Load(Path.Combine(folder, "group", "FIN", period, "Account Summary.RDL"));
            XNamespace ns = rdl.Root.Name.Namespace;
            // This throws if any ReportParameter lacks a Name attribute or a DefaultValue element,
            // or if two parameters share a name.
            Dictionary<string, string> defaults = rdl.Descendants(ns + "ReportParameter").ToDictionary(
                p => p.Attribute("Name").Value, p => p.Element(ns + "DefaultValue").Value);
            Assert.Equal("alice", defaults["UserID"]);
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-01"), defaults["DateStart"]);
        }

        [Fact]
        public void RequiredParameterWithoutValueOrGroupWithoutUsersIsNotPublished()
        {
            Batch.ClearMailsAndPublishedReports();
            // Adds report 99, which points to Required.rdl, a cycle 99 named RequiredTest, and one
            // request in that cycle for alice with no parameter rows.
            Batch.Sql("insert into Report values (99, 'Required Test', 'Required.rdl');" +
                "insert into ReportDistributionCycle values (99, 'RequiredTest', 'http://localhost/TUAM/', 'localhost', " +
                "'tuam@example.com', 'Reports', 'See &WebSite');" +
                "insert into ReportDistributionRequest values (99, 1, 99, 1, 'alice', null)");
            try
            {
                string output;
                Assert.Equal(16, Batch.Run(out output, "RequiredTest"));
                // hidden with a default, or blank allowed: not required
                Assert.Contains(string.Format(BatchMessages.PARAMETER_IS_REQUIRED, "CostCenter"), output);
                Assert.DoesNotContain(string.Format(BatchMessages.PARAMETER_IS_REQUIRED, "Currency"), output);
                Assert.DoesNotContain(string.Format(BatchMessages.PARAMETER_IS_REQUIRED, "Department"), output);
                // The folder was deleted at the start and is still absent, so a required-parameter
                // failure publishes nothing and sends no mail.
                Assert.False(Directory.Exists(new ConfigurationSettings().PublishedReportsPath));
                Assert.Empty(Batch.Mails());

                // a group without users has no one to run the report for
                Batch.Sql("insert into UserGroup values ('EMPTY');" +
                    "update ReportDistributionRequest set ReportID = 1, UserID = null, GroupID = 'EMPTY' where ReportCycleID = 99");
                Assert.Equal(16, Batch.Run(out output, "RequiredTest"));
                // The message is formatted with the group, the cycle id and the group again.
                Assert.Contains(string.Format(BatchMessages.USER_IS_NOT_DEFINED, "EMPTY", 99, "EMPTY"), output);
                Assert.False(Directory.Exists(new ConfigurationSettings().PublishedReportsPath));
            }
            finally
            {
                // Requests are deleted before the group, cycle and report they name, and this runs
                // even when an assertion fails, so the shared database is restored.
                Batch.Sql("delete from ReportDistributionRequest where ReportCycleID = 99; delete from UserGroup where GroupID = 'EMPTY';" +
                    "delete from ReportDistributionCycle where ReportCycleID = 99; delete from Report where ReportID = 99");
            }
        }

        [Fact]
        public void MonthlyMailsEachRecipientUserOnce()
        {
            Batch.ClearMailsAndPublishedReports();
            string output;
            Assert.Equal(0, Batch.Run(out output, "Monthly"));
            Assert.Contains(BatchMessages.BATCH_REPORTING_COMPLETED_SUCCESSFULLY, output);
            List<string> mails = Batch.Mails();
            // Three mails result even though some users have several requests, one of them through
            // a group, because each recipient gets a single mail.
            Assert.Equal(3, mails.Count);
            string webSiteLink = "<a href='http://localhost/TUAM/'>" + BatchMessages.TUAM_WEB_REPORTING + "</a>";
            foreach (string mail in mails)
            {
                Assert.Contains("From: tuam@example.com", mail);
                // No placeholder token may be left unreplaced in any mail.
                Assert.DoesNotMatch("&(WebSite|Report|User)", mail);
                // the group's RDL report link (format 5) reaches each member
                Assert.Contains("<a href='http://localhost/TUAM/report.aspx?type=reports&reportFile=group%5cFIN%5c" + period +
                    "%5cAccount+Summary.rdl&reportName=Account+Summary&published=true'>Account Summary</a>", mail);
            }
            // Single throws unless exactly one mail has this address, so each recipient is also
            // checked to be mailed once.
            string alice = mails.Single(m => m.Contains("To: alice@example.com"));
            Assert.Contains("Subject: Monthly reports for Alice Adams (" + period + ")", alice);
            Assert.Contains("Dear Alice Adams (alice),", alice);
            Assert.Contains("Account Summary of the Monthly cycle for period " + period + " was published on ", alice);
            Assert.Contains("name=\"Account Summary.PDF\"", alice);
            Assert.Equal(2, Regex.Matches(alice, Regex.Escape(webSiteLink)).Count);   // &WebSite, and format 6
            string bob = mails.Single(m => m.Contains("To: bob@example.com"));
            // The published XLS is linked through the download page, with path backslashes encoded
            // as %5c and spaces as +.
            Assert.Contains("<a href='http://localhost/TUAM/reportdownload.aspx?type=reports&path=user%5cbob%5c" + period +
                "%5cAccount+Summary.XLS'>Account Summary</a>", bob);
            Assert.Single(Regex.Matches(bob, Regex.Escape(webSiteLink)));
            // This user's report is only linked, not attached.
            Assert.DoesNotContain("Content-Disposition: attachment", bob);
            string carol = mails.Single(m => m.Contains("To: carol@example.com"));
            Assert.Contains("name=\"Account Summary.XLS\"", carol);
            Assert.DoesNotContain("Account Summary.PDF", carol);   // format 4: published only
        }

        [Fact]
        public void AllRunsEveryCycle()
        {
            Batch.ClearMailsAndPublishedReports();
            string output;
            // ALL runs every cycle: the three monthly mails plus one mail from the yearly cycle,
            // sent to a user who also gets a monthly one.
            Assert.Equal(0, Batch.Run(out output, "ALL"));
            List<string> mails = Batch.Mails();
            Assert.Equal(4, mails.Count);
            Assert.Equal(2, mails.Count(m => m.Contains("To: carol@example.com")));
            Assert.Contains(mails, m => m.Contains("Subject: Yearly reports for Carol Cole"));
        }

        [Fact]
        public void BlankEmailAddressOrUnreachableMailServerExits16()
        {
            Batch.ClearMailsAndPublishedReports();
            // Adds a user with a blank email address to group FIN, and a cycle 98 with requests
            // for that user and for alice, plus a DateKeyword parameter row.
            Batch.Sql("insert into Users values ('dave', 'Dave Dunn', ''); insert into UserGroupMember values ('FIN', 'dave');" +
                "insert into ReportDistributionCycle values (98, 'ErrorTest', 'http://localhost/TUAM/', 'localhost', " +
                "'tuam@example.com', 'Reports', 'See &WebSite');" +
                "insert into ReportDistributionRequest values (98, 1, 1, 3, 'dave', null), (98, 2, 1, 3, 'alice', null);" +
                "insert into ReportDistributionParameter values (98, null, 1, 'DateKeyword', 'CURPERIOD')");
            try
            {
                string output;
                Assert.Equal(16, Batch.Run(out output, "ErrorTest"));
                // The blank address fails the run, yet the other request's mail is still sent.
                Assert.Contains(string.Format(BatchMessages.NO_EMAIL_ADDRESS_DEFINED, "dave"), output);
                Assert.Contains("To: alice@example.com", Assert.Single(Batch.Mails()));

                Batch.Sql("delete from ReportDistributionRequest where ReportCycleID = 98 and UserID = 'dave';" +
                    "update ReportDistributionCycle set MailServer = 'nomail.invalid' where ReportCycleID = 98");
                Assert.Equal(16, Batch.Run(out output, "ErrorTest"));
                Assert.Contains("Send Mail failed", output);
                // Mails were not cleared between the two runs, so the single mail is the one from
                // the first run, and the second run added none.
                Assert.Single(Batch.Mails());
            }
            finally
            {
                Batch.Sql("delete from ReportDistributionParameter where ReportCycleID = 98;" +
                    "delete from ReportDistributionRequest where ReportCycleID = 98;" +
                    "delete from ReportDistributionCycle where ReportCycleID = 98; delete from UserGroupMember where UserID = 'dave';" +
                    "delete from Users where UserID = 'dave'");
            }
        }
    }
}
