/*
 * Holds one LocalReport and the ReportWrapper it was loaded from, so LoadReport must run before
 * PublishReport, which reads both. LoadReport passes every report parameter's Value to the report
 * and runs each data set's query through DataCollection.ExecuteQuery with all parameters bound by
 * name. PublishReport then writes either rendered bytes or an edited copy of the definition to the
 * path that PublishedReportPath builds; PublishedReportExists checks that same path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using IBM.TUAM.Common;
using IBM.TUAM.Data;
using Microsoft.Reporting.WebForms;
using Npgsql;

namespace IBM.TUAM.Reporting
{
    /* renders a report with its parameter values and data, and publishes it to the published reports folder */
    class ReportViewerManager
    {
        private LocalReport localReport = new LocalReport();
        private ReportWrapper wrapper;

        public void LoadReport(ReportWrapper wrapper)
        {
            this.wrapper = wrapper;
            localReport.LoadReportDefinition(new StringReader(wrapper.Definition.ToString()));
            List<ReportParameter> reportParameters = new List<ReportParameter>();
            foreach (ReportParameterInfo rParm in wrapper.ReportParameterInfo)
            {
                // A parameter without a Value is passed with a null value.
                reportParameters.Add(new ReportParameter(rParm.Name, rParm.Value));
            }
            localReport.SetParameters(reportParameters);

            XNamespace ns = wrapper.Definition.Root.Name.Namespace;
            foreach (XElement dataSet in wrapper.Definition.Descendants(ns + "DataSet"))
            {
                // Every report parameter is bound to every data set's query, whether that query
                // uses it or not.
                List<NpgsqlParameter> queryParameters = new List<NpgsqlParameter>();
                foreach (ReportParameterInfo rParm in wrapper.ReportParameterInfo)
                {
                    queryParameters.Add(new NpgsqlParameter(rParm.Name, rParm.Value));
                }
                // Element returns null when a data set lacks Query or CommandText, and reading
                // .Value then throws NullReferenceException.
                string commandText = dataSet.Element(ns + "Query").Element(ns + "CommandText").Value;
                // The data source takes the data set's Name, which is how the report's regions
                // find their rows.
                localReport.DataSources.Add(new ReportDataSource(dataSet.Attribute("Name").Value,
                    DataCollection.ExecuteQuery(commandText, queryParameters.ToArray())));
            }
        }

        /* PDF and XLS as rendered; RDL as the definition with the values used as its parameters' defaults */
        public void PublishReport(string type, string fileExtension, string location, string subLocation,
            string reportPeriod, string reportName)
        {
            string path = PublishedReportPath(type, fileExtension, location, subLocation, reportPeriod, reportName);
            // CreateDirectory builds any missing folders and does nothing for ones that already
            // exist.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (fileExtension == ReportRequest.RDL)
            {
                // Copying the document leaves the loaded definition untouched, so later publishes
                // still start from the original defaults.
                XDocument published = new XDocument(wrapper.Definition);
                XNamespace ns = published.Root.Name.Namespace;
                List<XElement> reportParameters = published.Descendants(ns + "ReportParameter").ToList();
                // The i-th ReportParameter element is paired with the i-th ReportParameterInfo.
                // This holds because ReportWrapper built that list from the same Descendants walk
                // in document order, and the copy keeps that order and count.
                for (int i = 0; i < reportParameters.Count; i++)
                {
                    // The old default is removed first, so the batch's value becomes the
                    // parameter's only default.
                    reportParameters[i].Element(ns + "DefaultValue")?.Remove();
                    reportParameters[i].Add(new XElement(ns + "DefaultValue",
                        new XElement(ns + "Values", new XElement(ns + "Value", wrapper.ReportParameterInfo[i].Value))));
                }
                published.Save(path);
            }
            else
            {
                // Any extension other than PDF is rendered as Excel.
                File.WriteAllBytes(path, localReport.Render(fileExtension == ReportRequest.PDF ? "PDF" : "Excel"));
            }
        }

        public bool PublishedReportExists(string type, string fileExtension, string location, string subLocation,
            string reportPeriod, string reportName)
        {
            return File.Exists(PublishedReportPath(type, fileExtension, location, subLocation, reportPeriod, reportName));
        }

        public string PublishedReportPath(string type, string fileExtension, string location, string subLocation,
            string reportPeriod, string reportName)
        {
            // For example, type "Monthly", location "A", subLocation "B", period "P1", name
            // "Usage" and extension "pdf" give Monthly/A/B/P1/Usage.pdf under the published
            // folder. Path.Combine restarts at any rooted segment, dropping the segments before
            // it.
            return Path.Combine(new ConfigurationSettings().PublishedReportsPath, type, location, subLocation, reportPeriod,
                reportName + "." + fileExtension);
        }
    }
}
