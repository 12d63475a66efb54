/*
 * Round-trips one APIKeys record through APIDatastore's keys file: it persists the record, reads
 * every field back, checks that a null write is refused without touching the stored file, and
 * deletes the file so nothing is left for later reads.
 */
using QuataTra.Client;
using Xunit;

namespace QuataTra.Tests
{
    /// <summary>
    /// The Api.nfo keys file in the program's folder (here the test output folder).
    /// </summary>
    public class APIDatastoreTests
    {
        [Fact]
        public void KeysArePersistedReadBackAndDeleted()
        {
            TestHost.ProgramBase();
            var keys = new APIKeys() { Client_Id = 101, Client_Name = "Example Client", Key = TestHost.Key, Secret = TestHost.Secret, EncryptedPassphrase = TestHost.Phrase };
            try
            {
                Assert.True(APIDatastore.PersistNewAPIKeys(keys));
                Assert.True(APIDatastore.IsAPIKeyPersisted);

                APIKeys read = APIDatastore.ReadAPIInfo();
                // The five fields are boxed into object arrays so one Assert.Equal compares them
                // all; Client_Id is expected as 101L, so the id must come back as a long for the
                // boxed values to be equal.
                Assert.Equal(new object[] { 101L, "Example Client", TestHost.Key, TestHost.Secret, TestHost.Phrase },
                    new object[] { read.Client_Id, read.Client_Name, read.Key, read.Secret, read.EncryptedPassphrase });

                // Nothing to write leaves the stored keys as they are.
                Assert.False(APIDatastore.PersistNewAPIKeys(null));
                Assert.True(APIDatastore.IsAPIKeyPersisted);
            }
            finally
            {
                // Deleting in finally removes the file even when an assertion above fails, so the
                // checks after the block and later tests start without it.
                Assert.True(APIDatastore.DeleteAPIKeyFile());
            }
            Assert.False(APIDatastore.IsAPIKeyPersisted);
            Assert.Null(APIDatastore.ReadAPIInfo());
        }
    }
}
