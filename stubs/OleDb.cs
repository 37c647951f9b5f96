// Stand-in for System.Data.OleDb.OleDbConnectionStringBuilder (Mono has no OLE DB): parses a connection
// string as DbConnectionStringBuilder does and gives its Provider and Data Source.
using System.Data.Common;

namespace System.Data.OleDb
{
  public class OleDbConnectionStringBuilder
  {
    readonly DbConnectionStringBuilder csb;

    public OleDbConnectionStringBuilder(string connectionString)
    {
      csb = new DbConnectionStringBuilder { ConnectionString = connectionString };
    }

    public string Provider { get { return Get("Provider"); } }
    public string DataSource { get { return Get("Data Source"); } }

    string Get(string keyword)
    {
      object value;
      return csb.TryGetValue(keyword, out value) ? value.ToString() : string.Empty;
    }
  }
}
