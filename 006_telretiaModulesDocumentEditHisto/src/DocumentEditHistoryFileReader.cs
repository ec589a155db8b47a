/*
 * Reads a Revit file's container streams and turns them into a snapshot of the file's model
 * elements. Read loads the schema from Formats/Latest and decodes the owner history on a
 * background task. Meanwhile it hashes each partition and caches one StreamCache per distinct
 * partition content. It then decodes only the elements that have a history entry and were not
 * decoded on an earlier call. Build joins those elements with the histories and the increment
 * users into snapshots. The schema, its hash and the partition caches persist on the instance
 * between calls, and a new schema clears the caches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace telretia.Modules.DocumentEditHistory
{
    /// <summary>
    /// Reads a Revit file directly, without Revit: the central path, the latest
    /// synchronisation, and for each model element its identity, version, category,
    /// editors and location.
    /// </summary>
    internal sealed class DocumentEditHistoryFileReader
    {
        /// <summary>
        /// The placeholder takes the Revit year passed to Create; when no resource has that name,
        /// Create returns null.
        /// </summary>
        private const string CategoryResource = "telretia.Modules.DocumentEditHistory.FileCategories.{0}.json";

        /// <summary>
        /// The categories of a Revit version, by identifier: name, built-in category
        /// and whether it is a model category.
        /// </summary>
        private readonly Dictionary<long, (string Name, string BuiltInCategory, bool Model)> _categories;
        /// <summary>
        /// Maximum degree of parallelism for every Parallel.For in Read.
        /// </summary>
        private readonly int _threads;

        /// <summary>
        /// Base64 SHA-256 of the last Formats/Latest stream; it is null until the first Read, so
        /// the first call always loads a schema.
        /// </summary>
        private string _schemaHash;
        private RevitFileSchema _schema;
        /// <summary>
        /// Keyed by the hash of a partition's bytes, so a partition unchanged between reads keeps
        /// its decoded elements, and identical partitions in one file share one cache.
        /// </summary>
        private Dictionary<string, StreamCache> _streams = new Dictionary<string, StreamCache>();

        /// <summary>
        /// Only Create calls this, once the category table has been parsed.
        /// </summary>
        private DocumentEditHistoryFileReader(Dictionary<long, (string, string, bool)> categories, int threads)
        {
            _categories = categories;
            _threads = threads;
        }

        /// <summary>
        /// A reader with the categories of a Revit version, from the resource of that
        /// version, or null when there is none.
        /// </summary>
        internal static DocumentEditHistoryFileReader Create(string revitYear, int threads)
        {

            using (var stream = typeof(DocumentEditHistoryFileReader).Assembly
                                                                     .GetManifestResourceStream(string.Format(CategoryResource, revitYear)))
            {
                string json;

                if (stream == null)
                    return null;

                using (var reader = new StreamReader(stream))
                    json = reader.ReadToEnd();

                // Each JSON item must carry Id, Name, BuiltInCategory and Model; a repeated Id
                // makes ToDictionary throw.
                return new DocumentEditHistoryFileReader(JArray.Parse(json)
                      .ToDictionary((JToken item) => (long) item["Id"],
                                    (JToken item) => ((string) item["Name"], (string) item["BuiltInCategory"], (bool) item["Model"])),
                               threads);
            }
        }

        /// <summary>
        /// Returns the snapshot of the file at path; throws InvalidDataException for a malformed
        /// file and OperationCanceledException when cancelled, and updates the instance's caches as
        /// it goes.
        /// </summary>
        internal Result Read(string path, CancellationToken cancellation)
        {
            Dictionary<string, byte[]> streams;
            string hash;
            RevitFileSchema schema;
            ParallelOptions parallel;
            Task<Dictionary<long, History>> history;
            List<(int Index, byte[] Data)> partitions;
            string[] hashes;
            List<int> unknown;
            StreamCache[] newCaches;
            Dictionary<long, History> histories;
            List<(StreamCache Cache, long Id)> wanted;
            HashSet<long> seen;
            List<IGrouping<StreamCache, (StreamCache Cache, long Id)>> groups;
            RevitFileEsSchemas esSchemas;
            Dictionary<StreamCache, byte[]> owned;
            int decodedCount;
            List<(long, string)> users;
            Result result;

            // Only the partition streams and the six global streams used below are returned by the
            // container.
            streams = RevitFileContainer.Read(path, (string name) => name.StartsWith("Partitions/", StringComparison.Ordinal) ||
                                                                     name == "BasicFileInfo" || name == "Formats/Latest" ||
                                                                     name == "Global/Latest" || name == "Global/ElemTable" ||
                                                                     name == "Global/History" || name == "Global/DocumentIncrementTable");

            // Every global stream is checked before any decoding, so a file lacking one fails
            // early and names it.
            foreach (var required in new[] { "BasicFileInfo", "Formats/Latest", "Global/Latest", "Global/ElemTable",
                                             "Global/History", "Global/DocumentIncrementTable" })
            {

                if (!streams.ContainsKey(required))
                    throw new InvalidDataException($"The file has no stream '{required}'.");
            }

            hash = Hash(streams["Formats/Latest"]);

            // The decoded elements in _streams were read with the old schema, so a different
            // schema invalidates all of them.
            if (hash != _schemaHash)
            {
                _schema = RevitFileSchema.Load(streams["Formats/Latest"]);
                _schemaHash = hash;
                _streams.Clear();
            }

            // Captured in a local so the background task and the parallel lambdas use this call's
            // schema.
            schema = _schema;

            parallel = new ParallelOptions
            {
                MaxDegreeOfParallelism = _threads,
                CancellationToken = cancellation
            };

            // The owner history is in a stream of its own, so that it can be decoded while
            // the elements are.
            history = Task.Run(() => ReadHistories(schema, streams), cancellation);

            // "Partitions/" is eleven characters, so the substring is the partition number; a
            // non-numeric suffix throws. The descending order lets the loop below take an element
            // found in several partitions from the highest-numbered one.
            partitions = streams.Where((item) => item.Key.StartsWith("Partitions/", StringComparison.Ordinal))
                                .Select((item) => (int.Parse(item.Key.Substring(11)), item.Value))
                                .OrderByDescending((item) => item.Item1)
                                .ToList();

            hashes = new string[partitions.Count];
            // Each iteration writes only its own slot, so the array needs no locking.
            Parallel.For(0, partitions.Count, parallel, (i) => hashes[i] = Hash(partitions[i].Item2));

            // Indices of partitions whose content is not cached yet, one per distinct hash. With
            // hashes [A, B, A] and A already cached this gives [1]; with nothing cached it gives
            // [0, 1].
            unknown = Enumerable.Range(0, partitions.Count)
                                .Where((i) => !_streams.ContainsKey(hashes[i]))
                                .GroupBy((i) => hashes[i])
                                .Select((group) => group.First())
                                .ToList();

            newCaches = new StreamCache[unknown.Count];
            // At this point a StreamCache only records the owner ids of the partition's bodies;
            // headers and bodies are indexed later, and only for partitions that need decoding.
            Parallel.For(0, unknown.Count, parallel, (j) => newCaches[j] = new StreamCache(RevitFileCoding.ReadPartition(partitions[unknown[j]].Item2)));

            // Added after the parallel loop because the shared dictionary is not written from
            // several threads.
            for (int j = 0; j < unknown.Count; j++)
                _streams[hashes[unknown[j]]] = newCaches[j];

            // Blocks until the histories are ready; an exception from ReadHistories is rethrown
            // here.
            histories = history.GetAwaiter().GetResult();
            cancellation.ThrowIfCancellationRequested();

            wanted = new List<(StreamCache, long)>();
            seen = new HashSet<long>();

            // An element is wanted only when the element table has a history for it, and seen
            // keeps just the first partition, in descending order, that owns it.
            for (int i = 0; i < partitions.Count; i++)
            {
                StreamCache cache = _streams[hashes[i]];

                foreach (long id in cache.Owners)
                {
                    if (histories.ContainsKey(id) && seen.Add(id))
                        wanted.Add((cache, id));
                }
            }

            // Elements already decoded in their cache on an earlier call are left out, so only new
            // partition content is decoded.
            groups = wanted.Where((item) => !item.Cache.Elements.ContainsKey(item.Id))
                           .GroupBy((item) => item.Cache)
                           .ToList();

            // Extensible-storage schemas are read from Global/Latest only when at least one
            // element has to be decoded.
            esSchemas = groups.Count > 0 ? RevitFileEsSchemas.FromLatest(new RevitFileWalker(schema, null, 4).Decode(RevitFileCoding.DecodeGlobal(streams["Global/Latest"]), null)) : null;

            // StreamCache does not keep the partition bytes, so this maps each cache back to the
            // bytes of the first partition with its hash, for decoding it again below.
            owned = hashes.Select((partitionHash, index) => (partitionHash, index))
                          .GroupBy((item) => item.partitionHash)
                          .ToDictionary((group) => _streams[group.Key], (group) => partitions[group.First().index].Item2);

            decodedCount = 0;

            foreach (var group in groups)
            {
                List<long> ids;

                cancellation.ThrowIfCancellationRequested();
                // The partition is parsed again and indexed just for this group, then released
                // after its elements are stored.
                RevitFileCoding.Partition partition = RevitFileCoding.ReadPartition(owned[group.Key]);
                group.Key.Index(partition);

                ids = group.Select((item) => item.Id).ToList();
                ElementData[] decoded = new ElementData[ids.Count];

                // The local-init delegate gives each worker its own walker, so no walker is used
                // by two threads, and the final delegate has nothing to combine.
                Parallel.For(0, ids.Count, parallel, () => new RevitFileWalker(schema, esSchemas, partition.IdWidth), (i, _, walker) =>
                {
                    decoded[i] = Decode(walker, schema, ids[i], group.Key.Header(ids[i]), group.Key.Body(ids[i]));
                    return walker;
                }, (_) => { });

                // Stored after the parallel loop, because Elements is a plain dictionary.
                for (int i = 0; i < ids.Count; i++)
                {
                    group.Key.Elements[ids[i]] = decoded[i];
                }

                // Drops the header and body maps; the decoded elements stay cached for later
                // reads.
                group.Key.Release();

                // Counts only elements decoded on this call, whereas Scanned counts every wanted
                // element, cached or not.
                decodedCount += ids.Count;
            }

            // ReadIncrements runs before Build and fills users, which Build needs to resolve
            // editors.
            result = Build(wanted.Select((item) => item.Cache.Elements[item.Id]).ToList(), histories,
                           ReadIncrements(schema, streams, out users), users);

            result.Scanned = wanted.Count;
            result.Decoded = decodedCount;
            result.CentralPath = ReadCentralPath(streams["BasicFileInfo"]);

            return result;
        }

        /// <summary>
        /// The central path, which is a name, a number of characters, and then the
        /// path itself in UTF-16.
        /// </summary>
        private static string ReadCentralPath(byte[] info)
        {
            // Needs at least 14 bytes. The character count is read at byte 10 and the path starts
            // at byte 14. For a count of 3 the stream needs 14 + 6 = 20 bytes, and bytes 14 to 19
            // are decoded as UTF-16. The 2L keeps a huge count from overflowing int.
            int length = info.Length >= 14 ? BitConverter.ToInt32(info, 10) : -1;

            if (length < 0 || 14 + 2L * length > info.Length)
                throw new InvalidDataException("The central path in BasicFileInfo is not readable.");

            return Encoding.Unicode.GetString(info, 14, 2 * length);
        }

        /// <summary>
        /// Assembles the elements, which their decoding has established in full.
        /// </summary>
        private Result Build(List<ElementData> elements, Dictionary<long, History> history, (int Number, DateTime Synced, string Editor) synced, List<(long Episode, string Name)> users)
        {
            // The users arrive sorted by greatest episode, which the binary search in Editor
            // relies on.
            var greatest = users.Select((item) => item.Episode).ToArray();
            // Ids are unique here because Read deduplicates them with seen.
            var byId = elements.ToDictionary((element) => element.Id);
            var subCategories = elements.Where((element) => element.SubCategory != null)
                                        .ToDictionary((element) => element.Id, (element) => element.SubCategory.Value);
            var levels = elements.Where((element) => element.Elevation != null)
                                 .ToDictionary((element) => element.Id, (element) => element.Elevation.Value);

            // Finds the first user whose greatest episode is at least the given one. With greatest
            // [10, 25, 40], episode 25 gives index 1 and episode 30 gives ~(−3) = 2. Episode 50
            // gives 3, which is past the list, so the editor is empty.
            string Editor(long episode)
            {
                int i = Array.BinarySearch(greatest, episode);

                if (i < 0)
                    i = ~i;

                // BinarySearch may land on any of several equal entries, so this steps back to the
                // first of them.
                while (i > 0 && greatest[i - 1] == episode)
                    i--;

                return i < users.Count ? users[i].Name ?? string.Empty : string.Empty;
            }

            string Unique(long id)
            {
                History entry;

                // An id of -1 means there is no such element, and an id without history also gives
                // an empty string; otherwise the result is the unique id and the version joined by
                // "=".
                return id != -1 && history.TryGetValue(id, out entry) ? entry.UniqueId + "=" + entry.VersionGuid : string.Empty;
            }

            double Elevation(long level)
            {
                double elevation;

                // The throw is caught per element in the location step, so one bad level fails
                // only the rooms on it.
                if (!levels.TryGetValue(level, out elevation))
                    throw new InvalidDataException($"Level {level} has no elevation.");

                return elevation;
            }

            ElementData Element(long id) => byId[id];
            bool IsAssemblyType(long id) => byId.TryGetValue(id, out var element) && element.Class == "AssemblyType";

            var categories = _categories;
            var snapshots = new List<DocumentEditHistoryElementSnapshot>();
            // Collects the problems Decode recorded; any error left here makes Build throw at the
            // end instead of returning.
            var errors = elements.Where((element) => element.Problem != null).Select((element) => element.Problem).ToList();

            // An element whose record names no known category cannot be answered: its
            // category is of this document, and the caller decides what to do about it.
            var missing = elements.Where((element) => element.UnknownCategory).GroupBy((element) => element.CategoryId).ToList();

            if (missing.Count > 0)
                errors.Insert(0, $"Categories missing from the category table: {string.Join(", ", missing.Select((group) => $"{group.Key} ({group.Count()} elements of {string.Join("/", group.Select((element) => element.Class).Distinct())}, e.g. {group.First().Id})"))}.");

            // Elements with an unknown category are never candidates, so they appear only in the
            // error above.
            foreach (var element in elements.Where((element) => element.Candidate && element.Problem == null))
            {
                string category = string.Empty;
                string builtIn = string.Empty;
                DocumentEditHistoryLocationSnapshot location;
                double[] point;
                long typeId, assemblyInstanceId;
                ElementData viewer;
                History current;

                // A non-negative id refers to a category element of this document. The element is
                // skipped unless that category element was decoded with a subcategory of type 1.
                // An id of -1 leaves both names empty.
                if (element.CategoryId >= 0)
                {
                    if (!subCategories.TryGetValue(element.CategoryId, out var sub) || sub.Type != 1)
                        continue;

                    category = sub.Name;
                }
                else if (element.CategoryId < -1)
                {
                    // The negative identifiers below –1 are Revit's categories, which the table names.
                    var known = categories[element.CategoryId];

                    category = known.Name;
                    builtIn = known.BuiltInCategory;
                }

                // The kind starts as UnboundCurve or None, and the bounding box is attached
                // whatever the kind ends up as.
                location = new DocumentEditHistoryLocationSnapshot
                {
                    Kind = element.UnboundCurve ? "UnboundCurve" : "None",
                    BoundingBox = Box(element)
                };

                if (element.CurveStart != null)
                {
                    location.Kind = "Curve";
                    location.CurveStart = Xyz(element.CurveStart);
                    location.CurveEnd = Xyz(element.CurveEnd);
                    location.CurveLength = element.CurveLength;
                    location.IsCurveBound = true;
                }

                point = null;

                // The point comes from the first source present: the room point raised by its
                // level's elevation, then the centre of the group members' boxes, then the family
                // instance origin.
                try
                {
                    if (element.RoomPoint != null)
                    {
                        point = new[] { element.RoomPoint[0], element.RoomPoint[1], element.RoomPoint[2] + Elevation(element.Level) };
                    }
                    else if (element.Members != null)
                    {
                        // A group's point is the centre of the bounding boxes of those of its
                        // members that are in the element table.
                        var boxes = element.Members.Where(byId.ContainsKey).Select(Element).Where((member) => member.Min != null).ToList();

                        if (boxes.Count > 0)
                            point = Enumerable.Range(0, 3).Select((i) => (boxes.Min((box) => box.Min[i]) + boxes.Max((box) => box.Max[i])) / 2).ToArray();
                    }
                    else if (element.InstancePoint != null)
                    {
                        point = element.InstancePoint;
                    }
                }
                catch (InvalidDataException exception)
                {
                    errors.Add($"Element {element.Id} ({element.Class}): {exception.Message}");
                    continue;
                }

                // A point takes precedence over a curve for the kind, but curve fields that are
                // already set stay on the location.
                if (point != null)
                {
                    location.Kind = "Point";
                    location.Point = Xyz(point);
                    location.Rotation = element.Rotation;
                }

                // A placed element's type; for a group, the assembly type among its deletion
                // parents; failing both, the view type of the element's view.
                typeId = element.TypeId;

                // A group takes its type from its deletion parents and ignores TypeId; -1 remains
                // when none is an assembly type.
                if (element.Members != null)
                    typeId = element.DeletionParents.Where(IsAssemblyType).DefaultIfEmpty(-1).First();

                if (typeId == -1 && element.ViewerView != -1)
                    typeId = byId.TryGetValue(element.ViewerView, out viewer) ? viewer.ViewType : -1;

                // The owner id is the containing group only when that group is in the table and is
                // an AssemblyInstance; otherwise it is -1.
                assemblyInstanceId = element.Group != -1 && byId.TryGetValue(element.Group, out ElementData containing) && containing.Class == "AssemblyInstance" ? element.Group : -1;
                // Every wanted element has a history entry, so this lookup always finds one.
                current = history[element.Id];

                snapshots.Add(new DocumentEditHistoryElementSnapshot
                {
                    ElementId = element.Id,
                    UniqueId = current.UniqueId,
                    VersionGuid = current.VersionGuid,
                    GeometryDependencyVersion = Unique(typeId) + "|" + Unique(assemblyInstanceId),
                    CategoryId = element.CategoryId,
                    CategoryName = category,
                    BuiltInCategory = builtIn,
                    LastChangedBy = Editor(current.LastUserChange >= 0 ? current.LastUserChange : current.Created),
                    CreatedBy = Editor(current.Created),
                    Location = location
                });
            }

            if (errors.Count > 0)
            {
                string message = $"The elements could not be read completely ({errors.Count} problems). {string.Join(" ", errors.Take(5))}";

                // MissingCategoryException carries the category ids so the caller can act on them;
                // any other problem becomes InvalidDataException. Either way no snapshots are
                // returned.
                throw missing.Count > 0 ? (Exception) new MissingCategoryException(message, missing.Select((group) => group.Key).ToList())
                                        : new InvalidDataException(message);
            }

            // Version, time and user come from the increment ReadIncrements chose as the latest.
            return new Result { CloudVersion = synced.Number, CreatedUtc = synced.Synced, CreatedBy = synced.Editor, Elements = snapshots };
        }

        private static DocumentEditHistoryBoundingBoxSnapshot Box(ElementData element)
        {
            // Decode sets Min and Max together, so Max is present whenever Min is.
            return element.Min == null ? null : new DocumentEditHistoryBoundingBoxSnapshot { Min = Xyz(element.Min), Max = Xyz(element.Max) };
        }

        /// <summary>
        /// Only the first three components are used.
        /// </summary>
        private static DocumentEditHistoryXyzSnapshot Xyz(double[] v) => new DocumentEditHistoryXyzSnapshot(v[0], v[1], v[2]);

        /// <summary>
        /// Reads the fields of an element from its two records, the header and the body.
        /// </summary>
        private ElementData Decode(RevitFileWalker walker, RevitFileSchema schema, long id, RevitFileCoding.PartitionRecord header, RevitFileCoding.PartitionRecord body)
        {
            string[] ancestry;
            RevitFileSchema.ClassDef classDef;
            RevitFileWalker.Node headNode;
            RevitFileWalker.Node minMax;
            bool isElement, isView;
            RevitFileWalker.Node bodyNode;
            RevitFileWalker.Node elevation, subCategory, viewType;
            RevitFileWalker.Node field;
            RevitFileWalker.Node driver, curve;

            // The class tag of the body selects the ancestry, and ancestry[0] is the element's own
            // class. An unknown tag yields a single name of "?" and the tag in hex, so Class is
            // always set.
            ancestry = schema.Classes.TryGetValue((int) body.ClassTag, out classDef) ? classDef.Ancestry : new[] { $"?{body.ClassTag:X}" };

            var result = new ElementData { Id = id, Class = ancestry[0] };

            try
            {
                // An element without a header gets a null header node, and every header field then
                // reads as missing.
                headNode = header == null ? null : walker.Decode(header.Body, null);
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is NotSupportedException)
            {
                // Only format errors are recorded as a Problem; other exceptions propagate out of
                // Read.
                result.Problem = $"Header of element {id} ({result.Class}) not readable: {exception.Message}";
                return result;
            }

            // The field name is looked up exactly as the schema spells it; a missing field gives
            // -1.
            result.CategoryId = Id(headNode?.Find("m_categroryId"));

            minMax = headNode?.Find("m_minmax");

            // The box is read only when the node has exactly two corners.
            if (minMax != null && minMax.Children.Count == 2)
            {
                result.Min = Vector(minMax.Children[0].Children[0]);
                result.Max = Vector(minMax.Children[1].Children[0]);
            }

            // A candidate needs a header and must not be a Symbol, a NestedFamSymRefElem, or have
            // an owner view, an unplaced owner or a family.
            isElement = !ancestry.Contains("Symbol") && result.Class != "NestedFamSymRefElem" &&
                        headNode != null && Id(headNode.Find("m_ownerViewId")) == -1 && Id(headNode.Find("m_unplacedOwnerId")) == -1 &&
                        Id(headNode.Find("m_familyId")) == -1;

            // An element of a built-in category is a candidate only when the table names it
            // a model category.
            if (isElement && result.Class != "AssemblyInstance" && result.CategoryId < 0)
            {
                // Only ids below -1 that the table lacks are flagged for reporting; -1 simply
                // means no category and is not flagged.
                result.UnknownCategory = result.CategoryId < -1 && !_categories.ContainsKey(result.CategoryId);
                isElement = result.CategoryId < -1 && _categories.TryGetValue(result.CategoryId, out var category) && category.Model;
            }

            // Views are decoded only for their view type, which Build uses as a fallback type for
            // elements shown in them.
            isView = ancestry.Contains("DBView");

            // A level is never a candidate; its body is read only for its elevation,
            // which decides the placement of the rooms it hosts.
            // A category element's body holds the name and type of a subcategory.

            if (!isElement && result.Class != "Level" && result.Class != "CategoryElem" && !isView)
                return result;

            try
            {
                bodyNode = walker.Decode(body.Body, null);
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is NotSupportedException)
            {
                // A body that cannot be read counts as a problem only for candidates; levels,
                // category elements and views that fail are just left without data.
                if (isElement)
                    result.Problem = $"Element {id} ({result.Class}) not readable: {exception.Message}";

                return result;
            }

            if (result.Class == "Level")
            {
                // The elevation is the z of the level surface's origin.
                elevation = bodyNode.Find("m_pSurface")?.Find("m_origin");

                if (elevation != null)
                    result.Elevation = Vector(elevation)[2];
            }

            if (result.Class == "CategoryElem")
            {
                subCategory = bodyNode.Find("m_pCategory");

                if (subCategory != null)
                    result.SubCategory = ((string)Leaf(subCategory.Find("m_name")), Int(subCategory.Find("m_categoryType")));
            }

            if (isView)
            {
                viewType = bodyNode.Find("m_dbViewTypeId");

                if (viewType != null)
                    result.ViewType = Id(viewType);
            }

            if (!isElement)
                return result;

            result.Candidate = true;
            // TypeFields is searched in order, and for each name the whole body is scanned for an
            // ElementId node with that name; the first name that matches wins, and no match gives
            // -1.
            result.TypeId = Id((from name in TypeFields
                                from node in bodyNode.All()
                                where node.Name == name && node.Type == "ElementId"
                                select node).FirstOrDefault(node => node != null));
            result.Group = Id(bodyNode.All().FirstOrDefault(node => node.Name == "m_groupId" && node.Type == "ElementId"));

            field = bodyNode.Find("m_dbViewId");

            if (field != null && field.Type == "ElementId")
                result.ViewerView = Id(field);

            // A curve-driven element's place is decoded from the stored curve and its end
            // parameters.
            driver = bodyNode.Find("m_pCurveDriver");
            // The curve is the child of m_pCrv whose name ends with "*".
            curve = driver?.Find("m_pCrv")?.Children.FirstOrDefault(n => n.Name.EndsWith("*", StringComparison.Ordinal));

            if (curve != null)
            {
                double[] parameters = curve.Find("m_endParams")?.Children.Select((n) => Convert.ToDouble(n.Value)).ToArray();

                // A line point is origin + t·direction, and its length is (t1 − t0)·|direction|.
                // Origin (0,0,0), direction (2,0,0) and parameters 1 and 3 give the start (2,0,0),
                // the end (6,0,0) and a length of 4.
                if (curve.Type == "GLine")
                {
                    double[] origin = Vector(curve.Find("m_origin")), direction = Vector(curve.Find("m_dirVec"));

                    result.CurveStart = new[] { origin[0] + direction[0] * parameters[0], origin[1] + direction[1] * parameters[0], origin[2] + direction[2] * parameters[0] };
                    result.CurveEnd = new[] { origin[0] + direction[0] * parameters[1], origin[1] + direction[1] * parameters[1], origin[2] + direction[2] * parameters[1] };
                    result.CurveLength = (parameters[1] - parameters[0]) * Math.Sqrt(direction[0] * direction[0] + direction[1] * direction[1] + direction[2] * direction[2]);
                }
                else if (curve.Type == "GArc" && parameters[0] == parameters[1])
                {
                    // An arc whose ends coincide is recorded as an unbound curve.
                    result.UnboundCurve = true;
                }
                else if (curve.Type == "GArc")
                {
                    // An arc point is centre + r·(cos t·x + sin t·y), and its length is r·(t1 −
                    // t0). A radius of 2 over the parameters 0 to π/2 gives a length of π.
                    double[] centre = Vector(curve.Find("m_center")), xVec = Vector(curve.Find("m_xVec")), yVec = Vector(curve.Find("m_yVec"));
                    double radius = Convert.ToDouble(Leaf(curve.Find("m_radius")));
                    Func<double, double[]> point = (t) => Enumerable.Range(0, 3).Select((i) => centre[i] + radius * (Math.Cos(t) * xVec[i] + Math.Sin(t) * yVec[i])).ToArray();

                    result.CurveStart = point(parameters[0]);
                    result.CurveEnd = point(parameters[1]);
                    result.CurveLength = radius * (parameters[1] - parameters[0]);
                }
                else if (curve.Type == "GHermiteSpline" && Int(curve.Find("m_Periodic")) == 0)
                {
                    // Each node gives a parameter, a point and a tangent; periodic splines fall
                    // through to the unsupported branch.
                    var nodes = curve.Find("m_NodeArray").Children.Select((n) => new HermiteNode(Convert.ToDouble(Leaf(n.Find("m_iParametr"))), Vector(n.Find("m_iPoint")), Vector(n.Find("m_iTangent")))).ToList();

                    result.CurveStart = Hermite(nodes, parameters[0], false);
                    result.CurveEnd = Hermite(nodes, parameters[1], false);
                    result.CurveLength = HermiteLength(nodes, parameters[0], parameters[1]);
                }
                else
                {
                    // The Problem makes Build throw for the whole file.
                    result.Problem = $"Element {id} ({result.Class}): curve type {curve.Type} is not supported.";
                    return result;
                }
            }
            else if (result.Class == "RoomElem")
            {
                // A room's point is relative to its level; the level's elevation is added when
                // the snapshot is built.
                var point = bodyNode.Find("m_point");

                // A missing location flag reads as 0, so a point is taken. A two-component point
                // gets z = 0, and a missing level id becomes -1, which Build's Elevation then
                // reports.
                if (point != null && Int(bodyNode.Find("m_bIsLocationless")) == 0)
                {
                    double[] xyz = point.Children.Select((n) => Convert.ToDouble(n.Value)).ToArray();

                    result.RoomPoint = new[] { xyz[0], xyz[1], xyz.Length > 2 ? xyz[2] : 0 };
                    result.Level = Id(bodyNode.Find("m_assocLevelId"));
                }
            }
            else if (result.Class == "AssemblyInstance")
            {
                // A group has no point of its own; its members give it one.
                result.Members = bodyNode.Find("m_pElemIdsPairSet")?.All().Where(n => n.Name == "m_elementId").Select(Id).ToList() ?? new List<long>();

                // The header's deletion list names the elements the group is deleted with.
                result.DeletionParents = headNode.Find("m_deletion")?.Children.Select(Id).ToList() ?? new List<long>();
            }
            else if (result.Class == "FamilyInstance")
            {
                // A family instance's origin and its 3×3 rotation.
                var instance = bodyNode.Find("m_pInstanceInfo");

                if (instance != null)
                {
                    var origin = instance.Find("m_or");

                    if (origin != null)
                    {
                        result.InstancePoint = Vector(origin);
                        // The rotation is set only together with the origin.
                        result.Rotation = DocumentEditHistoryLocationSnapshot.InstanceRotation(Matrix(instance.Find("m_3x3")));
                    }
                }
            }

            return result;
        }

        private static double[] Hermite(List<HermiteNode> nodes, double t, bool derivative)
        {
            double h00, h10, h01, h11;

            int i = 0;

            // Finds the segment containing t. The search stops at the last segment, so a t past
            // the final node extrapolates on that segment and a t before the first node uses the
            // first.
            while (i < nodes.Count - 2 && t > nodes[i + 1].Parameter)
                i++;

            HermiteNode a = nodes[i], b = nodes[i + 1];
            double h = b.Parameter - a.Parameter;
            // s runs from 0 to 1 across the segment; tangents are scaled by h below because they
            // are stored per unit of parameter.
            double s = (t - a.Parameter) / h;

            if (!derivative)
            {
                // At s = 0.5 the weights are 0.5, 0.125, 0.5 and −0.125.
                h00 = 2 * s * s * s - 3 * s * s + 1;
                h10 = s * s * s - 2 * s * s + s;
                h01 = -2 * s * s * s + 3 * s * s;
                h11 = s * s * s - s * s;
            }
            else
            {
                // The derivative with respect to t is the derivative with respect to s divided by
                // h.
                h00 = (6 * s * s - 6 * s) / h;
                h10 = (3 * s * s - 4 * s + 1) / h;
                h01 = (-6 * s * s + 6 * s) / h;
                h11 = (3 * s * s - 2 * s) / h;
            }

            return Enumerable.Range(0, 3).Select((k) => h00 * a.Point[k] + h10 * h * a.Tangent[k] + h01 * b.Point[k] + h11 * h * b.Tangent[k]).ToArray();
        }

        /// <summary>
        /// The length of a spline between two parameters, by Gauss–Legendre quadrature
        /// over each segment.
        /// </summary>
        private static double HermiteLength(List<HermiteNode> nodes, double start, double end)
        {
            double total = 0;

            for (int i = 0; i < nodes.Count - 1; i++)
            {
                // Each segment is clipped to [start, end]. Nodes at 0, 1 and 2 with the range 0.5
                // to 2 give [0.5, 1] and [1, 2].
                double a = Math.Max(nodes[i].Parameter, start), b = Math.Min(nodes[i + 1].Parameter, end);

                if (b <= a)
                    continue;

                for (int k = 0; k < GaussPoints.Length; k++)
                {
                    // Maps each Gauss point x in [−1, 1] to the midpoint + half-width·x; the speed
                    // there is weighted and scaled by the half-width.
                    double[] derivative = Hermite(nodes, (a + b) / 2 + (b - a) / 2 * GaussPoints[k], true);
                    total += GaussWeights[k] * (b - a) / 2 * Math.Sqrt(derivative[0] * derivative[0] + derivative[1] * derivative[1] + derivative[2] * derivative[2]);
                }
            }

            return total;
        }

        /// <summary>
        /// Twenty-point Gauss–Legendre, on the interval.
        /// </summary>
        private static readonly double[] GaussPoints =
        {
            -0.9931285991850949, -0.9639719272779138, -0.912234428251326, -0.8391169718222188, -0.7463319064601508,
            -0.6360536807265150, -0.5108670019508271, -0.3737060887154195, -0.2277858511416451, -0.0765265211334973,
             0.0765265211334973,  0.2277858511416451,  0.3737060887154195,  0.5108670019508271,  0.6360536807265150,
             0.7463319064601508,  0.8391169718222188,  0.912234428251326,  0.9639719272779138,  0.9931285991850949
        };

        private static readonly double[] GaussWeights =
        {
            0.0176140071391521, 0.0406014298003869, 0.0626720483341091, 0.0832767415767048, 0.1019301198172404,
            0.1181945319615184, 0.1316886384491766, 0.1420961093183820, 0.1491729864726037, 0.1527533871307258,
            0.1527533871307258, 0.1491729864726037, 0.1420961093183820, 0.1316886384491766, 0.1181945319615184,
            0.1019301198172404, 0.0832767415767048, 0.0626720483341091, 0.0406014298003869, 0.0176140071391521
        };

        /// <summary>
        /// A three-by-three matrix from a node of three rows.
        /// </summary>
        private static double[,] Matrix(RevitFileWalker.Node rows)
        {
            // Row r is the vector of the first child of the r-th row node; at least three rows of
            // three components are needed.
            var v = rows.Children.Select((n) => Vector(n.Children[0])).ToArray();
            double[,] matrix = new double[3, 3];

            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                {
                    matrix[r, c] = v[r][c];
                }
            }

            return matrix;
        }

        /// <summary>
        /// The history of each element: the episodes of the file, which follow the
        /// history's header, and from the element table each element's creation, last
        /// user change, unique identifier and version.
        /// </summary>
        private static Dictionary<long, History> ReadHistories(RevitFileSchema schema, Dictionary<string, byte[]> streams)
        {
            // The episode table follows the part that the walker decodes, so the walker's end
            // position is where reading starts.
            byte[] decoded = RevitFileCoding.DecodeGlobal(streams["Global/History"]);
            int position;
            int count;
            var episodes = new string[0];
            byte[] buffer;

            string Episode(long point)
            {
                // A point outside the table, such as -1 for a missing date, gives Guid.Empty
                // instead of throwing.
                return point < 0 || point >= count ? Guid.Empty.ToString("D") : episodes[point];
            }

            var walker = new RevitFileWalker(schema, null, 4);
            walker.Decode(decoded, null);
            position = walker.Position;

            // Skips zero words of padding up to the count.
            while (BitConverter.ToUInt32(decoded, position) == 0)
                position += 4;

            count = (int) BitConverter.ToUInt32(decoded, position);
            position += 4;
            episodes = new string[count];
            buffer = new byte[16];

            // The episodes follow at 17 bytes apiece, numbered from the last to the first.
            for (int i = 0; i < count; i++)
            {
                Buffer.BlockCopy(decoded, position, buffer, 0, 16);
                episodes[count - 1 - i] = new Guid(buffer).ToString("D");
                position += 17;
            }

            Dictionary<long, History> result = new Dictionary<long, History>();

            foreach (var node in new RevitFileWalker(schema, null, 4).Decode(RevitFileCoding.DecodeGlobal(streams["Global/ElemTable"]), "m_elemArr").Find("m_elemArr").Children)
            {
                // The dates in m_history are episode indices into the table above.
                RevitFileWalker.Node history = node.Find("m_history");
                long created = Id(history.Find("m_creationDate"));

                // The first child is the element id; a later duplicate overwrites an earlier one.
                result[Id(node.Children[0])] = new History
                {
                    Created = created,
                    LastUserChange = Id(history.Find("m_lastUserModificationDate")),
                    // The unique identifier is the episode of creation and the element's original identifier.
                    UniqueId = string.Format("{0}-{1:x8}", Episode(created), Convert.ToInt64(Leaf(history.Find("m_originalElementId")))),
                    VersionGuid = Episode(Id(history.Find("m_lastModificationDate")))
                };
            }

            return result;
        }

        /// <summary>
        /// The users of the file's increments, in order of their greatest episode, and
        /// the version, time and user of the latest increment.
        /// </summary>
        private static (int, DateTime, string) ReadIncrements(RevitFileSchema schema, Dictionary<string, byte[]> streams, out List<(long, string)> users)
        {
            var increments = new RevitFileWalker(schema, null, 4).Decode(RevitFileCoding.DecodeGlobal(streams["Global/DocumentIncrementTable"]), null)
                                                                 .Find("m_increments").Children
                                                                 .Select((c) =>
                                                                 {
                                                                     RevitFileWalker.Node synced = c.Find("m_atimeStamp");

                                                                     // The timestamp joins two 32-bit halves; the uint
                                                                     // cast keeps a negative low half from sign-extending
                                                                     // over the high half, so an lsb of −1 contributes
                                                                     // only 0xFFFFFFFF.
                                                                     return (Greatest: Id(c.Find("m_greatest")),
                                                                             Name: (string) Leaf(c.Find("m_userName")),
                                                                             Major: Int(c.Find("m_majorVersion")),
                                                                             Overwrite: Int(c.Find("m_overwrite")),
                                                                             Synced: ((long) Convert.ToInt32(synced.Find("m_msb").Value) << 32) | (uint) Convert.ToInt32(synced.Find("m_lsb").Value));
                                                                 })
                                                                 .ToList();

            // Sorted ascending by greatest episode, which Editor's binary search requires.
            users = increments.OrderBy((item) => item.Greatest).Select((item) => (item.Greatest, item.Name)).ToList();

            // An increment that overwrote the central history is passed over, unless there
            // is no other.
            var latest = increments.OrderByDescending((item) => item.Major)
                                   .Where((item) => item.Overwrite == 0)
                                   .DefaultIfEmpty(increments.OrderByDescending((item) => item.Major).FirstOrDefault())
                                   .First();

            if (latest.Name == null)
                throw new InvalidDataException("The file has no increment.");

            // The timestamp is read as seconds after the Unix epoch, in UTC.
            return (latest.Major, new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(latest.Synced), latest.Name);
        }

        /// <summary>
        /// The value of a node, or of its first descendant leaf.
        /// </summary>
        private static object Leaf(RevitFileWalker.Node node)
        {
            // Follows first children down to a leaf.
            return node.Children.Count == 0 ? node.Value : Leaf(node.Children[0]);
        }

        private static long Id(RevitFileWalker.Node node)
        {
            // -1 is the "none" value used for every id in this reader.
            return node == null ? -1 : Convert.ToInt64(Leaf(node));
        }

        private static int Int(RevitFileWalker.Node node)
        {
            // A missing node reads as 0.
            return node == null ? 0 : Convert.ToInt32(Leaf(node));
        }

        private static double[] Vector(RevitFileWalker.Node node)
        {
            // Reads the direct children only, so the node must hold its components as leaves.
            return node.Children.Select((child) => Convert.ToDouble(child.Value)).ToArray();
        }

        private static string Hash(byte[] data)
        {
            // The hash is the cache key for both the schema and the partitions.
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(data));
        }

        /// <summary>
        /// The fields that hold an element's type, in the order they are looked for.
        /// </summary>
        private static readonly string[] TypeFields =
        {
            "m_masterSymbolId", "m_idType", "m_WallAttributesId", "m_typeId", "m_symbolId",
            "m_attrId", "m_dbViewTypeId", "m_styleSymbolId"
        };

        /// <summary>
        /// Thrown when elements name categories that the category table does not have.
        /// </summary>
        internal sealed class MissingCategoryException : Exception
        {
            /// <summary>
            /// The ids are the negative category ids found in elements but absent from the category
            /// table.
            /// </summary>
            internal MissingCategoryException(string message, IReadOnlyList<long> categoryIds) : base(message)
            {
                CategoryIds = categoryIds;
            }

            internal IReadOnlyList<long> CategoryIds { get; }
        }

        /// <summary>
        /// Scanned is the number of wanted elements and Decoded is the number decoded on this call.
        /// </summary>
        internal sealed class Result
        {
            internal int CloudVersion { get; set; }

            internal DateTime CreatedUtc { get; set; }

            internal string CreatedBy { get; set; }

            internal string CentralPath { get; set; }

            internal int Scanned { get; set; }

            internal int Decoded { get; set; }

            internal List<DocumentEditHistoryElementSnapshot> Elements { get; set; }
        }

        /// <summary>A hermite node: a point on a spline's curve, and the tangent there.</summary>
        private sealed class HermiteNode
        {
            /// <summary>
            /// Parameter is the node's position along the spline.
            /// </summary>
            internal HermiteNode(double parameter, double[] point, double[] tangent)
            {
                Parameter = parameter;
                Point = point;
                Tangent = tangent;
            }

            internal double Parameter { get; }
            internal double[] Point { get; }
            internal double[] Tangent { get; }
        }

        private sealed class History
        {
            /// <summary>
            /// Both values are episode indices: Created feeds the unique id and CreatedBy, and
            /// LastUserChange feeds LastChangedBy.
            /// </summary>
            internal long Created, LastUserChange;
            internal string UniqueId, VersionGuid;
        }

        /// <summary>
        /// The fields read from an element's records.
        /// </summary>
        private sealed class ElementData
        {
            /// <summary>
            /// -1 means "none" for every id; a non-null Problem marks an element that could not be
            /// read.
            /// </summary>
            internal long Id = -1, CategoryId = -1, TypeId = -1, Group = -1, ViewerView = -1, ViewType = -1, Level = -1;
            internal string Class, Problem;
            internal bool Candidate, UnknownCategory, UnboundCurve;
            internal double[] Min, Max;
            internal double[] CurveStart, CurveEnd, RoomPoint, InstancePoint;
            internal double CurveLength;
            internal double? Rotation, Elevation;
            internal (string Name, int Type)? SubCategory;
            internal List<long> Members, DeletionParents;
        }

        private sealed class StreamCache
        {
            /// <summary>
            /// Persists across reads for as long as the cache stays in _streams.
            /// </summary>
            internal Dictionary<long, ElementData> Elements { get; } = new Dictionary<long, ElementData>();
            private Dictionary<long, RevitFileCoding.PartitionRecord> _headers, _bodies;

            internal StreamCache(RevitFileCoding.Partition partition)
            {
                // Owners lists the body owners in record order, including repeats; Read
                // deduplicates them.
                Owners = partition.Bodies.Select((record) => Owner(partition, record)).ToArray();
            }

            internal long[] Owners { get; }

            private static long Owner(RevitFileCoding.Partition partition, RevitFileCoding.PartitionRecord record)
            {
                // With a four-byte width the owner is narrowed to int, so its sign carries into
                // the long.
                return partition.IdWidth == 4 ? (int) record.Owner : (long) record.Owner;
            }

            internal void Index(RevitFileCoding.Partition partition)
            {
                // Indexing happens only once until Release.
                if (_bodies != null)
                    return;

                _headers = new Dictionary<long, RevitFileCoding.PartitionRecord>();

                foreach (RevitFileCoding.PartitionRecord record in partition.Headers)
                {
                    // For a repeated owner the last header wins, whereas the loop below keeps the
                    // first body.
                    _headers[Owner(partition, record)] = record;
                }

                _bodies = new Dictionary<long, RevitFileCoding.PartitionRecord>();

                foreach (RevitFileCoding.PartitionRecord record in partition.Bodies)
                {
                    if (!_bodies.ContainsKey(Owner(partition, record)))
                        _bodies[Owner(partition, record)] = record;
                }
            }

            internal RevitFileCoding.PartitionRecord Header(long id)
            {
                return _headers.TryGetValue(id, out var record) ? record : null;
            }

            internal RevitFileCoding.PartitionRecord Body(long id)
            {
                // Ids come from Owners, which was built from the bodies, so a body is always
                // found.
                return _bodies[id];
            }

            internal void Release()
            {
                // Call only after the group's elements are stored; Header and Body need Index
                // again after this.
                _headers = _bodies = null;
            }
        }
    }

}
