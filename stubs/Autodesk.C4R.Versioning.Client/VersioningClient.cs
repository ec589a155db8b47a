// Stand-in for Revit's Autodesk.C4R.Versioning.Client.dll (host program, not served by any registry):
// the client of a cloud model's version history. A client keeps the versions a caller adds per
// project and model in memory and pages through them as asked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.C4R.Versioning.Client.Entities;

namespace Autodesk.C4R.Versioning.Client.Entities
{
    public enum ModelHistoryOrder { VersionAscending, VersionDescending }

    public class ModelHistoryQueryCriteria
    {
        public ModelHistoryQueryCriteria(ModelHistoryOrder order, int offset, int limit) { Order = order; Offset = offset; Limit = limit; }
        public ModelHistoryOrder Order { get; }
        public int Offset { get; }
        public int Limit { get; }
    }

    public class ModelVersion
    {
        public int Version { get; set; }
        public DateTime Time { get; set; }
        public string User { get; set; }
        public string Comment { get; set; }
    }

    public class ServiceResponse<T>
    {
        public ServiceResponse(T result) { Result = result; }
        public T Result { get; }
    }
}

namespace Autodesk.C4R.Versioning.Client
{
    public interface IVersioningClient
    {
        string Region { get; }
    }

    public class VersioningClient : IVersioningClient
    {
        private readonly Dictionary<(Guid, Guid), List<ModelVersion>> _versions = new Dictionary<(Guid, Guid), List<ModelVersion>>();

        public VersioningClient(string region) { Region = region; }
        public string Region { get; }

        /// <summary>Stand-in only: a version saved to the cloud (what a synchronisation does).</summary>
        public void AddVersion(Guid projectGuid, Guid modelGuid, ModelVersion version)
        {
            lock (_versions)
            {
                if (!_versions.TryGetValue((projectGuid, modelGuid), out var list)) _versions[(projectGuid, modelGuid)] = list = new List<ModelVersion>();
                list.Add(version);
            }
        }

        internal List<ModelVersion> GetVersions(Guid projectGuid, Guid modelGuid)
        {
            lock (_versions)
                return _versions.TryGetValue((projectGuid, modelGuid), out var list) ? list.ToList() : new List<ModelVersion>();
        }
    }

    public static class VersioningClientExtensions
    {
        public static Task<ServiceResponse<IEnumerable<ModelVersion>>> GetModelVersionsAsync(this IVersioningClient client, Guid projectGuid, Guid modelGuid,
            ModelHistoryQueryCriteria criteria, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            IEnumerable<ModelVersion> versions = ((VersioningClient)client).GetVersions(projectGuid, modelGuid);
            versions = criteria.Order == ModelHistoryOrder.VersionDescending ? versions.OrderByDescending(v => v.Version) : versions.OrderBy(v => v.Version);
            return Task.FromResult(new ServiceResponse<IEnumerable<ModelVersion>>(versions.Skip(criteria.Offset).Take(criteria.Limit).ToList()));
        }
    }
}
