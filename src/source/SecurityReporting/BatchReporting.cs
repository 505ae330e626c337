/*
 * Runs a batch that publishes the reports configured for one named report distribution cycle, or
 * for every cycle when given ALL, and then emails the recipients. For each request row it resolves
 * report parameters, fills the report's parameters, publishes the report for a user or a group
 * folder and checks that the output exists. Successful requests that call for email are collected
 * per user in a shared table. That table is drained at the end of each cycle, so each user gets
 * one message per cycle listing links or attachments. Any failure clears a batch-wide flag, which
 * makes the process exit with 16 instead of 0.
 */
using System;
using IBM.TUAM.Logging;
using IBM.TUAM.Messages;
using IBM.TUAM.Reporting;
using IBM.TUAM.Data;
using System.Net.Mail;
using System.Text;
using System.Collections;
using System.Data;
using System.Collections.Generic;
using System.Web;

namespace IBM.TUAM.Reporting
{
    class BatchReporting
    {
        /// <summary>
        /// Filled by AddEmailRequestForUser while a cycle's requests are processed, then read and
        /// cleared by ProcessEmailRequest at the end of that cycle, so with ALL each cycle starts
        /// with an empty table.
        /// </summary>
        private Hashtable emailRequests = new Hashtable();  //userID (key) to ReportRequest list
        /// <summary>
        /// Starts true and is only ever set to false, so a single failure anywhere in any cycle
        /// decides the exit code.
        /// </summary>
        private bool entireBatchSuccessful = true;

        /// <summary>
        /// Takes exactly one argument: the literal ALL (case-sensitive) processes every cycle, and
        /// any other value is treated as a cycle name. Returns 0 when nothing failed and 16
        /// otherwise, including when the argument count is wrong.
        /// </summary>
        static int Main(string[] args)
        {
            BatchReporting reporting = new BatchReporting();
            if (args.Length != 1)
            {
                TUAMLoggerFactory.Logger.Log(true, Level.FATAL, reporting.GetType(),
                    "Main", "IBM.TUAM.Messages.BatchMessages", "INCORRECT_NUMBER_OF_COMMAND_LINE_PARAMETERS_SUPPLIED", new object[0]);
                reporting.EntireBatchSuccessful = false;
            }
            else
            {
                if (args[0].CompareTo("ALL") == 0)
                {
                    reporting.ProcessReportDistributionCycles();
                }
                else
                {
                    reporting.ProcessReportDistributionCycle(args[0]);
                }
            }
            if (reporting.EntireBatchSuccessful)
            {
                TUAMLoggerFactory.Logger.Log(true, Level.INFO, reporting.GetType(),
                    "Main", "IBM.TUAM.Messages.BatchMessages", "BATCH_REPORTING_COMPLETED_SUCCESSFULLY", new object[0]);
                return 0;
            }
            else
            {
                // No completion message is logged on failure; the individual failures were already
                // logged where they happened.
                return 16;
            }
        }

        private bool EntireBatchSuccessful
        {
            get { return entireBatchSuccessful; }
            set { entireBatchSuccessful = value; }
        }

        /// <summary>
        /// Runs the cycles one after another; a failing cycle only clears the flag and does not
        /// stop the later cycles.
        /// </summary>
        private void ProcessReportDistributionCycles()
        {
            DataTable cycles = DataCollection.SelectReportDistributionCycles();
            string cycleName;
            foreach (DataRow cycle in cycles.Rows)
            {
                cycleName = cycle["ReportCycleName"].ToString();
                ProcessReportDistributionCycle(cycleName);
            }
        }

