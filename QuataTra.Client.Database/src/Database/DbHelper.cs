using System.Data.Common;

namespace QuataTra.Client.Database.Database
{
    public class DbHelper
    {
        /// <summary>
        /// Runs one statement on an open connection
        /// </summary>
        public static int ExecuteNonQuery(DbConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return command.ExecuteNonQuery();
            }
        }
    }
}
