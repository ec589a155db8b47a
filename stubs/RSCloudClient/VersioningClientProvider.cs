// Stand-in for Revit's RSCloudClient.dll (host program, not served by any registry): hands out one
// version history client per cloud region.
using System;
using System.Collections.Generic;
using Autodesk.C4R.Versioning.Client;

namespace RSCloudClient.ModelPermission
{
    public class VersioningClientProvider
    {
        private readonly Dictionary<string, VersioningClient> _clients = new Dictionary<string, VersioningClient>(StringComparer.OrdinalIgnoreCase);

        public static VersioningClientProvider Instance { get; } = new VersioningClientProvider();

        public IVersioningClient GetClient(string region)
        {
            lock (_clients)
            {
                if (!_clients.TryGetValue(region, out var client)) _clients[region] = client = new VersioningClient(region);
                return client;
            }
        }
    }
}
