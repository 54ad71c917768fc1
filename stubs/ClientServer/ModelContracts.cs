// Stand-in for the model data contracts of the cloud model service: identities, locations,
// versions and data resources. Identities, versions and resources compare by value, as the
// client keys dictionaries with them and compares them with ==.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Model
{
    public class GUIDValue : IEquatable<GUIDValue>
    {
        public GUIDValue(Guid guid)
        {
            GUID = guid;
        }

        public static GUIDValue Invalid { get; } = new GUIDValue(Guid.Empty);

        public Guid GUID { get; private set; }

        public bool Equals(GUIDValue other) => !(other is null) && GUID == other.GUID;
        public override bool Equals(object obj) => Equals(obj as GUIDValue);
        public override int GetHashCode() => GUID.GetHashCode();
        public override string ToString() => GUID.ToString();
        public static bool operator ==(GUIDValue a, GUIDValue b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(GUIDValue a, GUIDValue b) => !(a == b);
    }

    public class EpisodeGuid : IEquatable<EpisodeGuid>
    {
        public EpisodeGuid(GUIDValue guidValue)
        {
            GUIDValue = guidValue;
        }

        public static EpisodeGuid Invalid { get; } = new EpisodeGuid(GUIDValue.Invalid);

        public GUIDValue GUIDValue { get; private set; }

        public bool Equals(EpisodeGuid other) => !(other is null) && GUIDValue == other.GUIDValue;
        public override bool Equals(object obj) => Equals(obj as EpisodeGuid);
        public override int GetHashCode() => GUIDValue.GetHashCode();
        public override string ToString() => GUIDValue.ToString();
        public static bool operator ==(EpisodeGuid a, EpisodeGuid b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(EpisodeGuid a, EpisodeGuid b) => !(a == b);
    }

    public class ModelIdentity : IEquatable<ModelIdentity>
    {
        public ModelIdentity(GUIDValue identityGuid)
        {
            IdentityGUID = identityGuid;
        }

        public static ModelIdentity InvalidModelIdentity { get; } = new ModelIdentity(GUIDValue.Invalid);

        public static ModelIdentity IdentityForModelsPre2013 { get; } = new ModelIdentity(new GUIDValue(new Guid("00000000-0000-0000-0000-000000002013")));

        public GUIDValue IdentityGUID { get; private set; }

        public bool isValid() => IdentityGUID != GUIDValue.Invalid;

        public bool Equals(ModelIdentity other) => !(other is null) && IdentityGUID == other.IdentityGUID;
        public override bool Equals(object obj) => Equals(obj as ModelIdentity);
        public override int GetHashCode() => IdentityGUID.GetHashCode();
        public override string ToString() => IdentityGUID.ToString();
        public static bool operator ==(ModelIdentity a, ModelIdentity b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ModelIdentity a, ModelIdentity b) => !(a == b);
    }

    public enum ModelLocationType
    {
        Server,
        Cloud
    }

    public class ModelLocation
    {
        public ModelLocation(string centralServer, string relativePath, ModelLocationType type)
        {
            CentralServer = centralServer;
            RelativePath = relativePath;
            Type = type;
        }

        public string CentralServer { get; private set; }
        public string RelativePath { get; private set; }
        public ModelLocationType Type { get; private set; }
        public string Region { get; set; }

        public override string ToString() => CentralServer + "/" + RelativePath;
    }

    /// <summary>
    /// Minor is the central version of the model; Major is the local part, -1 when unknown.
    /// </summary>
    public class VersionNumber : IEquatable<VersionNumber>
    {
        public VersionNumber()
            : this(-1, -1)
        {
        }

        public VersionNumber(int major, int minor)
        {
            Major = major;
            Minor = minor;
        }

        public int Major { get; private set; }
        public int Minor { get; private set; }

        public bool isValid() => Minor >= 0;

        public bool Equals(VersionNumber other) => !(other is null) && Major == other.Major && Minor == other.Minor;
        public override bool Equals(object obj) => Equals(obj as VersionNumber);
        public override int GetHashCode() => HashCode.Combine(Major, Minor);
        public override string ToString() => Major + "." + Minor;
    }

    public class ModelHistoryCheckInfo : IEquatable<ModelHistoryCheckInfo>
    {
        public ModelHistoryCheckInfo(EpisodeGuid latestEpisodeGuid, GUIDValue clientModelGuid)
        {
            LatestEpisodeGuid = latestEpisodeGuid;
            ClientModelGuid = clientModelGuid;
        }

        public EpisodeGuid LatestEpisodeGuid { get; private set; }
        public GUIDValue ClientModelGuid { get; private set; }

        public bool Equals(ModelHistoryCheckInfo other) => !(other is null) && LatestEpisodeGuid == other.LatestEpisodeGuid && ClientModelGuid == other.ClientModelGuid;
        public override bool Equals(object obj) => Equals(obj as ModelHistoryCheckInfo);
        public override int GetHashCode() => HashCode.Combine(LatestEpisodeGuid, ClientModelGuid);
    }

    public class ModelVersion : IEquatable<ModelVersion>
    {
        public ModelVersion(VersionNumber version, ModelHistoryCheckInfo historyCheckInfo)
        {
            Version = version;
            HistoryCheckInfo = historyCheckInfo;
        }

        public static ModelVersion MaxModelVersion { get; } = new ModelVersion(new VersionNumber(int.MaxValue, int.MaxValue), new ModelHistoryCheckInfo(EpisodeGuid.Invalid, GUIDValue.Invalid));

        public VersionNumber Version { get; private set; }
        public ModelHistoryCheckInfo HistoryCheckInfo { get; private set; }

        public bool Equals(ModelVersion other) => !(other is null) && Equals(Version, other.Version) && Equals(HistoryCheckInfo, other.HistoryCheckInfo);
        public override bool Equals(object obj) => Equals(obj as ModelVersion);
        public override int GetHashCode() => HashCode.Combine(Version, HistoryCheckInfo);
        public override string ToString() => Version + " (" + HistoryCheckInfo?.LatestEpisodeGuid + ")";
    }

    public enum DataFormatVersion
    {
        Invalid,
        UNKNOWN,
        Wt_Release_2013,
        Current
    }

    public class ProductReleaseVersion
    {
    }

    public class PermissionsFormatVersion
    {
    }

    public enum ReadDataOption
    {
        ReadAllModelData,
        ReadModelDataDeltas
    }

    public class ModelDataResourceId : IEquatable<ModelDataResourceId>
    {
        public ModelDataResourceId(int resourceType, int resourceNumber)
        {
            ResourceType = resourceType;
            ResourceNumber = resourceNumber;
        }

        public int ResourceType { get; private set; }
        public int ResourceNumber { get; private set; }

        public bool Equals(ModelDataResourceId other) => !(other is null) && ResourceType == other.ResourceType && ResourceNumber == other.ResourceNumber;
        public override bool Equals(object obj) => Equals(obj as ModelDataResourceId);
        public override int GetHashCode() => HashCode.Combine(ResourceType, ResourceNumber);
        public override string ToString() => ResourceType + ":" + ResourceNumber;
    }

    public class ModelDataResourceInfo : IEquatable<ModelDataResourceInfo>
    {
        public ModelDataResourceInfo(ModelDataResourceId resourceId, int revision)
        {
            ResourceId = resourceId;
            Revision = revision;
        }

        public ModelDataResourceId ResourceId { get; private set; }
        public int Revision { get; private set; }
        public string ResourceFileName { get; set; }
        public int TimelineVersion { get; set; }

        public bool Equals(ModelDataResourceInfo other) => !(other is null) && Equals(ResourceId, other.ResourceId) && Revision == other.Revision;
        public override bool Equals(object obj) => Equals(obj as ModelDataResourceInfo);
        public override int GetHashCode() => HashCode.Combine(ResourceId, Revision);
        public override string ToString() => ResourceId + "@" + Revision + " " + ResourceFileName;
        public static bool operator ==(ModelDataResourceInfo a, ModelDataResourceInfo b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ModelDataResourceInfo a, ModelDataResourceInfo b) => !(a == b);
    }

    public class ModelDataResourceMetadata
    {
        public ModelDataResourceMetadata(ulong resourceSize)
        {
            ResourceSize = resourceSize;
        }

        /// <summary>
        /// Zero marks a resource deleted since the caller's version.
        /// </summary>
        public ulong ResourceSize { get; private set; }
    }

    /// <summary>
    /// A resource written in a save; ResourceObject names the stored object that holds it.
    /// </summary>
    public class ModelDataResource
    {
        public ModelDataResource(ModelDataResourceInfo resourceInfo, ModelDataResourceWriteAction writeAction)
        {
            ResourceInfo = resourceInfo;
            WriteAction = writeAction;
        }

        public ModelDataResourceInfo ResourceInfo { get; private set; }
        public ModelDataResourceWriteAction WriteAction { get; private set; }
        public string ResourceObject { get; set; }

        public override string ToString() => ResourceInfo + " " + WriteAction + " " + ResourceObject;
    }

    public class ModelDataResourceMap : Dictionary<ModelVersion, ICollection<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>>>
    {
        public IEnumerable<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>> convertToModelDataResourceList()
        {
            return Values.SelectMany(resources => resources);
        }
    }

    public enum ModelDataResourceWriteAction
    {
        CREATE,
        UPDATE,
        DELETE,
        DELETED = DELETE
    }
}
