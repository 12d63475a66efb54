using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using QuataTra.Common;
using System;

namespace QuataTra.Client.Database.Database
{
    /// <summary>
    /// Creates the local database (SQLite)
    /// </summary>
    public class DbCreator
    {
        /// <summary>
        /// Creates the database using the connection string
        /// </summary>
        /// <param name="connectionString"></param>
        public static void CreateDatabase(string connectionString)
        {
            // Uses the SQL script embedded as a resource in this assembly.
            CreateDatabase(connectionString, GetCreationScript());
        }

        /// <summary>
        /// Creates the database using a connection string and a database string
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="database"></param>
        public static void CreateDatabase(string connectionString, string database)
        {
            ExecuteStatements(LoadStatements(database), connectionString);
        }

        /// <summary>
        /// Executes all statement in the database string
        /// </summary>
        /// <param name="statements"></param>
        /// <param name="connectionString"></param>
        private static void ExecuteStatements(List<SQLStatement> statements, string connectionString)
        {
            Logger.Current.DebugFormat("Connection String : {0}", connectionString);
            // The connection is opened before the try, so a failure to open escapes without a
            // Close.
            var connection = DbProvider.CreateConnection(connectionString);
            connection.Open();

            try
            {
                // Statements run in script order on one connection without a transaction, so a
                // failure leaves earlier statements applied.
                foreach (var sqlStatement in statements)
                {
                    try
                    {
                        // Execute the sqlStatement
                        DbHelper.ExecuteNonQuery(connection, sqlStatement.Statement);
                    }
                    catch
                    {
                        // Log
                        Logger.Current.ErrorFormat("An error occured while executing database statements");
                        // Pass up the exception.
                        throw;
                    }
                }
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Parses the script into single statement
        /// </summary>
        /// <param name="script"></param>
        /// <returns></returns>
        private static List<SQLStatement> LoadStatements(string script)
        {
            return ParseScript(script);
        }

        /// <summary>
        /// Parses the script and returns sql statement objects
        /// </summary>
        /// <param name="script"></param>
        /// <returns></returns>
        private static List<SQLStatement> ParseScript(string script)
        {
            var statements = new List<SQLStatement>();

            //Loads the SQL file and splits the statements into SQLStatements, the "--< .. -->" is mandatory,
            //otherwise the SQLStatement will have no SQL..
            var sqlStatementRegex = new Regex("--<(.+?)-->", RegexOptions.Singleline);

            foreach (Match match in sqlStatementRegex.Matches(script))
            {
                // Only the text between the markers is kept, trimmed of surrounding whitespace.
                statements.Add(new SQLStatement(match.Groups[1].Value.Trim()));
            }

            return statements;
        }

        /// <summary>
        /// Gets the database creation script from the resources
        /// </summary>
        /// <returns></returns>
        private static string GetCreationScript()
        {
            // The resource name must match the embedded file's namespace path exactly; if it is
            // not found the stream is null and the StreamReader constructor throws.
            using (var stream = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuataTra.Client.Database.Database.Database.sql")))
            {
                return stream.ReadToEnd();
            }
        }

        // Class to contain our SQL Scripts
        private class SQLStatement
        {
            public SQLStatement(string statement)
            {
                Statement = statement;
            }

            public string Statement { get; private set; }

            public string Title
            {
                get
                {
                    // Title is the text before the first carriage return; a statement without one,
                    // or one starting with it, returns the whole statement.
                    int index = Statement.IndexOf('\r');
                    if (index > 0)
                        return Statement.Substring(0, index);
                    return Statement;
                }
            }
        }
    }
}
