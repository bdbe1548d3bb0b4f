/*
 * Registry that maps ids to sync providers, with Default as the fallback provider.
 */
using System.Collections.Generic;
using ZALVIRIO.Sync.Providers;
using ZALVIRIO.Sync.Providers.Files;

namespace ZALVIRIO.Sync
{
    public static class Sync
    {
        public static ISyncProvider Default = new BaseFileSyncProvider();

        private static Dictionary<string, ISyncProvider> Id2Provider = new Dictionary<string, ISyncProvider>();

        public static void RegisterProvider(string id, ISyncProvider provider)
        {
            try
            {
                // Dictionary.Add throws on a duplicate or null id. The exception is only logged,
                // so the first registration for an id is kept.
                Id2Provider.Add(id, provider);
            }
            catch (System.Exception ex)
            {
                ZALVIRIO.Log.Exception(ex);
            }
        }

        public static ISyncProvider FindProviderById(string id)
        {
            ISyncProvider provider;
            // A null or unknown id returns Default instead of failing, so callers always receive a
            // provider.
            if (id != null && Id2Provider.TryGetValue(id, out provider))
            {
                return provider;
            }
            else
            {
                return Default;
            }
        }
    }
}
