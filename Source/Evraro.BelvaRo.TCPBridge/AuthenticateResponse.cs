/*
 * Client-side record of the server's authentication reply. The base Command.CommandReceived
 * decodes a bool and a string and calls the typed overload, which stores them for ReturnedAccept
 * and ReturnedDescription. Prepare encodes the same pair on the server side.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Evraro.BelvaRo.TCPBridge
{
    public class AuthenticateResponse : ResponseCommand
    {
		private bool m_ReturnedAccept;
		private string m_ReturnedDescription;
		
		public override CommandCode GetManagedID()
		{
			return CommandCode.R_AUTHENTICATE;
		}
		
		public bool ReturnedAccept
		{
			get
			{
				return m_ReturnedAccept;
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
        /// On the wire this is a one-byte bool followed by a zero-terminated string, so the decoded
        /// string starts at byte 1.
        /// </summary>
        public override List<Type> GetParameters()
        {
            List<Type> ret = new List<Type>();
            ret.Add(typeof(bool));
            ret.Add(typeof(string));
            return ret;
        }
		
		public void CommandReceived(ITCPPeer peer, TcpClient client, CommandData data, bool accepted, string description)
		{
			m_ReturnedAccept = accepted;
			m_ReturnedDescription = description;
		}

        public CommandData Prepare(bool accepted, string description)
        {
            return PrepareCommand(accepted, description);
        }
    }
}
