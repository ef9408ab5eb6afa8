/*
 * Runs the listening side of the bridge: it accepts sockets asynchronously, tracks each one with
 * an authenticated flag and reads framed packets from it on the thread that accepted it. Each
 * packet is a 2-byte command code, a 4-byte payload length and then the payload. Complete packets
 * are handed to ClientCommands.ProcessCommand, and until ClientAuthenticated marks a socket, only
 * C_AUTHENTICATE is accepted from it. Reads switch to Deflate decompression when
 * TCPClient.ShouldCompress says so. m_Clients is shared across threads and is locked at every use,
 * and Start must run before Stop.
 */
using System;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO.Compression;

namespace Evraro.BelvaRo.TCPBridge
{        
    public class TCPServer : ITCPPeer
    {
        private TcpListener m_Listener;
        private bool m_Started;
        /// <summary>
        /// Pairs each socket with whether it has authenticated; entries are added as false on
        /// accept and replaced with true by ClientAuthenticated. Nothing here removes entries,
        /// which is why ClientList also checks Connected.
        /// </summary>
        private List<KeyValuePair<TcpClient,bool>> m_Clients = new List<KeyValuePair<TcpClient, bool>>();
        /// <summary>
        /// The listener is only created in Start, so changing Port afterwards does not affect a
        /// running listener.
        /// </summary>
        private int m_Port = 1003;
        private IPAddress m_ListenAddress = IPAddress.Any;
        private ClientCommands m_Commands = new ClientCommands();
        private ServerResponses m_Responses = new ServerResponses();

        public TCPServer()
        {
        }

        public TCPServer(int port)
        {
            m_Port = port;
        }

        public bool Started { get {return m_Started;} }
        public int Port { get { return m_Port; } set { m_Port = value; } }
        public IPAddress ListenAddress { get { return m_ListenAddress; } set { m_ListenAddress = value; } }

        public ClientCommands Commands { get { return m_Commands; } }
        public ServerResponses Responses { get { return m_Responses; } }

        public void Start()
        {
            m_Listener = new TcpListener(m_ListenAddress, m_Port);
            // The socket buffers are 2,000,000 bytes, and accepted sockets get the same sizes in
            // ClientAcceptCallback.
            m_Listener.Server.SendBufferSize = 2000000;
            m_Listener.Server.ReceiveBufferSize = 2000000;
            m_Listener.Start();
            m_Started = true;
            // Accepting works as a chain: each callback starts the next BeginAcceptTcpClient.
            m_Listener.BeginAcceptTcpClient(ClientAcceptCallback, m_Listener);

        }     

        public void Stop()
        {
            // Accepted clients stay open here; CloseAllClients closes them separately.
            m_Listener.Stop();
            m_Started = false;
        }

        public void CloseAllClients()
        {
            lock (m_Clients)
            {
                foreach (KeyValuePair<TcpClient, bool> client in m_Clients)
                {
                    client.Key.Close();
                }
            }
        }

        public List<TcpClient> ClientList
        {
            get
            {
                List<TcpClient> clients = new List<TcpClient>();
                lock (m_Clients)
                {
                    foreach (KeyValuePair<TcpClient, bool> client in m_Clients)
                    {
                        // Only sockets that have authenticated and are still connected are
                        // returned, in a new list the caller can use outside the lock.
                        if (client.Value && client.Key.Connected)
                            clients.Add(client.Key);
                    }
                }

                return clients;
            }
        }

        public void ClientAuthenticated(TcpClient client)
        {
            lock (m_Clients)
            {
                // An index loop is used because KeyValuePair is immutable and the entry has to be
                // replaced in place; an unknown client leaves the list unchanged.
                for (int counter = 0; counter < m_Clients.Count; counter++)
                {
                    if (m_Clients[counter].Key == client)
                    {
                        m_Clients[counter] = new KeyValuePair<TcpClient, bool>(client, true);
                        return;
                    }
                }
            }
        }

        public void ClientAcceptCallback(IAsyncResult ar)
        {
            TcpClient client;
            try
            {
                client = m_Listener.EndAcceptTcpClient(ar);
            }
            catch (ObjectDisposedException)
            {
                // The listener is gone, so no further accept is started.
                return;
            }
            client.Client.SendBufferSize = 2000000;
            client.Client.ReceiveBufferSize = 2000000;

            // Accepting is re-armed before ClientLoop because that loop blocks this thread until
            // the client leaves, and no other accept would start otherwise.
            m_Listener.BeginAcceptTcpClient(ClientAcceptCallback, m_Listener);
            lock (m_Clients)
            {
                m_Clients.Add(new KeyValuePair<TcpClient, bool>(client, false));
            }

            ((ConnectCommand)m_Commands.GetCommandInstance(typeof(ConnectCommand))).CommandReceived(this, client, null);

            ClientLoop(client);
        }       

