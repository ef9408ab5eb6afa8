/*
 * Server-side handler for a query request that carries the SQL text, an index offset and a maximum
 * result count. It runs the ExecuteQuery delegate and replies through the ExecuteQueryResponse
 * instance registered in the server's response registry, sending the DataSet and a description.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Data;

namespace Evraro.BelvaRo.TCPBridge
{
    public class ExecuteQueryCommand : ClientCommand
    {
        public ExecuteQueryDelegate ExecuteQuery;

        public override CommandCode GetManagedID()
        {
            return CommandCode.C_EXECUTE_QUERY;
        }

        public override List<Type> GetParameters()
        {
            List<Type> ret = new List<Type>();
            ret.Add(typeof(string));
            ret.Add(typeof(int));
            ret.Add(typeof(int));
            return ret;
        }

        public void CommandReceived(ITCPPeer peer, TcpClient client, CommandData data, string sql, int indexOffset, int maxResults)
        {
            DataSet dataSet = null;
            // If the delegate throws, the reply carries an empty DataSet and the exception message
            // in place of this text, so the client still receives a reply of the expected shape.
            string description = "Data retrieved with success!";
            try
            {
                dataSet = ExecuteQuery(sql, indexOffset, maxResults);
            }
            catch (Exception ex)
            {
                dataSet = new DataSet();
                description = ex.Message;
            }
            finally
            {
                // The peer must be a TCPServer for this cast. Because the reply is sent from
                // finally, it goes out whether or not the delegate threw.
                ExecuteQueryResponse response = (ExecuteQueryResponse)((TCPServer)peer).Responses.GetCommandInstance(typeof(ExecuteQueryResponse));
                response.SendCommand(client, response.Prepare(dataSet, description));
            }
        }

        public CommandData Prepare(string sql, int indexOffset, int maxResults)
        {
            return PrepareCommand(sql, indexOffset, maxResults);
        }
    }
}
