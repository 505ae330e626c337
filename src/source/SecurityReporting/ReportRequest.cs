/*
 * Describes one report request: the constructor turns a numeric format code into an output file
 * type and at most one delivery mode (attached report, report link, web site link, or none). The
 * caller then fills in the links, recipient and report name through setters. The file type and
 * delivery flags are fixed once constructed, and isSendEmail is derived from those flags.
 */
using IBM.TUAM.Reporting;
using IBM.TUAM.Data;
using IBM.TUAM.Logging;
using IBM.TUAM.Messages;

namespace IBM.TUAM.Reporting
{
    class ReportRequest
    {
        /// <summary>
        /// The constructor copies the value these fields hold at construction time into
        /// fileExtension.
        /// </summary>
        public static string PDF = "PDF";
        public static string RDL = "RDL";
        public static string XLS = "XLS";

        private string fileExtension = null;
        private bool isReportLink = false;
        private bool isWebSiteLink = false;
        private bool isAttachReport = false;
        private string reportLink = null;
        private string webSiteLink = null;
        private string attachReportLink = null;
        private string reportName = null;
        private string userID = null;
        private string userName = null;
        private string emailToAddress = null;


        /// <summary>
        /// Codes fall into groups by file type: 1–4 are PDF, 5–7 are RDL and 8–11 are XLS. Within
        /// each group the order is attach, report link, web site link, then no delivery, except
        /// that RDL has no attach case. Any other code, including 0 or a negative number, matches
        /// no case, so FileExtension stays null and all three flags stay false. For example, code 9
        /// gives "XLS" with IsReportLink true.
        /// </summary>
        public ReportRequest( int reportFormatID )
        {
            switch (reportFormatID)
            {
                case 1:
                    this.fileExtension = PDF;
                    this.isAttachReport = true;
                    break;
                case 2:
                    this.fileExtension = PDF;
                    this.isReportLink = true;
                    break;
                case 3:
                    this.fileExtension = PDF;
                    this.isWebSiteLink = true;
                    break;
                case 4:
                    this.fileExtension = PDF;
                    break;
                case 5:
                    this.fileExtension = RDL;
                    this.isReportLink = true;
                    break;
                case 6:
                    this.fileExtension = RDL;
                    this.isWebSiteLink = true;
                    break;
                case 7:
                    this.fileExtension = RDL;
                    break;
                case 8:
                    this.fileExtension = XLS;
                    this.isAttachReport = true;
                    break;
                case 9:
                    this.fileExtension = XLS;
                    this.isReportLink = true;
                    break;
                case 10:
                    this.fileExtension = XLS;
                    this.isWebSiteLink = true;
                    break;
                case 11:
                    this.fileExtension = XLS;
                    break;
            }
        }

        public string FileExtension
        {
            get { return fileExtension; }
        }

        public bool IsReportLink
        {
            get { return isReportLink;  }
        }

        public bool IsWebSiteLink
        {
            get { return isWebSiteLink;  }
        }

        public bool IsAttachReport
        {
            get { return isAttachReport;  }
        }

        /// <summary>
        /// None of the link setters check the delivery flags, so a link can be stored even when its
        /// matching flag is false.
        /// </summary>
        public string ReportLink
        {
            get { return reportLink; }
            set { reportLink=value; }
        }

        public string WebSiteLink
        {
            get { return webSiteLink; }
            set { webSiteLink = value; }
        }

        public string AttachReportLink
        {
            get { return attachReportLink; }
            set { attachReportLink = value; }
        }

        /// <summary>
        /// True when any of the three delivery flags is set. Codes 4, 7 and 11 and any unrecognized
        /// code all give false here.
        /// </summary>
        public bool isSendEmail
        {
            get { return (isAttachReport || IsReportLink || IsWebSiteLink); }
        }

        public string UserID
        {
            get { return userID; }
            set { userID = value; }
        }

        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        public string EmailToAddress
        {
            get { return emailToAddress; }
            set { emailToAddress = value; }
        }

        public string ReportName
        {
            get { return reportName; }
            set { reportName = value; }
        }

    }
}