        public void ClientLoop(TcpClient client)
        {
            // Each client gets a 10,000,000-byte reassembly buffer. pos counts the valid bytes in
            // it, and a partial packet waits there for the next read.
            byte[] buffer = new byte[10000000];
            byte[] realData;
            Int32 pos = 0;
            Int32 byteCount = 0;
            IAsyncResult readResult;
            DeflateStream decompressor = null;
  
            while (true)
            {
                bool compress = false;
                try
                {
                    compress = TCPClient.ShouldCompress(client);
                }
                catch (SocketException)
                {
                    // A reset connection has no remote end point, its read ends at once
                }
                catch (System.ObjectDisposedException)
                {
                    // Client has exited cleanly
                    break;
                }
                Console.WriteLine("Reception loop, compression=" + compress);           
                // The decompressor is created lazily with leaveOpen true, so closing it later
                // leaves the network stream usable.
                if (compress)
                {
                    if (decompressor == null)
                        decompressor = new DeflateStream(client.GetStream(), CompressionMode.Decompress, true);                    

                    // Each read asks for at most 500,000 bytes and never more than the free space
                    // after pos.
                    readResult = decompressor.BeginRead(buffer, pos, Math.Min(500000, buffer.Length - pos), null, null);                    
                }
                else
                {
                    readResult = client.GetStream().BeginRead(buffer, pos, Math.Min(500000, buffer.Length - pos), null, null);
                }                
                // Blocks until the read completes, so each client ties up one thread.
                readResult.AsyncWaitHandle.WaitOne();

                bool rejected = false;

                lock (client)
                {
                    try
                    {                        
                        if (compress)
                            byteCount = decompressor.EndRead(readResult);
                        else
                            byteCount = client.GetStream().EndRead(readResult);

                        if (byteCount == 0)
                        {
                            // Client has exited cleanly
                            client.Close();
                            break;
                        }
                       
                    }
                    catch (System.IO.IOException)
                    {
                        if (!client.Connected)
                        {
                            client.Close();
                            break;
                        }
                    }
                    catch (System.InvalidOperationException)
                    {
                        // Client has exited cleanly
                        client.Close();
                        break;
                    }


                    // Count received bytes
                    pos += byteCount;

                    // Wait for at least a packet header
                    while (pos >= 6 && !rejected)
                    {
                        // Bytes 2 to 5 hold the payload length, and bytes 0 to 1 hold the command
                        // code read below.
                        int length = BitConverter.ToInt32(buffer, 2);

                        // A packet must fit in the receive buffer
                        if (length < 0 || length > buffer.Length - 6)
                        {
                            // A negative length, or one over 9,999,994 bytes, could never fit
                            // after the 6-byte header, so the socket is closed and reading stops.
                            client.Close();
                            rejected = true;
                        }
                        // Check if we have received what we want
                        else if (pos >= 6 + length)
                        {
                            // If we have a decompressor lying around (i.e. we had compression)
                            // Close it, making us uncompressed
                            if (decompressor != null)
                            {
                                // Closing the decompressor after each complete packet means
                                // compression for the next packet is decided afresh by
                                // ShouldCompress and read through a new DeflateStream if needed.
                                decompressor.Close();
                                decompressor = null;
                            }

                            // Example: with pos 20 and length 10 the packet ends at byte 16, so
                            // bytes 6 to 15 become realData and 4 bytes are left over.
                            realData = new byte[length];


                            // Copy the received data into a smaller buffer and return
                            System.Array.Copy(buffer, 6, realData, 0, length);

                            // Don't process anything but a C_AUTHENTICATE if not authenticated
                            lock (m_Clients)
                            {
                                // A socket not yet authenticated may send only C_AUTHENTICATE
                                // (code 2); any other code closes it and skips processing.
                                foreach (KeyValuePair<TcpClient, bool> kvp in m_Clients)
                                {
                                    if (kvp.Key == client && kvp.Value == false)
                                    {
                                        if (BitConverter.ToInt16(buffer, 0) != (int)CommandCode.C_AUTHENTICATE)
                                        {
                                            client.Close();
                                            rejected = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            if (!rejected)
                            {
                                // Process the command
                                this.m_Commands.ProcessCommand(this, client, (CommandCode)BitConverter.ToInt16(buffer, 0), realData);
                            }

                            // Keep what follows the packet and go back to its command header
                            pos -= 6 + length;
                            // Continuing the example, pos becomes 4 and bytes 16 to 19 move to the
                            // start; the while loop then checks whether they hold another header.
                            System.Array.Copy(buffer, 6 + length, buffer, 0, pos);
                        }
                        else
                            break;
                    }
                }

                // The outer loop is left only after the lock is released, so a rejected socket is
                // not read again.
                if (rejected)
                    break;
            }
        }

        public bool WaitCommandMutex(Type command)
        {
            // Returns true if the registered command instance's Mutex is signalled within
            // TCPClient.MutexTimeout, and false on timeout.
            return m_Commands.GetCommandInstance(command).Mutex.WaitOne(TCPClient.MutexTimeout, false);
        }

        public bool WaitResponseMutex(Type response)
        {
            // Does the same wait, but on the response instance registered in ServerResponses.
            return m_Responses.GetCommandInstance(response).Mutex.WaitOne(TCPClient.MutexTimeout, false);
        }
    }
}
