/*
 * Client-side receiver for a server notice that carries a call count. The base decoder passes the
 * int to the typed CommandReceived, which stores it. When both a target control and a NewCalls
 * callback are set, it posts the callback to that control's thread.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Windows.Forms;

namespace Evraro.BelvaRo.TCPBridge
{
    public class NewCallsResponse : ResponseCommand
    {
        public delegate void NewCallsDelegate(int callCount);

        /// <summary>
        /// The control whose thread runs NewCalls. Without it, or without a callback, the count is
        /// only stored in ReturnedCallCount and no callback runs.
        /// </summary>
        private Control m_NewCallsInvokeTarget;
        private NewCallsDelegate m_NewCalls;
        private int m_ReturnedCallCount;

        public Control NewCallsInvokeTarget
        {
            get
            {
                return m_NewCallsInvokeTarget;
            }
            set
            {
                m_NewCallsInvokeTarget = value;
            }
        }

        public NewCallsDelegate NewCalls
        {
            get
            {
                return m_NewCalls;
            }
            set
            {
                m_NewCalls = value;
            }
        }

        public int ReturnedCallCount
        {
            get
            {
                return m_ReturnedCallCount;
            }
        }

        public override CommandCode GetManagedID()
        {
            return CommandCode.R_NEW_CALLS;
        }

        public override List<Type> GetParameters()
        {
            List<Type> ret = new List<Type>();
            ret.Add(typeof(int));
            return ret;
        }

        public void CommandReceived(ITCPPeer peer, TcpClient client, CommandData data, int callCount)
        {
            m_ReturnedCallCount = callCount;
            if (m_NewCallsInvokeTarget != null && m_NewCalls != null)
            {
                // BeginInvoke returns without waiting, so the receive thread is not held up by the
                // UI handler. The control's window handle must already exist for the post to work.
                m_NewCallsInvokeTarget.BeginInvoke(m_NewCalls, callCount);
            }
        }

        public CommandData Prepare(int callCount)
        {
            return PrepareCommand(callCount);
        }
    }
}
