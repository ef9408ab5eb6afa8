/*
 * Server-side handler for an authentication request that carries three strings. It asks the
 * ProcessAuthentication delegate for a verdict and, on acceptance, tells the TCPServer that the
 * client is authenticated. It then replies with an AuthenticateResponse holding the verdict and a
 * description. Prepare builds the outgoing request on the client side.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Evraro.BelvaRo.TCPBridge
{
    public class AuthenticateCommand : ClientCommand
    {
        public ProcessAuthenticationDelegate ProcessAuthentication;

        public override CommandCode GetManagedID()
        {
            return CommandCode.C_AUTHENTICATE;
        }

        /// <summary>
        /// The order must match Prepare's arguments, because the base decoder reads user, password
        /// and uniqueId back in this order.
        /// </summary>
        public override List<Type> GetParameters()
        {
            List<Type> ret = new List<Type>();
            ret.Add(typeof(string));
            ret.Add(typeof(string));
            ret.Add(typeof(string));
            return ret;
        }

        public void CommandReceived(ITCPPeer peer, TcpClient client, CommandData data, string user, string password, string uniqueId)
        {
            string desc = "";
            // desc starts empty, so a rejection for which the delegate writes no text still sends
            // an empty string.
            bool accepted = ProcessAuthentication(client, user, password, uniqueId, ref desc);
            if (accepted)
                ((TCPServer)peer).ClientAuthenticated(client);
            // The reply is built with a new instance that is used only to encode and send, not
            // with the registered instance in the server's response registry.
            AuthenticateResponse response = new AuthenticateResponse();
            response.SendCommand(client, response.Prepare(accepted, desc));
        }

        public CommandData Prepare(string user, string password, string uniqueId)
        {
            return PrepareCommand(user, password, uniqueId);
        }
    }
}
