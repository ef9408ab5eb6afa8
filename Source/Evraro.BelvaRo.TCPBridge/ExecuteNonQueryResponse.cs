/*
 * Client-side holder for the result of a non-query statement: a row count and a description. The
 * base decoder reads a 4-byte int and then a zero-terminated string and passes them to the typed
 * overload, which stores them for ReturnedRowCount and ReturnedDescription before the base sets
 * Mutex. Prepare encodes the pair in the same order.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Evraro.BelvaRo.TCPBridge
{
    public class ExecuteNonQueryResponse : ResponseCommand
    {
		private int m_ReturnedRowCount;
		private string m_ReturnedDescription;

		public override CommandCode GetManagedID()
		{
			return CommandCode.R_EXECUTE_NON_QUERY;
		}
		
		public int ReturnedRowCount
		{
			get
			{
				return m_ReturnedRowCount;
			}
		}
		
		public string ReturnedDescription
		{
			get
			{
				return m_ReturnedDescription;
			}
		}

        public override List<Type> GetParameters()
        {
            List<Type> ret = new List<Type>();
            ret.Add(typeof(int));
            ret.Add(typeof(string));
            return ret;
        }
		
		public void CommandReceived(ITCPPeer peer, TcpClient client, CommandData data, int rows, string description)
		{
			m_ReturnedRowCount = rows;
			m_ReturnedDescription = description;
		}

        public CommandData Prepare(int rows, string description)
        {
            return PrepareCommand(rows, description);
        }
    }
}
