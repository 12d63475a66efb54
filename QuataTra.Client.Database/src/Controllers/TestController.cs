/*
 * Stores TestEntity rows (Id, Text and the two dates) in the Test table. It relies on the shared
 * base reads and deletes and adds only the upsert Save and the row mapping in Wrapp.
 */
using System;
using System.Collections.Generic;
using System.Data;
using QuataTra.Client.Database.Entities;
using QuataTra.Common;

namespace QuataTra.Client.Database.Controllers
{
    using Database = QuataTra.Client.Database;

    public class TestController : Controller<TestEntity>
    {
        #region public property

        public override string Table
        {
            get 
            { return "Test"; }
        }

        #endregion public property

        /// <summary>
        /// Same per-element upsert as the other controllers: Id decides INSERT or UPDATE, and
        /// CreateDate is written only on insert.
        /// </summary>
        public override void Save(IList<TestEntity> elements)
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
                            // Each element triggers a GetElement call on a separate connection
                            // while cn stays open. A null result, whether from a missing row or
                            // from a lookup that failed and was logged, selects INSERT.
                            if (GetElement(elements[i].Id) == null)
                            {
                                command.CommandText = string.Format(@"INSERT INTO `{0}`
                                (`Id`, `Text`, `UpdateDate`, `CreateDate`)
                                VALUES
                                (@p1, @p2, @p3, @p4);", Table);
                                var prm4 = command.CreateParameter();
                                prm4.ParameterName = "@p4";
                                prm4.Value = DateTime.Now;
                                command.Parameters.Add(prm4);
                            }
                            else
                            {
                                command.CommandText = string.Format(@"UPDATE `{0}`
                                SET `Text` = @p2, `UpdateDate` = @p3
                                WHERE `Id` = @p1", Table);
                            }

                            var prm1 = command.CreateParameter();
                            prm1.ParameterName = "@p1";
                            prm1.Value = elements[i].Id.ToString();

                            var prm2 = command.CreateParameter();
                            prm2.ParameterName = "@p2";
                            prm2.Value = elements[i].Text;

                            var prm3 = command.CreateParameter();
                            prm3.ParameterName = "@p3";
                            // UpdateDate is set on insert too. A new row's UpdateDate comes from a
                            // DateTime.Now call made just after the one for its CreateDate, so the
                            // two values are close but can differ.
                            prm3.Value = DateTime.Now;

                            command.Parameters.Add(prm1);
                            command.Parameters.Add(prm2);
                            command.Parameters.Add(prm3);

                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Current.Error("Save errors " + Table + " ", ex);
                // The exception is rethrown after logging. Elements saved earlier in the loop are
                // not rolled back, and later ones are not attempted.
                throw;
            }
        }

        /// <summary>
        /// Text and CreateDate must be non-NULL; only UpdateDate is optional.
        /// </summary>
        public override IList<TestEntity> Wrapp(IDataReader dr)
        {
            IList<TestEntity> list = new List<TestEntity>();
            while (dr.Read())
            {
                var entity = new TestEntity();
                // Positions 0 Id, 1 Text, 2 UpdateDate, 3 CreateDate follow the INSERT column
                // order in Save. Id is read back as a Guid from the text that Save binds through
                // Id.ToString().
                entity.Id = dr.GetGuid(0);
                entity.Text = dr.GetString(1);

                if (!dr.IsDBNull(2))
                    entity.UpdateDate = dr.GetDateTime(2);
                else
                    entity.UpdateDate = null;

                entity.CreateDate = dr.GetDateTime(3);

                list.Add(entity);
            }

            return list;
        }
    }
}
