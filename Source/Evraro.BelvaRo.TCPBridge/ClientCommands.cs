/*
 * Defines the command codes exchanged over the bridge and two of the commands the server
 * dispatches on. Each command reports its code through GetManagedID and its argument types through
 * GetParameters, builds outgoing data with Prepare and handles an incoming packet in
 * CommandReceived. ExecuteNonQueryCommand runs SQL through a host-supplied delegate and answers
 * with a response object taken from the server's Responses, while ConnectCommand only signals its
 * Mutex. ClientCommands fills the instance list that the server looks commands up in by type.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using System.IO.Compression;

namespace Evraro.BelvaRo.TCPBridge
{                 
    /// <summary>
    /// Signatures for callbacks the host supplies; ExecuteNonQueryCommand, for one, holds a field
    /// of type ExecuteNonQueryDelegate.
    /// </summary>
    public delegate bool ProcessAuthenticationDelegate(TcpClient client, string user, string password, string uniqueId, ref string message);
    public delegate DataSet ExecuteQueryDelegate(string sql, int indexOffset, int maxResults);
    public delegate int ExecuteNonQueryDelegate(string sql);
    public delegate object ExecuteScalarDelegate(string sql);
    public delegate DataTable GetTableSchemaDelegate(string tableName);
    public delegate void GetLocalDatabaseInfoDelegate(out string name, out string typeName);

    /// <summary>
    /// Command codes coming from client
    /// </summary>
    public enum CommandCode : int
    {
        /// <summary>
        /// Each negative R_ value mirrors the positive C_ value of the same magnitude, for example
        /// C_EXECUTE_QUERY 3 and R_EXECUTE_QUERY -3.
        /// </summary>
        R_CONNECT = -1,
        R_AUTHENTICATE = -2,
        R_EXECUTE_QUERY = -3,
        R_EXECUTE_NON_QUERY = -4,
        R_EXECUTE_SCALAR = -5,
        R_GET_TABLE_SCHEMA = -6,
        R_NEW_CALLS = -7,
        R_GET_LOCAL_DATABASE_INFO = -8,

        /// <summary>
        /// TCPServer reads a packet's first two bytes as an Int16 and casts that to this enum, so
        /// every value has to fit in 16 bits.
        /// </summary>
        NO_COMMAND = 0,
        C_CONNECT = 1,
        C_AUTHENTICATE = 2,
        C_EXECUTE_QUERY = 3,
        C_EXECUTE_NON_QUERY = 4,
        C_EXECUTE_SCALAR = 5,
        C_GET_TABLE_SCHEMA = 6,
        C_GET_LOCAL_DATABASE_INFO = 8,
    };

    public class ExecuteNonQueryCommand : ClientCommand
    {
        /// <summary>
        /// Must be assigned before a packet arrives; if it is null, the call throws inside the try
        /// and that exception's message is what gets sent back.
        /// </summary>
        public ExecuteNonQueryDelegate ExecuteNonQuery;

        public override CommandCode GetManagedID()
        {
            return CommandCode.C_EXECUTE_NON_QUERY;
        }

        public override List<Type> GetParameters()
        {
            List<Type> parameters = new List<Type>();
            parameters.Add(typeof(string));


            return parameters;
        }


        public void CommandReceived(ITCPPeer peer, TcpClient client, CommandData data, string sql)
        {
            // -1 goes back whenever the delegate throws, with the exception message in place of
            // the success text.
            int rowCount = -1;
            string description = "Data retrieved with success!";
            try
            {
                rowCount = ExecuteNonQuery(sql);
            }
            catch (Exception ex)
            {
                description = ex.Message;
            }

            // The cast assumes the peer is a TCPServer; any other ITCPPeer raises
            // InvalidCastException here.
            ExecuteNonQueryResponse res = (ExecuteNonQueryResponse)((TCPServer)peer).Responses.GetCommandInstance(typeof(ExecuteNonQueryResponse));

            res.SendCommand(client, res.Prepare(rowCount, description));
        }


        public CommandData Prepare(string sql)
        {
            // The single SQL string matches the one string type declared in GetParameters.
            return PrepareCommand(new object[] { sql });
        }
    }

    public class ConnectCommand : ClientCommand
    {
        public override CommandCode GetManagedID()
        {
            return CommandCode.C_CONNECT;
        }

        public override List<Type> GetParameters()
        {
            List<Type> parameters = new List<Type>();            

            return parameters;
        }


        public void CommandReceived(ITCPPeer peer, TcpClient client, CommandData data)
        {
            // Releases a caller waiting through WaitCommandMutex(typeof(ConnectCommand)); the
            // server calls this with null data right after accepting a socket.
            Mutex.Set();
        }

        public CommandData Prepare()
        {
            return PrepareCommand(new object[] { });
        }
    }

    public class ClientCommands : Commands
    {              
        public override void InitCommandInstances()
        {
            // One instance per command type; TCPServer fetches ConnectCommand from this list by
            // type.
            this.m_CommandInstances.Add(new ConnectCommand());
            this.m_CommandInstances.Add(new AuthenticateCommand());
            this.m_CommandInstances.Add(new ExecuteQueryCommand());
            this.m_CommandInstances.Add(new ExecuteNonQueryCommand());
            this.m_CommandInstances.Add(new ExecuteScalarCommand());
            this.m_CommandInstances.Add(new GetTableSchemaCommand());
            this.m_CommandInstances.Add(new GetLocalDatabaseInfoCommand());            
        }
        
    }    
}
