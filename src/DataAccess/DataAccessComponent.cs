using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace Framework.DataAccess
{
  /// <summary>
  /// Base of the generated DAC classes; reads from SQL Server with the shared connection string.
  /// </summary>
  public class DataAccessComponent
  {
    /// <summary>
    /// First read from the running program's appSettings key "ConnectionString".
    /// </summary>
    public static string ConnectionString = ConfigurationManager.AppSettings["ConnectionString"];

    public DataTable ReadAll(string sql)
    {
      DataTable dataTable = new DataTable();
      using (SqlConnection conn = new SqlConnection(ConnectionString))
      {
        SqlDataAdapter adapter = new SqlDataAdapter(sql, conn);
        adapter.Fill(dataTable);
      }
      return dataTable;
    }
  }
}
