/*
 * Registry that maps each command code to one shared handler instance. A subclass fills
 * m_CommandInstances in InitCommandInstances, the constructor then indexes the instances by
 * GetManagedID, and ProcessCommand routes each incoming payload to the matching instance's
 * CommandReceived.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Evraro.BelvaRo.TCPBridge
{
    public abstract class Commands
    {
        protected Dictionary<CommandCode, Command> m_Commands = new Dictionary<CommandCode, Command>();
        protected List<Command> m_CommandInstances = new List<Command>();

        public Commands()
        {
            InitCommandInstances();
            RegisterCommandIDs();
        }

        public abstract void InitCommandInstances();

        public void RegisterCommandIDs()
        {
            foreach (Command command in m_CommandInstances)
            {
                // Dictionary.Add throws on a duplicate key, so no two registered types may share a
                // code.
                m_Commands.Add(command.GetManagedID(), command);
            }
        }

        public void ProcessCommand(ITCPPeer peer, TcpClient client, CommandCode id, byte[] data)
        {
            // A code with no registered instance throws KeyNotFoundException here.
            m_Commands[id].CommandReceived(peer, client, new CommandData(id, data));
        }

        public Command GetCommandInstance(Type type)
        {
            // Matches the exact runtime type, not subclasses, and returns null when no instance of
            // that type is registered.
            foreach (Command command in m_CommandInstances)
            {
                if (command.GetType() == type)
                {
                    return command;
                }
            }
            return null;
        }
    }
}
