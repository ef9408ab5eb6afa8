/*
 * Each test starts the whole middleware through Program.Start on a free loopback port, serving a
 * three-row SQLite file in its own temporary folder. Tests then drive the server through a
 * TCPClient, as a remote application would. Dispose closes the client first, then the auto-report
 * manager, then the server's clients, and finally its listener. The tests cover authentication,
 * each remote database command and its error values, new-call notifications, commands sent before
 * login, shutdown, packet framing, and peers that reset their connection.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Evraro.BelvaRo.Reporting;
using Evraro.BelvaRo.TCPBridge;
using Xunit;

namespace Evraro.BelvaRo.Tests
{
    public class BridgeTests : IDisposable
    {
        private string m_Folder = Fixtures.CreateFolder();
        private AutoReportManager m_AutoReportManager;
        private TCPServer m_Server;
        private TCPClient m_Client = new TCPClient();

        public BridgeTests()
        {
            Fixtures.CreateDatabase(m_Folder);
            // Binding port 0 makes the OS pick a free port; the probe is stopped right away so the
            // server can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            NameValueCollection settings = new NameValueCollection();
            settings["DatabaseFile"] = m_Folder + "calls.db3";
            settings["ListenAddress"] = "127.0.0.1";
            settings["Port"] = port.ToString();
            settings["UserName"] = "admin";
            settings["Password"] = "secret";
            settings["ReportSetPath"] = m_Folder;
            settings["TableName"] = "Calls";
            settings["FieldNames"] = "No";
            settings["DataPath"] = m_Folder;
            m_Server = Program.Start(settings, out m_AutoReportManager);
        }

        /// <summary>
        /// The client closes before the server stops, so the server is not left serving a live
        /// connection.
        /// </summary>
        public void Dispose()
        {
            m_Client.Close();
            m_AutoReportManager.Stop();
            m_Server.CloseAllClients();
            m_Server.Stop();
        }

        /// <summary>
        /// Waits for the ConnectResponse and returns its flag; the shutdown test expects false once
        /// the server has stopped.
        /// </summary>
        private bool Connect()
        {
            m_Client.Connect("127.0.0.1", m_Server.Port);
            Assert.True(m_Client.WaitResponseMutex(typeof(ConnectResponse)));
            return ((ConnectResponse)m_Client.Responses.GetCommandInstance(typeof(ConnectResponse))).ReturnedConnect;
        }

        private T Send<T>(Type commandType, params object[] parameters) where T : ResponseCommand
        {
            return Fixtures.Send<T>(m_Client, commandType, parameters);
        }

        private AuthenticateResponse Authenticate(string password)
        {
            return Send<AuthenticateResponse>(typeof(AuthenticateCommand), "admin", password, "test");
        }

        [Fact]
        public void StartServesTheDatabaseToAnAuthenticatedClient()
        {
            Assert.True(m_AutoReportManager.IsStarted);
            Assert.True(Connect());
            // A loopback peer is not compressed; CompressionTests checks the opposite case with a
            // non-local host.
            Assert.False(TCPClient.ShouldCompress(m_Client.ClientSocket));

            AuthenticateResponse refused = Authenticate("wrong");
            Assert.False(refused.ReturnedAccept);
            Assert.Equal("Invalid user name or password.", refused.ReturnedDescription);
            // A refused login must not add the connection to ClientList; only the successful login
            // that follows adds exactly one entry.
            Assert.Empty(m_Server.ClientList);
            Assert.True(Authenticate("secret").ReturnedAccept);
            Assert.Single(m_Server.ClientList);

            // Offset 1 with at most 1 row, ordered by No, returns the second fixture row only.
            DataTable table = Send<ExecuteQueryResponse>(typeof(ExecuteQueryCommand), "SELECT Number FROM Calls ORDER BY No", 1, 1).ReturnedDataSet.Tables[0];
            Assert.Equal(1, table.Rows.Count);
            Assert.Equal("5550002", table.Rows[0][0]);
        }

        [Fact]
        public void NonQueryScalarSchemaAndDatabaseInfoAnswerFromTheDatabase()
        {
            Connect();
            Authenticate("secret");

            Assert.Equal(1, Send<ExecuteNonQueryResponse>(typeof(ExecuteNonQueryCommand), "INSERT INTO Calls VALUES (4, '2026-12-04 11:00:00', '203', '5550004', 10)").ReturnedRowCount);
            // Three fixture rows plus the insert give 4, boxed as a long by SQLite.
            Assert.Equal(4L, Send<ExecuteScalarResponse>(typeof(ExecuteScalarCommand), "SELECT COUNT(*) FROM Calls").ReturnedScalar);
            Assert.True(Send<GetTableSchemaResponse>(typeof(GetTableSchemaCommand), "Calls").ReturnedSchema.Columns.Contains("Extension"));
            GetLocalDatabaseInfoResponse info = Send<GetLocalDatabaseInfoResponse>(typeof(GetLocalDatabaseInfoCommand));
            Assert.Equal(m_Folder + "calls.db3", info.ReturnedName);
            // The name is the DatabaseFile setting, and the type is the runtime class behind it.
            Assert.Equal("SQLiteLocalDatabase", info.ReturnedTypeName);

            m_Client.Close();
            Assert.False(m_Client.Connected);
        }

        [Fact]
        public void FailingRemoteCommandsAnswerTheirErrorValues()
        {
            Connect();
            Authenticate("secret");

            // Each remote command that fails answers its own error value: an empty DataSet, -1
            // rows, -1000 as the scalar, or a schema with no columns. The SQLite message is
            // carried in the description.
            ExecuteQueryResponse query = Send<ExecuteQueryResponse>(typeof(ExecuteQueryCommand), "SELECT Nope FROM Missing", 0, 10);
            Assert.Empty(query.ReturnedDataSet.Tables);
            Assert.Contains("no such table: Missing", query.ReturnedDescription);
            ExecuteNonQueryResponse nonQuery = Send<ExecuteNonQueryResponse>(typeof(ExecuteNonQueryCommand), "DELETE FROM Missing");
            Assert.Equal(-1, nonQuery.ReturnedRowCount);
            Assert.Contains("no such table: Missing", nonQuery.ReturnedDescription);
            ExecuteScalarResponse scalar = Send<ExecuteScalarResponse>(typeof(ExecuteScalarCommand), "SELECT Nope FROM Missing");
            Assert.Equal(-1000, scalar.ReturnedScalar);
            Assert.Contains("no such table: Missing", scalar.ReturnedDescription);
            GetTableSchemaResponse schema = Send<GetTableSchemaResponse>(typeof(GetTableSchemaCommand), "Missing");
            Assert.Empty(schema.ReturnedSchema.Columns);
            Assert.Contains("no such table: Missing", schema.ReturnedDescription);
            // A scalar query that matches no row answers -1001, which is distinct from the -1000
            // given for a failed query.
            Assert.Equal(-1001, Send<ExecuteScalarResponse>(typeof(ExecuteScalarCommand), "SELECT No FROM Calls WHERE No = 0").ReturnedScalar);
        }

        [Fact]
        public void NewCallsReachEachAuthenticatedClient()
        {
            Connect();
            Authenticate("secret");

            NewCallsResponse received = (NewCallsResponse)m_Client.Responses.GetCommandInstance(typeof(NewCallsResponse));
            // The handler checks InvokeRequired to prove it was marshalled onto the target's
            // message-loop thread and did not run on the receiving thread.
            Control target = Fixtures.CreateInvokeTarget();
            ManualResetEvent invoked = new ManualResetEvent(false);
            received.NewCallsInvokeTarget = target;
            received.NewCalls = delegate(int callCount)
            {
                if (callCount == 5 && !target.InvokeRequired)
                    invoked.Set();
            };

            // The server-side response instance sends a count of 5 to every authenticated
            // connection in ClientList.
            NewCallsResponse newCalls = (NewCallsResponse)m_Server.Responses.GetCommandInstance(typeof(NewCallsResponse));
            foreach (TcpClient client in m_Server.ClientList)
                newCalls.SendCommand(client, newCalls.Prepare(5));

            Assert.True(invoked.WaitOne(10000));
            Assert.Equal(5, received.ReturnedCallCount);
        }

        [Fact]
        public void ACommandBeforeAuthenticationClosesTheConnection()
        {
            ManualResetEvent lost = new ManualResetEvent(false);
            m_Client.ConnectionLost = delegate(IOException ex) { lost.Set(); };
            Connect();

            // Writes the command straight to the socket without authenticating first; the server
            // must then drop the connection, which raises ConnectionLost.
            ExecuteScalarCommand command = (ExecuteScalarCommand)m_Client.Commands.GetCommandInstance(typeof(ExecuteScalarCommand));
            command.SendCommand(m_Client.ClientSocket, command.Prepare("SELECT COUNT(*) FROM Calls"));

            Assert.True(lost.WaitOne(10000));
        }

        [Fact]
        public void CloseAllClientsAndStopEndTheConnectionsWithoutKillingTheProcess()
        {
            Control target = Fixtures.CreateInvokeTarget();
            ManualResetEvent lost = new ManualResetEvent(false);
            m_Client.DisconnectInvokeTarget = target;
            m_Client.ConnectionLost = delegate(IOException ex)
            {
                if (!target.InvokeRequired)
                    lost.Set();
            };
            Connect();
            Authenticate("secret");

            // The loss handler runs on DisconnectInvokeTarget's thread, so the event is set only
            // after marshalling.
            m_Server.CloseAllClients();
            Assert.True(lost.WaitOne(10000));
            Assert.False(m_Client.Connected);

            m_Server.Stop();
            Assert.False(m_Server.Started);
            // A pending accept on a listener that is then stopped completes the way the server's
            // own accept does when Stop is called. Passing that result to the server's callback
            // must return without throwing, or the test fails.
            TcpListener stopped = new TcpListener(IPAddress.Loopback, 0);
            stopped.Start();
            IAsyncResult pendingAccept = stopped.BeginAcceptTcpClient(null, null);
            stopped.Stop();
            m_Server.ClientAcceptCallback(pendingAccept);
            m_Client = new TCPClient();
            // A fresh client is needed after the first one was closed; with nothing listening,
            // Connect must report false.
            Assert.False(Connect());
        }

        [Fact]
        public void PacketsThatArriveTogetherOrInPiecesAreEachProcessed()
        {
            Connect();
            AuthenticateCommand authenticate = (AuthenticateCommand)m_Client.Commands.GetCommandInstance(typeof(AuthenticateCommand));
            ExecuteScalarCommand count = (ExecuteScalarCommand)m_Client.Commands.GetCommandInstance(typeof(ExecuteScalarCommand));
            // Two framed commands are sent in one write; the server must split them and answer
            // both, and the count 3 shows that the authentication took effect first.
            byte[] commands = Fixtures.Frame(authenticate.Prepare("admin", "secret", "test"), count.Prepare("SELECT COUNT(*) FROM Calls"));
            m_Client.ClientSocket.GetStream().Write(commands, 0, commands.Length);
            Assert.True(m_Client.Responses.GetCommandInstance(typeof(AuthenticateResponse)).Mutex.WaitOne(10000));
            Assert.True(m_Client.Responses.GetCommandInstance(typeof(ExecuteScalarResponse)).Mutex.WaitOne(10000));
            Assert.Equal(3L, ((ExecuteScalarResponse)m_Client.Responses.GetCommandInstance(typeof(ExecuteScalarResponse))).ReturnedScalar);

            // A plain listener stands in for the server, so the test can write raw response frames
            // to the client.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TCPClient client = new TCPClient();
            client.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            TcpClient middleware = listener.AcceptTcpClient();
            listener.Stop();
            Assert.True(client.WaitResponseMutex(typeof(ConnectResponse)));
            ExecuteNonQueryResponse rows = (ExecuteNonQueryResponse)client.Responses.GetCommandInstance(typeof(ExecuteNonQueryResponse));
            ExecuteScalarResponse scalar = (ExecuteScalarResponse)client.Responses.GetCommandInstance(typeof(ExecuteScalarResponse));
            // Two responses arrive in a single write, and each must signal its own mutex.
            byte[] responses = Fixtures.Frame(rows.Prepare(2, "Data retrieved with success!"), scalar.Prepare(5L, "Data retrieved with success!"));
            middleware.GetStream().Write(responses, 0, responses.Length);
            Assert.True(rows.Mutex.WaitOne(10000));
            Assert.True(scalar.Mutex.WaitOne(10000));
            Assert.Equal(5L, scalar.ReturnedScalar);

            // A frame of about 9.9 million characters is written as 100 bytes, then a pause, then
            // the rest. The client must put one packet back together from several reads.
            byte[] large = Fixtures.Frame(scalar.Prepare(new string('x', 9900000), "Data retrieved with success!"));
            middleware.GetStream().Write(large, 0, 100);
            Thread.Sleep(300);
            middleware.GetStream().Write(large, 100, large.Length - 100);
            Assert.True(scalar.Mutex.WaitOne(10000));
            Assert.Equal(9900000, ((string)scalar.ReturnedScalar).Length);
            client.Close();
            middleware.Close();
        }

        [Fact]
        public void APeerThatResetsItsConnectionIsALostConnection()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpClient peer = new TcpClient();
            peer.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            TcpClient accepted = listener.AcceptTcpClient();
            // Zero linger with linger enabled makes Close send a reset instead of a normal close.
            peer.LingerState = new LingerOption(true, 0);
            peer.Close();
            // ClientLoop runs on the test thread, so it must return on the reset; the server must
            // then still accept a new client and log it in.
            m_Server.ClientLoop(accepted);
            Assert.True(Connect());
            Assert.True(Authenticate("secret").ReturnedAccept);

            ManualResetEvent lost = new ManualResetEvent(false);
            TCPClient client = new TCPClient();
            client.ConnectionLost = delegate(IOException ex) { lost.Set(); };
            peer = new TcpClient();
            peer.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            accepted = listener.AcceptTcpClient();
            listener.Stop();
            // This time the server side resets, and the client's loop sees the loss.
            accepted.LingerState = new LingerOption(true, 0);
            accepted.Close();
            client.ClientLoop(peer);
            // WaitOne(0) passes only if ConnectionLost was already raised inside the synchronous
            // ClientLoop call.
            Assert.True(lost.WaitOne(0));
        }
    }
}
