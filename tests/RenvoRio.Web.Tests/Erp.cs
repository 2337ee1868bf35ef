using Oracle.ManagedDataAccess.Client;

namespace RenvoRio.Web.Tests
{
    /// <summary>
    /// The ERP database that stubs/run.sh points the settings at, read as the service reads it.
    /// </summary>
    public static class Erp
    {
        public static string ConnString => Environment.GetEnvironmentVariable("ConnectionStrings__Oracle");

        public static bool UsaOwner => bool.Parse(Environment.GetEnvironmentVariable("UsaOwner") ?? "true");

        /// <summary>
        /// The columns' values in each row of the query, whose values bind as :p0, :p1, ...
        /// </summary>
        public static List<object[]> Read(string sql, string[] columns, params object[] values)
        {
            using var connection = new OracleConnection(ConnString);
            connection.Open();
            using var cmd = new OracleCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                cmd.Parameters.Add("p" + i, values[i] is int ? OracleDbType.Int32 : OracleDbType.Varchar2).Value = values[i];
            }

            var result = new List<object[]>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                result.Add(columns.Select(c => reader[c]).ToArray());
            }

            return result;
        }
    }
}
