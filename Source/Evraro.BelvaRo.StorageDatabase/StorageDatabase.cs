/*
 * Runs SQL against a database reached through a provider factory and a connection string that a
 * subclass passes in. Every public call opens its own connection through CreateCommand, then
 * disposes both the command and that connection before returning. No connection is kept between
 * calls, so the calls need no particular order. Queries come back as a page of rows in a DataSet,
 * scalars as the provider's boxed value, and non-queries as a count of affected rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace Evraro.BelvaRo.StorageDatabase
{
    public abstract class StorageDatabase
    {
        /// <summary>
        /// Supplies the connections and data adapters of a single provider; the subclass
        /// constructor sets it once.
        /// </summary>
        private DbProviderFactory m_Factory;
        private string m_ConnectionString;
        /// <summary>
        /// The database file name for the local subclasses; only GetLocalDatabaseInfo reads it
        /// back.
        /// </summary>
        private string m_Name;

        protected StorageDatabase(DbProviderFactory factory, string connectionString, string name)
        {
            m_Factory = factory;
            m_ConnectionString = connectionString;
            m_Name = name;
        }

        public Type LocalDatabaseType
        {
            get
            {
                return GetType();
            }
        }

        private DbCommand CreateCommand(string sql, IDictionary<string, string> parameters)
        {
            DbConnection connection = m_Factory.CreateConnection();
            connection.ConnectionString = m_ConnectionString;
            connection.Open();
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            if (parameters != null)
            {
                // One parameter for each place, in order: OLE DB binds them by position
                foreach (Match match in Regex.Matches(sql, @"@\w+"))
                {
                    if (parameters.ContainsKey(match.Value))
                    {
                        DbParameter parameter = command.CreateParameter();
                        parameter.ParameterName = match.Value;
                        parameter.Value = parameters[match.Value];
                        command.Parameters.Add(parameter);
                    }
                }
            }
            return command;
        }

        public DataSet ExecuteQuery(string sql, int indexOffset, int maxResults)
        {
            return ExecuteQuery(sql, indexOffset, maxResults, null);
        }

        public DataSet ExecuteQuery(string sql, int indexOffset, int maxResults, IDictionary<string, string> parameters)
        {
            DataSet dataSet = new DataSet();
            using (DbCommand command = CreateCommand(sql, parameters))
            using (command.Connection)
            {
                DbDataAdapter adapter = m_Factory.CreateDataAdapter();
                adapter.SelectCommand = command;
                // Fill skips indexOffset rows and keeps at most maxResults of them. For example,
                // offset 1 and max 1 over rows ordered 1, 2, 3 return only the second row. The
                // filled table is named Table.
                adapter.Fill(dataSet, indexOffset, maxResults, "Table");
            }
            return dataSet;
        }

        public object ExecuteScalar(string sql)
        {
            return ExecuteScalar(sql, null);
        }

        public object ExecuteScalar(string sql, IDictionary<string, string> parameters)
        {
            using (DbCommand command = CreateCommand(sql, parameters))
            using (command.Connection)
            {
                // Answers the first column of the first row; SQLite returns COUNT(*) as a boxed
                // Int64.
                return command.ExecuteScalar();
            }
        }

        public int ExecuteNonQuery(string sql)
        {
            using (DbCommand command = CreateCommand(sql, null))
            using (command.Connection)
            {
                return command.ExecuteNonQuery();
            }
        }

        public DataTable GetTableSchema(string tableName)
        {
            DataTable schema = new DataTable(tableName);
            using (DbCommand command = CreateCommand("SELECT * FROM [" + tableName + "]", null))
            using (command.Connection)
            {
                DbDataAdapter adapter = m_Factory.CreateDataAdapter();
                adapter.SelectCommand = command;
                // FillSchema reads only column metadata, so the table comes back with columns and
                // no rows.
                adapter.FillSchema(schema, SchemaType.Source);
            }
            return schema;
        }

        public void GetLocalDatabaseInfo(out string name, out string typeName)
        {
            name = m_Name;
            // Gives the runtime subclass name, for example SQLiteLocalDatabase rather than
            // StorageDatabase.
            typeName = LocalDatabaseType.Name;
        }
    }
}
