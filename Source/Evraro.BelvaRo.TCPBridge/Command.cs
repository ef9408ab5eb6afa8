/*
 * Shared wire format and dispatch for every request and reply type. A subclass lists its payload
 * field types in GetParameters. PrepareCommand encodes values in that order into a CommandData,
 * and SendCommand frames it with a six-byte header and writes it, deflated if the link is
 * compressed. On receipt, the base CommandReceived decodes the bytes in the same order, calls the
 * subclass's typed CommandReceived overload by reflection, and then signals Mutex so that a thread
 * waiting for this message can continue. Sender and receiver must agree exactly on the parameter
 * list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Data;
using System.IO;

namespace Evraro.BelvaRo.TCPBridge
{
    /// <summary>
    /// One instance of each type lives in a Commands registry and is reused for every message of
    /// that type, so each new message overwrites the fields a handler stored for the previous one.
    /// </summary>
    public abstract class Command
    {
        /// <summary>
        /// Auto-reset event that is set after each received message of this type. Each Set releases
        /// one waiter and then resets. TCPClient.WaitCommandMutex and WaitResponseMutex block on
        /// it.
        /// </summary>
        private AutoResetEvent m_Mutex = new AutoResetEvent(false);
        public AutoResetEvent Mutex
        {
            get
            {
                return m_Mutex;
            }
        }

        public abstract CommandCode GetManagedID();

        /// <summary>
        /// Decodes the payload in sequence, with offset moving past each field, so a wrong type or
        /// order shifts every later field. Slots 0 to 2 carry peer, client and data, which matches
        /// the leading parameters of every typed overload.
        /// </summary>
        public virtual void CommandReceived(ITCPPeer peer, TcpClient client, CommandData data)
        {
            List<Type> paramsList = GetParameters();
            // Three fixed leading slots plus one slot per declared field.
            object[] parameters = new object[paramsList.Count + 3];
            int offset = 0;
            int paramPos = 3;

            parameters[0] = peer;
            parameters[1] = client;
            parameters[2] = data;
            foreach (Type param in paramsList)
            {
                if (param.Equals(typeof(int)))
                {
                    // Numbers use BitConverter in machine byte order, so both ends must share that
                    // order. For example, with fields int then string, bytes 0 to 3 hold the int
                    // and the string starts at offset 4.
                    parameters[paramPos] = BitConverter.ToInt32(data.ByteParameters, offset);
                    offset += 4;
                }
                else if (param.Equals(typeof(short)))
                {
                    parameters[paramPos] = BitConverter.ToInt16(data.ByteParameters, offset);
                    offset += 2;
                }
                else if (param.Equals(typeof(long)))
                {
                    parameters[paramPos] = BitConverter.ToInt64(data.ByteParameters, offset);
                    offset += 8;
                }
                else if (param.Equals(typeof(float)))
                {
                    parameters[paramPos] = BitConverter.ToSingle(data.ByteParameters, offset);
                    offset += 4;
                }
                else if (param.Equals(typeof(double)))
                {
                    parameters[paramPos] = BitConverter.ToDouble(data.ByteParameters, offset);
                    offset += 8;
                }
                else if (param.Equals(typeof(char)))
                {
                    // A char takes two bytes and a bool takes one, the same sizes that
                    // PrepareCommand writes.
                    parameters[paramPos] = BitConverter.ToChar(data.ByteParameters, offset);
                    offset += 2;
                }
                else if (param.Equals(typeof(bool)))
                {
                    parameters[paramPos] = BitConverter.ToBoolean(data.ByteParameters, offset);
                    offset++;
                }
                else if (param.Equals(typeof(string)))
                {
                    string str = "";
                    // Bytes are read one at a time, each decoded with code page 1252, up to a zero
                    // terminator, and the terminator is then skipped. An empty string is a single
                    // zero byte.
                    for (; data.ByteParameters[offset] != 0; offset++)
                        str += Encoding.GetEncoding(1252).GetString(data.ByteParameters, offset, 1);
                    parameters[paramPos] = str;
                    offset++;
                }
                else
                {
                    // Any other declared type, including object, DataSet and DataTable, is read as
                    // a BinaryFormatter graph from the current offset. The stream's Position after
                    // Deserialize gives the number of bytes consumed.
                    MemoryStream ms = new MemoryStream(data.ByteParameters, offset, data.ByteParameters.Length - offset, false);
                    System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    parameters[paramPos] = formatter.Deserialize(ms);
                    offset += (int)ms.Position;
                    ms.Close();
                }
                paramPos++;
            }

            // Builds the exact signature of peer, client and data followed by the declared types,
            // so that GetMethod selects the typed overload whose parameters match this list.
            Type[] commandParams = new Type[parameters.Length];
            int paramCounter = 3;
            commandParams[0] = typeof(ITCPPeer);
            commandParams[1] = typeof(TcpClient);
            commandParams[2] = typeof(CommandData);
            foreach (Type param in paramsList)
            {
                commandParams[paramCounter++] = param;
            }

            this.GetType().GetMethod("CommandReceived", commandParams).Invoke(this, parameters);
            // The event is set only after the typed handler has returned, so a released waiter
            // sees the fields that the handler stored.
            m_Mutex.Set();
        }

        /// <summary>
        /// Encodes the arguments against GetParameters position by position. Each value must be
        /// boxed as exactly the declared type, because the casts unbox. The 10,000,000-byte scratch
        /// buffer limits the payload, and the result is trimmed to the bytes actually written.
        /// </summary>
        protected CommandData PrepareCommand(params object[] param)
        {
            byte[] buffer = new byte[10000000];
            int offset = 0;
            int paramPos = 0;
            List<Type> paramDesc = GetParameters();
            foreach (object obj in param)
            {
                Type t = paramDesc[paramPos++];
                if (t.Equals(typeof(int)))
                {
                    BitConverter.GetBytes((int)obj).CopyTo(buffer, offset);
                    offset += 4;
                }
                else if (t.Equals(typeof(short)))
                {
                    BitConverter.GetBytes((short)obj).CopyTo(buffer, offset);
                    offset += 2;
                }
                else if (t.Equals(typeof(long)))
                {
                    BitConverter.GetBytes((long)obj).CopyTo(buffer, offset);
                    offset += 8;
                }
                else if (t.Equals(typeof(float)))
                {
                    BitConverter.GetBytes((float)obj).CopyTo(buffer, offset);
                    offset += 4;
                }
                else if (t.Equals(typeof(double)))
                {
                    BitConverter.GetBytes((double)obj).CopyTo(buffer, offset);
                    offset += 8;
                }
                else if (t.Equals(typeof(char)))
                {
                    BitConverter.GetBytes((char)obj).CopyTo(buffer, offset);
                    offset += 2;
                }
                else if (t.Equals(typeof(bool)))
                {
                    BitConverter.GetBytes((bool)obj).CopyTo(buffer, offset);
                    offset++;
                }
                else if (t.Equals(typeof(string)))
                {
                    // Code page 1252 writes one byte per character, then a zero terminator is
                    // added. For example, "ab" takes 3 bytes.
                    Encoding.GetEncoding(1252).GetBytes((string)obj).CopyTo(buffer, offset);
                    offset += ((string)obj).Length;
                    buffer[offset++] = 0;
                }
                else
                {
                    // The object is serialized into a temporary stream and then copied in.
                    // Position after Serialize is the byte count that advances offset.
                    MemoryStream ms = new MemoryStream(buffer.Length - offset);
                    System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    formatter.Serialize(ms, obj);
                    int size = (int)ms.Position;
                    ms.Seek(0, SeekOrigin.Begin);
                    ms.Read(buffer, offset, size);
                    offset += size;
                    ms.Close();
                }
            }

            byte[] ret = new byte[offset];
            Array.Copy(buffer, 0, ret, 0, offset);

            // The code comes from the subclass, so the receiver's registry routes the packet to
            // its instance with the same code.
            return new CommandData(this.GetManagedID(), ret);
        }

        /// <summary>
        /// Frame layout: bytes 0 and 1 hold the code as a short, bytes 2 to 5 hold the payload
        /// length as an int, and the payload follows. A 10-byte payload gives a 16-byte frame,
        /// which TCPClient.ClientLoop parses with the same header.
        /// </summary>
        public void SendCommand(TcpClient client, CommandData data)
        {
            byte[] buffer = new byte[data.ByteParameters.Length + 6];
            BitConverter.GetBytes((short)data.ID).CopyTo(buffer, 0);
            BitConverter.GetBytes(data.ByteParameters.Length).CopyTo(buffer, 2);
            data.ByteParameters.CopyTo(buffer, 6);

            // A send on an already disposed client is dropped silently, while other exceptions
            // reach the caller.
            try
            {
                Console.WriteLine("Sending message, compression=" + TCPClient.ShouldCompress(client));
                // Compression is chosen per connection. Each frame is deflated in its own
                // DeflateStream, which is closed after writing while the socket stream stays open
                // (leaveOpen is true).
                if (TCPClient.ShouldCompress(client))
                {
                    System.IO.Compression.DeflateStream stream = new System.IO.Compression.DeflateStream(client.GetStream(), System.IO.Compression.CompressionMode.Compress, true);
                    stream.Write(buffer, 0, buffer.Length);
                    stream.Flush();
                    stream.Close();
                }
                else
                {
                    client.GetStream().Write(buffer, 0, buffer.Length);
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Every concrete subclass overrides this. The list's order fixes the wire order for both
        /// PrepareCommand and CommandReceived.
        /// </summary>
        public virtual List<Type> GetParameters()
        {
            return null;
        }
    }
}