        /// <summary>
        /// Publishes every request of the named cycle first, then sends all collected emails once,
        /// using the cycle row's mail settings and templates. An unknown cycle name is logged as
        /// fatal and nothing is published.
        /// </summary>
        private void ProcessReportDistributionCycle(string reportCycleName)
        {
            DataTable cycle = DataCollection.SelectReportDistributionCycle(reportCycleName);
            object[] parameter;
            if (cycle.Rows.Count == 0)
            {
                parameter = new object[] { reportCycleName};
                TUAMLoggerFactory.Logger.Log(true, Level.FATAL, GetType(),
                    "ProcessReportDistributionCycle", "IBM.TUAM.Messages.BatchMessages", "REPORT_DISTRIBUTION_CYCLE_NOT_FOUND", parameter);
                EntireBatchSuccessful = false;
                return;
            }
            int reportCycleID = Convert.ToInt32(cycle.Rows[0]["ReportCycleID"]);

            DataTable requests = DataCollection.SelectReportDistributionRequests(reportCycleID);

            //iterate through report requests...
            foreach (DataRow request in requests.Rows)
            {
                //which recipient...
                string location = null;
                // A non-blank UserID makes the request target that user; otherwise it targets the
                // GroupID. This pair becomes the folder part of the published report path.
                string subLocation = null;
                if (request["UserID"].ToString().Trim().Length > 0)
                {
                    location = "user";
                    subLocation = request["UserID"].ToString().Trim();
                }
                else
                {
                    location = "group";
                    subLocation = request["GroupID"].ToString().Trim();
                }

                // The period is looked up again for each request and built as Year followed by
                // Period padded to two digits, so a Period of 7 becomes 07 after the year digits.
                DataTable currentPeriod = DataCollection.CurrentPeriod();
                string reportPeriod = currentPeriod.Rows[0]["Year"].ToString() +
                    currentPeriod.Rows[0]["Period"].ToString().PadLeft(2, '0');

                bool success = ProcessReportRequest(cycle.Rows[0]["WebSiteCIMS"].ToString(), reportCycleID, request,
                    location, subLocation, reportPeriod);
                // Email is queued only when publishing succeeded and the request's format says an
                // email is wanted.
                ReportRequest rrequest = new ReportRequest(int.Parse(request["ReportFormat"].ToString()));
                if (success && rrequest.isSendEmail)
                {
                    AddEmailRequest(cycle.Rows[0]["WebSiteCIMS"].ToString(), request, location, subLocation,
                        reportPeriod);
                }
            } //end foreach

            // Sends after the loop so that several reports for the same user are combined into one
            // message.
            ProcessEmailRequest(cycle.Rows[0]);
        }

        /// <summary>
        /// Returns true only when the report was published and its output file was then found. Each
        /// failure path logs, clears the batch flag and returns false.
        /// </summary>
        private bool ProcessReportRequest(string webSiteURL, int reportCycleID, DataRow requestRow, string location, string subLocation,
            string reportPeriod)
        {
            bool result = false;
            //1) obtain parameters...
            int requestID = Convert.ToInt32(requestRow["RequestID"]);
            int reportID = Convert.ToInt32(requestRow["ReportID"]);
            int reportFormatID = Convert.ToInt32(requestRow["ReportFormat"]);
            DataTable parameters = 
                DataCollection.SelectReportDistributionOverrideParameters(reportCycleID, requestID, reportID);
            // Parameters set for this specific request replace the cycle's defaults entirely; they
            // are not merged.
            if (parameters.Rows.Count == 0)
            {
                parameters = DataCollection.SelectReportDistributionDefaultParameters(reportCycleID, reportID);
            }
            ReportParameters reportParm = new ReportParameters();
            if ( parameters.Rows.Count > 0 )
            {
                foreach ( DataRow parm in parameters.Rows )
                {
                    reportParm.addParameter(parm["ParmName"].ToString(), parm["ParmValue"].ToString() );
                }
            }
            //now set additional parms...
            string userID;
            // For a group, the first user returned for the group supplies the UserID parameter. A
            // group with no users is fatal for this request.
            if ( location.Equals("group"))
            {
                DataTable users = DataCollection.SelectUsers(subLocation);
                if ( users.Rows.Count==0 )
                {
                    object[] parameter = new object[] { subLocation, reportCycleID, subLocation };
                    TUAMLoggerFactory.Logger.Log(true, Level.FATAL, GetType(),
                        "ProcessReportRequest", "IBM.TUAM.Messages.BatchMessages", "USER_IS_NOT_DEFINED", parameter);
                    this.EntireBatchSuccessful = false;
                    return result;
                }
                userID = users.Rows[0]["UserID"].ToString().Trim();
            }
            else
            {
                userID = subLocation;
            }
            reportParm.addParameter("UserID", userID);
            reportParm.addParameter("ServerUrl", webSiteURL);

            DataRow report = DataCollection.SelectReport(reportID);
            reportParm.addParameter("ReportTitle", report["ReportName"].ToString()); //passed to report if expecting parameter...

            // If the calculated parameters cannot be added, the request fails without logging
            // anything here.
            if (reportParm.addCalculatedParameters())
            {
                //2) instantiate report with parameters...
                ReportWrapper wrapper = new ReportWrapper(report["ReportFile"].ToString());
                List<ReportParameterInfo> rParms = wrapper.ReportParameterInfo;
                // Order sets precedence: a hidden parameter takes its default, an unset
                // blank-allowed one becomes an empty string, and a value from the request
                // parameters overrides both.
                foreach ( ReportParameterInfo rParm in rParms )
                {
                    if ( !rParm.Visible && rParm.HasDefault )
                    {
                        rParm.Value = rParm.Default;
                    }
                    if ( !rParm.HasValue && rParm.AllowBlank)
                    {
                        rParm.Value = "";
                    }
                    if ( reportParm.getParameterValue( rParm.Name)!=null )
                    {
                        rParm.Value = reportParm.getParameterValue( rParm.Name );
                    }
                }
                //validate whether a required parameter is missing...
                bool validReport = true;
                // Checks every parameter without stopping at the first gap, so every missing
                // required parameter is logged before the report is skipped.
                foreach (ReportParameterInfo rParm in rParms)
                {
                    if (!rParm.HasValue && !rParm.AllowBlank)
                    {
                        object[] parameter = new object[] { rParm.Name };
                        TUAMLoggerFactory.Logger.Log(true, Level.FATAL, GetType(),
                            "ProcessReportRequest", "IBM.TUAM.Messages.BatchMessages", "PARAMETER_IS_REQUIRED", parameter); 
                        this.EntireBatchSuccessful = false;
                        validReport = false;
                    }
                }

                // publish the report.
                if (validReport)
                {
                    //3) now publish the report...
                    ReportViewerManager viewerMgr = new ReportViewerManager();
                    // The output format and file extension come from the request's ReportFormat.
                    // The file is written under reports, keyed by location, subLocation, period
                    // and report name.
                    viewerMgr.LoadReport( wrapper );
                    ReportRequest rr = new ReportRequest(reportFormatID);
                    viewerMgr.PublishReport("reports", rr.FileExtension, location, subLocation,
                        reportPeriod, report["ReportName"].ToString());
                    // Success is decided by checking that the published file exists, not by the
                    // publish call itself.
                    result = viewerMgr.PublishedReportExists("reports", rr.FileExtension, location, subLocation,
                        reportPeriod, report["ReportName"].ToString());
                    if ( !result )
                    {
                        object[] parameter = new object[] { report["ReportName"] };
                        TUAMLoggerFactory.Logger.Log(true, Level.FATAL, GetType(),
                            "ProcessReportRequest", "IBM.TUAM.Messages.BatchMessages", "NOT_ABLE_TO_PUBLISH_REPORT", parameter);
                        this.EntireBatchSuccessful = false;
                    }
                }
            }
            else
            {
                this.EntireBatchSuccessful = false;
            }
            return result;
        }

