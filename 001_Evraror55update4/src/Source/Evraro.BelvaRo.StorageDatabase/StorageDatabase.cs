using System;
using System.Data;
using System.Data.Common;

namespace Evraro.BelvaRo.StorageDatabase
{
    public abstract class StorageDatabase
    {
        private DbProviderFactory m_Factory;
        private string m_ConnectionString;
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

        private DbCommand CreateCommand(string sql)
        {
            DbConnection connection = m_Factory.CreateConnection();
            connection.ConnectionString = m_ConnectionString;
            connection.Open();
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            return command;
        }

        public DataSet ExecuteQuery(string sql, int indexOffset, int maxResults)
        {
            DataSet dataSet = new DataSet();
            using (DbCommand command = CreateCommand(sql))
            using (command.Connection)
            {
                DbDataAdapter adapter = m_Factory.CreateDataAdapter();
                adapter.SelectCommand = command;
                adapter.Fill(dataSet, indexOffset, maxResults, "Table");
            }
            return dataSet;
        }

        public object ExecuteScalar(string sql)
        {
            using (DbCommand command = CreateCommand(sql))
            using (command.Connection)
            {
                return command.ExecuteScalar();
            }
        }

        public int ExecuteNonQuery(string sql)
        {
            using (DbCommand command = CreateCommand(sql))
            using (command.Connection)
            {
                return command.ExecuteNonQuery();
            }
        }

        public DataTable GetTableSchema(string tableName)
        {
            DataTable schema = new DataTable(tableName);
            using (DbCommand command = CreateCommand("SELECT * FROM [" + tableName + "]"))
            using (command.Connection)
            {
                DbDataAdapter adapter = m_Factory.CreateDataAdapter();
                adapter.SelectCommand = command;
                adapter.FillSchema(schema, SchemaType.Source);
            }
            return schema;
        }

        public void GetLocalDatabaseInfo(out string name, out string typeName)
        {
            name = m_Name;
            typeName = LocalDatabaseType.Name;
        }
    }
}
