// Stand-in for Microsoft Report Viewer's LocalReport (Microsoft.Reporting.WebForms), which renders report definitions
// to PDF and Excel and which no NuGet package serves for .NET on Linux. Only the members that ReportViewerManager calls.
// It renders what it is given: the report's text boxes (its title), each parameter with its value and each data set's
// rows; "PDF" as a plain PDF of those lines, "Excel" as the same lines with tab-separated columns.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.Reporting.WebForms
{
    class ReportParameter
    {
        public ReportParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    class ReportDataSource
    {
        public ReportDataSource(string name, DataTable value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public DataTable Value { get; private set; }
    }

    class LocalReport
    {
        private const int LinesPerPage = 50;
        private XDocument definition;
        private List<ReportParameter> parameters = new List<ReportParameter>();
        private Collection<ReportDataSource> dataSources = new Collection<ReportDataSource>();

        public Collection<ReportDataSource> DataSources
        {
            get { return dataSources; }
        }

        public void LoadReportDefinition(TextReader reportDefinition)
        {
            definition = XDocument.Load(reportDefinition);
        }

        public void SetParameters(IEnumerable<ReportParameter> reportParameters)
        {
            // This stub appends, so a second call repeats the parameters; Report Viewer's
            // LocalReport instead assigns each value to the defined parameter of that name.
            parameters.AddRange(reportParameters);
        }

        public byte[] Render(string format)
        {
            List<string> lines = RenderLines();
            // Any format other than "Excel" yields a PDF in this stub, whereas Report Viewer
            // rejects a format name it does not support.
            if (format == "Excel")
            {
                return Encoding.UTF8.GetBytes(string.Join("\n", lines) + "\n");
            }
            return RenderPdf(lines);
        }

        /* the text boxes (=Parameters!Name.Value resolved), the parameters, then each data set's columns and rows */
        private List<string> RenderLines()
        {
            List<string> lines = new List<string>();
            XNamespace ns = definition.Root.Name.Namespace;
            foreach (XElement value in definition.Descendants(ns + "TextRun").Elements(ns + "Value"))
            {
                // Only a value that is exactly =Parameters!Name.Value is replaced, and an unknown
                // name becomes empty. Any other expression is printed as written, whereas Report
                // Viewer evaluates text box expressions.
                lines.Add(Regex.Replace(value.Value, @"^=Parameters!(\w+)\.Value$",
                    m => parameters.Find(p => p.Name == m.Groups[1].Value)?.Value));
            }
            lines.Add("");
            foreach (ReportParameter parameter in parameters)
            {
                lines.Add(parameter.Name + "\t" + parameter.Value);
            }
            foreach (ReportDataSource dataSource in dataSources)
            {
                lines.Add("");
                lines.Add(dataSource.Name);
                List<string> cells = new List<string>();
                foreach (DataColumn column in dataSource.Value.Columns)
                {
                    cells.Add(column.ColumnName);
                }
                lines.Add(string.Join("\t", cells));
                foreach (DataRow row in dataSource.Value.Rows)
                {
                    cells.Clear();
                    foreach (object cell in row.ItemArray)
                    {
                        cells.Add(Convert.ToString(cell, CultureInfo.InvariantCulture));
                    }
                    lines.Add(string.Join("\t", cells));
                }
            }
            return lines;
        }

        /* a PDF of Helvetica text, LinesPerPage lines a page (Latin-1: one byte a character) */
        private static byte[] RenderPdf(List<string> lines)
        {
            int pageCount = Math.Max(1, (lines.Count + LinesPerPage - 1) / LinesPerPage);
            List<string> objects = new List<string>();
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            StringBuilder kids = new StringBuilder();
            for (int page = 0; page < pageCount; page++)
            {
                kids.AppendFormat("{0} 0 R ", 4 + 2 * page);
            }
            objects.Add("<< /Type /Pages /Kids [" + kids + "] /Count " + pageCount + " >>");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            for (int page = 0; page < pageCount; page++)
            {
                StringBuilder text = new StringBuilder("BT /F1 10 Tf 14 TL 50 760 Td\n");
                foreach (string line in lines.GetRange(page * LinesPerPage, Math.Min(LinesPerPage, lines.Count - page * LinesPerPage)))
                {
                    text.Append("(" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\t", "    ") + ") '\n");
                }
                text.Append("ET");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> " +
                    "/Contents " + (5 + 2 * page) + " 0 R >>");
                objects.Add("<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream");
            }
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                pdf.Append(offset.ToString("D10") + " 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return Encoding.Latin1.GetBytes(pdf.ToString());
        }
    }
}