        /// <summary>
        /// Builds the email content for one published request: an attachment path, a download link,
        /// or a site link. The choice is checked in that order, so a format that allows several
        /// gets only the first. It then queues one entry per recipient user.
        /// </summary>
        private void AddEmailRequest(string webSiteURL, DataRow requestRow, string location, string subLocation, string reportPeriod)
        {
            int reportFormatID = Convert.ToInt32(requestRow["ReportFormat"]);
            ReportRequest rr = new ReportRequest(reportFormatID);
            DataRow report = DataCollection.SelectReport(int.Parse(requestRow["ReportID"].ToString()));

            //first define email contents...
            string attachReportLink = null;
            string reportLink = null;
            string webSiteLink = null;
            if (rr.IsAttachReport)
            {
                ReportViewerManager viewerMgr = new ReportViewerManager();
                // The attachment is the published file's path, built from the same arguments that
                // were used to publish it.
                attachReportLink = viewerMgr.PublishedReportPath("reports", rr.FileExtension, location, subLocation,
                    reportPeriod, report["ReportName"].ToString());
            }
            else if (rr.IsReportLink)
            {
                //build a report anchor...
                string downloadUrl = webSiteURL;
                // A trailing slash is added so the page name can be appended directly.
                if (!downloadUrl.EndsWith("/")) downloadUrl += "/";
                if (rr.FileExtension == ReportRequest.RDL)
                {
                    string encodedReportPath = HttpUtility.UrlEncode(string.Format( 
                        "{0}\\{1}\\{2}\\{3}.rdl", location, subLocation, reportPeriod, report["ReportName"].ToString()));
                    string encodedReportName = HttpUtility.UrlEncode(report["ReportName"].ToString());
                    // RDL reports are opened through the report viewer page; other formats are
                    // served as file downloads by the path alone.
                    downloadUrl += string.Format("report.aspx?type=reports&reportFile={0}&reportName={1}&published=true",
                        encodedReportPath, encodedReportName);
                }
                else
                {
                    string encodedReportName = HttpUtility.UrlEncode(report["ReportName"].ToString());
                    string encodedReportPath = HttpUtility.UrlEncode(string.Format(
                        "{0}\\{1}\\{2}\\{3}.{4}", location, subLocation, reportPeriod, report["ReportName"],
                        rr.FileExtension));
                    downloadUrl += string.Format("reportdownload.aspx?type=reports&path={0}", encodedReportPath);
                }
                reportLink = "  <a href='" + downloadUrl + "'>" + report["ReportName"].ToString() + "</a>  ";
            }
            else if (rr.IsWebSiteLink)
            {
                webSiteLink = "  <a href='" + webSiteURL + "'>" + 
                    BatchMessages.TUAM_WEB_REPORTING + "</a>  ";
            }

            // The recipient is chosen here by GroupID, not by the location computed earlier. With
            // a group, every user of the group gets an entry, so each member receives the same
            // link or attachment.
            if ( requestRow["GroupID"] != null && requestRow["GroupID"].ToString().Trim().Length > 0) {
                DataTable users = DataCollection.SelectUsers( requestRow["GroupID"].ToString() );
                foreach( DataRow user in users.Rows ) 
                {
                    AddEmailRequestForUser(report["ReportName"].ToString(), attachReportLink, reportLink, webSiteLink,
                        user["UserID"].ToString(), user["UserFullName"].ToString(), user["emailToAddress"].ToString(),
                        reportFormatID);
                }
            } else {
                // For a single user, only the first row returned for that UserID is used.
                DataTable user = DataCollection.SelectUser(requestRow["UserID"].ToString());
                AddEmailRequestForUser(report["ReportName"].ToString(), attachReportLink, reportLink, webSiteLink,
                        user.Rows[0]["UserID"].ToString(), user.Rows[0]["UserFullName"].ToString(), 
                        user.Rows[0]["emailToAddress"].ToString(), reportFormatID);
            }
        }

