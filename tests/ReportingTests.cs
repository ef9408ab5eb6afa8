/*
 * Each test gets a fresh folder holding a copied ReportSet tree and the three-row SQLite table
 * behind a ReportManager. Tests cover browsing report folders, reading a report's parameter
 * header, and expanding query-driven choices. They also cover generating output with each
 * placeholder kind, reporting failures, saving to named and temporary files, and scheduled
 * generation through AutoReportManager, including the exceptions it raises.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Evraro.BelvaRo.Reporting;
using Xunit;

namespace Evraro.BelvaRo.Tests
{
    public class ReportingTests
    {
        private string m_Folder = Fixtures.CreateFolder();
        private ReportManager m_Manager;

        public ReportingTests()
        {
            m_Manager = Fixtures.CreateReportManager(m_Folder);
        }

        [Fact]
        public void GetDirectoriesAndReportNamesBrowseTheReportSetOrAnswerNull()
        {
            // Directory order is not asserted, so the names are compared after sorting.
            Assert.Equal(new string[] { "General", "Test" }, new SortedSet<string>(m_Manager.GetDirectories()));
            Assert.Equal(new string[] { "Calls" }, m_Manager.GetReportNames("General"));

            Directory.CreateDirectory(m_Folder + "Empty");
            // A set path with no subfolders gives null directories, and a missing one gives null
            // report names.
            Assert.Null(new ReportManager(null, Fixtures.CreateParameters(m_Folder + "Empty" + Path.DirectorySeparatorChar)).GetDirectories());
            Assert.Null(new ReportManager(null, Fixtures.CreateParameters(m_Folder + "Missing" + Path.DirectorySeparatorChar)).GetReportNames("General"));

            // A file named like a temporary report, placed in the root, counts neither as a
            // directory nor as a report of General.
            File.WriteAllText(m_Folder + "Empty" + Path.DirectorySeparatorChar + "Report-1.html", "");
            ReportManager withoutTable = new ReportManager(null, Fixtures.CreateParameters(m_Folder + "Empty" + Path.DirectorySeparatorChar));
            Assert.Null(withoutTable.GetDirectories());
            Assert.Null(withoutTable.GetReportNames("General"));
        }

        [Fact]
        public void NewReportReadsTheParameterHeader()
        {
            Report report = m_Manager.NewReport("General", "Calls");

            // The Calls report declares three parameters. Extension is a multi-select whose type
            // is a query between && marks, with %T% standing in for the table name.
            Assert.Equal(3, report.Parameters.Count);
            ReportParam extension = report.GetParameter("Extension");
            Assert.True(extension.MultiSelect);
            Assert.Equal("&&SELECT DISTINCT Extension FROM %T% ORDER BY Extension&&", extension.Type);
            Assert.Equal("%", extension.Default);
            Assert.False(report.GetParameter("From").MultiSelect);
            Assert.Equal("2000-01-01", report.GetParameter("From").Default);
            Assert.Null(report.GetParameter("Missing"));
        }

        [Fact]
        public void ExpandParametersListsTheChoicesOfEachQueryOrNothingWhenItFails()
        {
            Report report = m_Manager.NewReport("General", "Calls");
            report.ExpandParameters();
            // The query's distinct extensions from the fixture rows, 201, 202 and 201, come out as
            // {201;202}. A type that is not a query, such as Date, is kept as written.
            Assert.Equal("{201;202}", report.GetParameter("Extension").TypeExpanded);
            Assert.Equal("Date", report.GetParameter("From").TypeExpanded);

            Report failing = m_Manager.NewReport("Test", "Features");
            failing.ExpandParameters();
            // A failing choice query gives an empty expansion instead of an exception.
            Assert.Equal("", failing.GetParameter("Bad").TypeExpanded);
        }

        [Fact]
        public void GenerateFillsTheCallsReportFromTheDatabase()
        {
            Report report = m_Manager.NewReport("General", "Calls");
            // Extension 201 together with the From bound leaves only fixture row 3, with duration
            // 30. That gives one call averaging 30 seconds, while row 1 falls before the bound.
            report.GetParameter("Extension").Value = "201";
            report.GetParameter("From").Value = "2026-12-02";
            report.Generate();

            Assert.Contains("<style>", report.Output);
            Assert.Contains("<h1>Evraro BelvaRo - Calls</h1>", report.Output);
            Assert.Contains("<b>Extension : 201</b>", report.Output);
            Assert.Contains("Calls: 1,", report.Output);
            Assert.Contains("average duration: 30 s", report.Output);
            Assert.Contains("<td>5550003</td>", report.Output);
            Assert.DoesNotContain("<td>5550001</td>", report.Output);

            // A value containing an apostrophe must still generate, matching no call.
            report.GetParameter("Extension").Value = "O'Brien";
            report.Generate();
            Assert.Contains("Calls: 0,", report.Output);
        }

        [Fact]
        public void GenerateReplacesEachKindOfPlaceholder()
        {
            Report report = m_Manager.NewReport("Test", "Features");
            report.GetParameter("Ext").Value = "('201','202')";
            report.Generate();

            // Each letter in the Features report marks one placeholder kind. The expected values
            // follow from the Ext list, the three fixture rows, and the strings given in
            // Fixtures.CreateParameters.
            Assert.Contains("T=Calls No=No D=" + m_Folder + "ReportSet" + Path.DirectorySeparatorChar + "Calls R=Registered", report.Output);
            Assert.Contains("W=\"2026-01-08 00:00:00\" WP=2026-01-08", report.Output);
            Assert.Contains("S=\"2026-12-01 00:00:00\"", report.Output);
            Assert.Contains("H=(CallDate LIKE '% 08:0%' OR CallDate LIKE '% 08:1%')", report.Output);
            Assert.Contains("H2=(CallDate LIKE '% 08:0%' OR CallDate LIKE '% 08:1%' OR CallDate LIKE '% 23:5%')", report.Output);
            Assert.Contains("N=3", report.Output);
            Assert.Contains("F=<table", report.Output);
            Assert.Contains("<td>5550001</td>", report.Output);
            Assert.DoesNotContain("<td>5550002</td>", report.Output);
            Assert.Contains("Z=<i>No calls found.</i>", report.Output);
            Assert.Contains("L=1", report.Output);
        }

        [Fact]
        public void GenerateShowsFailingQueriesInlineAndRejectsAnInvalidDate()
        {
            Report report = m_Manager.NewReport("Test", "Features");
            report.Generate();
            // A failing query embedded in a report is written inline as an error text, and
            // generation goes on.
            Assert.Contains("E=[Query execution error : SELECT Nope FROM Missing Exception : ", report.Output);

            report.GetParameter("When").Value = "not a date";
            // An unparsable date parameter aborts generation with the invalid-date text taken from
            // the parameters.
            ReportException exception = Assert.Throws<ReportException>(() => report.Generate());
            Assert.Equal("Invalid date or time.", exception.Message);
        }

        [Fact]
        public void SaveToFileSaveToTempFileAndCleanTemporaryReports()
        {
            Report report = m_Manager.NewReport("General", "Calls");
            report.Generate();

            report.SaveToFile(m_Folder + "Calls.html");
            // The saved file must read back equal to Output under code page 1252.
            Assert.Equal(report.Output, File.ReadAllText(m_Folder + "Calls.html", Encoding.GetEncoding(1252)));
            // Saving into a folder that does not exist surfaces as a ReportException.
            Assert.Throws<ReportException>(() => report.SaveToFile(m_Folder + "Missing" + Path.DirectorySeparatorChar + "Calls.html"));

            string tempFile = report.SaveToTempFile();
            // Temporary reports are written under ReportSetPath with a Report- prefix, and
            // CleanTemporaryReports deletes them.
            Assert.StartsWith(m_Manager.Parameters.ReportSetPath + "Report-", tempFile);
            Assert.True(File.Exists(tempFile));
            m_Manager.CleanTemporaryReports();
            Assert.False(File.Exists(tempFile));
        }

        [Fact]
        public void AutoReportManagerGeneratesTheDueItemsItSavedAndLoaded()
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("Extension", "202");
            Directory.CreateDirectory(m_Folder + "Later");
            AutoReportManager saved = new AutoReportManager(m_Manager, m_Folder);
            // Both items are due today at midnight. The first writes to the folder given without
            // its trailing separator.
            saved.Items.Add(new AutoReportItem("General", "Calls", parameters, DateTime.Now.DayOfWeek, TimeSpan.Zero, m_Folder.TrimEnd(Path.DirectorySeparatorChar)));
            saved.Items.Add(new AutoReportItem("General", "Calls", parameters, DateTime.Now.DayOfWeek, TimeSpan.Zero, m_Folder + "Later"));
            // Setting a last run time of now marks the second item as already done, so its folder
            // must stay empty.
            saved.Items[1].LastInvokeTime = DateTime.Now;
            // Saving and then loading through a second manager checks that items and parameters
            // survive the round trip.
            saved.Save();

            AutoReportManager manager = new AutoReportManager(m_Manager, m_Folder);
            manager.Load();
            Assert.Equal(2, manager.Items.Count);
            Assert.Equal("202", manager.Items[0].Parameters["Extension"]);
            manager.Start();
            Assert.True(manager.IsStarted);
            string output = m_Folder + "Calls_" + DateTime.Now.ToString("yyyyMMdd") + ".html";
            // Polls up to 100 times at 100 ms, giving the worker about 10 seconds to write the
            // dated file.
            for (int i = 0; i < 100 && !File.Exists(output); i++)
                Thread.Sleep(100);
            manager.Stop();

            Assert.False(manager.IsStarted);
            Assert.Contains("<td>5550002</td>", File.ReadAllText(output, Encoding.GetEncoding(1252)));
            Assert.Empty(Directory.GetFiles(m_Folder + "Later"));
        }

        [Fact]
        public void AutoReportManagerRaisesReportExceptionWhenAReportCannotBeMadeOrSaved()
        {
            // One item saves to a missing folder and the other names a report that does not exist,
            // so neither can be produced.
            AutoReportManager manager = new AutoReportManager(m_Manager, m_Folder + "Missing" + Path.DirectorySeparatorChar);
            manager.Items.Add(new AutoReportItem("General", "Calls", new Dictionary<string, string>(), DateTime.Now.DayOfWeek, TimeSpan.Zero, m_Folder + "Missing"));
            manager.Items.Add(new AutoReportItem("General", "Nope", new Dictionary<string, string>(), DateTime.Now.DayOfWeek, TimeSpan.Zero, m_Folder));
            int count = 0;
            ManualResetEvent raised = new ManualResetEvent(false);
            manager.ReportException += delegate(object sender, ReportExceptionEventArgs e)
            {
                // The event may fire away from the test thread, so the count uses Interlocked, and
                // the wait ends at the third raise.
                if (Interlocked.Increment(ref count) == 3)
                    raised.Set();
            };

            manager.Start();
            Assert.True(raised.WaitOne(10000));
            manager.Stop();
        }
    }
}
