/*
 * Opens a SQLite file through the Mono provider, naming the database after its file.
 */
using Mono.Data.Sqlite;

namespace Evraro.BelvaRo.StorageDatabase
{
    public class SQLiteLocalDatabase : StorageDatabase
    {
        public SQLiteLocalDatabase(string fileName)
            : base(SqliteFactory.Instance, "Data Source=" + fileName, fileName)
        {
        }
    }
}
