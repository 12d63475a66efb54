/*
 * Tests the SQLite controllers reached through ControllersFactory, each test on its own temp
 * database file. The constructor sets the static DBName of every Controller<T> used here, so each
 * controller opens that file. The tests cover schema creation on first use, recovery from an
 * unreadable file, save, update, get and delete, the log keeping only its last message and raising
 * SaveMessage, server lookups, and organization credentials stored encrypted and read back
 * decrypted.
 */
using System;
using System.IO;
using System.Linq;
using QuataTra.Client.Database.Controllers;
using QuataTra.Client.Database.Entities;
using Xunit;

namespace QuataTra.Tests
{
    /// <summary>
    /// The local SQLite store, each test on its own database file in the temp folder.
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// The GUID in the name gives each test instance a separate database file.
        /// </summary>
        private readonly string db = Path.Combine(Path.GetTempPath(), "db-" + Guid.NewGuid().ToString("N") + ".db");

        public DatabaseTests()
        {
            // A static member of a generic class exists once per closed type, so DBName has to be
            // set for each entity type separately.
            Controller<LogEntity>.DBName = db;
            Controller<ServerEntity>.DBName = db;
            Controller<OrganizationAuthenticationEntity>.DBName = db;
            Controller<TestEntity>.DBName = db;
        }

        public void Dispose()
        {
            // File.Delete does not throw when the file was never created.
            File.Delete(db);
        }

        [Fact]
        public void NewFileGetsTheSchema()
        {
            // The first Load creates the file, and each table starts empty.
            Assert.Empty(ControllersFactory.Log.Load());
            Assert.True(File.Exists(db));
            Assert.Empty(ControllersFactory.Server.Load());
            Assert.Empty(ControllersFactory.OrganizationAuthentication.Load());
            Assert.Empty(ControllersFactory.Test.Load());
        }

        [Fact]
        public void DamagedFileIsRecreated()
        {
            // Two hundred x characters are not a valid SQLite file; Save still succeeds and the
            // row can be read back.
            File.WriteAllText(db, new string('x', 200));
            ControllersFactory.Test.Save(new TestEntity { Text = "after" });
            Assert.Equal("after", ControllersFactory.Test.Load().Single().Text);
        }

        [Fact]
        public void TestControllerSavesUpdatesGetsAndDeletes()
        {
            var entity = new TestEntity { Text = "first" };
            ControllersFactory.Test.Save(entity);
            entity.Text = "second";
            // Saving the same object a second time updates its row: Load then returns one row with
            // the same Id, and UpdateDate is set.
            ControllersFactory.Test.Save(entity);

            var loaded = ControllersFactory.Test.GetElement(entity.Id);
            Assert.Equal("second", loaded.Text);
            Assert.NotNull(loaded.UpdateDate);
            Assert.Equal(entity.Id, ControllersFactory.Test.Load().Single().Id);

            ControllersFactory.Test.DeleteElement(entity.Id);
            Assert.Null(ControllersFactory.Test.GetElement(entity.Id));
        }

        [Fact]
        public void LogKeepsOnlyTheLastMessageAndRaisesSaveMessage()
        {
            // Counts SaveMessage raises. The handler is removed in finally because the event is
            // static and would otherwise outlive the test.
            int raised = 0;
            EventHandler handler = (s, e) => raised++;
            LogController.SaveMessage += handler;
            try
            {
                ControllersFactory.Log.Save("first", MessageType.Good);
                ControllersFactory.Log.Save("second", MessageType.Error);
            }
            finally
            {
                LogController.SaveMessage -= handler;
            }

            Assert.Equal(2, raised);
            // After two saves only the second message remains, and Load with a MessageType filters
            // on it.
            var last = ControllersFactory.Log.Load().Single();
            Assert.Equal("second", last.Text);
            Assert.Equal(MessageType.Error, last.Type);
            Assert.Equal(last.Id, ControllersFactory.Log.GetLastMessage().Id);
            Assert.Single(ControllersFactory.Log.Load(MessageType.Error));
            Assert.Empty(ControllersFactory.Log.Load(MessageType.Good));

            ControllersFactory.Log.DeleteElement(last.Id);
            Assert.Null(ControllersFactory.Log.GetElement(last.Id));
        }

        [Fact]
        public void ServersByIdNameAndHash()
        {
            var server = new ServerEntity { Name = "US", State = "Active", Domain = "usw.vault-service.example" };
            ControllersFactory.Server.Save(server);

            // The domain is read back as the us-api name, not the usw name that was saved.
            Assert.Equal("us-api.vault-service.example", ControllersFactory.Server.GetElement(server.Id).Domain);
            Assert.Equal(server.Id, ControllersFactory.Server.GetByServerName("US").Id);
            Assert.Null(ControllersFactory.Server.GetByServerName("CA"));
            var same = new ServerEntity { Name = "US", State = "Active", Domain = "us-api.vault-service.example" };
            // GetByServerHash finds the stored server from a new object with the same name, state
            // and domain, not by Id.
            Assert.Equal(server.Id, ControllersFactory.Server.GetByServerHash(same).Id);

            ControllersFactory.Server.DeleteElement(server.Id);
            Assert.Empty(ControllersFactory.Server.Load());
        }

        [Fact]
        public void OrganizationAuthenticationIsStoredEncryptedAndDecrypted()
        {
            var server = new ServerEntity { Name = "US", State = "Active", Domain = "us-api.vault-service.example" };
            ControllersFactory.Server.Save(server);
            var auth = new OrganizationAuthenticationEntity
            {
                Email = "admin@example.local", Password = "Pa55word", Passphrase = "phrase",
                KeySecret = "the-key||the-secret", Domain = "example.local", Server = server
            };
            // Encrypt changes the fields in place, so the entity is saved in encrypted form.
            auth.Encrypt();
            Assert.NotEqual("admin@example.local", auth.Email);
            ControllersFactory.OrganizationAuthentication.Save(auth);

            // GetElement returns the stored, still-encrypted values, while Load(true) decrypts
            // them and splits KeySecret on || into NewKey and Secret.
            Assert.Equal(auth.Email, ControllersFactory.OrganizationAuthentication.GetElement(auth.Id).Email);
            var loaded = ControllersFactory.OrganizationAuthentication.Load(true).Single();
            Assert.Equal(new[] { "admin@example.local", "Pa55word", "phrase", "the-key", "the-secret", "example.local" },
                new[] { loaded.Email, loaded.Password, loaded.Passphrase, loaded.NewKey, loaded.Secret, loaded.Domain });
            Assert.Equal(server.Id, loaded.Server.Id);

            // With its server deleted the entry cannot be written back, and the caller is told.
            ControllersFactory.Server.DeleteElement(server.Id);
            var orphan = ControllersFactory.OrganizationAuthentication.GetElement(auth.Id);
            // GetElement still returns the entry after its server row is gone, with Server left
            // null.
            Assert.Null(orphan.Server);
            Assert.Throws<NullReferenceException>(() => ControllersFactory.OrganizationAuthentication.Save(orphan));

            ControllersFactory.OrganizationAuthentication.DeleteElement(auth.Id);
            Assert.Empty(ControllersFactory.OrganizationAuthentication.Load());
        }
    }
}
