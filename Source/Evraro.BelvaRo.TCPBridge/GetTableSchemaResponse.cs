/*
 * Client-side holder for a table schema reply. The DataTable travels as a BinaryFormatter graph
 * because it is neither a primitive nor a string, and the description string follows it. The typed
 * overload stores both for ReturnedSchema and ReturnedDescription before the base sets Mutex.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Data;

namespace Evraro.BelvaRo.TCPBridge
{
    public class GetTableSchemaResponse : ResponseCommand
    {
        private DataTable m_ReturnedSchema;
        private string m_ReturnedDescription;

        public override CommandCode GetManagedID()
        {
            return CommandCode.R_GET_TABLE_SCHEMA;
        }

        public DataTable ReturnedSchema
        {
            get
            {
                return m_ReturnedSchema;
            }
        }

        public string ReturnedDescription
        {
            get
            {
                return m_ReturnedDescription;
            }
        }

        /// <summary>
        /// The DataTable must come first, because its byte length is known only from the
        /// formatter's stream position and string decoding starts right after it.
        /// </summary>
        public override List<Type> GetParameters()
        {
            List<Type> ret = new List<Type>();
            ret.Add(typeof(DataTable));
            ret.Add(typeof(string));
            return ret;
        }

        public void CommandReceived(ITCPPeer peer, TcpClient client, CommandData data, DataTable schema, string description)
        {
            m_ReturnedSchema = schema;
            m_ReturnedDescription = description;
        }

        public CommandData Prepare(DataTable schema, string description)
        {
            return PrepareCommand(schema, description);
        }
    }
}
