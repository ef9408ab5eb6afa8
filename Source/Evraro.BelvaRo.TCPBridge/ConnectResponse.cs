/*
 * Carries the outcome of a connection attempt as a single bool. TCPClient's connect callback calls
 * the typed CommandReceived directly with a null CommandData instead of going through a received
 * packet.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Evraro.BelvaRo.TCPBridge
{
    public class ConnectResponse : ResponseCommand
    {
		private bool m_ReturnedConnect;
		
		public override CommandCode GetManagedID()
		{
			return CommandCode.R_CONNECT;
		}
		
		public bool ReturnedConnect
		{
			get
			{
				return m_ReturnedConnect;
			}
			set
			{
				m_ReturnedConnect = value;
			}
		}

        public override List<Type> GetParameters()
        {
            List<Type> ret = new List<Type>();
            ret.Add(typeof(bool));
            return ret;
        }

        public void CommandReceived(ITCPPeer peer, TcpClient client, CommandData data, bool connected)
        {
            m_ReturnedConnect = connected;
            // The mutex is set here because the connect callback bypasses the base dispatcher,
            // which would otherwise set it.
            Mutex.Set();
        }

        public CommandData Prepare(bool accepted)
        {
            return PrepareCommand(accepted);
        }
    }
}
