/*
 * Lists category folders and report names under the folder formed by joining ReportSetPath and
 * TableName, creates Report objects that share this manager's database and parameters, and deletes
 * temporary report files. GetDirectories and GetReportNames return null when that folder is
 * missing or has no entries, so callers must check for null; otherwise they return a list that may
 * be empty.
 */
using System.Collections.Generic;
using System.IO;
using Evraro.BelvaRo.StorageDatabase;

namespace Evraro.BelvaRo.Reporting
{
    public class ReportManager
    {
        private StorageDatabase.StorageDatabase m_Database;
        private ReportManagerParameters m_Parameters;

        public ReportManager(StorageDatabase.StorageDatabase database, ReportManagerParameters parameters)
        {
            m_Database = database;
            m_Parameters = parameters;
        }

        public ReportManagerParameters Parameters
        {
            get { return m_Parameters; }
        }

        /* retourne la liste des thématiques */
        public IList<string> GetDirectories()
        {
            List<string> directories = new List<string>();
            // The path is built by plain concatenation, so ReportSetPath must end with a
            // separator: "C:\Reports\" plus "Sales" gives "C:\Reports\Sales".
            string tablePath = m_Parameters.ReportSetPath + m_Parameters.TableName;

            if (!Directory.Exists(tablePath) ||
                Directory.GetDirectories(tablePath).Length == 0 &&
                Directory.GetFiles(tablePath).Length == 0)
                return null;

            var d = new DirectoryInfo(tablePath);
            var di = d.GetDirectories();
            for (int i = 0; i < di.Length; i++)
            {
                // Folders whose names start with a dot are left out of the list.
                if (!di[i].Name.StartsWith("."))
                    directories.Add(di[i].Name);
            }

            return directories;
        }

        public IList<string> GetReportNames(string directory)
        {
            List<string> reports = new List<string>();
            string tablePath = m_Parameters.ReportSetPath + m_Parameters.TableName;

            if (!Directory.Exists(tablePath) ||
                Directory.GetDirectories(tablePath).Length == 0 &&
                Directory.GetFiles(tablePath).Length == 0)
                return null;

            // The subfolder must exist, because GetFiles on a missing folder throws
            // DirectoryNotFoundException.
            var d = new DirectoryInfo(tablePath + "\\" + directory);

            var reportfiles = d.GetFiles("*.html");
            for (int i = 0; i < reportfiles.Length; i++)
            {
                // Removes the five characters of ".html", so "Budget.html" becomes "Budget".
                reports.Add(reportfiles[i].Name.Substring(0, reportfiles[i].Name.Length - 5));
            }

            return reports;
        }

        public Report NewReport(string directory, string filename)
        {
            return new Report(directory, filename, m_Database, m_Parameters);
        }

        public void CleanTemporaryReports()
        {
            // On détruit les rapports temporaires
            string[] tempReports = Directory.GetFiles(m_Parameters.ReportSetPath, "Report-*.html");
            // A file that cannot be deleted, for example because it is locked, is skipped so that
            // the remaining files are still removed.
            foreach (string tempfile in tempReports)
            {
                try
                {
                    File.Delete(tempfile);
                }
                catch (System.Exception)
                {
                }
            }
        }
    }
}
