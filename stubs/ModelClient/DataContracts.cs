// Stand-in for the data contracts of the cloud model REST client library.
using System;
using System.Collections.Generic;
using Autodesk.Http;

namespace Autodesk.C4R.Model.Client.DataContracts
{
    /// <summary>
    /// A response of the model service: on failure it carries the service's error code and message.
    /// </summary>
    public class ModelRestResponse : RestResponse
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }

    public class GetModelResponse : RestResponse
    {
    }

    public class User
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
    }

    public class ActiveElement
    {
        public long ElementId { get; set; }
        public int WorksetId { get; set; }
        public int ModificationUserId { get; set; }
        public Guid ModifiedAtEpisodeId { get; set; }
        public int ModelVersion { get; set; }
    }

    public class ActiveWorkset
    {
        public int WorksetId { get; set; }
        public bool IsDeleted { get; set; }
        public Guid ModifiedAtEpisodeId { get; set; }
    }

    public class OwnedElement
    {
        public long ElementId { get; set; }
        public int UserId { get; set; }
    }

    public class OwnedWorkset
    {
        public int WorksetId { get; set; }
        public int UserId { get; set; }
    }

    public class CombinedElementInfo
    {
        public ActiveElement ActiveElement { get; set; }
        public OwnedElement OwnedElement { get; set; }
    }

    public class CombinedWorksetInfo
    {
        public ActiveWorkset ActiveWorkset { get; set; }
        public OwnedWorkset OwnedWorkset { get; set; }
    }

    public class EditingRequest
    {
        public long ElementId { get; set; }
        public int RequesterUserId { get; set; }
        public int OwnerUserId { get; set; }
    }

    public class RelinquishUsersRequest : RestRequest
    {
        public Guid ProjectGuid { get; set; }
        public Guid ModelGuid { get; set; }
        public List<int> Users { get; set; }
    }

    public class RelinquishUsersResponse : ModelRestResponse
    {
    }

    public class GetUsersWithPermissionsRequest : RestRequest
    {
        public Guid ProjectGuid { get; set; }
        public Guid ModelGuid { get; set; }
    }

    public class GetUsersWithPermissionsResponse : ModelRestResponse
    {
        public List<User> Users { get; set; } = new List<User>();
    }

    public class GetAllPermissionsRequest : RestRequest
    {
        public Guid ProjectGuid { get; set; }
        public Guid ModelGuid { get; set; }
        public Guid ClientModelGuid { get; set; }
        public int LocalModelVersion { get; set; }
        public int BaseModelVersionForAeSnapshots { get; set; }
        public Guid LatestEpisodeGuid { get; set; }
        public string LocalMachineName { get; set; }
        public bool RetryOnContention { get; set; }

        /// <summary>
        /// The page to read; empty for the first.
        /// </summary>
        public string PageToken { get; set; }
    }

    public class Ownership
    {
        public List<OwnedElement> OwnedElements { get; set; } = new List<OwnedElement>();
        public List<OwnedWorkset> OwnedWorksets { get; set; } = new List<OwnedWorkset>();
    }

    public class GetAllPermissionsResponse : ModelRestResponse
    {
        public Ownership Ownership { get; set; } = new Ownership();
        public List<EditingRequest> EditingRequests { get; set; } = new List<EditingRequest>();
        public List<User> Users { get; set; } = new List<User>();
        public int LatestVersionForAeSnapshots { get; set; }

        /// <summary>
        /// The active-element snapshot files of this page.
        /// </summary>
        public List<DownloadableResourceInfo> AeSnapshots { get; set; } = new List<DownloadableResourceInfo>();

        /// <summary>
        /// The page that follows, or empty on the last page.
        /// </summary>
        public string NextPageToken { get; set; }
    }

    public class ResourceInfo
    {
        public string ResourceFileName { get; set; }
        public Guid LatestEpisodeGuid { get; set; }
    }

    public class DownloadableResourceInfo
    {
        public ResourceInfo ResourceInfo { get; set; }
        public Uri SignedUri { get; set; }
    }

    public class RestoreModelRequest : RestRequest
    {
        public Guid ProjectGuid { get; set; }
        public Guid ModelGuid { get; set; }
        public int ToVersion { get; set; }
    }
}

namespace Autodesk.C4R.Model.Client.DataContracts.ModelData
{
    public class ReadDataRequest : RestRequest
    {
        public int TargetVersion { get; set; }
        public Guid ModelGuid { get; set; }
        public Guid ProjectGuid { get; set; }
    }

    public class DataAccessToken
    {
        public Guid AccessGuid { get; set; }
        public Guid ModelCreationEpisode { get; set; }
    }

    public class DataResource
    {
        public int Type { get; set; }
        public int Number { get; set; }
        public int Revision { get; set; }
        public string FileName { get; set; }
        public ulong Size { get; set; }
    }

    public class VersionedDataResources
    {
        public int TimelineVersion { get; set; }
        public List<DataResource> Resources { get; set; } = new List<DataResource>();
    }

    public class ReadDataResponse : ModelRestResponse
    {
        public DataAccessToken DataAccessToken { get; set; }
        public Dictionary<int, VersionedDataResources> DataResources { get; set; } = new Dictionary<int, VersionedDataResources>();
    }
}
