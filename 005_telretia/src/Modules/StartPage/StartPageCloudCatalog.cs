/*
 * Plain data holders for the cloud catalog: projects with their hub, region, id, name and top
 * folders, plus a flat list of model entries. Both lists start empty, so callers can add to them
 * without creating them first.
 */
using System.Collections.Generic;

namespace telretia.Modules.StartPage
{
    internal sealed class StartPageCloudCatalog
    {
        public List<StartPageCloudProject> Projects { get; set; } = new List<StartPageCloudProject>();
        public List<StartPageEntry> Models { get; set; } = new List<StartPageEntry>();
    }

    internal sealed class StartPageCloudProject
    {
        public string Hub { get; set; }
        public string Region { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public List<StartPageCloudFolder> TopFolders { get; set; } = new List<StartPageCloudFolder>();
    }

    internal sealed class StartPageCloudFolder
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
