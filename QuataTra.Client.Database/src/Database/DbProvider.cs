using System.Data.Common;
using Mono.Data.Sqlite;

namespace QuataTra.Client.Database.Database
{
    /// <summary>
    /// SQLite connections for the local database file
    /// </summary>
    public class DbProvider
    {
        public static string BuildConnString(string path)
        {
            return new SqliteConnectionStringBuilder { DataSource = path, Version = 3 }.ConnectionString;
        }

        public static DbConnection CreateConnection(string connectionString)
        {
            return new SqliteConnection(connectionString);
        }
    }
}
