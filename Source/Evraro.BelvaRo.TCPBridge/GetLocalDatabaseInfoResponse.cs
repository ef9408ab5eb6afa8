/*
 * Client-side holder for the local database description sent by the server: a name and a type
 * name, as two zero-terminated code page 1252 strings in that order. The base decoder calls the
 * typed overload, which stores both for ReturnedName and ReturnedTypeName, and then sets Mutex so
 * that a WaitResponseMutex caller can read them.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Evraro.BelvaRo.TCPBridge
{
    public class GetLocalDatabaseInfoResponse : ResponseCommand
    {
        private string m_ReturnedName;
        private string m_ReturnedTypeName;

        public override CommandCode GetManagedID()
        {
            return CommandCode.R_GET_LOCAL_DATABASE_INFO;
        }

        public string ReturnedName
        {
            get
            {
                return m_ReturnedName;
            }
        }

        public string ReturnedTypeName
        {
            get
            {
                return m_ReturnedTypeName;
            }
        }

        /// <summary>
        /// The order must match Prepare(name, typeName) on the server side.
        /// </summary>
        public override List<Type> GetParameters()
        {
            List<Type> ret = new List<Type>();
            ret.Add(typeof(string));
            ret.Add(typeof(string));
            return ret;
        }

        public void CommandReceived(ITCPPeer peer, TcpClient client, CommandData data, string name, string typeName)
        {
            m_ReturnedName = name;
            m_ReturnedTypeName = typeName;
        }

        public CommandData Prepare(string name, string typeName)
        {
            return PrepareCommand(name, typeName);
        }
    }
}
