/*
 * Stores server entries in the Severs table and adds lookups by name and by hash to the shared
 * Controller reads and deletes. Both lookups and Save follow the base pattern: CheckDataBase
 * first, then a fresh connection for each call. Save computes each entity's hash with CreateHash
 * just before binding it, and GetByServerHash computes the probe's hash the same way, so a stored
 * row and a probe meet on the Hash column. Wrapp maps rows back to entities and reads the Value
 * column into Domain.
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

    /// <summary>
    /// Table name "Severs" must match the schema exactly as spelled.
    /// </summary>
    public class ServersController : Controller<ServerEntity>
    {
        #region public property

        public override string Table
        {
            get { return "Severs"; }
        }

        #endregion public property

        /// <summary>
        /// If several rows share a name, the one returned is whichever SQLite yields first.
        /// </summary>
        public ServerEntity GetByServerName(string serverName)
        {
            // Table is fixed to "Severs" here, so this guard only triggers if a subclass overrides
            // Table to return an empty name.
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
                        command.CommandText = string.Format(@"SELECT *
                                        FROM `{0}`
                                        WHERE `Name` = @p1", Table);

                        var prm = command.CreateParameter();
                        prm.ParameterName = "@p1";
                        prm.Value = serverName;

                        command.Parameters.Add(prm);

                        using (var dr = command.ExecuteReader())
                        {
                            // Wrapp reads every matching row before the first is taken. A failure
                            // anywhere, including inside Wrapp, is logged and returns null, the
                            // same result as no match.
                            var elements = Wrapp(dr);
                            if (elements.Count > 0)
                            {
                                return elements[0];
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Current.Error("Get element error", ex);
            }
            return null;
        }

        /// <summary>
        /// Recomputes the hash on the passed entity before querying, so that argument is changed as
        /// a side effect and must not be null.
        /// </summary>
        public ServerEntity GetByServerHash(ServerEntity server)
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
                        command.CommandText = string.Format(@"SELECT *
                                        FROM `{0}`
                                        WHERE `Hash` = @p1", Table);

                        var prm = command.CreateParameter();
                        prm.ParameterName = "@p1";
                        // The probe's Hash is whatever CreateHash produces from its current fields
                        // at this moment. It matches a row only if Save produced the same value
                        // when that row was written.
                        server.CreateHash();
                        prm.Value = server.Hash;

                        command.Parameters.Add(prm);

                        using (var dr = command.ExecuteReader())
                        {
                            // Several servers can share a hash value. Only the first returned row
                            // is kept, and there is no check that its Name or Domain equals the
                            // probe's.
                            var elements = Wrapp(dr);
                            if (elements.Count > 0)
                            {
                                return elements[0];
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Current.Error("Get element error", ex);
            }
            return null;
        }

        /// <summary>
        /// Upsert keyed by Id; the hash is recomputed from the entity before each write so the
        /// stored Hash follows the current fields.
        /// </summary>
        public override void Save(IList<ServerEntity> elements)
        {
            // A null list is ignored without logging. An empty list still runs CheckDataBase and
            // opens a connection before the loop does nothing.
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
                            // Existence is checked by Id through the base GetElement on its own
                            // connection. An entity with a changed Name but the same Id therefore
                            // updates its row rather than adding a new one. A failed lookup also
                            // returns null and leads to INSERT.
                            if (GetElement(elements[i].Id) == null)
                            {
                                command.CommandText = string.Format(@"INSERT INTO `{0}`
                                (`Id`, `Name`, `Value`, `Hash`, `UpdateDate`, `CreateDate`)
                                VALUES
                                (@p1, @p2, @p3, @p4, @p5, @p6);", Table);
                                // CreateDate is bound only when inserting, so an update keeps the
                                // original creation time.
                                var prm6 = command.CreateParameter();
                                prm6.ParameterName = "@p6";
                                prm6.Value = DateTime.Now;
                                command.Parameters.Add(prm6);
                            }
                            else
                            {
                                command.CommandText = string.Format(@"UPDATE `{0}`
                                SET `Name` = @p2, `Value` = @p3, `Hash` = @p4, `UpdateDate` = @p5
                                WHERE `Id` = @p1", Table);
                            }

                            var prm1 = command.CreateParameter();
                            prm1.ParameterName = "@p1";
                            prm1.Value = elements[i].Id.ToString();

                            var prm2 = command.CreateParameter();
                            prm2.ParameterName = "@p2";
                            prm2.Value = elements[i].Name;

                            var prm3 = command.CreateParameter();
                            prm3.ParameterName = "@p3";
                            // The Value column holds the entity's Domain.
                            prm3.Value = elements[i].Domain;

                            var prm4 = command.CreateParameter();
                            prm4.ParameterName = "@p4";
                            // Mutates the caller's entity: its Hash is updated even if the write
                            // then fails.
                            elements[i].CreateHash();
                            prm4.Value = elements[i].Hash;

                            var prm5 = command.CreateParameter();
                            prm5.ParameterName = "@p5";
                            // UpdateDate is written as local time on both branches, so new rows
                            // also carry one.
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
                // The exception is rethrown after logging. It stops the loop, and rows written by
                // earlier iterations stay in the table.
                throw;
            }
        }

        /// <summary>
        /// Hash is read as a 32-bit integer, so the column must hold values within Int32 range.
        /// </summary>
        public override IList<ServerEntity> Wrapp(IDataReader dr)
        {
            IList<ServerEntity> list = new List<ServerEntity>();
            while (dr.Read())
            {
                var entity = new ServerEntity();
                // Column order is 0 Id, 1 Name, 2 Value, 3 Hash, 4 UpdateDate, 5 CreateDate,
                // matching the INSERT list in Save. Name and Value are read without NULL checks.
                entity.Id = dr.GetGuid(0);
                entity.Name = dr.GetString(1);
                entity.Domain = dr.GetString(2);
                entity.Hash = dr.GetInt32(3);

                if (!dr.IsDBNull(4))
                    entity.UpdateDate = dr.GetDateTime(4);
                else
                    entity.UpdateDate = null;

                // CreateDate has no NULL check, so a row without it throws and the calling read
                // method logs the error.
                entity.CreateDate = dr.GetDateTime(5);

                list.Add(entity);
            }

            return list;
        }
    }
}
