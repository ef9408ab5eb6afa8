/*
 * Exposes a local database to remote TCP clients and runs automatic reports against that same
 * database. Main builds everything through Start from the application settings, waits for Enter,
 * then stops the report manager, closes the clients and stops the server. Start chooses a database
 * backend by file extension and points each server command's delegate at that database. It checks
 * logins against one configured user name and password, starts the server, then loads and starts
 * the report manager.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Evraro.BelvaRo.Reporting;
using Evraro.BelvaRo.StorageDatabase;
using Evraro.BelvaRo.TCPBridge;

namespace Evraro.BelvaRo
{
    public class Program
    {
        public static void Main()
        {
            AutoReportManager autoReportManager;
            TCPServer server = Start(ConfigurationManager.AppSettings, out autoReportManager);
            Console.WriteLine("Evraro BelvaRo middleware listening on port " + server.Port + ", press Enter to stop.");
            Console.ReadLine();
            // Shutdown runs in the reverse order of Start: reports stop first, then client
            // connections, then the listener.
            autoReportManager.Stop();
            server.CloseAllClients();
            server.Stop();
        }

        public static TCPServer Start(NameValueCollection settings, out AutoReportManager autoReportManager)
        {
            string databaseFile = settings["DatabaseFile"];
            StorageDatabase.StorageDatabase database;
            // A name ending in ".mdb" in any letter case, such as "Calls.MDB", uses the Jet
            // backend; any other name uses SQLite. A missing DatabaseFile key yields null and this
            // call throws.
            if (databaseFile.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase))
                database = new JetLocalDatabase(databaseFile);
            else
                database = new SQLiteLocalDatabase(databaseFile);

            string userName = settings["UserName"];
            string password = settings["Password"];
            // int.Parse and IPAddress.Parse throw if Port or ListenAddress is missing or
            // malformed, so startup fails before anything listens.
            TCPServer server = new TCPServer(int.Parse(settings["Port"]));
            server.ListenAddress = IPAddress.Parse(settings["ListenAddress"]);
            ((AuthenticateCommand)server.Commands.GetCommandInstance(typeof(AuthenticateCommand))).ProcessAuthentication =
                delegate(TcpClient client, string user, string userPassword, string uniqueId, ref string message)
                {
                    // Both values must match exactly with ordinal comparison; the client and
                    // uniqueId arguments play no part in the decision.
                    bool accepted = user == userName && userPassword == password;
                    message = accepted ? "Authentication accepted." : "Invalid user name or password.";
                    return accepted;
                };
            ((ExecuteQueryCommand)server.Commands.GetCommandInstance(typeof(ExecuteQueryCommand))).ExecuteQuery = database.ExecuteQuery;
            ((ExecuteNonQueryCommand)server.Commands.GetCommandInstance(typeof(ExecuteNonQueryCommand))).ExecuteNonQuery = database.ExecuteNonQuery;
            ((ExecuteScalarCommand)server.Commands.GetCommandInstance(typeof(ExecuteScalarCommand))).ExecuteScalar = database.ExecuteScalar;
            ((GetTableSchemaCommand)server.Commands.GetCommandInstance(typeof(GetTableSchemaCommand))).GetTableSchema = database.GetTableSchema;
            ((GetLocalDatabaseInfoCommand)server.Commands.GetCommandInstance(typeof(GetLocalDatabaseInfoCommand))).GetLocalDatabaseInfo = database.GetLocalDatabaseInfo;
            // Started only after every command delegate above has been assigned.
            server.Start();

            string tableName = settings["TableName"];
            // The report path is ReportSetPath joined directly to the table name with no
            // separator, so "C:\Reports\" and "Calls" give "C:\Reports\Calls". The two trailing
            // delegates return their input unchanged.
            ReportManagerParameters parameters = new ReportManagerParameters(settings["ReportSetPath"], settings["ReportSetPath"] + tableName,
                tableName, settings["FieldNames"].Split(','), "Evraro BelvaRo", "Evraro", "", "", CultureInfo.CurrentCulture,
                "Invalid date or time.", "Invalid number.", "No calls found.", "Settings",
                delegate(string value) { return value; }, delegate(string value, bool languageFrench) { return value; });
            autoReportManager = new AutoReportManager(new ReportManager(database, parameters), settings["DataPath"]);
            // Report exceptions are only written to the console here.
            autoReportManager.ReportException += delegate(object sender, ReportExceptionEventArgs e) { Console.WriteLine(e.Exception.Message); };
            autoReportManager.Load();
            autoReportManager.Start();
            return server;
        }
    }
}
