/*
 * Every property read calls Setting anew, so nothing is cached: a changed environment variable
 * takes effect on the next read, and the data and report classes simply create a new instance
 * whenever they need a value.
 */
using System;
using System.IO;

namespace IBM.TUAM.Common
{
    /* the program's settings, each from an environment variable, else the default of the README's setup */
    class ConfigurationSettings
    {
        public char LastSortedSequenceCharacter
        {
            // Only the first character is kept, so "abc" gives 'a'; Setting never returns an empty
            // string here, so index 0 is always in range.
            get { return Setting("TUAM_LAST_SORTED_SEQUENCE_CHARACTER", "z")[0]; }
        }

        public string ConnectionString
        {
            get { return Setting("TUAM_CONNECTION_STRING", "Host=localhost;Username=postgres;Password=postgres;Database=tuam"); }
        }

        public string ReportDefinitionsPath
        {
            get { return Setting("TUAM_REPORT_DEFINITIONS_PATH", Path.Combine(AppContext.BaseDirectory, "Reports")); }
        }

        public string PublishedReportsPath
        {
            get { return Setting("TUAM_PUBLISHED_REPORTS_PATH", Path.Combine(Path.GetTempPath(), "BatchReporting", "published")); }
        }

        private static string Setting(string name, string defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(name);
            // An empty variable is treated the same as an unset one.
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
    }
}
