// Stand-in for the Autodesk Platform Services data API (a web service no registry serves), on
// 127.0.0.1: it lists the hubs, projects, folders and Revit cloud model versions a caller puts in
// it, pages long lists, and records the publish commands posted to it. Requests need the bearer
// token it was given; others get 401.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ApsDataApi
{
    public sealed class Hub
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Region { get; set; } = "US";
        public List<Project> Projects { get; } = new List<Project>();
    }

    public sealed class Project
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<Folder> TopFolders { get; } = new List<Folder>();
    }

    public sealed class Folder
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Hidden { get; set; }
        public List<Folder> Folders { get; } = new List<Folder>();
        public List<CloudModel> Models { get; } = new List<CloudModel>();
    }

    public sealed class CloudModel
    {
        public string ItemId { get; set; }
        public string Name { get; set; }
        public Guid ProjectGuid { get; set; }
        public Guid ModelGuid { get; set; }
        public int RevitVersion { get; set; } = 2024;
        public bool Workshared { get; set; } = true;
        public int Versions { get; set; } = 1;
        public DateTime Modified { get; set; } = DateTime.UtcNow;
        public string ModifiedBy { get; set; } = "user";
        public DateTime Published { get; set; } = DateTime.UtcNow;
        public string PublishedBy { get; set; } = "user";
    }

    public sealed class PostedCommand
    {
        public string ProjectId { get; set; }
        public string Type { get; set; }
        public List<string> ItemIds { get; set; }
    }

    public sealed class ApsDataServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Task _loop;

        public ApsDataServer(string token)
        {
            Token = token;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            _loop = Task.Run(Loop);
        }

        public string BaseUrl { get; }
        public string Token { get; }
        /// <summary>Entries per page; longer lists carry a next link.</summary>
        public int PageSize { get; set; } = 50;
        public List<Hub> Hubs { get; } = new List<Hub>();
        public List<PostedCommand> Commands { get; } = new List<PostedCommand>();
        public List<string> Requests { get; } = new List<string>();

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception exception) { Send(context, 500, new JObject { ["error"] = exception.Message }); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            lock (Requests) Requests.Add(request.HttpMethod + " " + request.Url.PathAndQuery);
            if (request.Headers["Authorization"] != "Bearer " + Token)
            {
                Send(context, 401, new JObject { ["error"] = "unauthorized" });
                return;
            }
            var segments = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            // Only page[number] is read here, so every page holds PageSize entries. The APS data
            // API also honours page[limit] and filter parameters, which this stub ignores.
            var page = int.TryParse(request.QueryString["page[number]"], out var number) ? number : 0;
            string Path(int length) => string.Join("/", segments.Take(length));

            // The command is only recorded and answered as committed, and nothing is carried out.
            // The real commands endpoint runs the command, for instance publishing the models.
            if (request.HttpMethod == "POST" && segments.Length == 5 && Path(2) == "data/v1" && segments[2] == "projects" && segments[4] == "commands")
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var json = JObject.Parse(body);
                lock (Commands)
                    Commands.Add(new PostedCommand
                    {
                        ProjectId = segments[3],
                        Type = (string)json["data"]?["attributes"]?["extension"]?["type"],
                        ItemIds = (json["data"]?["relationships"]?["resources"]?["data"] as JArray ?? new JArray()).Select(item => (string)item["id"]).ToList()
                    });
                Send(context, 201, new JObject { ["data"] = new JObject { ["type"] = "commands", ["attributes"] = new JObject { ["status"] = "committed" } } });
                return;
            }
            if (request.HttpMethod != "GET")
            {
                Send(context, 405, new JObject());
                return;
            }

            if (Path(3) == "project/v1/hubs" && segments.Length == 3)
            {
                SendPage(context, Hubs.Select(hub => new JObject { ["type"] = "hubs", ["id"] = hub.Id, ["attributes"] = new JObject { ["name"] = hub.Name, ["region"] = hub.Region } }), page);
                return;
            }
            var hubFound = segments.Length >= 5 && Path(3) == "project/v1/hubs" ? Hubs.FirstOrDefault(hub => hub.Id == segments[3]) : null;
            if (hubFound != null && segments.Length == 5 && segments[4] == "projects")
            {
                SendPage(context, hubFound.Projects.Select(project => new JObject { ["type"] = "projects", ["id"] = project.Id, ["attributes"] = new JObject { ["name"] = project.Name } }), page);
                return;
            }
            if (hubFound != null && segments.Length == 7 && segments[4] == "projects" && segments[6] == "topFolders")
            {
                var project = hubFound.Projects.FirstOrDefault(candidate => candidate.Id == segments[5]);
                if (project != null)
                {
                    SendPage(context, project.TopFolders.Select(FolderJson), page);
                    return;
                }
            }
            if (segments.Length >= 6 && Path(2) == "data/v1" && segments[2] == "projects" && segments[4] == "folders")
            {
                var project = Hubs.SelectMany(hub => hub.Projects).FirstOrDefault(candidate => candidate.Id == segments[3]);
                var found = project == null ? default : Find(project.TopFolders, null, segments[5]);
                if (found.Folder != null)
                {
                    if (segments.Length == 6)
                    {
                        var json = FolderJson(found.Folder);
                        json["relationships"] = new JObject { ["parent"] = new JObject { ["data"] = found.Parent == null ? null : new JObject { ["type"] = "folders", ["id"] = found.Parent.Id } } };
                        Send(context, 200, new JObject { ["data"] = json });
                        return;
                    }
                    if (segments.Length == 7 && segments[6] == "contents")
                    {
                        // Only the subfolders are listed. The real folder contents also list the
                        // items in the folder, which this stub leaves out.
                        SendPage(context, found.Folder.Folders.Select(FolderJson), page);
                        return;
                    }
                    if (segments.Length == 7 && segments[6] == "search")
                    {
                        var models = All(found.Folder).ToList();
                        var versions = models.Select(pair => VersionJson(pair.Model, pair.Folder)).ToList();
                        var items = models.Select(pair => ItemJson(pair.Model, pair.Folder)).ToList();
                        SendPage(context, versions, page, items);
                        return;
                    }
                }
            }
            Send(context, 404, new JObject { ["error"] = "not found" });
        }

        private static (Folder Folder, Folder Parent) Find(IEnumerable<Folder> folders, Folder parent, string id)
        {
            foreach (var folder in folders)
            {
                if (folder.Id == id) return (folder, parent);
                var found = Find(folder.Folders, folder, id);
                if (found.Folder != null) return found;
            }
            return default;
        }

        private static IEnumerable<(CloudModel Model, Folder Folder)> All(Folder folder) =>
            folder.Models.Select(model => (model, folder)).Concat(folder.Folders.SelectMany(All));

        private static JObject FolderJson(Folder folder) => new JObject
        {
            ["type"] = "folders",
            ["id"] = folder.Id,
            ["attributes"] = new JObject { ["displayName"] = folder.Name, ["hidden"] = folder.Hidden }
        };

        private JObject VersionJson(CloudModel model, Folder folder) => new JObject
        {
            ["type"] = "versions",
            ["id"] = model.ItemId + "?version=" + model.Versions,
            ["attributes"] = new JObject
            {
                ["displayName"] = model.Name,
                ["versionNumber"] = model.Versions,
                ["createTime"] = model.Published,
                ["createUserName"] = model.PublishedBy,
                ["lastModifiedTime"] = model.Published,
                ["lastModifiedUserName"] = model.PublishedBy,
                ["extension"] = new JObject
                {
                    ["type"] = "versions:autodesk.bim360:C4RModel",
                    ["data"] = new JObject
                    {
                        ["projectGuid"] = model.ProjectGuid.ToString("D"),
                        ["modelGuid"] = model.ModelGuid.ToString("D"),
                        ["revitProjectVersion"] = model.RevitVersion.ToString(),
                        ["modelType"] = model.Workshared ? "multiuser" : "singleuser"
                    }
                }
            },
            ["relationships"] = new JObject { ["item"] = new JObject { ["data"] = new JObject { ["type"] = "items", ["id"] = model.ItemId } } },
            ["links"] = new JObject { ["webView"] = new JObject { ["href"] = BaseUrl + "view/" + model.ItemId } }
        };

        private static JObject ItemJson(CloudModel model, Folder folder) => new JObject
        {
            ["type"] = "items",
            ["id"] = model.ItemId,
            ["attributes"] = new JObject { ["lastModifiedTime"] = model.Modified, ["lastModifiedUserName"] = model.ModifiedBy },
            ["relationships"] = new JObject { ["parent"] = new JObject { ["data"] = new JObject { ["type"] = "folders", ["id"] = folder.Id } } }
        };

        private void SendPage(HttpListenerContext context, IEnumerable<JObject> entries, int page, IEnumerable<JObject> included = null)
        {
            var all = entries.ToList();
            var body = new JObject { ["data"] = new JArray(all.Skip(page * PageSize).Take(PageSize)) };
            if (included != null) body["included"] = new JArray(included);
            if ((page + 1) * PageSize < all.Count)
            {
                var url = context.Request.Url;
                var query = System.Web.HttpUtility.ParseQueryString(url.Query);
                query["page[number]"] = (page + 1).ToString();
                body["links"] = new JObject { ["next"] = new JObject { ["href"] = BaseUrl.TrimEnd('/') + url.AbsolutePath + "?" + query } };
            }
            Send(context, 200, body);
        }

        private static void Send(HttpListenerContext context, int status, JObject body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/vnd.api+json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.OutputStream.Close();
        }

        public void Dispose()
        {
            _listener.Stop();
            _listener.Close();
            try { _loop.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        }
    }
}
