/*
 * Persists organization sign-in records in the OrganizationAuthentication table, on top of the
 * shared Controller reads and deletes. Save writes each entity as an upsert on one connection,
 * checks whether it exists through the base GetElement, and on any failure logs and rethrows.
 * Wrapp turns each row back into an entity and resolves its server from the stored server Id
 * through ControllersFactory.Server, so reading these records also reads server rows. Load(bool)
 * reuses the base Load and can decrypt the results.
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
    /// Stores sign-in details as written by Save; only Load(true) decrypts them.
    /// </summary>
    public class OrganizationAuthenticationController : Controller<OrganizationAuthenticationEntity>
    {
        #region public property

        public override string Table
        {
            get { return "OrganizationAuthentication"; }
        }

        #endregion public property

        #region sava and load data

        /// <summary>
        /// Decrypt changes the returned entities in place, so saving them again afterwards would
        /// write the decrypted values.
        /// </summary>
        public IList<OrganizationAuthenticationEntity> Load(bool decrypt)
        {
            // The base Load returns null when Table is empty or the query fails, which is why the
            // loop below checks for null. An empty table gives an empty list, so nothing is
            // decrypted.
            var list = Load();

            if (decrypt && list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    list[i].Decrypt();
                }
            }

            return list;
        }

        /// <summary>
        /// Unlike LogController.Save, a failure here is rethrown after logging. There is no
        /// transaction: with three elements where the second throws, the first stays written and
        /// the third is never tried.
        /// </summary>
        public override void Save(IList<OrganizationAuthenticationEntity> elements)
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
                            // GetElement opens a second connection while cn is still open. It
                            // returns null both for a missing row and for a failed lookup, so
                            // either case takes the INSERT branch.
                            if (GetElement(elements[i].Id) == null)
                            {
                                command.CommandText = string.Format(@"INSERT INTO `{0}`
                                (`Id`, `Email`, `Password`, `Passphrase`, `ServerId`, `Key`, `Domain`, `UpdateDate`, `CreateDate`)
                                VALUES
                                (@p1, @p2, @p3, @p4, @p5, @p6, @pDomain, @p7, @p8);", Table);

                                // @p8 fills CreateDate only when inserting. An update leaves the
                                // stored creation time as it was.
                                var prm8 = command.CreateParameter();
                                prm8.ParameterName = "@p8";
                                prm8.Value = DateTime.Now;
                                command.Parameters.Add(prm8);
                            }
                            else
                            {
                                command.CommandText = string.Format(@"UPDATE `{0}`
                                SET `Email` = @p2, `Password` = @p3, `Passphrase` = @p4, `ServerId` = @p5 , `Key` = @p6, `Domain` = @pDomain, `UpdateDate` = @p7
                                WHERE `Id` = @p1", Table);
                            }

                            var prm1 = command.CreateParameter();
                            prm1.ParameterName = "@p1";
                            prm1.Value = elements[i].Id.ToString();

                            var prm2 = command.CreateParameter();
                            prm2.ParameterName = "@p2";
                            prm2.Value = elements[i].Email;

                            var prm3 = command.CreateParameter();
                            prm3.ParameterName = "@p3";
                            prm3.Value = elements[i].Password;

                            var prm4 = command.CreateParameter();
                            prm4.ParameterName = "@p4";
                            prm4.Value = elements[i].Passphrase;

                            var prm5 = command.CreateParameter();
                            prm5.ParameterName = "@p5";
                            // Server must be non-null, or this throws and the remaining elements
                            // are not saved.
                            prm5.Value = elements[i].Server.Id.ToString();

                            var prm6 = command.CreateParameter();
                            prm6.ParameterName = "@p6";
                            // The Key column is filled from KeySecret.
                            prm6.Value = elements[i].KeySecret;

                            var pDomain = command.CreateParameter();
                            pDomain.ParameterName = "@pDomain";
                            pDomain.Value = elements[i].Domain;

                            // UpdateDate is bound on both branches, so a newly inserted row also
                            // gets an UpdateDate. It comes from a separate DateTime.Now call made
                            // shortly after the one for CreateDate.
                            var prm7 = command.CreateParameter();
                            prm7.ParameterName = "@p7";
                            prm7.Value = DateTime.Now;

                            command.Parameters.Add(prm1);
                            command.Parameters.Add(prm2);
                            command.Parameters.Add(prm3);
                            command.Parameters.Add(prm4);
                            command.Parameters.Add(prm5);
                            command.Parameters.Add(prm6);
                            command.Parameters.Add(pDomain);
                            command.Parameters.Add(prm7);

                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Current.Error("Save errors " + Table + " ", ex);
                // The bare throw keeps the original stack trace, so callers see the exception that
                // stopped the loop.
                throw;
            }
        }

        /// <summary>
        /// Each row runs a separate server lookup on its own connection; a missing server leaves
        /// Server null.
        /// </summary>
        public override IList<OrganizationAuthenticationEntity> Wrapp(IDataReader dr)
        {
            IList<OrganizationAuthenticationEntity> list = new List<OrganizationAuthenticationEntity>();
            while (dr.Read())
            {
                var entity = new OrganizationAuthenticationEntity();
                // Columns are read by position, in the same order as the INSERT column list in
                // Save: 0 Id, 1 Email, 2 Password, 3 Passphrase, 4 server Id, 5 Key, 6 Domain, 7
                // UpdateDate, 8 CreateDate.
                entity.Id = dr.GetGuid(0);
                // Email, Password and Passphrase are read with GetString and no NULL check. A NULL
                // in any of them throws, and the base read methods then log the error and return
                // null or default.
                entity.Email = dr.GetString(1);
                entity.Password = dr.GetString(2);
                entity.Passphrase = dr.GetString(3);
                // The lookup runs while dr is still open. It uses the Guid that Save stored as
                // Server.Id text.
                entity.Server = ControllersFactory.Server.GetElement(dr.GetGuid(4));

                if (!dr.IsDBNull(5))
                    entity.KeySecret = dr.GetString(5);

                if (!dr.IsDBNull(6))
                    entity.Domain = dr.GetString(6);

                if (!dr.IsDBNull(7))
                    entity.UpdateDate = dr.GetDateTime(7);
                else
                    entity.UpdateDate = null;

                entity.CreateDate = dr.GetDateTime(8);

                list.Add(entity);
            }

            return list;
        }

        #endregion sava and load data
    }
}
