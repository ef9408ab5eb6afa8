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
            DataTable tableSchema = GetTableSchema(tableName);

            GetTableSchemaResponse response = (GetTableSchemaResponse)((TCPServer)peer).Responses.GetCommandInstance(typeof(GetTableSchemaResponse));
            response.SendCommand(client, response.Prepare(tableSchema, "Data retrieved with success!"));
        }

        public CommandData Prepare(string tableName)
        {
            return PrepareCommand(tableName);
        }
    }
}
