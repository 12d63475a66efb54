/*
 * Gives per-table data access to one SQLite database file in the application directory. Each read
 * or delete first calls CheckDataBase, which creates the file when it is missing or empty and
 * recreates it when a probe query fails. It then opens a fresh connection for the call and maps
 * the rows through the subclass's Wrapp. Subclasses name their table through Table and supply Save
 * and Wrapp; while Table is empty, the shown operations return null or default, or do nothing.
 * Errors inside the query step are logged and turned into null or default results, but errors from
 * CheckDataBase itself reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using QuataTra.Client.Database.Database;
using QuataTra.Client.Database.Entities;
using QuataTra.Common;

namespace QuataTra.Client.Database.Controllers
{
    using Database = QuataTra.Client.Database;

    public abstract class Controller<T> where T : Entity
    {
        /// <summary>
        /// Static field of a generic class: each closed type such as Controller&lt;LogEntity&gt;
        /// holds its own copy. Setting DBName through one entity type leaves the other entity types
        /// on "plug_add.db".
        /// </summary>
        private static string dbName = "plug_add.db";

        #region public static property

        public static string DBName
        {
            get { return dbName; }
            set { dbName = value; }
        }

        /// <summary>
        /// Rebuilt on each read from the application directory and the current DBName, so a changed
        /// name takes effect on the next call.
        /// </summary>
        public static string DBPath
        {
            get
            {
                var directory = DirectoryHelper.GetApplicationDirectory();
                return Path.Combine(directory, dbName);
            }
        }

        /// <summary>
        /// Built from DBPath by the provider on every access; nothing is cached.
        /// </summary>
        public static string ConnectionString
        {
            get { return Database.Database.DbProvider.BuildConnString(DBPath); }
        }

        #endregion public static property

        #region public property

        /// <summary>
        /// Empty here, which makes the base read and delete methods return early. Subclasses return
        /// their table name, which is placed in backquotes straight into the SQL text.
        /// </summary>
        public virtual string Table
        {
            get { return string.Empty; }
        }

        #endregion public property

        #region create db

        /// <summary>
        /// A missing file or a file of 0 bytes goes to CreateDB, and any other file is probed by
        /// DBIsEmptyOrDamaged. Every data operation runs this first, so the file is checked again
        /// on each call.
        /// </summary>
        public static void CheckDataBase()
        {
            var fi = new FileInfo(DBPath);
            if (!fi.Exists || fi.Length == 0)
                CreateDB();
            else
                DBIsEmptyOrDamaged();
        }

        /// <summary>
        /// Builds the database from Resource.Database through the creator; any failure is rethrown
        /// to the caller of CheckDataBase.
        /// </summary>
        private static void CreateDB()
        {
            try
            {
                Database.Database.DbCreator.CreateDatabase(ConnectionString, Resource.Database);
            }
            catch
            {
                throw;
            }
        }

        private static void DBIsEmptyOrDamaged()
        {
            if (new FileInfo(DBPath).Exists)
            {
                using (var cn = Database.Database.DbProvider.CreateConnection(ConnectionString))
                {
                    try
                    {
                        cn.Open();
                        using (var command = cn.CreateCommand())
                        {
                            // Listing tables from the SQLite catalog forces the file to be read,
                            // and a file that cannot be read as a database throws into the catch
                            // below. A readable database with no tables passes the probe and is
                            // left as it is.
                            command.CommandText = @"SELECT name FROM sqlite_master WHERE type = 'table'";
                            command.ExecuteReader().Dispose();
                        }
                    }
                    catch
                    {
                        // Closes the probing connection and deletes the damaged file, then runs
                        // the same creation as for a missing file.
                        cn.Close();
                        File.Delete(DBPath);
                        Database.Database.DbCreator.CreateDatabase(ConnectionString, Resource.Database);
                    }
                }
            }
        }

        #endregion create db

        #region sava and load data

        /// <summary>
        /// Returns whatever Wrapp builds from all rows of Table. It returns null when Table is
        /// empty or the query fails, so callers must tell null apart from a result with no rows.
        /// </summary>
        public virtual IList<T> Load()
        {
            if (string.IsNullOrEmpty(Table))
                return null;

            CheckDataBase();
            try
            {
                using (var cn = Database.Database.DbProvider.CreateConnection(ConnectionString))
                {
                    cn.Open();
                    using (var command = cn.CreateCommand())
                    {
                        command.CommandText = string.Format(@"SELECT * FROM `{0}`;", Table);
                        using (var dr = command.ExecuteReader())
                        {
                            // The reader is disposed only after Wrapp returns, so Wrapp must read
                            // every row it needs before returning.
                            return Wrapp(dr);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Current.Error("Load elements error", ex);
            }
            return null;
        }

        /// <summary>
        /// Returns the first mapped row, or default(T) when Table is empty, no row exists or an
        /// error was logged.
        /// </summary>
        public virtual T GetFirstOrDefault()
        {
            if (string.IsNullOrEmpty(Table))
                return default(T);

            CheckDataBase();
            try
            {
                using (var cn = Database.Database.DbProvider.CreateConnection(ConnectionString))
                {
                    cn.Open();
                    using (var command = cn.CreateCommand())
                    {
                        // There is no ORDER BY, so which row comes first is up to the database.
                        command.CommandText = string.Format(@"SELECT *
                                        FROM `{0}` LIMIT 1", Table);

                        using (var dr = command.ExecuteReader())
                        {
                            var elements = Wrapp(dr);
                            if (elements.Count > 0)
                            {
                                return elements[0];
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Current.Error("Get element error", ex);
            }
            return default(T);
        }

        public virtual T GetElement(Guid id)
        {
            if (string.IsNullOrEmpty(Table))
                return default(T);

            CheckDataBase();
            try
            {
                using (var cn = Database.Database.DbProvider.CreateConnection(ConnectionString))
                {
                    cn.Open();
                    using (var command = cn.CreateCommand())
                    {
                        command.CommandText = string.Format(@"SELECT *
                                        FROM `{0}`
                                        WHERE Id = @p1", Table);

                        // Id is matched as text: the Guid is passed in its ToString form
                        // (lowercase, hyphenated, 36 characters), so stored Ids must use the same
                        // form.
                        var prm = command.CreateParameter();
                        prm.ParameterName = "@p1";
                        prm.Value = id.ToString();

                        command.Parameters.Add(prm);

                        using (var dr = command.ExecuteReader())
                        {
                            var elements = Wrapp(dr);
                            if (elements.Count > 0)
                            {
                                return elements[0];
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Current.Error("Get element error", ex);
            }
            return default(T);
        }

        /// <summary>
        /// Wraps the single entity in a one-item list and passes it to the abstract list overload,
        /// so subclasses implement saving only once.
        /// </summary>
        public virtual void Save(T entity)
        {
            IList<T> list = new List<T>();
            list.Add(entity);

            Save(list);
        }

        public abstract void Save(IList<T> elements);


        /// <summary>
        /// Deletes the row whose Id matches the Guid text. A missing Id deletes nothing, and the
        /// affected-row count is not checked.
        /// </summary>
        public virtual void DeleteElement(Guid id)
        {
            if (string.IsNullOrEmpty(Table))
                return;

            CheckDataBase();
            try
            {
                using (var cn = Database.Database.DbProvider.CreateConnection(ConnectionString))
                {
                    cn.Open();
                    using (var command = cn.CreateCommand())
                    {
                        command.CommandText = string.Format(@"DELETE 
                                        FROM `{0}`
                                        WHERE Id = @p1", Table);

                        var prm = command.CreateParameter();
                        prm.ParameterName = "@p1";
                        prm.Value = id.ToString();

                        command.Parameters.Add(prm);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Current.Error(string.Format("Can't delete {0}.", Table), ex);
            }
        }

        /// <summary>
        /// Removes all rows but keeps the table; failures are logged with the table name.
        /// </summary>
        public virtual void DeleteAll()
        {
            if (string.IsNullOrEmpty(Table))
                return;

            CheckDataBase();
            try
            {
                using (var cn = Database.Database.DbProvider.CreateConnection(ConnectionString))
                {
                    cn.Open();
                    using (var command = cn.CreateCommand())
                    {
                        command.CommandText = string.Format(@"DELETE FROM `{0}`;", Table);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Current.Error(string.Format("Can't delete {0}.", Table), ex);
            }
        }

        /// <summary>
        /// Maps the open reader's rows to entities; each read method calls it while the reader is
        /// still open.
        /// </summary>
        public abstract IList<T> Wrapp(IDataReader dr);

        #endregion sava and load data

        #region check connection

        /// <summary>
        /// Always true in this base class; a subclass can override it.
        /// </summary>
        public virtual bool IsConnected()
        {
            return true;
        }

        #endregion check connection
    }
}
