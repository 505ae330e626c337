/*
 * Loads the definition once, in the constructor, and collects one ReportParameterInfo per
 * ReportParameter element in document order. ReportViewerManager relies on that order when it
 * writes defaults back into a copy.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using IBM.TUAM.Common;

namespace IBM.TUAM.Reporting
{
    /* a report definition (RDL) of the report definitions folder */
    class ReportWrapper
    {
        private XDocument definition;
        private List<ReportParameterInfo> reportParameterInfo = new List<ReportParameterInfo>();

        public ReportWrapper(string reportFile)
        {
            // A relative file name is resolved against the definitions folder, while a rooted one
            // replaces it.
            definition = XDocument.Load(Path.Combine(new ConfigurationSettings().ReportDefinitionsPath, reportFile));
            // Only elements in the root's namespace are counted.
            foreach (XElement reportParameter in definition.Descendants(definition.Root.Name.Namespace + "ReportParameter"))
            {
                reportParameterInfo.Add(new ReportParameterInfo(reportParameter));
            }
        }

        public XDocument Definition
        {
            get { return definition; }
        }

        public List<ReportParameterInfo> ReportParameterInfo
        {
            get { return reportParameterInfo; }
        }
    }
}
