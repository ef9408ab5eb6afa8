/*
 * Server-side handler for a schema request that names one table. It calls the GetTableSchema
 * delegate and replies through the server's registered GetTableSchemaResponse with the DataTable
 * and a description.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Data;

namespace Evraro.BelvaRo.TCPBridge
{
    public class GetTableSchemaCommand : ClientCommand
    {
        public GetTableSchemaDelegate GetTableSchema;

        public override CommandCode GetManagedID()
        {
            return CommandCode.C_GET_TABLE_SCHEMA;
        }

        public override List<Type> GetParameters()
        {
            List<Type> ret = new List<Type>();
            ret.Add(typeof(string));
            return ret;
        }

        public void CommandReceived(ITCPPeer peer, TcpClient client, CommandData data, string tableName)
        {
            DataTable tableSchema = null;
            string description = "Data retrieved with success!";
            try
            {
                tableSchema = GetTableSchema(tableName);
            }
            catch (Exception ex)
            {
                // If the delegate throws, an empty DataTable named "Table" is sent with the
                // exception message, so the client still receives a reply it can decode.
                tableSchema = new DataTable("Table");
                description = ex.Message;
            }

            // The peer must be a TCPServer, because the reply instance is taken from its response
            // registry.
            GetTableSchemaResponse response = (GetTableSchemaResponse)((TCPServer)peer).Responses.GetCommandInstance(typeof(GetTableSchemaResponse));
            response.SendCommand(client, response.Prepare(tableSchema, description));
        }

        public CommandData Prepare(string tableName)
        {
            return PrepareCommand(tableName);
        }
    }
}
