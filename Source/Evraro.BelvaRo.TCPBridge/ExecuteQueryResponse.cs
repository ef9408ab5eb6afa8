/*
 * Client-side holder for a query reply. The DataSet is neither a primitive nor a string, so the
 * base decoder reads it as a BinaryFormatter graph and then reads the description string after it.
 * The typed overload stores both for ReturnedDataSet and ReturnedDescription.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Data;

namespace Evraro.BelvaRo.TCPBridge
{
    public class ExecuteQueryResponse : ResponseCommand
    {
		private DataSet m_ReturnedDataSet;
		private string m_ReturnedDescription;
		
		public override CommandCode GetManagedID()
		{
			return CommandCode.R_EXECUTE_QUERY;
		}
		
        public DataSet ReturnedDataSet
        {
            get
            {
                return m_ReturnedDataSet;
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
        /// The DataSet must stay first, because the string's starting offset is known only from how
        /// far the formatter read.
        /// </summary>
        public override List<Type> GetParameters()
        {
            List<Type> ret = new List<Type>();
            ret.Add(typeof(DataSet));
            ret.Add(typeof(string));
            return ret;
        }

		public void CommandReceived(ITCPPeer peer, TcpClient client, CommandData data, DataSet dataSet, string description)
		{
			m_ReturnedDataSet = dataSet;
			m_ReturnedDescription = description;
		}
		
		public CommandData Prepare(DataSet dataSet, string description)
		{
			return PrepareCommand(dataSet, description);
		}
    }
}
