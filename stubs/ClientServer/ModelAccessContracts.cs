// Stand-in for the model access data contracts of the cloud model service: data access tokens,
// the storage configuration and the short-lived credentials for writing to storage.
using System;
using System.Collections.Generic;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess
{
    public class ModelDataAccessToken
    {
        public ModelDataAccessToken(GUIDValue accessGuid, EpisodeGuid modelCreationEpisode)
        {
            AccessGuid = accessGuid;
            ModelCreationEpisode = modelCreationEpisode;
        }

        /// <summary>
        /// The token the service hands back when the caller is already up to date.
        /// </summary>
        public static ModelDataAccessToken ModelDataAccessNoUpdateToken { get; } = new ModelDataAccessToken(GUIDValue.Invalid, EpisodeGuid.Invalid);

        public GUIDValue AccessGuid { get; private set; }
        public EpisodeGuid ModelCreationEpisode { get; private set; }

        public override string ToString() => AccessGuid.ToString();
    }

    public class RevitServerStorageConfiguration
    {
        public RevitServerStorageConfiguration(Dictionary<string, string> attributes, string providerName)
        {
            Attributes = attributes ?? new Dictionary<string, string>();
            ProviderName = providerName;
        }

        public IDictionary<string, string> Attributes { get; private set; }
        public string ProviderName { get; private set; }
    }

    public class DataWritingCredentials
    {
        public DataWritingCredentials(string path, string accessKey, string secretAccessKey, string sessionToken, DateTime expiration)
        {
            Path = path;
            AccessKey = accessKey;
            SecretAccessKey = secretAccessKey;
            SessionToken = sessionToken;
            Expiration = expiration;
        }

        /// <summary>
        /// Storage key pattern; {0} is filled with the object name.
        /// </summary>
        public string Path { get; private set; }
        public string AccessKey { get; private set; }
        public string SecretAccessKey { get; private set; }
        public string SessionToken { get; private set; }
        public DateTime Expiration { get; private set; }
    }
}
