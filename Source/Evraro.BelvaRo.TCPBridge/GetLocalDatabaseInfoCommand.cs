/*
 * Server-side handler for a request with no payload. It asks the GetLocalDatabaseInfo delegate for
 * two strings through out parameters and sends them back through the server's registered
 * GetLocalDatabaseInfoResponse.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Evraro.BelvaRo.TCPBridge
{
    public class GetLocalDatabaseInfoCommand : ClientCommand
    {
        public GetLocalDatabaseInfoDelegate GetLocalDatabaseInfo;

        public override CommandCode GetManagedID()
        {
            return CommandCode.C_GET_LOCAL_DATABASE_INFO;
        }

        /// <summary>
        /// An empty list gives an empty payload, so this request's frame is only the six-byte
        /// header.
        /// </summary>
        public override List<Type> GetParameters()
        {
            List<Type> ret = new List<Type>();
            return ret;
        }

        public void CommandReceived(ITCPPeer peer, TcpClient client, CommandData data)
        {
            string name;
            string typeName;
            GetLocalDatabaseInfo(out name, out typeName);

            GetLocalDatabaseInfoResponse response = (GetLocalDatabaseInfoResponse)((TCPServer)peer).Responses.GetCommandInstance(typeof(GetLocalDatabaseInfoResponse));
            response.SendCommand(client, response.Prepare(name, typeName));
        }

        public CommandData Prepare()
        {
            return PrepareCommand();
        }
    }
}
