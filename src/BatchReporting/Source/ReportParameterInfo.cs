/*
 * The constructor reads a parameter's name, visibility, blank rule and default out of its RDL
 * element once, using the element's own namespace. Afterwards only Value changes; it stays null
 * until the batch assigns it.
 */
using System.Xml.Linq;

namespace IBM.TUAM.Reporting
{
    /* a ReportParameter of a report definition, and the value the batch gives it */
    class ReportParameterInfo
    {
        private string name;
        private bool visible;
        private bool allowBlank;
        private string defaultValue;
        /// <summary>
        /// A null value means no value has been assigned; an empty string counts as a value.
        /// </summary>
        private string value = null;

        public ReportParameterInfo(XElement reportParameter)
        {
            XNamespace ns = reportParameter.Name.Namespace;
            name = reportParameter.Attribute("Name").Value;
            // Only the exact text "true" hides the parameter; a missing element, or "True", leaves
            // it visible.
            visible = (string)reportParameter.Element(ns + "Hidden") != "true";
            allowBlank = (string)reportParameter.Element(ns + "AllowBlank") == "true";
            // Only the first Value is read. The null-conditional chain gives null when any level
            // is missing, which makes HasDefault false.
            defaultValue = (string)reportParameter.Element(ns + "DefaultValue")?.Element(ns + "Values")?.Element(ns + "Value");
        }

        public string Name
        {
            get { return name; }
        }

        public bool Visible
        {
            get { return visible; }
        }

        public bool AllowBlank
        {
            get { return allowBlank; }
        }

        public bool HasDefault
        {
            get { return defaultValue != null; }
        }

        public string Default
        {
            get { return defaultValue; }
        }

        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }

        public bool HasValue
        {
            get { return value != null; }
        }
    }
}
