/*
 * Runs the middleware executable under Mono inside a Linux network namespace, joined to the host
 * by a veth pair. This way the client reaches it through an address that is not loopback. The
 * executable and an app config pointing at a fresh SQLite file are copied into a temporary folder.
 * The test checks that ShouldCompress is true, that login and a query still work, and that the
 * process log reports compressed sends. The finally block removes the namespace even when an
 * assertion fails.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using Evraro.BelvaRo.TCPBridge;
using Xunit;

namespace Evraro.BelvaRo.Tests
{
    public class CompressionTests
    {
        /// <summary>
        /// Fails the test as soon as any ip setup step exits with a nonzero code.
        /// </summary>
        private static void Run(string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false });
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        [Fact]
        public void TrafficWithAHostThatIsNotLocalIsDeflatedBothWays()
        {
            string folder = Fixtures.CreateFolder();
            Fixtures.CreateDatabase(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evraro.BelvaRo.exe"), folder + "Evraro.BelvaRo.exe");
            File.WriteAllText(folder + "Evraro.BelvaRo.exe.config", "<configuration><appSettings>"
                + "<add key='DatabaseFile' value='" + folder + "calls.db3' /><add key='ListenAddress' value='10.213.77.2' />"
                + "<add key='Port' value='1003' /><add key='UserName' value='admin' /><add key='Password' value='secret' />"
                + "<add key='ReportSetPath' value='" + folder + "' /><add key='TableName' value='Calls' /><add key='FieldNames' value='No' />"
                + "<add key='DataPath' value='" + folder + "' /></appSettings></configuration>");

            // The process id keeps the namespace and interface names unique between concurrent
            // runs.
            string id = Process.GetCurrentProcess().Id.ToString();
            Run("netns add evraro" + id);
            Process middleware = null;
            try
            {
                // One end of the veth pair stays on the host and the other is moved into the
                // namespace; the /30 subnet holds exactly the two host addresses, one for each
                // end.
                Run("link add evh" + id + " type veth peer name evn" + id + " netns evraro" + id);
                Run("addr add 10.213.77.1/30 dev evh" + id);
                Run("link set evh" + id + " up");
                Run("-n evraro" + id + " addr add 10.213.77.2/30 dev evn" + id);
                Run("-n evraro" + id + " link set evn" + id + " up");
                ProcessStartInfo start = new ProcessStartInfo("ip", "netns exec evraro" + id + " mono " + folder + "Evraro.BelvaRo.exe");
                start.UseShellExecute = false;
                start.RedirectStandardInput = true;
                start.RedirectStandardOutput = true;
                // MONO_IOMAP=all lets Mono resolve file paths regardless of case and separator
                // style.
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                middleware = Process.Start(start);
                // Reading the first output line waits until the server is listening before the
                // client connects.
                Assert.Contains("listening on port 1003", middleware.StandardOutput.ReadLine());

                TCPClient client = new TCPClient();
                client.Connect("10.213.77.2");
                Assert.True(client.WaitResponseMutex(typeof(ConnectResponse)));
                Assert.True(TCPClient.ShouldCompress(client.ClientSocket));
                Assert.True(Fixtures.Send<AuthenticateResponse>(client, typeof(AuthenticateCommand), "admin", "secret", "test").ReturnedAccept);
                DataTable table = Fixtures.Send<ExecuteQueryResponse>(client, typeof(ExecuteQueryCommand), "SELECT Number FROM Calls ORDER BY No", 0, 10).ReturnedDataSet.Tables[0];
                Assert.Equal(3, table.Rows.Count);
                client.Close();

                // Closing standard input is what lets the process end; ReadToEnd then returns the
                // whole log once its output closes.
                middleware.StandardInput.Close();
                Assert.Contains("Sending message, compression=True", middleware.StandardOutput.ReadToEnd());
                Assert.True(middleware.WaitForExit(10000));
            }
            finally
            {
                // Kills a middleware that did not exit in time, so deleting the namespace does not
                // leave the process running.
                if (middleware != null && !middleware.HasExited)
                    middleware.Kill();
                Run("netns del evraro" + id);
            }
        }
    }
}
