// Runs on Windows only: Mono's System.Data.OleDb throws NotImplementedException, and the Jet provider is Windows' own.
using System.Data.OleDb;

namespace Evraro.BelvaRo.StorageDatabase
{
    /// <summary>
    /// Opens an Access/Jet file through OLE DB; the file name is also reported as the database
    /// name.
    /// </summary>
    public class JetLocalDatabase : StorageDatabase
    {
        public JetLocalDatabase(string fileName)
            : base(OleDbFactory.Instance, "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + fileName, fileName)
        {
        }
    }
}
