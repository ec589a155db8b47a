/*
 * Builds the start page's list of cloud models for a signed-in user from the REST API at BaseUrl.
 * LoadAsync lists hubs, projects and top folders one request at a time. It then searches every top
 * folder for rvt versions, with at most four searches running at once, and turns each version into
 * a StartPageEntry through ToEntry. It keeps the newest version of each model, fills in folder
 * paths and writes the catalog to Cloud.json, which ReadCache reads back. Every public call takes
 * a bearer token, usually from GetAccessToken, and creates and disposes its own HttpClient.
 */
using Autodesk.Revit.UI.Events;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using telretia.Core;
using telretia.Core.Helper;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace telretia.Modules.StartPage
{
   internal static class StartPageCloud
   {
      internal static string BaseUrl { get; set; } = "https://developer.api.autodesk.com/";
      private const string CloudModelVersionType = "versions:autodesk.bim360:C4RModel";
      /// <summary>
      /// Caps how many pages GetPagesAsync reads for one request chain, so a next link that never
      /// ends cannot loop forever; entries past the fiftieth page are not read.
      /// </summary>
      private const int MaxPages = 50;
      /// <summary>
      /// Size of the semaphore in LoadAsync, which limits how many folder searches are in flight at
      /// the same time.
      /// </summary>
      private const int ParallelRequests = 4;

      private static string CachePath => Path.Combine(StartPageStore.Directory, "Cloud.json");

      internal static StartPageCloudCatalog ReadCache()
      {
         // Never throws: a missing file, a failed read or parse, or a parse result of null all
         // give an empty catalog, and failures are logged as warnings.
         try
         {
            return File.Exists(CachePath)
                ? StartPageStore.Parse<StartPageCloudCatalog>(TextFileHelper.ReadTextLocked(CachePath)) ?? new StartPageCloudCatalog()
                : new StartPageCloudCatalog();
         }
         catch (Exception exception)
         {
            Logger.Write("Start page cloud cache could not be read; it is replaced after the next load.", LogLevel.Warning);
            Logger.Write(exception, LogLevel.Warning);
            return new StartPageCloudCatalog();
         }
      }

      /// <summary>
      /// Local last write time of the cache file, or null before any load has written it; each
      /// completed LoadAsync moves it forward.
      /// </summary>
      internal static DateTime? CacheTime => File.Exists(CachePath) ? File.GetLastWriteTime(CachePath) : null;

      internal static string GetAccessToken()
      {
         // Reaches the signed-in session by reflection, so nothing is bound at compile time;
         // returns null when the type or its GetInstance method is missing or the instance is
         // null.
         Type adType = Type.GetType("Autodesk.Revit.AdWebServicesBase, SSONET", false);
         object adApp = adType?.GetMethod("GetInstance", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null);
         if (adApp == null) return null;
         // The cast to bool? makes a missing IsLoggedIn method, or a result that is not a bool,
         // count as not logged in.
         if (!(adType.GetMethod("IsLoggedIn", Type.EmptyTypes)?.Invoke(adApp, null) as bool?).GetValueOrDefault()) return null;
         return adType.GetMethod("GetOAuth2AccessToken", Type.EmptyTypes)?.Invoke(adApp, null) as string;
      }

      /// <summary>
      /// A failed hub, project or folder request only logs and shortens the lists, so the catalog
      /// can lack projects without an error. Cancellation, client exceptions and cache write errors
      /// reach the caller, and then no cache is written.
      /// </summary>
      internal static async Task<StartPageCloudCatalog> LoadAsync(string token, CancellationToken cancellation)
      {
         Stopwatch watch = Stopwatch.StartNew();
         using HttpClient client = CreateClient(token);
         var catalog = new StartPageCloudCatalog();
         List<JToken> hubs = await GetPagesAsync(client, "project/v1/hubs", cancellation).ConfigureAwait(false);
         foreach (JToken hub in hubs)
         {
            string hubId = (string)hub["id"];
            List<JToken> projects = await GetPagesAsync(client, "project/v1/hubs/" + Uri.EscapeDataString(hubId) + "/projects", cancellation).ConfigureAwait(false);
            foreach (JToken project in projects)
            {
               var cloudProject = new StartPageCloudProject
               {
                  Hub = (string)hub["attributes"]?["name"],
                  Region = (string)hub["attributes"]?["region"],
                  Id = (string)project["id"],
                  Name = (string)project["attributes"]?["name"]
               };
               List<JToken> folders = await GetPagesAsync(client,
                  "project/v1/hubs/" + Uri.EscapeDataString(hubId) + "/projects/" + Uri.EscapeDataString(cloudProject.Id) + "/topFolders", cancellation)
                  .ConfigureAwait(false);
               foreach (JToken folder in folders)
                  cloudProject.TopFolders.Add(new StartPageCloudFolder { Id = (string)folder["id"], Name = (string)folder["attributes"]?["displayName"] });
               catalog.Projects.Add(cloudProject);
            }
         }

         // The gate is disposed only after Task.WhenAll has finished, and every search releases it
         // in its finally block, even when that search throws.
         using var gate = new SemaphoreSlim(ParallelRequests);
         // Starts one task for each project and top folder pair; Task.WhenAll returns their
         // results in the same order and rethrows if any search throws.
         List<StartPageEntry>[] searches = await Task.WhenAll(catalog.Projects.SelectMany(project => project.TopFolders.Select(folder => new { project, folder }))
            .Select(async target =>
            {
               await gate.WaitAsync(cancellation).ConfigureAwait(false);
               try
               {
                  string path = "data/v1/projects/" + Uri.EscapeDataString(target.project.Id) + "/folders/" + Uri.EscapeDataString(target.folder.Id)
                     + "/search?filter[fileType]=rvt";
                  // With includeItems set, each version carries its item from the response's
                  // included array, and ToEntry reads folder, link and modified data from it.
                  List<JToken> items = await GetPagesAsync(client, path, cancellation, true).ConfigureAwait(false);
                  // ToEntry returns null for versions that are not cloud models, and those are
                  // dropped here.
                  return items.Select(version => ToEntry(version, target.project)).Where(entry => entry != null).ToList();
               }
               finally
               {
                  gate.Release();
               }
            })).ConfigureAwait(false);
         // One model can appear as several versions and in several searches; grouping by ModelGuid
         // keeps the highest CloudVersion, so versions 3 and 5 of one model leave only 5.
         var models = searches.SelectMany(items => items).GroupBy(entry => entry.ModelGuid).Select(group => group.OrderByDescending(entry => entry.CloudVersion).First()).ToList();
         // Must run before the sort, because it sets Location, the first sort key.
         await ResolveFolderPathsAsync(client, catalog, models, cancellation).ConfigureAwait(false);
         catalog.Models = models.OrderBy(entry => entry.Location, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
         // Only a load that passed every step reaches this write, so the cache is replaced only by
         // a complete catalog.
         TextFileHelper.WriteFileAtomically(CachePath, JsonConvert.SerializeObject(catalog, Formatting.Indented));
         Logger.Write($"Start page cloud list loaded: {catalog.Models.Count} models in {catalog.Projects.Count} projects in {watch.ElapsedMilliseconds} ms.");
         return catalog;
      }

      /// <summary>
      /// Lists the direct child folders of one folder, following pages. Folders whose hidden flag
      /// is true are left out, and a missing flag counts as visible. A failed request gives an
      /// empty or shortened list instead of an error.
      /// </summary>
      internal static async Task<List<StartPageCloudFolder>> GetSubfoldersAsync(string token, string projectId, string folderId, CancellationToken cancellation)
      {
         using HttpClient client = CreateClient(token);
         List<JToken> folders = await GetPagesAsync(client,
            "data/v1/projects/" + Uri.EscapeDataString(projectId) + "/folders/" + Uri.EscapeDataString(folderId) + "/contents?filter[type]=folders",
            cancellation).ConfigureAwait(false);
         return folders.Where(folder => (bool?)folder["attributes"]?["hidden"] != true)
            .Select(folder => new StartPageCloudFolder { Id = (string)folder["id"], Name = (string)folder["attributes"]?["displayName"] }).ToList();
      }

      /// <summary>
      /// Posts a JSON:API command that names the model's ItemId to the project's commands endpoint,
      /// and withoutLinks picks the command type. It throws HttpRequestException on a non-success
      /// status. It returns once the command is accepted and does not follow the publish
      /// afterwards.
      /// </summary>
      internal static async Task PublishAsync(string token, StartPageEntry model, bool withoutLinks, CancellationToken cancellation)
      {
         string type = withoutLinks ? "commands:autodesk.bim360:C4RPublishWithoutLinks" : "commands:autodesk.bim360:C4RModelPublish";
         var body = new JObject
         {
            ["jsonapi"] = new JObject { ["version"] = "1.0" },
            ["data"] = new JObject
            {
               ["type"] = "commands",
               ["attributes"] = new JObject { ["extension"] = new JObject { ["type"] = type, ["version"] = "1.0.0" } },
               ["relationships"] = new JObject
               {
                  ["resources"] = new JObject { ["data"] = new JArray(new JObject { ["type"] = "items", ["id"] = model.ItemId }) }
               }
            }
         };
         using HttpClient client = CreateClient(token);
         using var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/vnd.api+json");
         using HttpResponseMessage response = await client.PostAsync($"data/v1/projects/{Uri.EscapeDataString(model.ProjectId)}/commands", content, cancellation).ConfigureAwait(false);
         if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Publish command failed: {(int)response.StatusCode} {response.ReasonPhrase}");
         Logger.Write("Start page started publishing a cloud model (" + (withoutLinks ? "without links" : "with links") + ").");
      }

      /// <summary>
      /// BaseUrl ends in a slash, so relative paths such as project/v1/hubs are appended to it
      /// rather than replacing its last segment; requests time out after 30 seconds.
      /// </summary>
      private static HttpClient CreateClient(string token)
      {
         var client = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(30) };
         client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
         return client;
      }

      private static StartPageEntry ToEntry(JToken version, StartPageCloudProject project)
      {
         JToken attributes = version["attributes"];
         JToken data = attributes?["extension"]?["data"];
         // Returns null unless the extension type equals CloudModelVersionType and both GUIDs
         // parse; a null data object fails the parse, so data is never null below this check.
         if ((string)attributes?["extension"]?["type"] != CloudModelVersionType || !Guid.TryParse((string)data?["projectGuid"], out Guid projectGuid) || !Guid.TryParse((string)data?["modelGuid"], out Guid modelGuid))
            return null;
         // The item attached by GetPagesAsync can be missing, so every value read through it falls
         // back to the version's own value or stays null.
         JToken item = version["item"];
         // An unparsable revitProjectVersion gives 0, which VersionState reports as Unknown.
         // Workshared is true for multiuser, false for singleuser and null otherwise. WebUrl
         // prefers the version's link, Modified prefers the item's time, and a missing
         // versionNumber gives CloudVersion 0.
         return new StartPageEntry
         {
            Key = StartPageEntry.CloudKey(modelGuid),
            Name = (string)attributes["displayName"],
            Region = project.Region,
            ProjectGuid = projectGuid,
            ModelGuid = modelGuid,
            ProjectId = project.Id,
            ProjectName = project.Name,
            ItemId = (string)version["relationships"]?["item"]?["data"]?["id"],
            FolderId = (string)item?["relationships"]?["parent"]?["data"]?["id"],
            WebUrl = (string)version["links"]?["webView"]?["href"] ?? (string)item?["links"]?["webView"]?["href"],
            RevitVersion = int.TryParse((string)data["revitProjectVersion"], out int revitVersion) ? revitVersion : 0,
            Workshared = (string)data["modelType"] switch { "multiuser" => true, "singleuser" => false, _ => null },
            Modified = (DateTime?)item?["attributes"]?["lastModifiedTime"] ?? (DateTime?)attributes["lastModifiedTime"],
            ModifiedBy = (string)item?["attributes"]?["lastModifiedUserName"] ?? (string)attributes["lastModifiedUserName"],
            Published = (DateTime?)attributes["createTime"],
            PublishedBy = (string)attributes["createUserName"],
            CloudVersion = (int?)attributes["versionNumber"] ?? 0
         };
      }

      /// <summary>
      /// Works one project at a time, with a path cache seeded from that project's top folder
      /// names.
      /// </summary>
      private static async Task ResolveFolderPathsAsync(HttpClient client, StartPageCloudCatalog catalog, List<StartPageEntry> models, CancellationToken cancellation)
      {
         foreach (var project in models.GroupBy(model => model.ProjectId))
         {
            StartPageCloudProject cloudProject = catalog.Projects.First(item => item.Id == project.Key);
            var paths = cloudProject.TopFolders.ToDictionary(folder => folder.Id, folder => folder.Name);
            // Walks up parent links until it meets a top folder, fetching each unknown folder only
            // once and caching its result, null included. Example: folder C under B under top
            // folder Project Files gives Project Files/B/C. A failed fetch, or a chain whose
            // parent becomes null before reaching a top folder, gives null.
            async Task<string> pathAsync(string folderId)
            {
               if (folderId == null) return null;
               if (paths.TryGetValue(folderId, out string value)) return value;
               JObject folder = await GetAsync(client, "data/v1/projects/" + Uri.EscapeDataString(project.Key) + "/folders/" + Uri.EscapeDataString(folderId), cancellation).ConfigureAwait(false);
               string parentPath = folder == null ? null : await pathAsync((string)folder["data"]?["relationships"]?["parent"]?["data"]?["id"]).ConfigureAwait(false);
               string path = parentPath == null ? null : parentPath + "/" + (string)folder["data"]?["attributes"]?["displayName"];
               paths[folderId] = path;
               return path;
            }
            foreach (StartPageEntry model in project)
            {
               model.FolderPath = await pathAsync(model.FolderId).ConfigureAwait(false);
               // A null path shows as an ellipsis, and slashes get spaces, so the example becomes
               // ProjectName / Project Files / B / C.
               model.Location = cloudProject.Name + " / " + (model.FolderPath ?? "…").Replace("/", " / ");
            }
         }
      }

      private static async Task<JObject> GetAsync(HttpClient client, string path, CancellationToken cancellation)
      {
         using HttpResponseMessage response = await client.GetAsync(path, cancellation).ConfigureAwait(false);
         // Reads the body even on failure. A non-success status logs a warning and returns null,
         // while a successful body that is not a JSON object makes JObject.Parse throw.
         string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
         if (response.IsSuccessStatusCode) return JObject.Parse(content);
         Logger.Write($"Start page cloud request failed: {(int)response.StatusCode} {response.ReasonPhrase}; {path}", LogLevel.Warning);
         return null;
      }

      /// <summary>
      /// Collects the data arrays of the first page and of every page its next links lead to. A
      /// failed page ends the loop but keeps the entries already gathered.
      /// </summary>
      private static async Task<List<JToken>> GetPagesAsync(HttpClient client, string path, CancellationToken cancellation, bool includeItems = false)
      {
         var entries = new List<JToken>();
         int page = 0;
         while (path != null && page < MaxPages)
         {
            JObject response = await GetAsync(client, path, cancellation).ConfigureAwait(false);
            if (response == null) break;
            // Grouping by id before ToDictionary keeps duplicate included items from throwing; the
            // first one wins.
            Dictionary<string, JToken> items = includeItems
               ? (response["included"] as JArray ?? new JArray())
               .Where(item => (string)item["type"] == "items")
               .GroupBy(item => (string)item["id"])
               .ToDictionary(group => group.Key, group => group.First())
               : null;
            foreach (JToken entry in response["data"] as JArray ?? new JArray())
            {
               // The fallback keeps a null key out of TryGetValue, which throws on null keys.
               if (items != null && items.TryGetValue((string)entry["relationships"]?["item"]?["data"]?["id"] ?? string.Empty, out JToken item))
                  entry["item"] = item;
               entries.Add(entry);
            }
            // A missing next link ends the loop.
            path = (string)response["links"]?["next"]?["href"];
            page++;
         }
         return entries;
      }
   }
}
