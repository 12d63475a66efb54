/*
 * Stores log messages in the Log table and reads them back newest first by CreateDate.
 * Save(message, type) clears the table before inserting, so only the latest message stays stored,
 * and then raises the static SaveMessage event. The list Save chooses INSERT or UPDATE for each
 * element by looking up its Id through GetElement. Wrapp reads columns by position, so it depends
 * on the table's column order, which the INSERT lists as Id, ShortText, Text, Type, UpdateDate,
 * CreateDate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using QuataTra.Client.Database.Entities;
using QuataTra.Common;

namespace QuataTra.Client.Database.Controllers
{
    using Database = QuataTra.Client.Database;

    public class LogController : Controller<LogEntity>
    {
        /// <summary>
        /// Static, so one handler list serves every LogController instance; it is raised with a
        /// null sender.
        /// </summary>
        public static event EventHandler SaveMessage;

        #region public property

        public override string Table
        {
            get { return "Log"; }
        }

        #endregion public property

        /// <summary>
        /// Sorts all rows by CreateDate descending, maps them all and returns the first one, which
        /// is the newest message. It returns null when no row exists, Table is empty or the query
        /// fails.
        /// </summary>
        public LogEntity GetLastMessage()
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
                        command.CommandText = string.Format(@"SELECT * FROM `{0}` ORDER BY `CreateDate` desc;", Table);
                        using (var dr = command.ExecuteReader())
                        {
                            var wrapp = Wrapp(dr);
                            if(wrapp != null && wrapp.Count > 0)
                            {
                                return wrapp[0];
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Current.Error("Load elements error", ex);
            }
            return null;
        }

        /// <summary>
        /// Same as the base Load, but the rows come back newest first.
        /// </summary>
        public override IList<LogEntity> Load()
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
                        command.CommandText = string.Format(@"SELECT * FROM `{0}` ORDER BY `CreateDate` desc;", Table);
                        using (var dr = command.ExecuteReader())
                        {
                            return Wrapp(dr);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Current.Error("Load elements error", ex);
            }
            return null;
        }

        /// <summary>
        /// Returns the rows of one message type, newest first, or null when Table is empty or an
        /// error was logged.
        /// </summary>
        public IList<LogEntity> Load(MessageType type)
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
                        command.CommandText = string.Format(@"SELECT * FROM `{0}` 
                            WHERE `Type` = @p1
                            ORDER BY `CreateDate` desc;", Table);

                        var prm = command.CreateParameter();
                        prm.ParameterName = "@p1";
                        prm.Value = type;

                        command.Parameters.Add(prm);

                        using (var dr = command.ExecuteReader())
                        {
                            return Wrapp(dr);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Current.Error("Load elements error", ex);
            }
            return null;
        }

        /// <summary>
        /// DeleteAll runs first, so each call replaces what was stored: after two calls only the
        /// second message remains. The call goes through the base single-entity Save to the list
        /// Save below. The event also fires when the insert fails inside that overload's try block,
        /// because that overload logs errors instead of throwing them.
        /// </summary>
        public void Save(string message, MessageType type)
        {
            DeleteAll();
            Save(new LogEntity(){Text = message, Type = type});
            OnSaveMessage();
        }

        /// <summary>
        /// A null list is ignored; an empty list opens a connection and runs no command.
        /// </summary>
        public override void Save(IList<LogEntity> elements)
        {
            if (elements == null)
                return;

            CheckDataBase();
            try
            {
                using (var cn = Database.Database.DbProvider.CreateConnection(ConnectionString))
                {
                    cn.Open();
                    for (int i = 0; i < elements.Count; i++)
                    {
                        using (var command = cn.CreateCommand())
                        {
                            // GetElement opens a second connection and runs CheckDataBase again. A
                            // null result, whether the Id was not found or the lookup failed,
                            // leads to INSERT; any other result leads to UPDATE.
                            if (GetElement(elements[i].Id) == null)
                            {
                                command.CommandText = string.Format(@"INSERT INTO `{0}`
                                (`Id`, `ShortText`, `Text`, `Type`, `UpdateDate`, `CreateDate`)
                                VALUES
                                (@p1, @p2, @p3, @p4, @p5, @p6);", Table);
                                // CreateDate is written only on insert, so an UPDATE keeps the
                                // original creation time while UpdateDate (@p5) moves to now.
                                var prm6 = command.CreateParameter();
                                prm6.ParameterName = "@p6";
                                prm6.Value = DateTime.Now;
                                command.Parameters.Add(prm6);
                            }
                            else
                            {
                                command.CommandText = string.Format(@"UPDATE `{0}`
                                SET `ShortText` = @p2, `Text` = @p3, `Type` = @p4, `UpdateDate` = @p5
                                WHERE `Id` = @p1", Table);
                            }

                            var prm1 = command.CreateParameter();
                            prm1.ParameterName = "@p1";
                            prm1.Value = elements[i].Id.ToString();

                            var prm2 = command.CreateParameter();
                            prm2.ParameterName = "@p2";
                            prm2.Value = elements[i].ShortText;

                            var prm3 = command.CreateParameter();
                            prm3.ParameterName = "@p3";
                            prm3.Value = elements[i].Text;

                            var prm4 = command.CreateParameter();
                            prm4.ParameterName = "@p4";
                            // Stored as its int value, for example MessageType.Error becomes 1;
                            // Wrapp casts it back.
                            prm4.Value = (int)elements[i].Type;

                            var prm5 = command.CreateParameter();
                            prm5.ParameterName = "@p5";
                            prm5.Value = DateTime.Now;

                            command.Parameters.Add(prm1);
                            command.Parameters.Add(prm2);
                            command.Parameters.Add(prm3);
                            command.Parameters.Add(prm4);
                            command.Parameters.Add(prm5);

                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Current.Error("Save errors " + Table + " ", ex);
            }
        }

        /// <summary>
        /// Reads columns by position: 0 Id, 1 ShortText, 2 Text, 3 Type, 4 UpdateDate, 5
        /// CreateDate. Only ShortText and UpdateDate are checked for NULL; Text and CreateDate are
        /// read directly. It returns an empty list when there are no rows.
        /// </summary>
        public override IList<LogEntity> Wrapp(IDataReader dr)
        {
            IList<LogEntity> list = new List<LogEntity>();
            while (dr.Read())
            {
                var entity = new LogEntity();
                entity.Id = dr.GetGuid(0);
                if (!dr.IsDBNull(1))
                    entity.ShortText = dr.GetString(1);
                entity.Text = dr.GetString(2);
                entity.Type = (MessageType) dr.GetInt32(3);

                if (!dr.IsDBNull(4))
                    entity.UpdateDate = dr.GetDateTime(4);
                else
                    entity.UpdateDate = null;

                entity.CreateDate = dr.GetDateTime(5);

                list.Add(entity);
            }

            return list;
        }
        /// <summary>
        /// Raises SaveMessage only when at least one handler is attached, passing a null sender and
        /// new empty EventArgs.
        /// </summary>
        private static void OnSaveMessage()
        {
            if(SaveMessage != null)
                SaveMessage(null, new EventArgs());
        }
    }
}
