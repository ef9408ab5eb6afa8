/*
 * Shared helpers for the tests. They make unique temporary folders, a three-row SQLite calls
 * table, report parameters, and a report manager with a copied ReportSet tree. They also provide a
 * typed request-and-wait sender, raw packet framing, and a control whose thread runs a message
 * loop as an Invoke target.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Evraro.BelvaRo.Reporting;
using Evraro.BelvaRo.StorageDatabase;
using Evraro.BelvaRo.TCPBridge;
using Xunit;

namespace Evraro.BelvaRo.Tests
{
    internal static class Fixtures
    {
        public static string CreateFolder()
        {
            // A GUID in N format is 32 hex digits; the trailing separator lets callers append file
            // names directly.
            string folder = Path.Combine(Path.GetTempPath(), "evraro-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static StorageDatabase.StorageDatabase CreateDatabase(string folder)
        {
            StorageDatabase.StorageDatabase database = new SQLiteLocalDatabase(folder + "calls.db3");
            // All statements go in one ExecuteNonQuery call. The rows have No 1 to 3, extensions
            // 201, 202 and 201, and durations 60, 120 and 30 seconds, which the report and bridge
            // tests count on.
            database.ExecuteNonQuery("CREATE TABLE Calls (No INTEGER PRIMARY KEY, CallDate TEXT, Extension TEXT, Number TEXT, Duration INTEGER);"
                + "INSERT INTO Calls VALUES (1, '2026-12-01 08:05:00', '201', '5550001', 60);"
                + "INSERT INTO Calls VALUES (2, '2026-12-02 09:30:00', '202', '5550002', 120);"
                + "INSERT INTO Calls VALUES (3, '2026-12-03 10:00:00', '201', '5550003', 30);");
            return database;
        }

        public static ReportManagerParameters CreateParameters(string reportSetPath)
        {
            // The last two delegates return their input unchanged.
            return new ReportManagerParameters(reportSetPath, reportSetPath + "Calls", "Calls", new string[] { "No" }, "Evraro BelvaRo", "Evraro",
                "Registered", "", CultureInfo.InvariantCulture, "Invalid date or time.", "Invalid number.", "No calls found.", "Settings",
                delegate(string value) { return value; }, delegate(string value, bool languageFrench) { return value; });
        }

        public static ReportManager CreateReportManager(string folder)
        {
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReportSet");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Substring keeps the leading separator, so a file under source/General lands at
                // folder/ReportSet/General with the same relative path.
                string target = folder + "ReportSet" + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return new ReportManager(CreateDatabase(folder), CreateParameters(folder + "ReportSet" + Path.DirectorySeparatorChar));
        }

        public static T Send<T>(TCPClient client, Type commandType, params object[] parameters) where T : ResponseCommand
        {
            Command command = client.Commands.GetCommandInstance(commandType);
            // Reflection finds the public Prepare method of the command type, so the arguments
            // must match its parameters in count and type, with ints boxed. The returned response
            // is a shared instance that the next response of the same type overwrites.
            command.SendCommand(client.ClientSocket, (CommandData)commandType.GetMethod("Prepare").Invoke(command, parameters));
            Assert.True(client.WaitResponseMutex(typeof(T)));
            return (T)client.Responses.GetCommandInstance(typeof(T));
        }

        public static byte[] Frame(params CommandData[] packets)
        {
            MemoryStream frames = new MemoryStream();
            foreach (CommandData packet in packets)
            {
                // Each frame is a 2-byte command id, then a 4-byte payload length, then the
                // payload, all in machine byte order. For example, a 10-byte payload makes a
                // 16-byte frame.
                frames.Write(BitConverter.GetBytes((short)packet.ID), 0, 2);
                frames.Write(BitConverter.GetBytes(packet.ByteParameters.Length), 0, 4);
                frames.Write(packet.ByteParameters, 0, packet.ByteParameters.Length);
            }
            return frames.ToArray();
        }

        public static Control CreateInvokeTarget()
        {
            Control target = null;
            ManualResetEvent created = new ManualResetEvent(false);
            // The control is created on this thread, so its handle belongs to it, and
            // Application.Run pumps the messages that Invoke on it needs.
            Thread thread = new Thread(delegate()
            {
                target = new Control();
                target.CreateControl();
                created.Set();
                Application.Run();
            });
            // A background thread does not keep the test process alive after the run.
            thread.IsBackground = true;
            thread.Start();
            // Waiting here ensures the handle exists before any caller invokes on it.
            created.WaitOne();
            return target;
        }
    }
}
