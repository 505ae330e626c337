/*
 * Builds the full set of named report parameters for a batch report from the values a caller
 * supplies. Callers add raw values with addParameter and then call addCalculatedParameters. That
 * call reads account code structures, rate groups and calendar periods through DataCollection and
 * fills in derived keys such as date ranges, account code bounds, per-level lengths and rate
 * codes. ProcessDateKeyword turns a date keyword into start and end dates, stores them in the
 * shared dictionary, and records any calendar lookup failure in the success flag that
 * addCalculatedParameters returns. Results are read back with getParameterValue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using IBM.TUAM.Common;
using IBM.TUAM.Messages;
using IBM.TUAM.Data;
using System.Globalization;
using IBM.TUAM.Logging;

namespace IBM.TUAM.Reporting
{
    class ReportParameters
    {
        /// <summary>
        /// Keys compare case-insensitively under the current culture, so "dateKeyword" and
        /// "DateKeyword" name the same entry.
        /// </summary>
        Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Set to false only by ProcessDateKeyword, when a calendar period lookup does not return
        /// exactly one row. Nothing sets it back to true, so after one failure every later
        /// addCalculatedParameters call on this instance returns false.
        /// </summary>
        private bool success = true;

        public ReportParameters()
        {

        }

        /// <summary>
        /// Returns null rather than throwing when the key is absent.
        /// </summary>
        public string getParameterValue(string key)
        {
            if (parameters.ContainsKey(key))
                return parameters[key];
            return null;
        }

        /// <summary>
        /// Uses Dictionary.Add, so adding the same name twice, even in different case, throws
        /// ArgumentException instead of replacing the value.
        /// </summary>
        public void addParameter(string parameterName, string parameterValue)
        {
            parameters.Add(parameterName, parameterValue);
        }

        /// <summary>
        /// UserID must already be present, because every structure lookup indexes it directly.
        /// Returns false when a CURPERIOD or PREPERIOD keyword found no single calendar period, but
        /// the other parameters are still filled in.
        /// </summary>
        public bool addCalculatedParameters()
        {
            DataTable strucs;
            string structures;
            string structure;
            string varDateStart;
            string varDateEnd;
            DataTable rowTable;
            int rowCount;
            int nextAvailable;
            ConfigurationSettings conf;
            char highest;
            DateTime cmpPrdStart;
            DateTime cmpPrdEnd;
            string cmpStrtStr;
            string cmpEndStr;
            /* calculate the report parameters from a selection code*/
            if (parameters.ContainsKey("DateKeyword"))
            {
                // The returned dates are discarded here because ProcessDateKeyword already stores
                // them as DateStart and DateEnd.
                ProcessDateKeyword(parameters["DateKeyword"], out _, out _);
            }
            if (parameters.ContainsKey("AccountCodeStructureName"))
            {
                strucs = DataCollection.SelectAccountCodeStructure(parameters["AccountCodeStructureName"], parameters["UserID"]);
                // When no structure matches the name for this user, the user's default structure
                // is used instead. Its name replaces the supplied one so that the later lookups by
                // name find it.
                if (strucs.Rows.Count == 0)
                {
                    strucs = DataCollection.DefaultAcctStructureForUser(parameters["UserID"]);
                    parameters["AccountCodeStructureName"] = strucs.Rows[0]["AccountStructureName"].ToString();
                }
                structures = null;
                foreach (DataRow r in strucs.Rows)
                {
                    // Builds a comma list of level lengths. Levels of length 3, 4 and 5 give
                    // "3,4,5,", and the Substring cuts the trailing comma to leave "3,4,5". The
                    // table must have at least one row for this to work.
                    structures += Convert.ToInt32(r["AccountLength"]).ToString() + ",";
                }
                structures = structures.Substring(0, structures.Length - 1);
                parameters.Add("AccountCodeStructure", structures);
            }
            else
            {
                // With no structure named, the user's default is used and its name is stored so
                // the by-name lookups below find it.
                strucs = DataCollection.DefaultAcctStructureForUser(parameters["UserID"]);
                parameters.Add("AccountCodeStructureName", strucs.Rows[0]["AccountStructureName"].ToString());
                structure = null;
                foreach (DataRow r in strucs.Rows)
                {
                    structure += Convert.ToInt32(r["AccountLength"]).ToString() + ",";
                }
                structure = structure.Substring(0, structure.Length - 1);
                parameters.Add("AccountCodeStructure", structure);
            }
            if (!parameters.ContainsKey("InvoiceLevel"))
            {
                parameters.Add("InvoiceLevel", "1");
            }
            else
            {
                strucs = DataCollection.SelectAccountCodeStructure(parameters["AccountCodeStructureName"], parameters["UserID"]);
                // Caps the requested level at the number of levels in the structure; asking for
                // level 5 of a three-level structure gives 3.
                if (int.Parse(parameters["InvoiceLevel"]) > strucs.Rows.Count)
                {
                    parameters["InvoiceLevel"] = Convert.ToString(strucs.Rows.Count);
                }
            }
            // Queried again by name because the name may have been replaced by the default above.
            strucs = DataCollection.SelectAccountCodeStructure(parameters["AccountCodeStructureName"], parameters["UserID"]);
            int levelToCheck = Convert.ToInt32(parameters["InvoiceLevel"]);
            // InvoiceLevel is one-based while rows are zero-based, so level 2 reads row 1.
            int accountStart = Convert.ToInt32(strucs.Rows[levelToCheck - 1]["StartPosition"]);
            int accountLength = Convert.ToInt32(strucs.Rows[levelToCheck - 1]["AccountLength"]);
            int subTotalLength = 0;
            // The subtotal length comes from the level above the invoice level. With levels 3, 4,
            // 5 and InvoiceLevel 2 it is 3, and at level 1 it equals the level's own length.
            if (levelToCheck > 1)
            {
                subTotalLength = Convert.ToInt32(strucs.Rows[levelToCheck - 2]["AccountLength"]);
            }
            else
            {
                subTotalLength = accountLength;
            }
            parameters.Add("AccountStart", accountStart.ToString());
            parameters.Add("AccountLength", accountLength.ToString());
            parameters.Add("SubTotalLength", subTotalLength.ToString());
            /* process wildcard selections*/
            string yearStart = null;
            string yearEnd = null;
            // Year is written through the indexer, so it overwrites any DateStart and DateEnd set
            // from DateKeyword. The range runs from January 1 to December 31 of that year, in
            // yyyy-MM-dd form.
            if (parameters.ContainsKey("Year"))
            {
                yearStart = new DateTime(int.Parse(parameters["Year"]), 1, 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                parameters["DateStart"] = yearStart;
                yearEnd = new DateTime(int.Parse(parameters["Year"]), 12, 31).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                parameters["DateEnd"] = yearEnd;
                parameters.Add("YearStart", yearStart);
                parameters.Add("YearEnd", yearEnd);
            }
            if (parameters.ContainsKey("AccountCodeStart"))
            {
                // LOWEST or a blank value becomes spaces as long as the invoice level's account
                // length. The == test is case-sensitive, so "lowest" is kept as given.
                if ((parameters["AccountCodeStart"] == "LOWEST") || (parameters["AccountCodeStart"].Trim().Length == 0))
                {
                    parameters["AccountCodeStart"] = "".PadRight(accountLength, ' ');
                }
            }
            else
            {
                parameters.Add("AccountCodeStart", "".PadRight(accountLength, ' '));
            }
            conf = new ConfigurationSettings();
            // The configured last sort character forms the upper bound, so HIGHEST or a blank
            // value becomes that character repeated accountLength times.
            highest = conf.LastSortedSequenceCharacter;
            if (parameters.ContainsKey("AccountCodeEnd"))
            {
                if ((parameters["AccountCodeEnd"] == "HIGHEST") || (parameters["AccountCodeEnd"].Trim().Length == 0))
                {
                    parameters["AccountCodeEnd"] = "".PadRight(accountLength, highest);
                }
            }
            else
            {
                parameters.Add("AccountCodeEnd", "".PadRight(accountLength, highest));
            }
            if (!parameters.ContainsKey("Graph"))
            {
                parameters.Add("Graph", "N");
            }
            /* process simple selections*/
            if (!parameters.ContainsKey("InvoiceNumber"))
            {
                parameters.Add("InvoiceNumber", "1");
            }

            strucs = DataCollection.SelectAccountCodeStructure(parameters["AccountCodeStructureName"], parameters["UserID"]);
            // Keys run AccountLength1, AccountLength2 and so on, in the order
            // SelectAccountCodeStructure returns the rows.
            nextAvailable = 1;
            foreach (DataRow r in strucs.Rows)
            {
                parameters.Add("AccountLength" + nextAvailable.ToString(), Convert.ToInt32(r["AccountLength"]).ToString());
                nextAvailable++;
            }

            // Slots up to AccountLength9 that the structure does not fill get their own number as
            // the value. For a three-level structure, AccountLength4 through AccountLength9 hold
            // "4" through "9".
            for (int a = nextAvailable; a < 10; a++)
            {
                parameters.Add("AccountLength" + a.ToString(), Convert.ToString(a));
            }
            
            /* rate groups and rates for detail reports*/
            if (!parameters.ContainsKey("RateGroup4DetRpts"))
            {
                // Defaults to the first used rate group returned. If there are none, the key stays
                // absent and the rate block below is skipped.
                rowTable = DataCollection.SelectUsedRateGroups();
                if (rowTable.Rows.Count > 0)
                {
                    parameters.Add("RateGroup4DetRpts", Convert.ToInt32(rowTable.Rows[0]["RateGroupID"]).ToString());
                }
            }
            if (parameters.ContainsKey("RateGroup4DetRpts"))
            {
                rowTable = DataCollection.SelectUsedRates(int.Parse(parameters["RateGroup4DetRpts"]));
                rowCount = 1;
                foreach (DataRow r in rowTable.Rows)
                {
                    // Rate codes are numbered from RateCode1 in the order SelectUsedRates returns
                    // them.
                    parameters.Add("RateCode" + Convert.ToString(rowCount), r["RateCode"].ToString());
                    rowCount++;
                }
                DataTable rateGroup = DataCollection.SelectRateGroup(int.Parse(parameters["RateGroup4DetRpts"]));
                if (rateGroup.Rows.Count > 0)
                {
                    // The group's own title replaces any GroupTitle the caller supplied.
                    if (parameters.ContainsKey("GroupTitle"))
                        parameters["GroupTitle"] = rateGroup.Rows[0]["GroupTitle"].ToString();
                    else
                        parameters.Add("GroupTitle", rateGroup.Rows[0]["GroupTitle"].ToString());
                }
            }
            /* period dates for comparison reports*/
            if (parameters.ContainsKey("YearPeriodStart"))
            {
                // The outputs are discarded; this call stores DateStart and DateEnd for the
                // year-period keyword.
                ProcessDateKeyword(parameters["YearPeriodStart"], out _, out _);
            }
            if (parameters.ContainsKey("varDateKeyword") && parameters.ContainsKey("CompareToKeyword"))
            {
                // Both keys are needed: the base period comes from varDateKeyword, and
                // CompareToKeyword decides how far back to shift it.
                ProcessDateKeyword(parameters["varDateKeyword"], out varDateStart, out varDateEnd);
                // DateTime.Parse reads these strings under the current culture, so the display
                // form must be parseable there.
                cmpPrdStart = DateTime.Parse(varDateStart);
                cmpPrdEnd = DateTime.Parse(varDateEnd);
                // Only the exact value LASTMONTH shifts by one month; any other CompareToKeyword
                // shifts by one year. AddMonths clamps the day, so a period ending on the 31st,
                // moved back a month, ends on the last day of the shorter month.
                if (parameters["CompareToKeyword"].Equals("LASTMONTH"))
                {
                    cmpPrdStart = cmpPrdStart.AddMonths(-1);
                    cmpPrdEnd = cmpPrdEnd.AddMonths(-1);
                }
                else
                {
                    cmpPrdStart = cmpPrdStart.AddYears(-1);
                    cmpPrdEnd = cmpPrdEnd.AddYears(-1);
                }
                cmpStrtStr = cmpPrdStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                cmpEndStr = cmpPrdEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // varDateStart and varDateEnd keep the base period in display form, while the keys
                // ending in 2 hold the comparison period in yyyy-MM-dd.
                parameters.Add("varDateStart", varDateStart);
                parameters.Add("varDateEnd", varDateEnd);
                parameters.Add("varDateStart2", cmpStrtStr);
                parameters.Add("varDateEnd2", cmpEndStr);
            }
            return success;
        }
        /// <summary>
        /// Outputs start empty, so a failed calendar lookup returns empty strings.
        /// </summary>
        private void ProcessDateKeyword(string dateKeyword, out string dateStart, out string dateEnd)
        {

            dateStart = "";
            dateEnd = "";
            /* collect a date for every year for which there is usage*/
            if (dateKeyword.Equals("ALL"))
            {
                // Fallback start year, used when CalendarYears returns no rows.
                int startYear = 1998;
                DataTable years = DataCollection.CalendarYears();
                if (years != null && years.Rows.Count > 0)
                {
                    // Takes the first column of the last row as the start year, so the query's row
                    // order decides the start. The column must hold an int for the cast.
                    startYear = (int)years.Rows[years.Rows.Count - 1][0];
                }
                dateStart = DateUtil.ConvertDateToShortDisplay(new DateTime(startYear, 1, 1));
                // The range ends at the end of the current year, as DateUtil resolves CURYEAR.
                dateEnd = DateUtil.ConvertDateToShortDisplay(DateUtil.GetDateEndFromKeyword("CURYEAR"));
            }
            else if (dateKeyword.Equals("CURPERIOD"))
            {
                DataTable period = DataCollection.CurrentPeriod();
                // Exactly one period row is required. Zero or several rows log
                // CALENDAR_IS_NOT_DEFINED and clear success, leaving both dates empty.
                if (period.Rows.Count == 1)
                {
                    dateStart = DateUtil.ConvertDateToShortDisplay((DateTime)period.Rows[0]["PeriodBeginDate"]);
                    dateEnd = DateUtil.ConvertDateToShortDisplay((DateTime)period.Rows[0]["PeriodEndDate"]);
                }
                else
                {
                    object[] _params = { "CURPERIOD" };
                    TUAMLoggerFactory.Logger.Log(true, Level.ERROR, GetType(), "addCalculatedParameters", "IBM.TUAM.Messages.BatchMessages", "CALENDAR_IS_NOT_DEFINED", _params);
                    success = false;
                }
            }
            else if (dateKeyword.Equals("PREPERIOD"))
            {
                DataTable period = DataCollection.PreviousPeriod();
                if (period.Rows.Count == 1)
                {
                    dateStart = DateUtil.ConvertDateToShortDisplay((DateTime)period.Rows[0]["PeriodBeginDate"]);
                    dateEnd = DateUtil.ConvertDateToShortDisplay((DateTime)period.Rows[0]["PeriodEndDate"]);
                }
                else
                {
                    object[] _params = { "PREPERIOD" };
                    TUAMLoggerFactory.Logger.Log(true, Level.ERROR, GetType(), "addCalculatedParameters", "IBM.TUAM.Messages.BatchMessages", "CALENDAR_IS_NOT_DEFINED", _params);
                    success = false;
                }
            }
            else
            {
                // Any other keyword is resolved by DateUtil's keyword methods.
                dateStart = DateUtil.ConvertDateToShortDisplay(DateUtil.GetDateStartFromKeyword(dateKeyword));
                dateEnd = DateUtil.ConvertDateToShortDisplay(DateUtil.GetDateEndFromKeyword(dateKeyword));
            }
            // Stored with Add, so DateStart and DateEnd must not already exist. The empty strings
            // from a failed lookup are still stored.
            parameters.Add("DateStart", dateStart);
            parameters.Add("DateEnd", dateEnd);
        }

    }
}
