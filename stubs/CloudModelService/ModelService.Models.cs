// The cloud model service stand-in's model calls: finding and creating models, saving a model to
// central (begin, upload, commit), and the storage configuration and write credentials that let
// the client put data into storage itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Message;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.RevitServer.Storage;

namespace CloudStandIn
{
    public partial class CloudModelService
    {
        private static readonly TimeSpan CredentialLifetime = TimeSpan.FromHours(1);

        public bool ModelExists(ServiceModelSessionToken sessionToken)
        {
            Authenticate(sessionToken);
            return FindModel(sessionToken.ModelIdentity?.IdentityGUID.GUID ?? Guid.Empty) != null;
        }

        public bool ModelExists(ServiceSessionToken sessionToken, string modelPath)
        {
            Authenticate(sessionToken);
            return FindModel(modelPath) != null;
        }

        public ModelIdentity IdentifyModel(ServiceSessionToken sessionToken, string modelPath, bool usedForAccess)
        {
            Authenticate(sessionToken);
            return (FindModel(modelPath) ?? throw MissingModel(Guid.Empty)).Identity;
        }

        public string LocateModel(ServiceModelSessionToken sessionToken)
        {
            return Model(sessionToken, out _).Path;
        }

        public DataFormatVersion ModelDataFormatVersion(ServiceModelSessionToken sessionToken)
        {
            return Model(sessionToken, out _).DataFormatVersion;
        }

        /// <summary>
        /// Creates the model under the path; it takes the identity the session proposes when that
        /// one is free.
        /// </summary>
        public ModelIdentity CreateModel(ServiceModelSessionToken sessionToken, string modelPath, ProductReleaseVersion productReleaseVersion, DataFormatVersion dataFormatVersion, PermissionsFormatVersion permissionsFormatVersion)
        {
            Authenticate(sessionToken);
            lock (_lock)
            {
                if (FindModel(modelPath) != null)
                {
                    throw Fault<ModelAlreadyExistsFault>("A model already exists at " + modelPath);
                }
                ModelIdentity identity = sessionToken.ModelIdentity != null && sessionToken.ModelIdentity.isValid() && !_models.ContainsKey(sessionToken.ModelIdentity.IdentityGUID.GUID)
                    ? sessionToken.ModelIdentity
                    : new ModelIdentity(new GUIDValue(Guid.NewGuid()));
                var model = new CloudModel(identity, modelPath, sessionToken.ProjectGUID, dataFormatVersion) { Region = sessionToken.ModelLocation?.Region };
                _models.Add(identity.IdentityGUID.GUID, model);
                return identity;
            }
        }

        /// <summary>
        /// Opens a save of the model; the target version, when given, must be the one after the
        /// latest.
        /// </summary>
        public SaveResponseMessage BeginSave(SaveRequestMessage request)
        {
            CloudModel model = Model(request.SessionToken, out CloudUser user);
            lock (_lock)
            {
                CheckNextVersion(model, request.TargetVersion);
                return new SaveResponseMessage { DataAccessToken = OpenWriteSession(model, user) };
            }
        }

        /// <summary>
        /// Takes a file of the save through the service and puts it into storage.
        /// </summary>
        public SynchronousFileUploadResponseMessage SynchronousUpload(SynchronousFileUploadRequestMessage request)
        {
            CloudModel model = Model(request.SessionToken, out CloudUser user);
            WriteSession session = Session(model, request.DataAccessToken, user);
            string key = PutObject(model, request.Stream);
            lock (_lock)
            {
                session.Pending[request.ApplicationId] = new PendingResource(request.ApplicationId, null, ModelDataResourceWriteAction.CREATE, key);
            }
            return new SynchronousFileUploadResponseMessage { FileId = key };
        }

        public CommitSaveResponseMessage CommitSave(CommitSaveRequestMessage request)
        {
            CloudModel model = Model(request.SessionToken, out CloudUser user);
            lock (_lock)
            {
                WriteSession session = Session(model, request.DataAccessToken, user);
                CommitSession(model, session, request.Comment, request.LatestEpisodeGuid, Enumerable.Empty<PendingResource>());
                return new CommitSaveResponseMessage { ModelIdentity = model.Identity };
            }
        }

        public RevitServerStorageConfiguration GetRevitServerStorageConfiguration(ServiceModelSessionToken sessionToken)
        {
            CloudModel model = Model(sessionToken, out _);
            var attributes = new Dictionary<string, string> { { "DataLocation", Bucket } };
            if (!string.IsNullOrEmpty(model.Region))
            {
                attributes.Add("Region", model.Region);
            }
            return new RevitServerStorageConfiguration(attributes, FileSystemStorage.ProviderName);
        }

        /// <summary>
        /// Credentials to put one resource of the open save or write into storage, at the exact
        /// key of their Path; a resource of size 0 is taken as an empty object.
        /// </summary>
        public DataWritingCredentials GetDataWritingCredentials(ServiceModelSessionToken sessionToken, ModelDataAccessToken dataAccessToken, ModelDataResourceId resourceId, string resourceFileName, long resourceSize, ModelDataResourceWriteAction writeAction)
        {
            CloudModel model = Model(sessionToken, out CloudUser user);
            lock (_lock)
            {
                WriteSession session = Session(model, dataAccessToken, user);
                string key = resourceSize == 0 ? PutObject(model, Stream.Null) : model.StoragePrefix + "objects/" + Guid.NewGuid().ToString("N");
                session.Pending[resourceFileName] = new PendingResource(resourceFileName, resourceId, writeAction, key);
                return Credentials(key, key);
            }
        }

