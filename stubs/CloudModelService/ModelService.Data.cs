// The cloud model service stand-in's data calls: reading a model's resources (by signed storage
// URI or through the service) and writing new versions.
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
        /// <summary>
        /// How long the storage URIs the service signs stay valid.
        /// </summary>
        public TimeSpan SignedUriLifetime { get; set; } = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Lists the resources to read, by the version that wrote them: all resources of the
        /// version read, or those written since the caller's local version plus, with size 0,
        /// those deleted since. A URI is signed for each listed resource. When nothing changed
        /// the caller gets the no-update token; conflicts are possible when changes are read onto
        /// a local version.
        /// </summary>
        public ModelDataResourceMap BeginReadData(ServiceModelSessionToken sessionToken, ModelVersion localModelVersion, ModelVersion requestedToModelVersion, out ModelDataAccessToken dataAccessToken, out bool possibleConflictsExist, ReadDataOption readDataOption)
        {
            CloudModel model = Model(sessionToken, out CloudUser user);
            lock (_lock)
            {
                RefuseOtherWriter(model, user);
                int local = readDataOption == ReadDataOption.ReadModelDataDeltas ? LocalVersion(model, localModelVersion) : 0;
                int target = requestedToModelVersion != null && requestedToModelVersion.Version.isValid()
                    ? Math.Min(requestedToModelVersion.Version.Minor, model.LatestVersionNumber)
                    : model.LatestVersionNumber;
                var map = new ModelDataResourceMap();
                possibleConflictsExist = false;
                dataAccessToken = ModelDataAccessToken.ModelDataAccessNoUpdateToken;
                if (target <= local)
                {
                    return map;
                }

                CloudModelVersion version = model.Versions[target - 1];
                var session = new ReadSession(Guid.NewGuid(), user, version);
                GUIDValue clientModelGuid = localModelVersion?.HistoryCheckInfo?.ClientModelGuid ?? GUIDValue.Invalid;
                foreach (StoredResource resource in version.Resources.Where(resource => resource.Info.Revision > local))
                {
                    session.Signed[resource.Info] = SignedUri(resource);
                    List(map, model.Versions[resource.Info.Revision - 1].ToModelVersion(clientModelGuid), resource.Info, resource.Size);
                }
                if (local > 0)
                {
                    foreach (StoredResource deleted in model.Versions[local - 1].Resources.Where(old => !version.Resources.Any(resource => resource.Info.ResourceId.Equals(old.Info.ResourceId))))
                    {
                        List(map, version.ToModelVersion(clientModelGuid), deleted.Info, 0);
                    }
                }
                possibleConflictsExist = local > 0;
                model.Reads.Add(session.AccessGuid, session);
                dataAccessToken = new ModelDataAccessToken(new GUIDValue(session.AccessGuid), new EpisodeGuid(new GUIDValue(model.CreationEpisode)));
                return map;
            }
        }

        /// <summary>
        /// The resource's bytes, streamed by the service.
        /// </summary>
        public ReadDataResponseMessage ReadData(ReadDataRequestMessage request)
        {
            CloudModel model = Model(request.SessionToken, out CloudUser user);
            StoredResource resource;
            lock (_lock)
            {
                resource = Resource(OpenRead(model, request.DataAccessToken, user), request.ResourceInfoToRead);
            }
            return new ReadDataResponseMessage { Stream = File.OpenRead(FileSystemStorage.ObjectPath(resource.ObjectKey)) };
        }

        /// <summary>
        /// The URI signed for the resource when the read began; when the resource is asked for
        /// again (its URI failed the caller), a newly signed one.
        /// </summary>
        public Uri GetDataURI(ServiceModelSessionToken sessionToken, ModelDataAccessToken dataAccessToken, ModelDataResourceInfo resourceInfo)
        {
            CloudModel model = Model(sessionToken, out CloudUser user);
            lock (_lock)
            {
                ReadSession session = OpenRead(model, dataAccessToken, user);
                StoredResource resource = Resource(session, resourceInfo);
                return session.Signed.Remove(resource.Info, out Uri signed) ? signed : SignedUri(resource);
            }
        }

        public void EndReadData(ServiceModelSessionToken sessionToken, ModelDataAccessToken dataAccessToken, Guid clientModelGuid)
        {
            CloudModel model = Model(sessionToken, out CloudUser user);
            lock (_lock)
            {
                if (dataAccessToken.AccessGuid != ModelDataAccessToken.ModelDataAccessNoUpdateToken.AccessGuid)
                {
                    model.Reads.Remove(OpenRead(model, dataAccessToken, user).AccessGuid);
                }
            }
        }

        public ModelDataAccessToken BeginWriteData(ServiceModelSessionToken sessionToken, ModelVersion localBaseInfo, VersionNumber targetVersion)
        {
            CloudModel model = Model(sessionToken, out CloudUser user);
            lock (_lock)
            {
                CheckNextVersion(model, targetVersion);
                ModelDataAccessToken token = OpenWriteSession(model, user);
                model.Writes.Add(model.ActiveWrite.AccessGuid, model.ActiveWrite);
                return token;
            }
        }

        /// <summary>
        /// Takes a resource of the write through the service: its bytes go into storage, or, for a
        /// delete, the resource is marked to be taken out.
        /// </summary>
        public void WriteData(WriteDataRequestMessage request)
        {
            CloudModel model = Model(request.SessionToken, out CloudUser user);
            WriteSession session;
            lock (_lock)
            {
                session = Session(model, request.DataAccessToken, user);
            }
            string key = request.ResourceWriteAction == ModelDataResourceWriteAction.DELETE ? null : PutObject(model, request.Stream);
            lock (_lock)
            {
                session.Pending[request.ModelDataResourceFileName] = new PendingResource(request.ModelDataResourceFileName, request.ResourceIdToWrite, request.ResourceWriteAction, key);
            }
        }

        /// <summary>
        /// Whether the model took a version since the write began that the write did not commit.
        /// </summary>
        public bool CheckForPreemptiveCommit(ServiceModelSessionToken sessionToken, ModelDataAccessToken dataAccessToken)
        {
            CloudModel model = Model(sessionToken, out _);
            lock (_lock)
            {
                return model.Writes.TryGetValue(dataAccessToken.AccessGuid.GUID, out WriteSession session) && model.LatestVersionNumber > session.BaseVersion;
            }
        }

        /// <summary>
        /// Commits the write with the resources put into storage under the write credentials'
        /// path (ResourceObject names the object).
        /// </summary>
        public CommitWriteDataResponse CommitWrite(CommitWriteDataRequest request)
        {
            return new CommitWriteDataResponse { ModelIdentity = Commit(request.SessionToken, request.DataAccessToken, request.LocalNewModelVersion, request.Comment, request.Resources) };
        }

        public CommitWriteDataResponseMessage CommitWriteData(CommitWriteDataRequestMessage request)
        {
            return new CommitWriteDataResponseMessage { ModelIdentity = Commit(request.SessionToken, request.DataAccessToken, request.LocalNewModelVersion, request.Comment, null) };
        }

        /// <summary>
        /// Ends the write without a version and drops the objects it put into storage through the
        /// service.
        /// </summary>
        public void AbortWriteData(AbortWriteDataRequestMessage request)
        {
            CloudModel model = Model(request.SessionToken, out CloudUser user);
            lock (_lock)
            {
                WriteSession session = Session(model, request.DataAccessToken, user);
                model.ActiveWrite = null;
                model.Writes.Remove(session.AccessGuid);
                foreach (PendingResource pending in session.Pending.Values.Where(pending => pending.ObjectKey != null))
                {
                    File.Delete(FileSystemStorage.ObjectPath(pending.ObjectKey));
                }
            }
        }

        /// <summary>
        /// The stand-in keeps no service log: timings are taken and dropped.
        /// </summary>
        public void TimingLog(double time, string logString)
        {
        }

        /// <summary>
        /// Whether the local version is the model's latest, of the same history when its episode
        /// is known.
        /// </summary>
        public bool IsUpToDate(ServiceModelSessionToken sessionToken, ModelVersion localModelVersion)
        {
            CloudModel model = Model(sessionToken, out _);
            lock (_lock)
            {
                EpisodeGuid episode = localModelVersion.HistoryCheckInfo?.LatestEpisodeGuid;
                return localModelVersion.Version.Minor == model.LatestVersionNumber
                    && (model.LatestVersion == null || episode == null || episode == EpisodeGuid.Invalid || model.LatestVersion.Episode == episode.GUIDValue.GUID);
            }
        }

        private ModelIdentity Commit(ServiceModelSessionToken sessionToken, ModelDataAccessToken dataAccessToken, ModelVersion newVersion, string comment, IList<ModelDataResource> resources)
        {
            CloudModel model = Model(sessionToken, out CloudUser user);
            lock (_lock)
            {
                WriteSession session = Session(model, dataAccessToken, user);
                CheckNextVersion(model, newVersion?.Version);
                string objects = model.StoragePrefix + "objects/";
                var written = (resources ?? new List<ModelDataResource>()).Select(resource => new PendingResource(resource.ResourceInfo.ResourceFileName, resource.ResourceInfo.ResourceId, resource.WriteAction,
                    resource.WriteAction == ModelDataResourceWriteAction.DELETE ? null : objects + resource.ResourceObject)).ToList();
                CommitSession(model, session, comment, newVersion?.HistoryCheckInfo?.LatestEpisodeGuid, written);
                model.Writes.Remove(session.AccessGuid);
                return model.Identity;
            }
        }

        /// <summary>
        /// The caller's local version number; a version the model does not have, or has with
        /// another episode, means the model was rolled back past it.
        /// </summary>
        private static int LocalVersion(CloudModel model, ModelVersion localModelVersion)
        {
            if (localModelVersion == null || !localModelVersion.Version.isValid())
            {
                return 0;
            }
            int number = localModelVersion.Version.Minor;
            EpisodeGuid episode = localModelVersion.HistoryCheckInfo?.LatestEpisodeGuid;
            if (number > model.LatestVersionNumber
                || (number > 0 && episode != null && episode != EpisodeGuid.Invalid && model.Versions[number - 1].Episode != episode.GUIDValue.GUID))
            {
                throw Fault<ModelIncompatibleRollbackFault>("The central model has no version " + number + " of the local history; it was rolled back.");
            }
            return number;
        }

        private static void CheckNextVersion(CloudModel model, VersionNumber version)
        {
            if (version != null && version.isValid() && version.Minor != model.LatestVersionNumber + 1)
            {
                throw Fault<ModelHasNewVersionFault>("The central model is at version " + model.LatestVersionNumber + ".");
            }
        }

        private static void RefuseOtherWriter(CloudModel model, CloudUser user)
        {
            if (model.ActiveWrite != null && model.ActiveWrite.User != user)
            {
                throw Fault<ModelAccessContentionFault>("The central model is busy: " + model.ActiveWrite.User.Name + " is writing to it.");
            }
        }

        private static void List(ModelDataResourceMap map, ModelVersion version, ModelDataResourceInfo info, ulong size)
        {
            if (!map.TryGetValue(version, out ICollection<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>> resources))
            {
                resources = new List<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>>();
                map.Add(version, resources);
            }
            resources.Add(new KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>(info, new ModelDataResourceMetadata(size)));
        }

        private Uri SignedUri(StoredResource resource)
        {
            return StorageSigning.CreateSignedUri(Bucket, resource.ObjectKey, DateTime.UtcNow + SignedUriLifetime);
        }

        /// <summary>
        /// The open read the data access token names.
        /// </summary>
        private static ReadSession OpenRead(CloudModel model, ModelDataAccessToken dataAccessToken, CloudUser user)
        {
            if (dataAccessToken == null || !model.Reads.TryGetValue(dataAccessToken.AccessGuid.GUID, out ReadSession session) || session.User != user)
            {
                throw Fault<ModelDataAccessTokenInvalidFault>("The data access token does not open a read of this model.");
            }
            return session;
        }

        private static StoredResource Resource(ReadSession session, ModelDataResourceInfo info)
        {
            return session.Version.Resources.FirstOrDefault(resource => resource.Info.Equals(info))
                ?? throw Fault<ModelFault>("The version read has no resource " + info + ".");
        }
    }
}
