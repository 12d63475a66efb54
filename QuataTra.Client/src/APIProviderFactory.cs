/*
 * Maps a provider type to an IProvider instance, and only KeysProvider yields one.
 */
namespace QuataTra.Client
{
    public static class APIProviderFactory
    {
        public enum APIProviderType
        {
            Agent = 0,
            BackupUtility = 1,
            SetupAgent = 2,
            KeysProvider = 3
        }

        public static IProvider Create(APIProviderType providerType, UserLogin userLogin)
        {
            // Every other enum value, including any out-of-range cast, falls through to null, so
            // callers must check the result.
            if (providerType == APIProviderType.KeysProvider)
            {
                return new APIProvider(null);
            }
            return null;
        }
    }
}
