/*
 * Turns an HTML report template into a finished page by substituting placeholders and running
 * embedded SQL against a StorageDatabase, and runs such reports on a weekly schedule. Report reads
 * its parameter header when constructed and lets callers fill parameter values. Generate then
 * resolves text variables, date and shift macros and $$ or && query blocks into m_Output, which
 * SaveToFile writes out. SQL parameter values gathered while substituting are handed to every
 * later query. AutoReportItem drives that same sequence for one scheduled report, and
 * ReportManagerParameters carries the paths, names, culture, language strings and keyword
 * delegates both classes read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Evraro.BelvaRo.StorageDatabase;
using System.Data;

namespace Evraro.BelvaRo.Reporting
{
    /// <summary>
    /// One report template on disk, plus its parameters and last rendered output. The constructor
    /// is internal, and AutoReportItem gets instances from ReportManager.NewReport.
    /// </summary>
    public class Report
    {
        /// <summary>
        /// Used for the database-type checks that pick Jet or SQLite date syntax, by
        /// ExpandParameters, and to run every embedded query.
        /// </summary>
        private Evraro.BelvaRo.StorageDatabase.StorageDatabase m_Database;
        private ReportManagerParameters m_ManagerParameters;

        /// <summary>
        /// Subfolder under ReportSetPath plus TableName that holds the template; Name is the
        /// template's file name without the .html extension.
        /// </summary>
        private string m_Directory = "";
        public string Directory { get { return m_Directory; } }

        private string m_Name = "";
        public string Name { get { return m_Name; } }

        public Evraro.BelvaRo.StorageDatabase.StorageDatabase Database { get { return m_Database; } }

        public ReportManagerParameters ManagerParameters { get { return m_ManagerParameters; } }

        /// <summary>
        /// Filled by Load from the template header in file order. GetParameter and the %ID%
        /// substitutions in Generate both work from this list, and the public setter can replace it
        /// wholesale.
        /// </summary>
        private IList<ReportParam> m_Parameters = new List<ReportParam>();

        /// <summary>
        /// Reads the template file immediately through Load, so a missing or unreadable template
        /// makes construction itself throw.
        /// </summary>
        internal Report(string directory, string name, Evraro.BelvaRo.StorageDatabase.StorageDatabase database, ReportManagerParameters managerParameters)
        {
            m_Directory = directory;
            m_Name = name;
            m_Database = database;
            m_ManagerParameters = managerParameters;
            Load();
        }

        /// <summary>
        /// Linear, case-sensitive search that returns the first parameter whose ID equals paramID,
        /// or null if none does. Callers that dereference the result, as AutoReportItem.Invoke
        /// does, need the ID to exist.
        /// </summary>
        public ReportParam GetParameter(string paramID)
        {
            foreach (ReportParam p in m_Parameters)
                if (p.ID == paramID)
                    return p;
            return null;
        }

        public IList<ReportParam> Parameters { get { return m_Parameters; } set { m_Parameters = value; } }

        /// <summary>
        /// Lets each parameter fill itself from the database and manager settings. AutoReportItem
        /// calls this before assigning its stored values, so those values override anything Expand
        /// puts in Value.
        /// </summary>
        public void ExpandParameters() { foreach (ReportParam p in m_Parameters) { p.Expand(m_Database, m_ManagerParameters); } }

        private void Load()
        {
            string line = "";

            // The template path is ReportSetPath + TableName + \directory\name.html, read as
            // Windows code page 1252. ReportSetPath is concatenated directly, so it has to end
            // with a separator.
            string filename = m_ManagerParameters.ReportSetPath + m_ManagerParameters.TableName + "\\" + m_Directory + "\\" + m_Name + ".html";
            StreamReader sr = new StreamReader(filename, Encoding.GetEncoding(1252));
            line = sr.ReadLine();
            // Only the leading run of lines that begin with <!--% are parameters, and reading
            // stops at the first other line. The template therefore needs at least one line after
            // that block, because ReadLine returns null at end of file.
            while (line.StartsWith("<!--%"))
            {
                m_Parameters.Add(ReportParam.Parse(line));
                line = sr.ReadLine();
            }
            sr.Close();
        }

        /// <summary>
        /// Holds the page produced by the last Generate call. It stays empty until Generate runs,
        /// and it is what SaveToFile writes.
        /// </summary>
        private string m_Output = "";

        #region RenderTime
        public string Output { get { return m_Output; } }

        /// <summary>
        /// Overwrites any existing file (append is false) using code page 1252. Any failure, not
        /// only a locked file, surfaces as a ReportException that names this report and wraps the
        /// original exception.
        /// </summary>
        public void SaveToFile(string filename)
        {
            try
            {
                StreamWriter sw = new StreamWriter(filename, false, Encoding.GetEncoding(1252));
                sw.Write(m_Output);
                sw.Close();
            }
            catch (Exception ex)
            {
                throw new ReportException("Unable to save report to file - file might be in use. (" + m_Name + ")", ex);
            }
        }

        public string SaveToTempFile()
        {
            DateTime dt = DateTime.Now;
            // Uses local time, with day and month not zero-padded and hour, minute and second
            // padded to two digits. Two saves within the same second get the same name, and the
            // second overwrites the first.
            string timestamp = dt.Day.ToString() + "." + dt.Month.ToString() + "." + dt.Year.ToString() + "-" + dt.Hour.ToString("00") + "." + dt.Minute.ToString("00") + "." + dt.Second.ToString("00");
            // The temp file goes straight into ReportSetPath, not into the report's own directory.
            // The path is returned so the caller can open or delete it.
            string tempfile = m_ManagerParameters.ReportSetPath + "Report-" + timestamp + ".html";
            SaveToFile(tempfile);
            return tempfile;
        }

        /// <summary>
        /// Generates the rendered report from HTML template.
        /// </summary>
        public void Generate()
        {
            // Same path as Load. The whole file, parameter header included, is read again here, so
            // the rendered text reflects the file as it is when Generate runs.
            string filename = m_ManagerParameters.ReportSetPath + m_ManagerParameters.TableName + "\\" + m_Directory + "\\" + m_Name + ".html";

            string html = "";
            int pos_start = -1;
            int pos_end = -1;
            string variable = "";
            string replacer = "";
            // Collects named values (@ID, or @ID0, @ID1 and so on) for parameters of && type. The
            // same dictionary is passed to every ExecuteScalar and ExecuteQuery call below, so
            // those queries refer to the values by name instead of receiving them inline.
            Dictionary<string, string> sqlParameters = new Dictionary<string, string>();

            //variables
            string commonVariablesCode = "";
            // CommonVariables.evraro sits beside the table's report folders and is required.
            // Unlike Report.css, a missing file here throws out of Generate.
            StreamReader sr_variables = new StreamReader(m_ManagerParameters.ReportSetPath + m_ManagerParameters.TableName + "\\CommonVariables.evraro", Encoding.GetEncoding(1252));
            commonVariablesCode = sr_variables.ReadToEnd();
            sr_variables.Close();

            // Each non-empty line is name=value, split at the first '=', so values may contain
            // further '=' signs. A non-empty line without any '=' makes kv[1] throw.
            string[] commonVariableLines = commonVariablesCode.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            string[] commonVariableNames = new string[commonVariableLines.Length];
            string[] commonVariableValues = new string[commonVariableLines.Length];
            for (int i = 0; i < commonVariableLines.Length; i++)
            {
                string[] kv = commonVariableLines[i].Split(new char[] { '=' }, 2);
                commonVariableNames[i] = kv[0];
                commonVariableValues[i] = kv[1];
            }

            //css
            string css = "";
            // The stylesheet is optional: any error while reading Report.css makes %Stylesheet%
            // become empty text.
            try
            {
                StreamReader sr_css = new StreamReader(m_ManagerParameters.ReportSetPath + m_ManagerParameters.TableName + "\\Report.css", Encoding.GetEncoding(1252));
                css = "<style>\n" + sr_css.ReadToEnd() + "</style>\n";
                sr_css.Close();
            }
            catch (Exception)
            {
                css = "";
            }

            StreamReader sr_html = new StreamReader(filename, Encoding.GetEncoding(1252));
            html = sr_html.ReadToEnd();
            sr_html.Close();

            //Replace CommonVariables css, hours... and other useful stuff
            html = html.Replace("%Stylesheet%", css);

            // For Jet databases, the three duration placeholders are renamed to their Jet variants
            // before common variables are applied. This lets the common-variables file define
            // Jet-specific SQL under those names; renaming them after that loop would leave the
            // Jet names unresolved.
            if (m_Database.LocalDatabaseType == typeof(JetLocalDatabase))
            {
                html = html.Replace("%AvgDurationSQL%", "%AvgDurationSQLJet%");
                html = html.Replace("%MaxDurationSQL%", "%MaxDurationSQLJet%");
                html = html.Replace("%MinDurationSQL%", "%MinDurationSQLJet%");
            }

            // Runs from the last line to the first, so a later variable's value may contain an
            // earlier variable's name and still be expanded. With A=x on line one and B=A+1 on
            // line two, B becomes A+1 and then x+1. Names are matched as raw text, and they
            // include percent signs only if the file writes them.
            for (int i = commonVariableNames.Length - 1; i >= 0; i--)
            {
                html = html.Replace(commonVariableNames[i], commonVariableValues[i]);
            }

            // Value takes precedence over Default, and an empty string counts as unset. A
            // parameter with neither is substituted as empty text.
            foreach (ReportParam p in m_Parameters)
            {
                if (p.Value == null || p.Value.ToString() == "")
                {
                    if (p.Default == null || p.Default.ToString() == "")
                    {
                        variable = "";
                    }
                    else
                    {
                        variable = p.Default.ToString();
                    }
                }
                else
                {
                    variable = p.Value.ToString();
                }

                // Protecting the server part of the path from escaping
                variable = variable.Replace("#", "[#]");

                // Parameters whose Type starts with && are not inlined: their text goes into
                // sqlParameters, and the template receives parameter names plus LIKE or IN for
                // %IDOperator%. All other parameters are pasted into the template as their literal
                // text.
                string strOperator = "LIKE";
                if (p.Type.StartsWith("&&"))
                {
                    // A value wrapped in parentheses becomes an IN list. For ID Ext and value
                    // ('12', '34'), this stores @Ext0=12 and @Ext1=34 with spaces and single
                    // quotes trimmed, and substitutes (@Ext0,@Ext1) with operator IN. The split is
                    // on every comma, so an item cannot itself contain a comma.
                    if (variable.StartsWith("(") && variable.EndsWith(")"))
                    {
                        strOperator = "IN";
                        string[] items = variable.Substring(1, variable.Length - 2).Split(',');
                        variable = "(";
                        for (int i = 0; i < items.Length; i++)
                        {
                            sqlParameters["@" + p.ID + i] = items[i].Trim().Trim('\'');
                            variable += (i == 0 ? "@" : ",@") + p.ID + i;
                        }
                        variable += ")";
                    }
                    else
                    {
                        // Any other value, including one with % wildcards, is stored whole as @ID
                        // and compared with LIKE.
                        sqlParameters["@" + p.ID] = variable;
                        variable = "@" + p.ID;
                    }

                    html = html.Replace("%" + p.ID + "Operator%", strOperator);
                }

                // Every occurrence of %ID% is replaced. The loop follows list order, so a value
                // that contains a later parameter's placeholder is expanded as well.
                html = html.Replace("%" + p.ID + "%", variable);
            }
            
            html = html.Replace("%T%", m_ManagerParameters.TableName);
            // %No% takes the first field name, so FieldNames must have at least one entry when
            // Generate runs.
            html = html.Replace("%No%", m_ManagerParameters.FieldNames[0]);
            html = html.Replace("%ProductName%", m_ManagerParameters.ProductName);
            html = html.Replace("%CompanyName%", m_ManagerParameters.CompanyName);
            // Date and time use the current thread culture's long formats, not DateTimeCulture.
            html = html.Replace("%Current_Date%", DateTime.Now.ToLongDateString());
            html = html.Replace("%Current_Time%", DateTime.Now.ToLongTimeString());
            html = html.Replace("%RegistrationName%", m_ManagerParameters.RegistrationName);
            html = html.Replace("%RegistrationCompany%", m_ManagerParameters.RegistrationCompany);
            html = html.Replace("%REPORT_DIR%", m_ManagerParameters.ReportDir);

            // %Parameters% receives a boxed settings table and %Intro_Params% receives the same
            // lines without the box.
            html = html.Replace("%Parameters%", GetParamsHtmlCode());
            html = html.Replace("%Intro_Params%", GenerateParamsHtmlContents());
            
            // Each macro kind is resolved by searching repeatedly from the start of the text. Each
            // pass replaces every identical copy of the token it found, so the next search finds
            // the next distinct token, and the loop ends once no marker remains.
            pos_start = html.IndexOf("%CalcWeekDay(");
            #region CalcWeekDay
            while (pos_start > -1)
            {
                // A macro with no closing )% makes IndexOf return -1 and the computed length
                // negative, so every macro must be closed.
                pos_end = html.IndexOf(")%", pos_start) + 2;
                // 13 is the length of %CalcWeekDay(, and the 2 drops the closing )%. The arguments
                // are year,week,day[,p], where day is a DayOfWeek number and 0 is Sunday.
                variable = html.Substring(pos_start + 13, pos_end - 2 - (pos_start + 13));
                string[] weekDayArguments = variable.Split(',');

                // An empty year means the current year, so %CalcWeekDay(,0,1)% gives the first
                // Monday of this year at midnight.
                if (weekDayArguments[0] == "")
                    weekDayArguments[0] = DateTime.Now.Year.ToString();
                DateTime dt = CalcWeekDay(int.Parse(weekDayArguments[0]), int.Parse(weekDayArguments[1]),
                    (DayOfWeek)int.Parse(weekDayArguments[2]));
                // A fourth argument p gives plain yyyy-MM-dd text. Otherwise the date is written
                // in the local database's SQL dialect: a DateSerial plus TimeSerial expression for
                // Jet, or a double-quoted yyyy-MM-dd HH:mm:ss literal for SQLite.
                if (weekDayArguments.Length > 3 && weekDayArguments[3] == "p")
                    replacer = dt.Year.ToString("0000") + "-" + dt.Month.ToString("00") + "-" + dt.Day.ToString("00");
                else if (m_Database.LocalDatabaseType == typeof(JetLocalDatabase))
                    replacer = "(DateSerial(" + dt.Year.ToString() + "," + dt.Month.ToString() + "," + dt.Day.ToString()
                        + ") + TimeSerial(" + dt.Hour.ToString() + "," + dt.Minute.ToString() + "," + dt.Second.ToString() + "))";
                else if (m_Database.LocalDatabaseType == typeof(SQLiteLocalDatabase))
                    replacer = "\"" + dt.Year.ToString("0000") + "-" + dt.Month.ToString("00") + "-" + dt.Day.ToString("00")
                        + " " + dt.Hour.ToString("00") + ":" + dt.Minute.ToString("00") + ":" + dt.Second.ToString("00") + "\"";

                html = html.Replace(html.Substring(pos_start, pos_end - pos_start), replacer);

                pos_start = html.IndexOf("%CalcWeekDay(");
            }
            #endregion
            pos_start = html.IndexOf("%DateTimeSerial(");
            #region DateTimeSerial
            while (pos_start > -1)
            {
                pos_end = html.IndexOf(")%", pos_start) + 2;
                // 16 is the length of %DateTimeSerial(. The argument text first goes through
                // ReplaceKeywords, and the result is parsed with DateTimeCulture.
                variable = html.Substring(pos_start + 16, pos_end - 2 - (pos_start + 16));
                string leadingSymbols = "";
                DateTime dt;
                try
                {
                    string str = m_ManagerParameters.ReplaceKeywords(variable);
                    // An empty argument becomes an open bound. The code scans left over spaces and
                    // the characters =, < and >, and the first > or < it meets picks a fixed early
                    // or late date. So both x >= %DateTimeSerial()% and x < %DateTimeSerial()%
                    // turn into extreme fixed dates.
                    if (str == "")
                    {
                        for(int i = pos_start - 1; i >= 0 && (html[i] == ' ' || html[i] == '=' || html[i] == '>' || html[i] == '<'); i--)
                        {
                            leadingSymbols = html[i] + leadingSymbols;
                            if(html[i] == '>')
                            {
                                str = "1990-01-01";
                                // Moving pos_start back to the operator makes the replaced text
                                // include it, and leadingSymbols puts the same characters back in
                                // front of the date. This keeps the > and < uses of an identical
                                // empty token apart; otherwise Replace would give both of them the
                                // first one's date.
                                pos_start = i;
                                break;
                            }
                            else if(html[i] == '<')
                            {
                                str = "2080-12-31";
                                pos_start = i;
                                break;
                            }
                        }
                    }
                    // Only FormatException is translated into a ReportException with the
                    // invalid-date message. An empty argument with no < or > before it also ends
                    // up here, because an empty string does not parse.
                    dt = DateTime.Parse(str, m_ManagerParameters.DateTimeCulture);
                }
                catch (FormatException ex)
                {
                    throw new ReportException(m_ManagerParameters.RessourceInvalidDateTime, ex);
                }
                // Same dialect choice as for CalcWeekDay, but without the plain-text option.
                if (m_Database.LocalDatabaseType == typeof(JetLocalDatabase))
                    replacer = "(DateSerial(" + dt.Year.ToString() + "," + dt.Month.ToString() + "," + dt.Day.ToString()
                        + ") + TimeSerial(" + dt.Hour.ToString() + "," + dt.Minute.ToString() + "," + dt.Second.ToString() + "))";
                else if (m_Database.LocalDatabaseType == typeof(SQLiteLocalDatabase))
                    replacer = "\"" + dt.Year.ToString("0000") + "-" + dt.Month.ToString("00") + "-" + dt.Day.ToString("00")
                        + " " + dt.Hour.ToString("00") + ":" + dt.Minute.ToString("00") + ":" + dt.Second.ToString("00") + "\"";

                html = html.Replace(html.Substring(pos_start, pos_end - pos_start), leadingSymbols + replacer);

                pos_start = html.IndexOf("%DateTimeSerial(");
            }
            #endregion
            pos_start = html.IndexOf("%WorkShiftSerial:");
            #region WorkShiftSerial
            while (pos_start > -1)
            {
                // The token is %WorkShiftSerial:Field(shifts)%. 17 skips the prefix, the field
                // name runs up to the first (, and 18 plus the name's length also skips that (.
                // Shifts are HH:MM-HH:MM items separated by semicolons.
                string fieldName = html.Substring(pos_start + 17, html.IndexOf('(', pos_start) - (pos_start + 17));
                pos_end = html.IndexOf(")%", pos_start) + 2;
                variable = html.Substring(pos_start + 18 + fieldName.Length, pos_end - 2 - (pos_start + 18 + fieldName.Length));

                // No shifts gives (0=0), which is true for every row, so the surrounding WHERE
                // clause stays valid.
                if (variable == "")
                    replacer = "(0=0)";
                else
                {
                    replacer = "(";
                    string[] shifts = variable.Split(';');

                    //Dictionnary then fusion
                    HashSet<string> shiftsMinutes = new HashSet<string>();

                    foreach (string s in shifts)
                    {
                        // Every shift needs a dash and a colon in both times; otherwise the splits
                        // or int.Parse throw.
                        string sdt = s.Split('-')[0];
                        string fdt = s.Split('-')[1];

                        int sh = int.Parse(sdt.Split(':')[0]);
                        // Start minutes are floored and end minutes rounded up to 10-minute slots,
                        // so 08:05-08:25 covers 08:00 up to, but not including, 08:30.
                        int sm = int.Parse(sdt.Split(':')[1]) / 10 * 10;

                        // The end hour is taken mod 24, so 24:00 means midnight. A rounded minute
                        // of 60 carries into the next hour, so an end of 17:55 becomes 18:00.
                        int fh = int.Parse(fdt.Split(':')[0]) % 24;
                        int fm = (int.Parse(fdt.Split(':')[1]) + 9) / 10 * 10;
                        if (fm == 60)
                        {
                            fm = 0;
                            fh = (fh + 1) % 24;
                        }

                        int ch = sh;
                        int cm = sm;

                        // Walks 10-minute slots from start to end and wraps from 23:50 to 00:00,
                        // so 22:00-02:00 spans midnight. A shift whose rounded start equals its
                        // rounded end adds nothing.
                        while (ch != fh || cm != fm)
                        {
                            // Each slot is recorded as HH:M, with the hour zero-padded and only
                            // the tens digit of the minute kept; for example, 08:1 stands for
                            // 08:10 to 08:19. The HashSet drops slots that overlapping shifts
                            // share.
                            shiftsMinutes.Add((ch < 10 ? "0" + ch.ToString() : ch.ToString()) + ":" + cm.ToString().Substring(0, 1));

                            cm += 10;
                            if (cm == 60)
                            {
                                cm = 0;
                                ch++;
                            }
                            if (ch == 24)
                                ch = 0;
                        }
                    }

                    // Each slot becomes Field LIKE '% HH:M%', joined with OR; the space before the
                    // hour matches a time that follows a space in the stored text. For 08:05-08:25
                    // the result is (Field LIKE '% 08:0%' OR Field LIKE '% 08:1%' OR Field LIKE '%
                    // 08:2%'), and the order of the terms follows HashSet enumeration.
                    foreach (string m in shiftsMinutes)
                        replacer += fieldName + " LIKE '% " + m.ToString() + "%' OR ";

                    if (replacer != "(")
                    {
                        // Strips the trailing " OR " (4 characters). If no slot was added, the
                        // result is ().
                        replacer = replacer.Substring(0, replacer.Length - 4);
                    }

                    replacer = replacer + ")";
                }

                html = html.Replace(html.Substring(pos_start, pos_end - pos_start), replacer);

                pos_start = html.IndexOf("%WorkShiftSerial:");
            }
            #endregion

            // Language keywords are replaced after all other substitutions and before any query
            // runs, so they also apply inside SQL text and inside text the macros produced. The
            // French flag is passed as false.
            html = m_ManagerParameters.ReplaceKeywordsLang(html, false);

            //SQL
            int htmlStart = html.IndexOf("<html>");
            // Query markers are searched for only from the <html> or <HTML> tag onward, so
            // anything before it is left as it is. A template with neither tag makes IndexOf throw
            // on the -1 start index.
            if (htmlStart == -1)
                htmlStart = html.IndexOf("<HTML>");
            while (html.IndexOf("$$", htmlStart) != -1)
            {
                // $$query$$ becomes the query's scalar result as text. Markers must come in pairs,
                // and each pass replaces every identical block, so the loop ends once none remain
                // after the tag.
                pos_start = html.IndexOf("$$", htmlStart);
                pos_end = html.IndexOf("$$", pos_start + 2);
                variable = html.Substring(pos_start + 2, pos_end - pos_start - 2);

                string replacement = "";
                
                try
                {
                    variable = OptimizeSQLQuery(variable);
                    replacement = m_Database.ExecuteScalar(variable, sqlParameters).ToString();
                }
                catch (Exception ex)
                {
                    // If the query fails, or its result is null so that ToString throws, the page
                    // shows an error text with the query and the exception instead of stopping the
                    // report.
                    replacement = "[Query execution error : " + variable + " Exception : " + ex.ToString() + "]";
                }
                html = html.Replace(html.Substring(pos_start, pos_end - pos_start + 2), replacement);
            }

            //DataBase Connection
            while (html.IndexOf("&&", htmlStart) != -1)
            {
                // &&query&& becomes an HTML table of the result. An optional //N suffix sets the
                // count passed to ExecuteQuery with start 0, defaulting to 100; for example,
                // &&SELECT ...//20&& passes 20.
                pos_start = html.IndexOf("&&", htmlStart);
                pos_end = html.IndexOf("&&", pos_start + 2);
                variable = html.Substring(pos_start + 2, pos_end - pos_start - 2);
                int maxCount = 100;
                if (variable.Contains("//"))
                {
                    try
                    {
                        // The text after // must be a whole number. Otherwise the report stops
                        // with the invalid-number ReportException instead of showing an inline
                        // error.
                        maxCount = int.Parse(variable.Substring(variable.IndexOf("//") + 2));
                    }
                    catch (FormatException ex)
                    {
                        throw new ReportException(m_ManagerParameters.RessourceInvalidNumber, ex);
                    }
                    variable = variable.Substring(0, variable.IndexOf("//"));
                }
                DataSet dset = null;
                try
                {
                    variable = OptimizeSQLQuery(variable);
                    dset = m_Database.ExecuteQuery(variable, 0, maxCount, sqlParameters);
                }
                catch (Exception ex)
                {
                    // On failure the block is replaced by the error text at once, and dset stays
                    // null so the success branch below does not run.
                    html = html.Replace(html.Substring(pos_start, pos_end - pos_start + 2), "[Query execution error : " + variable + " Exception : " + ex.ToString() + "]");
                    dset = null;
                }
                if (dset != null)
                {
                    html = html.Replace(html.Substring(pos_start, pos_end - pos_start + 2), GetDatasetHtmlCode(dset));
                }
            }

            // Output is written only at the end, so an exception part-way through leaves the
            // previous Output unchanged.
            m_Output = html;
        }

        /// <summary>
        /// Return html code to write dataset in a html table.
        /// </summary>
        /// <param name="dset">Dataset to write in html table.</param>
        private string GetDatasetHtmlCode(DataSet dset)
        {
            string html = "";
            string data = "";
            // Only the first table is rendered. With no rows, the localized no-calls message is
            // shown instead of an empty table.
            if (dset.Tables[0].Rows.Count == 0)
            {
                return "<i>" + m_ManagerParameters.RessourceReportNoCallsFound + "</i>";
            }
            html = "<table border='1' cellspacing='0' bordercolorlight='#000000' bordercolordark='#FFFFFF' width='100%'><tbody>";

            //Write columns name
            html = html + "<tr bgcolor='#C0C0C0'>";
            for (int i = 0; i < (dset.Tables[0].Columns.Count); i++)
            {
                data = dset.Tables[0].Columns[i].ColumnName;
                // One leading and one trailing quote, single or double, are removed from column
                // names, so a column aliased as 'Total' is headed Total.
                if (data.StartsWith("'") || data.StartsWith("\""))
                {
                    data = data.Substring(1, data.Length - 1);
                }
                if (data.EndsWith("'") || data.EndsWith("\""))
                {
                    data = data.Substring(0, data.Length - 1);
                }
                html = html + "<td style='font-weight: bold;'>" + data + "</td>";
            }
            html = html + "</tr>";

            //Write each row
            for (int i = 0; i < (dset.Tables[0].Rows.Count); i++)
            {
                // Rows at even indexes keep the default background and rows at odd indexes get the
                // tint, counting from the first data row.
                if (i % 2 == 0)
                {
                    html = html + "<tr>";
                }
                else
                {
                    html = html + "<tr bgcolor='#F0FFFF'>";
                }
                for (int j = 0; j < (dset.Tables[0].Rows[i].ItemArray.Length); j++)
                {
                    // Cell values are inserted as their ToString text, so a DBNull shows as an
                    // empty cell.
                    html = html + "<td>" + dset.Tables[0].Rows[i].ItemArray[j].ToString() + "</td>";
                }
                html = html + "</tr>";
            }
            html = html + "</tbody></table>";
            return html;
        }

        /// <summary>
        /// Returns main menu with loaded parameters as HTML contents.
        /// </summary>
        /// <returns>Returns HTML contents</returns>
        private string GetParamsHtmlCode()
        {
            // Builds a one-cell table headed by the localized settings text, with one "Description
            // : Value" line per parameter. It shows Value only, so a parameter that Generate
            // filled from Default appears here with an empty value.
            string highlightcolor = "#0000B5";
            string parameters = "<p><table border='1' cellspacing='0' bordercolorlight='#000000' bordercolordark='#FFFFFF' width='100%'><tbody><tr bgcolor='#C0C0C0'><td><font color='" + highlightcolor + "'><b>" + m_ManagerParameters.RessourceReportSettings + "</b></font></td></tr><tr><td>";
            string paramDescription = "";
            string paramValue = "";
            foreach (ReportParam p in m_Parameters)
            {
                paramDescription = p.Description == null ? "" : p.Description.ToString();
                paramValue = p.Value == null ? "" : p.Value.ToString();
                parameters = parameters + "<i><font color='" + highlightcolor + "'><b>" + paramDescription + " : " + paramValue + "</b></font></i><br>";
            }
            parameters = parameters + "</td></tr></tbody></table></p>";
            return parameters;
        }

        /// <summary>
        /// Returns main menu with loaded parameters as HTML contents.
        /// </summary>
        /// <returns>Returns HTML contents</returns>
        private string GenerateParamsHtmlContents()
        {
            // Produces the same per-parameter lines as GetParamsHtmlCode without the surrounding
            // table; %Intro_Params% receives this text.
            string highlightcolor = "#0000B5";
            string parameters = "";
            string paramDescription = "";
            string paramValue = "";
            foreach (ReportParam p in m_Parameters)
            {
                paramDescription = p.Description == null ? "" : p.Description.ToString();
                paramValue = p.Value == null ? "" : p.Value.ToString();
                parameters = parameters + "<i><font color='" + highlightcolor + "'><b>" + paramDescription + " : " + paramValue + "</b></font></i><br>";
            }
            return parameters;
        }

        /// <summary>
        /// Simplifies a query before it runs: LIKE '%' filters that match anything are dropped,
        /// LIKE against a literal without % becomes =, and ORDER BY columns fixed to one value that
        /// way are removed. Column names are matched as runs of letters (ASCII plus the listed
        /// accented lowercase ones) and underscores.
        /// </summary>
        private string OptimizeSQLQuery(string sql)
        {
            string patternWhereInside0 = @"AND [A-Za-zèéêëàáâãäçìíîïòóôõöùúûü_]+ LIKE '%' ";
            string patternWhereInside1 = @"WHERE [A-Za-zèéêëàáâãäçìíîïòóôõöùúûü_]+ LIKE '%' AND ";
            string patternWhereInside2 = @"WHERE [A-Za-zèéêëàáâãäçìíîïòóôõöùúûü_]+ LIKE '%';";
            // The three removals cover a filter after AND in the middle or at the end, one at the
            // start followed by AND, and a sole condition right before the semicolon. For example,
            // WHERE A LIKE '%' AND B = 1 becomes WHERE B = 1.
            sql = System.Text.RegularExpressions.Regex.Replace(sql, patternWhereInside0, "");
            sql = System.Text.RegularExpressions.Regex.Replace(sql, patternWhereInside1, "WHERE ");
            sql = System.Text.RegularExpressions.Regex.Replace(sql, patternWhereInside2, ";");

            // ('.*') is greedy within a line, so group 3 runs to the last quote on that line. LIKE
            // becomes = only when that whole span has no %, so Ext LIKE '12' becomes Ext = '12'.
            string pattern = @"([A-Za-zèéêëàáâãäçìíîïòóôõöùúûü_]+) (LIKE) ('.*')";
            System.Text.RegularExpressions.MatchCollection matches = System.Text.RegularExpressions.Regex.Matches(sql, pattern);
            // Matches are replaced from last to first because LIKE (4 characters) shrinks to = (1
            // character). That keeps the stored indexes of the matches still to be processed,
            // which all lie earlier, valid.
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                System.Text.RegularExpressions.Match match = matches[i];
                if (!match.Groups[3].Value.Contains("%"))
                {
                    sql = sql.Substring(0, match.Groups[2].Index) + "=" + sql.Substring(match.Groups[2].Index + match.Groups[2].Length);
                }
            }

            {
                // A column just turned into an equality test holds one value in the result, so
                // sorting on it has no effect, and it is taken out of ORDER BY.
                List<string> alreadyPresentCols = new List<string>();

                foreach (System.Text.RegularExpressions.Match match in matches)
                {
                    if (!match.Groups[3].Value.Contains("%"))
                    {
                        alreadyPresentCols.Add(match.Groups[1].Value);
                    }
                }

                // Only the first ORDER BY is handled, and its column list ends at the first
                // character that is not a letter, comma or space.
                string patternOrderBy = @"ORDER BY ([A-Za-zèéêëàáâãäçìíîïòóôõöùúûü_, ]+)";
                System.Text.RegularExpressions.Match orderMatch = System.Text.RegularExpressions.Regex.Match(sql, patternOrderBy);
                string replacementOrder = orderMatch.Value;

                if (replacementOrder != "")
                {
                    string[] ordCols = orderMatch.Groups[1].Value.Split(',');
                    foreach (string ordCol in ordCols)
                    {
                        foreach (string col in alreadyPresentCols)
                        {
                            if (ordCol.Trim() == col.Trim())
                            {
                                // With ORDER BY Ext, Dur and Ext fixed, removing Ext leaves ORDER
                                // BY , Dur, and the next Replace turns that into ORDER BY  Dur. If
                                // no columns remain, the clause is dropped.
                                replacementOrder = replacementOrder.Replace(ordCol, "");
                                break;
                            }
                        }
                    }
                    replacementOrder = System.Text.RegularExpressions.Regex.Replace(replacementOrder, @"ORDER BY\s*,", "ORDER BY ");
                    replacementOrder = System.Text.RegularExpressions.Regex.Replace(replacementOrder, @",\s*,", ",");
                    if (replacementOrder.Trim() == "ORDER BY")
                        replacementOrder = "";

                    sql = sql.Replace(orderMatch.Value, replacementOrder);
                }
            }
            return sql;
        }
        #endregion RenderTime

        /// <summary>
        /// Finds the first given weekday on or after January 1 of year, then adds weekId whole
        /// weeks, so weekId 0 is that first occurrence and the time is midnight. If January 1 is a
        /// Wednesday (3) and day is Monday (1), dayweek is 1-3 = -2, corrected to 5, and weekId 2
        /// adds 14 more days, giving 19 days after January 1.
        /// </summary>
        public static DateTime CalcWeekDay(int year, int weekId, DayOfWeek day)
        {
            int iday = (int)day;
            DateTime start = new DateTime(year, 01, 01);
            int dayweek = iday - (int)start.DayOfWeek;
            if (dayweek < 0)
                dayweek += 7;
            start = start.Add(new TimeSpan(dayweek, 0, 0, 0, 0));
            start = start.Add(new TimeSpan(7 * weekId, 0, 0, 0, 0));
            return start;
        }
    }

    /// <summary>
    /// A weekly scheduled report: which template to use, which parameter values, the day and time
    /// it is due, and where its HTML is written. It is serializable and cloneable.
    /// </summary>
    [Serializable]
    public class AutoReportItem : ICloneable
    {
        /// <summary>
        /// new DayOfWeek() is the enum's zero value, Sunday, so a default-constructed item is due
        /// on Sundays at Time, which defaults to midnight.
        /// </summary>
        private DayOfWeek m_DayOfWeek = new DayOfWeek();

        public DayOfWeek DayOfWeek { get { return m_DayOfWeek; } set { m_DayOfWeek = value; } }

        private string m_Directory = "";

        public string Directory { get { return m_Directory; } set { m_Directory = value; } }

        private string m_ReportName = "";

        public string ReportName { get { return m_ReportName; } set { m_ReportName = value; } }

        /// <summary>
        /// Maps parameter IDs to the values applied on each run. Every key must match a parameter
        /// ID of the report, because Invoke sets Value on GetParameter's result without a null
        /// check.
        /// </summary>
        private Dictionary<string, string> m_Parameters = new Dictionary<string, string>();

        public Dictionary<string, string> Parameters { get { return m_Parameters; } set { m_Parameters = value; } }

        private TimeSpan m_Time = new TimeSpan(0, 0, 0);

        public TimeSpan Time { get { return m_Time; } set { m_Time = value; } }

        private string m_OutputDirectory = "";

        public string OutputDirectory { get { return m_OutputDirectory; } set { m_OutputDirectory = value; } }

        /// <summary>
        /// MinValue means the report has never run, which makes IsReady true on the first check.
        /// </summary>
        private DateTime m_LastInvokeTime = DateTime.MinValue;

        public DateTime LastInvokeTime
        {
            get
            {
                return m_LastInvokeTime;
            }
            set
            {
                m_LastInvokeTime = value;
            }
        }

        public AutoReportItem()
        {
        }

        /// <summary>
        /// Stores the parameters dictionary by reference, so later changes the caller makes show up
        /// in this item; Clone is what gives a separate copy.
        /// </summary>
        public AutoReportItem(string directory, string reportName, Dictionary<string, string> parameters, DayOfWeek dayOfWeek, TimeSpan time, string outputDirectory)
        {
            m_Directory = directory;
            m_ReportName = reportName;
            m_Parameters = parameters;

            m_DayOfWeek = dayOfWeek;
            m_Time = time;
            m_OutputDirectory = outputDirectory;
        }

        // Sometimes the report manager scans while an AutoReport is running and subsequently creates the same report twice;
        // the IsReady method can prevent this
        public void Invoke(ReportManager manager)
        {
            // Follows the order Report needs: build it (which loads its parameters), expand,
            // assign the stored values, generate, then save.
            Report report = manager.NewReport(m_Directory, m_ReportName);
            report.ExpandParameters();
            // The run is stamped before generation starts, so IsReady already returns false while
            // a slow report is still being produced.
            m_LastInvokeTime = DateTime.Now;

            foreach (KeyValuePair<string, string> k in m_Parameters)
            {
                report.GetParameter(k.Key).Value = k.Value;
            }
            report.Generate();
            // The file is dated by the most recent scheduled time, not by now, so a run that
            // starts late still carries the scheduled day in Name_yyyyMMdd.html. A second run for
            // the same slot overwrites that file.
            DateTime lastTime = GetLastScheduledTime();
            string year, month, day;
            year = lastTime.Year.ToString("0000");
            month = lastTime.Month.ToString("00");
            day = lastTime.Day.ToString("00");
            string date = year + month + day;
            string filename = m_OutputDirectory + "\\" + m_ReportName + "_" + date + ".html";
            report.SaveToFile(filename);
        }
        /// <summary>
        /// Returns the most recent due time at or before now, in local time. With the item due on
        /// Monday (1) and today a Wednesday (3), nbDays is -2. Due on Friday (5), it is +2, shifted
        /// to -5 for last week's Friday. On the due day itself, the previous week is used only if
        /// Time has not yet been reached.
        /// </summary>
        public DateTime GetLastScheduledTime()
        {
            DateTime now = DateTime.Now;
            int reportDayOfWeek = (int)m_DayOfWeek;
            int curentDayOfWeek = (int)now.DayOfWeek;
            int nbDays = reportDayOfWeek - curentDayOfWeek;
            if (nbDays > 0)
                nbDays -= 7;
            else if (nbDays == 0 && now.TimeOfDay < m_Time)
                nbDays -= 7;
            return now.Date.AddDays(nbDays) + m_Time;
        }
        /// <summary>
        /// True when no run has been stamped since the most recent due time, so a caller polling
        /// after that time runs the report once per week.
        /// </summary>
        public bool IsReady()
        {
            return m_LastInvokeTime < GetLastScheduledTime();
        }

        public object Clone()
        {
            // MemberwiseClone copies the value fields and shares the strings. The parameters
            // dictionary is copied explicitly, so editing a clone's parameters does not change the
            // original.
            AutoReportItem a = (AutoReportItem)MemberwiseClone();
            a.Parameters = new Dictionary<string, string>(m_Parameters);
            return a;
        }
    }

    /// <summary>
    /// Parameters passed to report managers.
    /// </summary>
    public class ReportManagerParameters
    {
        /// <summary>
        /// Every field is set once in the constructor and exposed through a getter only.
        /// </summary>
        private string m_ReportSetPath = "";
        /// <summary>
        /// Gets directory containing all reports.
        /// </summary>
        public string ReportSetPath { get { return m_ReportSetPath; } }

        private string m_ReportDir = "";
        /// <summary>
        /// Gets directory containing specific reports.
        /// </summary>
        public string ReportDir { get { return m_ReportDir; } }

        private string m_TableName = "";
        /// <summary>
        /// Gets table name.
        /// </summary>
        public string TableName { get { return m_TableName; } }

        /// <summary>
        /// FieldNames returns the stored array itself, so changes made through it are seen by every
        /// holder. Report reads element 0 for %No%.
        /// </summary>
        private string[] m_FieldNames = new string[0];
        /// <summary>
        /// Gets table field names.
        /// </summary>
        public string[] FieldNames { get { return m_FieldNames; } }

        private string m_ProductName = "";
        /// <summary>
        /// Gets product name.
        /// </summary>
        public string ProductName { get { return m_ProductName; } }

        private string m_CompanyName = "";
        /// <summary>
        /// Gets company name.
        /// </summary>
        public string CompanyName { get { return m_CompanyName; } }

        private string m_RegistrationName = "";
        /// <summary>
        /// Gets registration holder.
        /// </summary>
        public string RegistrationName { get { return m_RegistrationName; } }

        private string m_RegistrationCompany = "";
        /// <summary>
        /// Gets registration company.
        /// </summary>
        public string RegistrationCompany { get { return m_RegistrationCompany; } }

        /// <summary>
        /// In Report this culture parses the %DateTimeSerial% arguments; the current-date and
        /// current-time placeholders use the thread culture instead.
        /// </summary>
        private IFormatProvider m_DateTimeCulture;
        /// <summary>
        /// Gets date time culture.
        /// </summary>
        public IFormatProvider DateTimeCulture { get { return m_DateTimeCulture; } }

        private string m_RessourceInvalidDateTime = "";
        /// <summary>
        /// Gets 'invalid date time' language string.
        /// </summary>
        public string RessourceInvalidDateTime { get { return m_RessourceInvalidDateTime; } }

        private string m_RessourceInvalidNumber = "";
        /// <summary>
        /// Gets 'invalid number' language string.
        /// </summary>
        public string RessourceInvalidNumber { get { return m_RessourceInvalidNumber; } }

        private string m_RessourceReportNoCallsFound = "";
        /// <summary>
        /// Gets 'no calls found' language string.
        /// </summary>
        public string RessourceReportNoCallsFound { get { return m_RessourceReportNoCallsFound; } }

        private string m_RessourceReportSettings = "";
        /// <summary>
        /// Gets 'settings' language string.
        /// </summary>
        public string RessourceReportSettings { get { return m_RessourceReportSettings; } }

        /// <summary>
        /// Report applies ReplaceKeywords to each %DateTimeSerial% argument before parsing it, and
        /// applies ReplaceKeywordsLang to the whole page before queries run, with false for
        /// languageFrench.
        /// </summary>
        public delegate string ReplaceKeywordsDelegate(string value);
        public delegate string ReplaceKeywordsLangDelegate(string value, bool languageFrench);
        private ReplaceKeywordsDelegate m_ReplaceKeywords;
        /// <summary>
        /// Gets the delegate used to replace variables.
        /// </summary>
        public ReplaceKeywordsDelegate ReplaceKeywords { get { return m_ReplaceKeywords; } }

        private ReplaceKeywordsLangDelegate m_ReplaceKeywordsLang;
        /// <summary>
        /// Gets the delegate used to replace variables.
        /// </summary>
        public ReplaceKeywordsLangDelegate ReplaceKeywordsLang { get { return m_ReplaceKeywordsLang; } }

        public ReportManagerParameters(string reportSetPath, string reportDir, string tableName, string[] fieldNames, string productName,
            string companyName, string registrationName, string registrationCompany, IFormatProvider dateTimeCulture,
            string ressourceInvalidDateTime, string ressourceInvalidNumber,
            string ressourceReportNoCallsFound, string ressourceReportSettings,
            ReplaceKeywordsDelegate replaceKeywords, ReplaceKeywordsLangDelegate replaceKeywordsLang)
        {
            // Values are stored without checks, so a null delegate fails only when Generate
            // invokes it.
            m_ReportSetPath = reportSetPath;
            m_ReportDir = reportDir;
            m_TableName = tableName;
            m_FieldNames = fieldNames;
            m_ProductName = productName;
            m_CompanyName = companyName;
            m_RegistrationName = registrationName;
            m_RegistrationCompany = registrationCompany;
            m_DateTimeCulture = dateTimeCulture;
            m_RessourceInvalidDateTime = ressourceInvalidDateTime;
            m_RessourceInvalidNumber = ressourceInvalidNumber;
            m_RessourceReportNoCallsFound = ressourceReportNoCallsFound;
            m_RessourceReportSettings = ressourceReportSettings;
            m_ReplaceKeywords = replaceKeywords;
            m_ReplaceKeywordsLang = replaceKeywordsLang;
        }
    }
}
