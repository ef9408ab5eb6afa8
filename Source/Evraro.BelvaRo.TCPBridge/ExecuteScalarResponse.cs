/*
 * Client-side holder for a scalar reply: an arbitrary object followed by a description string. The
 * declared type object falls to the serialized branch of the base decoder, so the value arrives as
 * whatever type the server boxed, for example an int such as -1000 or -1001.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Evraro.BelvaRo.TCPBridge
{
    public class ExecuteScalarResponse : ResponseCommand
    {
		private object m_ReturnedScalar;
		private string m_ReturnedDescription;
		
		public override CommandCode GetManagedID()
		{
			return CommandCode.R_EXECUTE_SCALAR;
		}
		
        public object ReturnedScalar
        {
            get
            {
                return m_ReturnedScalar;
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
        /// object must come before the string, because the string's offset depends on how many
        /// bytes the formatter consumed.
        /// </summary>
        public override List<Type> GetParameters()
        {
            List<Type> ret = new List<Type>();
            ret.Add(typeof(object));
            ret.Add(typeof(string));
            return ret;
        }
		
		public void CommandReceived(ITCPPeer peer, TcpClient client, CommandData data, object scalar, string description)
		{
			m_ReturnedScalar = scalar;
			m_ReturnedDescription = description;
		}
		
		public CommandData Prepare(object scalar, string description)
		{
			return PrepareCommand(scalar, description);
		}
    }
}
