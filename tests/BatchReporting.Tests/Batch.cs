/*
 * Test helpers that start the batch program as a separate dotnet process, run SQL on the database
 * named by the configured connection string, and read back what the mail server wrote. A test
 * calls ClearMailsAndPublishedReports first, so the mail directory and published reports folder
 * hold only what its own runs produce. Mails then turns each received file into searchable text.
 * The assembly attribute stops the tests running in parallel, because all of them share this
 * database and these directories.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using IBM.TUAM.Common;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IBM.TUAM.Reporting.Tests
{
    /* runs the program as it starts, on the database and mail server that services.sh started */
    static class Batch
    {
        /// <summary>
        /// Each file in this directory counts as one received mail, and the directory must exist or
        /// Directory.GetFiles throws.
        /// </summary>
        public const string MailDirectory = "/tmp/BatchReporting/mail/new";

        /* the exit code and the console output of BatchReporting with these arguments */
        public static int Run(out string output, params string[] args)
        {
            // Only standard output is captured, so anything the program writes to standard error
            // is not in the returned text.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BatchReporting.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using (Process process = Process.Start(start))
            {
                // The output is read to its end before waiting, so a full pipe buffer cannot block
                // the child while the test waits on it.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public static void Sql(string commandText)
        {
            // Each call opens its own connection, and commandText may hold several statements
            // separated by semicolons, which run as one command.
            using (NpgsqlConnection connection = new NpgsqlConnection(new ConfigurationSettings().ConnectionString))
            {
                connection.Open();
                new NpgsqlCommand(commandText, connection).ExecuteNonQuery();
            }
        }

        public static void ClearMailsAndPublishedReports()
        {
            foreach (string file in Directory.GetFiles(MailDirectory))
            {
                File.Delete(file);
            }
            string published = new ConfigurationSettings().PublishedReportsPath;
            if (Directory.Exists(published))
            {
                // The whole folder is removed, not just emptied, so tests can assert that it does
                // not exist when nothing was published.
                Directory.Delete(published, true);
            }
        }

        /* each received mail as received, then its base64 parts decoded */
        public static List<string> Mails()
        {
            List<string> mails = new List<string>();
            foreach (string file in Directory.GetFiles(MailDirectory))
            {
                string raw = File.ReadAllText(file);
                StringBuilder mail = new StringBuilder(raw);
                // A part is one or more lines made only of base64 characters, each ending in a
                // newline, that follow a blank line; for example "\n\nQUJD\n" yields the part
                // "QUJD\n", which decodes to "ABC".
                foreach (Match part in Regex.Matches(raw, @"(?<=\n\n)([A-Za-z0-9+/=]+\n)+"))
                {
                    // The part's lines are joined before decoding, and the decoded UTF-8 text is
                    // appended after the raw mail so one search covers both.
                    mail.Append("\n" + Encoding.UTF8.GetString(Convert.FromBase64String(part.Value.Replace("\n", ""))));
                }
                mails.Add(mail.ToString());
            }
            return mails;
        }
    }
}