        /// <summary>
        /// A recipient with a blank email address is logged as fatal and skipped, and the batch
        /// flag is cleared. Otherwise a request carrying the email content is added to that user's
        /// list, creating the list on first use.
        /// </summary>
        private void AddEmailRequestForUser(string reportName, string attachReportLink, string reportLink, string webSiteLink, 
            string userID, string userName, string emailToAddress, int reportFormat)
        {
            if (emailToAddress.Trim().Length == 0)
            {
                object[] parameter = new object[] { userID };
                TUAMLoggerFactory.Logger.Log(true, Level.FATAL, this.GetType(), "AddEmailRequestForUser",
                    "IBM.TUAM.Messages.BatchMessages", "NO_EMAIL_ADDRESS_DEFINED", parameter);
                this.EntireBatchSuccessful = false;
                return;
            }
            ReportRequest rr = new ReportRequest(reportFormat);
            rr.AttachReportLink = attachReportLink;
            rr.ReportLink = reportLink;
            rr.WebSiteLink = webSiteLink;
            rr.ReportName = reportName;
            rr.UserID = userID;
            rr.UserName = userName;
            rr.EmailToAddress = emailToAddress;

            List<ReportRequest> result; 
            if ( emailRequests.Contains( userID ))
            {
                result = (List<ReportRequest>)emailRequests[userID];
            }
            else
            {
                result = new List<ReportRequest>();
            }
            result.Add(rr);
            // The list is a reference already stored in the table, so reassigning it for an
            // existing key changes nothing. Adding happens only the first time a user is seen.
            if (emailRequests.ContainsKey(userID))
            {
                emailRequests[userID] = result;
            }
            else
            {
                emailRequests.Add(userID, result);
            }
        }


        /// <summary>
        /// Fills the cycle-level tokens in the subject and body once, then sends one email per
        /// user. SendEmail gets copies of these strings, so each user's tokens are filled from the
        /// same cycle template.
        /// </summary>
        private void ProcessEmailRequest(DataRow cycle)
        {
            string emailSubject = cycle["EmailSubject"].ToString();
            string emailBody = cycle["EmailText"].ToString();

            DataTable currentPeriod = DataCollection.CurrentPeriod();
            string reportPeriod = currentPeriod.Rows[0]["Year"].ToString() +
                currentPeriod.Rows[0]["Period"].ToString().PadLeft(2, '0');

            // The site link is built from the cycle's configured address, trimmed, and replaces
            // &WebSite.
            string webSiteLink = "  <a href='" + cycle["WebSiteCIMS"].ToString().Trim() + "'>" +
                    BatchMessages.TUAM_WEB_REPORTING + "</a>  ";
            emailSubject = VariableSubstitute(emailSubject, "&WebSite", webSiteLink);
            emailSubject = VariableSubstitute(emailSubject, "&ReportCycleName", cycle["ReportCycleName"].ToString().Trim() );
            // The published date is the local time when the emails are sent, formatted with the
            // current culture.
            emailSubject = VariableSubstitute(emailSubject, "&ReportPublishedDate", System.DateTime.Now.ToString());
            emailSubject = VariableSubstitute(emailSubject, "&ReportPeriod", reportPeriod.Trim());

            emailBody = VariableSubstitute(emailBody, "&WebSite", webSiteLink);
            emailBody = VariableSubstitute(emailBody, "&ReportCycleName", cycle["ReportCycleName"].ToString().Trim());
            emailBody = VariableSubstitute(emailBody, "&ReportPublishedDate", System.DateTime.Now.ToString());
            emailBody = VariableSubstitute(emailBody, "&ReportPeriod", reportPeriod.Trim());

            //each email request will include a list of attached URLs...
            foreach ( string key in emailRequests.Keys ) {
                List<ReportRequest> reportRequests = (List<ReportRequest>)emailRequests[key];
                SendEmail(cycle["MailServer"].ToString(), cycle["EmailFromAddress"].ToString(), emailSubject, emailBody,
                    reportRequests);
            }
            // Emptied so that the next cycle in the same run does not send these requests again.
            emailRequests.Clear();
        }

