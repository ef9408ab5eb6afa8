/*
 * Client end of the bridge. Connect starts an asynchronous TCP connect, and ClientConnectCallback
 * reports the outcome through ConnectResponse and then starts a dedicated receive thread running
 * ClientLoop. The loop reads bytes, inflating them when the link is compressed, splits them into
 * frames using the six-byte header written by Command.SendCommand, and hands each frame to the
 * ServerResponses registry. Callers send requests through the ClientCommands instances and block
 * on an instance's Mutex with the Wait methods. Close only sets a flag under m_ClosingMutex, and
 * the receive thread notices it and closes the socket itself.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace Evraro.BelvaRo.TCPBridge
{
    /***********************************************************/
    // TCP Client for connection to the middleware
    /***********************************************************/
    public class TCPClient : ITCPPeer
    {
        /// <summary>
        /// Wait limit for WaitCommandMutex and WaitResponseMutex in milliseconds: 120000 ms is two
        /// minutes.
        /// </summary>
        public const int MutexTimeout = 120000;

        public delegate void ConnectionLostDelegate(IOException ex);

        // Client Connection
        private TcpClient m_Client;
        private string m_Host;
        /// <summary>
        /// The port used by Connect() and Connect(string) unless it is changed through Port.
        /// </summary>
        private int m_Port = 1003;

        // Events
        private Control m_DisconnectInvokeTarget;
        /// <summary>
        /// Raised when the receive loop sees the connection end. It is marshalled with Invoke to
        /// DisconnectInvokeTarget's thread when that control is set, and otherwise called on the
        /// receive thread.
        /// </summary>
        private ConnectionLostDelegate m_ConnectionLost;

        // Commands/Responses
        private ClientCommands m_Commands = new ClientCommands();
        /// <summary>
        /// Reply handlers indexed by code. Every frame that ClientLoop decodes is routed here.
        /// </summary>
        private ServerResponses m_Responses = new ServerResponses();

        // Detect closing
        private bool m_Closing = false;
        /// <summary>
        /// Guards m_Closing, which Close writes from the caller's thread and the receive thread
        /// reads.
        /// </summary>
        private object m_ClosingMutex = new object();

        /// <summary>
        /// This field is static, so it applies to every connection in the process, and both
        /// SendCommand and ClientLoop read it. A frame deflated by one side is inflated by the
        /// other only if that side also decides to compress.
        /// </summary>
        private static bool m_CompressNetworkData = true;

        public TCPClient()
        {
        }

        public string Host
        {
            get
            {
                return m_Host;
            }
            set
            {
                m_Host = value;
            }
        }

        public int Port
        {
            get
            {
                return m_Port;
            }
            set
            {
                m_Port = value;
            }
        }

        public ClientCommands Commands
        {
            get
            {
                return m_Commands;
            }
        }

        public ServerResponses Responses
        {
            get
            {
                return m_Responses;
            }
        }

        public Control DisconnectInvokeTarget
        {
            get
            {
                return m_DisconnectInvokeTarget;
            }
            set
            {
                m_DisconnectInvokeTarget = value;
            }
        }

        public ConnectionLostDelegate ConnectionLost
        {
            get
            {
                return m_ConnectionLost;
            }
            set
            {
                m_ConnectionLost = value;
            }
        }

        public static bool CompressNetworkData
        {
            get
            {
                return m_CompressNetworkData;
            }
            set
            {
                m_CompressNetworkData = value;
            }
        }

        /// <summary>
        /// Casts the remote end point to IPEndPoint, so this applies to IP sockets only.
        /// </summary>
        public static bool IsLocalConnection(TcpClient client)
        {
            return IsLocalIpAddress((IPEndPoint)client.Client.RemoteEndPoint);
        }

        public static bool ShouldCompress(TcpClient client)
        {
            return CompressNetworkData && !IsLocalConnection(client);
        }

        /// <summary>
        /// Compares the address with loopback and with every address that the local host name
        /// resolves to. Any exception counts as not local, and because the DNS lookup runs first, a
        /// failed lookup makes even a loopback address return false.
        /// </summary>
        public static bool IsLocalIpAddress(IPEndPoint endPoint)
        {
            try
            {
                // get local IP addresses
                IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());

                // test if any server IP equals to any local IP or to localhost
                if (IPAddress.IsLoopback(endPoint.Address))
                {
                    return true;
                }

                foreach (IPAddress localIP in localIPs)
                {
                    if (endPoint.Address.Equals(localIP))
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        public void Connect(string host)
        {
            Connect(host, m_Port);
        }

        public void Connect()
        {
            Connect(m_Host);
        }

        /// <summary>
        /// Creates a new TcpClient on each call, replacing m_Client. The method returns before the
        /// connect completes, and the outcome arrives in ClientConnectCallback, so callers wait on
        /// the ConnectResponse mutex.
        /// </summary>
        public void Connect(string host, int port)
        {
            m_Client = new TcpClient();
            // Send and receive socket buffers of 2,000,000 bytes each.
            m_Client.Client.SendBufferSize = 2000000;
            m_Client.Client.ReceiveBufferSize = 2000000;
            m_Client.BeginConnect(host, port, new AsyncCallback(ClientConnectCallback), m_Client);
        }

        /// <summary>
        /// Only raises the flag. The receive thread closes the socket when it next checks, which
        /// happens about every 200 ms while a read is pending.
        /// </summary>
        public void Close()
        {
            lock (m_ClosingMutex)
            {
                this.m_Closing = true;
            }
        }

        public bool Connected
        {
            get
            {
                bool closing;
                lock (m_ClosingMutex)
                {
                    closing = this.m_Closing;
                }
                // Reports false as soon as Close has been called, even before the receive thread
                // has closed the socket. Connect must have created m_Client first.
                return !closing && this.m_Client.Connected;
            }
        }

        public TcpClient ClientSocket
        {
            get
            {
                return m_Client;
            }
        }

        /// <summary>
        /// Runs when the asynchronous connect completes. state is the same TcpClient that Connect
        /// passed in. A SocketException is reported as false through ConnectResponse's typed
        /// handler, which sets its mutex. Success reports true and then starts the receive thread.
        /// </summary>
        public void ClientConnectCallback(IAsyncResult ar)
        {
            TcpClient state = (TcpClient)ar.AsyncState;

            try
            {
                m_Client.EndConnect(ar);
            }
            catch (SocketException)
            {
                ((ConnectResponse)m_Responses.GetCommandInstance(typeof(ConnectResponse))).CommandReceived(this, state, null, false);
                return;
            }

            ((ConnectResponse)m_Responses.GetCommandInstance(typeof(ConnectResponse))).CommandReceived(this, state, null, true);

            // Each connection gets its own thread, because ClientLoop blocks on reads for the life
            // of the connection.
            Thread thrdClient = new Thread(new ParameterizedThreadStart(ClientLoop));
            thrdClient.Start(state);
        }

        /// <summary>
        /// Receive loop for one connection. Bytes accumulate in data from index onward. After each
        /// read, complete frames are cut from the front and dispatched, and any partial frame is
        /// moved to the start to wait for more bytes. The loop ends when Close is requested, the
        /// peer closes, or the stream has been disposed.
        /// </summary>
        public void ClientLoop(object param)
        {
            TcpClient client = (TcpClient)param;

            // A 10,000,000-byte buffer, the same size as PrepareCommand's scratch buffer. A
            // pending frame and any bytes after it must fit.
            byte[] data = new byte[10000000];
            int index = 0;
            int receivedLen = 0;
            bool clientLoop = true;
            IAsyncResult ar;
            // One inflating stream is kept across reads until a complete frame has been taken,
            // because SendCommand deflated each frame as a separate stream.
            DeflateStream deflate = null;

            while (clientLoop)
            {
                // Checked before each read, so a Close issued between frames ends the loop and
                // closes the socket.
                lock (m_ClosingMutex)
                {
                    if (m_Closing)
                    {
                        client.Close();
                        break;
                    }
                }

                // Decided on every pass. It stays false when the remote end point cannot be read.
                bool compress = false;
                try
                {
                    compress = ShouldCompress(client);
                }
                catch (SocketException)
                {
                    // A reset connection has no remote end point, its read ends at once
                }
                Console.WriteLine("Reception loop, compression=" + compress);
                if (compress)
                {
                    if (deflate == null)
                    {
                        deflate = new DeflateStream(client.GetStream(), CompressionMode.Decompress, true);
                    }
                    // Reads inflated bytes into the free tail of data.
                    ar = deflate.BeginRead(data, index, data.Length - index, null, null);
                }
                else
                {
                    // Each uncompressed read is capped at 500,000 bytes.
                    ar = client.GetStream().BeginRead(data, index, Math.Min(500000, data.Length - index), null, null);
                }

                // Polls every 200 ms so that a Close request is noticed while no data arrives.
                // Closing the stream and the socket lets the pending read complete.
                while (!ar.AsyncWaitHandle.WaitOne(200, false))
                {
                    lock (m_ClosingMutex)
                    {
                        if (m_Closing)
                        {
                            client.GetStream().Close();
                            client.Close();
                            break;
                        }
                    }
                }

                try
                {
                    if (compress)
                    {
                        receivedLen = deflate.EndRead(ar);
                    }
                    else
                    {
                        receivedLen = client.GetStream().EndRead(ar);
                    }
                    // A zero-byte read means the remote side closed the socket. Turning it into an
                    // IOException sends it through the same disconnect handling below.
                    if (receivedLen == 0)
                        throw new IOException("The middleware closed the connection.");
                }
                catch (IOException ex)
                {
                    // The connection counts as lost when the read returned zero bytes or the
                    // socket no longer reports itself connected. In that case the socket is
                    // closed, ConnectionLost is raised, and the loop ends.
                    if (receivedLen == 0 || !client.Connected)
                    {
                        client.Close();
                        if (m_DisconnectInvokeTarget != null && m_ConnectionLost != null)
                        {
                            // Invoke blocks the receive thread until the handler has finished on
                            // the control's thread.
                            m_DisconnectInvokeTarget.Invoke(m_ConnectionLost, ex);
                        }
                        else if (m_ConnectionLost != null)
                        {
                            m_ConnectionLost(ex);
                        }
                        break;
                    }
                }
                catch (ObjectDisposedException)
                {
                    // A disposed stream, as after Close, ends the loop without raising
                    // ConnectionLost.
                    break;
                }

                index += receivedLen;
                // Frames are parsed while at least a full header is buffered, with bytes 0 and 1
                // holding the code and bytes 2 to 5 the payload length. For example, with index 20
                // and a length of 10, one 16-byte frame is dispatched, the remaining 4 bytes are
                // moved to the front, and index becomes 4.
                while (index >= 6)
                {
                    int rcvPacketLen = BitConverter.ToInt32(data, 2);

                    if (index >= 6 + rcvPacketLen)
                    {
                        // A complete frame ends the current deflate stream, so the next read
                        // begins a new one for the next frame.
                        if (deflate != null) { deflate.Close(); deflate = null; }
                        byte[] packetData = new byte[rcvPacketLen];
                        Array.Copy(data, 6, packetData, 0, rcvPacketLen);
                        // Dispatch runs on this receive thread, so reply handlers, and the mutex
                        // sets that release waiting callers, run here.
                        m_Responses.ProcessCommand(this, client, (CommandCode)BitConverter.ToInt16(data, 0), packetData);
                        index -= 6 + rcvPacketLen;
                        Array.Copy(data, 6 + rcvPacketLen, data, 0, index);
                    }
                    else
                        break;
                }
            }
        }

        /// <summary>
        /// Blocks for up to MutexTimeout on the instance registered for this type and returns false
        /// on timeout. Because the events auto-reset, each signal releases one waiter.
        /// </summary>
        public bool WaitCommandMutex(Type command)
        {
            return m_Commands.GetCommandInstance(command).Mutex.WaitOne(MutexTimeout, false);
        }

        /// <summary>
        /// The same wait for a reply type. For example, after a query is sent, waiting on
        /// typeof(ExecuteQueryResponse) returns true once ClientLoop has stored the reply's DataSet
        /// and description.
        /// </summary>
        public bool WaitResponseMutex(Type response)
        {
            return m_Responses.GetCommandInstance(response).Mutex.WaitOne(MutexTimeout, false);
        }
    }
}
