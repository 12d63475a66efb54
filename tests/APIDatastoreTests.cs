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
            AgentTests.ProgramBase();
            var keys = new APIKeys() { Client_Id = 101, Client_Name = "Example Client", Key = "K7F3Q9ZL2M8X", Secret = "S4X9V2B7N1C6Q3W8E5R0", EncryptedPassphrase = "7d1f0c5e9a2b4c6d8e0f1a3b5c7d9e1f" };
            try
            {
                Assert.True(APIDatastore.PersistNewAPIKeys(keys));
                Assert.True(APIDatastore.IsAPIKeyPersisted);

                APIKeys read = APIDatastore.ReadAPIInfo();
                Assert.Equal(new object[] { 101L, "Example Client", "K7F3Q9ZL2M8X", "S4X9V2B7N1C6Q3W8E5R0", "7d1f0c5e9a2b4c6d8e0f1a3b5c7d9e1f" },
                    new object[] { read.Client_Id, read.Client_Name, read.Key, read.Secret, read.EncryptedPassphrase });

                Assert.False(APIDatastore.PersistNewAPIKeys(null));
                Assert.False(APIDatastore.IsAPIKeyPersisted);
            }
            finally
            {
                Assert.True(APIDatastore.DeleteAPIKeyFile());
            }
            Assert.False(APIDatastore.IsAPIKeyPersisted);
            Assert.Null(APIDatastore.ReadAPIInfo());
        }
    }
}