        /// <summary>
        /// Per-user tokens are taken from the first request in the list. Every entry in the list
        /// belongs to the same user, but if that user got several reports, only the first report's
        /// name fills &amp;ReportName.
        /// </summary>
        private void SendEmail(string smtpServer, string emailFromAddress, string emailSubject, string emailBody, List<ReportRequest> reportRequests)
        {
            emailSubject = VariableSubstitute(emailSubject, "&ReportName", reportRequests[0].ReportName.Trim());
            emailBody = VariableSubstitute(emailBody, "&ReportName", reportRequests[0].ReportName.Trim());
            emailSubject = VariableSubstitute(emailSubject, "&UserName", reportRequests[0].UserName.Trim());
            emailBody = VariableSubstitute(emailBody, "&UserName", reportRequests[0].UserName.Trim());
            emailSubject = VariableSubstitute(emailSubject, "&UserID", reportRequests[0].UserID.Trim());
            emailBody = VariableSubstitute(emailBody, "&UserID", reportRequests[0].UserID.Trim());

            MailMessage message = new MailMessage();
            message.To.Add(reportRequests[0].EmailToAddress);
            message.From = new MailAddress(emailFromAddress);
            message.Subject = emailSubject;
            message.SubjectEncoding = Encoding.UTF8;
            // When several requests call for the site link, the link is added to the body only
            // once per email.
            bool addedWebsiteLink = false;

            // Report links are appended after the body text, so they follow the template content
            // in the HTML body.
            foreach (ReportRequest reportRequest in reportRequests)
            {
                if ( reportRequest.IsReportLink )
                {
                    emailBody += reportRequest.ReportLink;
                } 
                else if ( reportRequest.IsWebSiteLink && !addedWebsiteLink)
                {
                    emailBody += reportRequest.WebSiteLink;
                    addedWebsiteLink = true;
                }
                else if ( reportRequest.IsAttachReport )
                {
                    // The attachment is opened from the published file path built in
                    // AddEmailRequest.
                    Attachment attach = new Attachment(reportRequest.AttachReportLink);
                    message.Attachments.Add( attach );
                }
            }

            message.Body = emailBody;
            message.BodyEncoding = Encoding.UTF8;
            message.IsBodyHtml = true;
            SmtpClient smtp = new SmtpClient(smtpServer);

            // Tries the network SMTP server first and, on any failure, retries through the IIS
            // pickup directory. Only when both fail is it logged and the batch flag cleared.
            try 
            { 
                smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                smtp.Send(message); 
            } 
            catch (Exception e1) 
            {
                smtp.DeliveryMethod = SmtpDeliveryMethod.PickupDirectoryFromIis;
                try
                {
                    smtp.Send(message);
                }
                catch (Exception)
                {
                    Console.WriteLine("Send Mail failed with the following message:");
                    // The message reported is the one from the first (network) attempt; the second
                    // failure's exception is not shown.
                    Console.WriteLine(e1.Message);
                    TUAMLoggerFactory.Logger.Trace(TraceType.APPLICATION_ERROR, Level.FATAL,
                        GetType(), "SendEMail", e1.Message);
                    EntireBatchSuccessful = false;
                }
            }
        }

        /// <summary>
        /// Replaces every case-sensitive occurrence of the token and returns the source unchanged
        /// when the token is absent.
        /// </summary>
        private string VariableSubstitute(string source, string variableName, string replacementValue)
        {
            string result = source;
            if (source.IndexOf(variableName) != -1)
            {
                result = source.Replace(variableName, replacementValue);
            }
            return result;
        }
    }
}
