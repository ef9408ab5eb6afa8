/*
 * Server-side handler for a scalar query. It passes the SQL to the ExecuteScalar delegate and
 * replies through the server's registered ExecuteScalarResponse with the value and a description.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Evraro.BelvaRo.TCPBridge
{
    public class ExecuteScalarCommand : ClientCommand
    {
        public ExecuteScalarDelegate ExecuteScalar;

        public override CommandCode GetManagedID()
        {
            return CommandCode.C_EXECUTE_SCALAR;
        }

        public override List<Type> GetParameters()
        {
            List<Type> ret = new List<Type>();
            ret.Add(typeof(string));
            return ret;
        }

        public void CommandReceived(ITCPPeer peer, TcpClient client, CommandData data, string sql)
        {
            object scalar = null;
            string description = "Data retrieved with success!";
            try
            {
                scalar = ExecuteScalar(sql);
                // A null result becomes -1001, and a thrown exception becomes -1000 together with
                // its message, so the object sent in the reply is never null.
                if (scalar == null)
                    scalar = -1001;
            }
            catch (Exception ex)
            {
                scalar = -1000;
                description = ex.Message;
            }
            finally
            {
                // Sent from finally, so a reply goes out on both the success and the failure path.
                // The value travels as a BinaryFormatter graph because the declared type is
                // object.
                ExecuteScalarResponse response = (ExecuteScalarResponse)((TCPServer)peer).Responses.GetCommandInstance(typeof(ExecuteScalarResponse));
                response.SendCommand(client, response.Prepare(scalar, description));
            }
        }

        public CommandData Prepare(string sql)
        {
            return PrepareCommand(sql);
        }
    }
}
