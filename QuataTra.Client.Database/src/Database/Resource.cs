using System.IO;
using System.Reflection;

namespace QuataTra.Client.Database.Database
{
    public class Resource
    {
        /// <summary>
        /// The database creation script embedded from Database.sql
        /// </summary>
        public static string Database
        {
            get
            {
                using (var stream = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuataTra.Client.Database.Database.Database.sql")))
                {
                    return stream.ReadToEnd();
                }
            }
        }
    }
}
