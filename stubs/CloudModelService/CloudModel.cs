// State of the cloud model service stand-in: one entry per model, with its versions, the
// resources each version holds in storage, the write session holding the model, and its
// element and workset permissions.
using System;
using System.Collections.Generic;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;

namespace CloudStandIn
{
    public class CloudUser
    {
        public CloudUser(int id, string name, string accessToken)
        {
            Id = id;
            Name = name;
            AccessToken = accessToken;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public string AccessToken { get; private set; }
    }

    public partial class CloudModel
    {
        public CloudModel(ModelIdentity identity, string path, string projectGuid, DataFormatVersion dataFormatVersion)
        {
            Identity = identity;
            Path = path;
            ProjectGuid = projectGuid;
            DataFormatVersion = dataFormatVersion;
        }

        public ModelIdentity Identity { get; private set; }
        public Guid CreationEpisode { get; } = Guid.NewGuid();
        public string Region { get; set; }
        public string Path { get; private set; }
        public string ProjectGuid { get; private set; }
        public DataFormatVersion DataFormatVersion { get; private set; }

        /// <summary>
        /// Version n is at index n - 1; a model nobody saved yet has none.
        /// </summary>
        public List<CloudModelVersion> Versions { get; } = new List<CloudModelVersion>();

        public int LatestVersionNumber => Versions.Count;
        public CloudModelVersion LatestVersion => Versions.Count == 0 ? null : Versions[Versions.Count - 1];

        /// <summary>
        /// The save or write that holds the model; other writers meet contention until it ends.
        /// </summary>
        public WriteSession ActiveWrite { get; set; }

        /// <summary>
        /// Object key prefix under which this model's data lies in storage.
        /// </summary>
        public string StoragePrefix => "models/" + Identity.IdentityGUID.GUID.ToString("N") + "/";
    }

    public class CloudModelVersion
    {
        public CloudModelVersion(int number, Guid episode, string comment, string userName, IEnumerable<StoredResource> resources)
        {
            Number = number;
            Episode = episode;
            Comment = comment;
            UserName = userName;
            Resources = new List<StoredResource>(resources);
        }

        public int Number { get; private set; }
        public Guid Episode { get; private set; }
        public string Comment { get; private set; }
        public string UserName { get; private set; }
        public List<StoredResource> Resources { get; private set; }

        public ModelVersion ToModelVersion(GUIDValue clientModelGuid)
        {
            return new ModelVersion(new VersionNumber(-1, Number), new ModelHistoryCheckInfo(new EpisodeGuid(new GUIDValue(Episode)), clientModelGuid));
        }
    }

    /// <summary>
    /// A resource of a version and the storage object that holds its bytes.
    /// </summary>
    public class StoredResource
    {
        public StoredResource(ModelDataResourceInfo info, string objectKey, ulong size)
        {
            Info = info;
            ObjectKey = objectKey;
            Size = size;
        }

        public ModelDataResourceInfo Info { get; private set; }
        public string ObjectKey { get; private set; }
        public ulong Size { get; private set; }
    }

    /// <summary>
    /// A save or write in progress: the files it was given, by resource file name.
    /// </summary>
    public class WriteSession
    {
        public WriteSession(Guid accessGuid, CloudUser user, int baseVersion)
        {
            AccessGuid = accessGuid;
            User = user;
            BaseVersion = baseVersion;
        }

        public Guid AccessGuid { get; private set; }
        public CloudUser User { get; private set; }
        public int BaseVersion { get; private set; }
        public Dictionary<string, PendingResource> Pending { get; } = new Dictionary<string, PendingResource>(StringComparer.OrdinalIgnoreCase);
    }

    public class PendingResource
    {
        public PendingResource(string fileName, ModelDataResourceId resourceId, ModelDataResourceWriteAction action, string objectKey)
        {
            FileName = fileName;
            ResourceId = resourceId;
            Action = action;
            ObjectKey = objectKey;
        }

        public string FileName { get; private set; }
        public ModelDataResourceId ResourceId { get; private set; }
        public ModelDataResourceWriteAction Action { get; private set; }
        public string ObjectKey { get; private set; }
    }
}