        /// <summary>
        /// Credentials to put any object of the model into storage; their Path is the key pattern,
        /// with {0} for the object name.
        /// </summary>
        public DataWritingCredentials GetWriteDataCredentials(ServiceModelSessionToken sessionToken)
        {
            CloudModel model = Model(sessionToken, out _);
            string prefix = model.StoragePrefix + "objects/";
            return Credentials(prefix + "{0}", prefix);
        }

        /// <summary>
        /// Puts the stream into storage as a new object of the model; gives the object's key.
        /// </summary>
        private static string PutObject(CloudModel model, Stream stream)
        {
            string key = model.StoragePrefix + "objects/" + Guid.NewGuid().ToString("N");
            string objectPath = FileSystemStorage.ObjectPath(key);
            Directory.CreateDirectory(Path.GetDirectoryName(objectPath));
            using (FileStream target = File.Create(objectPath))
            {
                stream.CopyTo(target);
            }
            return key;
        }

        private static DataWritingCredentials Credentials(string path, string keyPrefix)
        {
            DateTime expiration = DateTime.UtcNow + CredentialLifetime;
            var issued = StorageSigning.IssueWriteCredentials(keyPrefix, expiration);
            return new DataWritingCredentials(path, issued.AccessKey, issued.SecretAccessKey, issued.SessionToken, expiration);
        }

        private CloudModel FindModel(string modelPath)
        {
            lock (_lock)
            {
                return _models.Values.FirstOrDefault(model => string.Equals(model.Path, modelPath, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Opens a write session for the user; while another user's session holds the model, the
        /// model is busy.
        /// </summary>
        private ModelDataAccessToken OpenWriteSession(CloudModel model, CloudUser user)
        {
            RefuseOtherWriter(model, user);
            model.ActiveWrite = new WriteSession(Guid.NewGuid(), user, model.LatestVersionNumber);
            return new ModelDataAccessToken(new GUIDValue(model.ActiveWrite.AccessGuid), new EpisodeGuid(new GUIDValue(model.CreationEpisode)));
        }

        /// <summary>
        /// The open write session the data access token names.
        /// </summary>
        private WriteSession Session(CloudModel model, ModelDataAccessToken dataAccessToken, CloudUser user)
        {
            WriteSession session = model.ActiveWrite;
            if (session == null || dataAccessToken == null || session.AccessGuid != dataAccessToken.AccessGuid.GUID || session.User != user)
            {
                throw Fault<ModelDataAccessTokenInvalidFault>("The data access token does not open a write of this model.");
            }
            return session;
        }

        /// <summary>
        /// Ends the session with a new version: the latest version's resources, with the session's
        /// files and the given resources put in and deleted resources taken out.
        /// </summary>
        private CloudModelVersion CommitSession(CloudModel model, WriteSession session, string comment, EpisodeGuid episode, IEnumerable<PendingResource> resources)
        {
            int number = model.LatestVersionNumber + 1;
            var contents = new List<StoredResource>(model.LatestVersion?.Resources ?? new List<StoredResource>());
            foreach (PendingResource pending in session.Pending.Values.Concat(resources))
            {
                StoredResource existing = contents.FirstOrDefault(resource => pending.ResourceId != null
                    ? resource.Info.ResourceId.Equals(pending.ResourceId)
                    : string.Equals(resource.Info.ResourceFileName, pending.FileName, StringComparison.OrdinalIgnoreCase));
                contents.Remove(existing);
                if (pending.Action == ModelDataResourceWriteAction.DELETE)
                {
                    continue;
                }
                string objectPath = FileSystemStorage.ObjectPath(pending.ObjectKey);
                if (!File.Exists(objectPath))
                {
                    throw Fault<ModelFault>("The resource " + pending.FileName + " was not put into storage.");
                }
                ModelDataResourceId id = pending.ResourceId ?? existing?.Info.ResourceId
                    ?? new ModelDataResourceId(0, model.Versions.SelectMany(version => version.Resources).Select(resource => resource.Info.ResourceId.ResourceNumber).Concat(contents.Select(resource => resource.Info.ResourceId.ResourceNumber)).DefaultIfEmpty(0).Max() + 1);
                var info = new ModelDataResourceInfo(id, number) { ResourceFileName = pending.FileName, TimelineVersion = number };
                contents.Add(new StoredResource(info, pending.ObjectKey, (ulong)new FileInfo(objectPath).Length));
            }
            Guid episodeGuid = episode != null && episode != EpisodeGuid.Invalid ? episode.GUIDValue.GUID : Guid.NewGuid();
            var version = new CloudModelVersion(number, episodeGuid, comment, session.User.Name, contents);
            model.Versions.Add(version);
            model.ActiveWrite = null;
            return version;
        }
    }
}
