// The cloud model service stand-in's REST routes of one model: the users holding permissions,
// relinquishing users, the paged permission query with its active-element snapshots and ETag,
// the data at a timeline version, and restoring an earlier version.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Autodesk.C4R.Model.Client.DataContracts;
using Autodesk.C4R.Model.Client.DataContracts.ModelData;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Storage;
using Newtonsoft.Json;

namespace CloudStandIn
{
    public partial class CloudModelService
    {
        /// <summary>
        /// Entries of each list (snapshots, owned elements, owned worksets, editing requests) that
        /// one page of a permission query holds.
        /// </summary>
        private const int RestPageSize = 2;

        private static readonly TimeSpan RestSignedUriLifetime = TimeSpan.FromHours(1);

        /// <summary>
        /// Keeps an active-element snapshot file, taken at the model's latest version, in storage;
        /// the permission queries hand it out by signed URI.
        /// </summary>
        public void AddActiveElementSnapshot(Guid modelGuid, string localFile)
        {
            CloudModel model = FindModel(modelGuid) ?? throw MissingModel(modelGuid);
            string key = model.StoragePrefix + "snapshots/" + Guid.NewGuid().ToString("N");
            string objectPath = FileSystemStorage.ObjectPath(key);
            Directory.CreateDirectory(Path.GetDirectoryName(objectPath));
            File.Copy(localFile, objectPath);
            lock (_lock)
            {
                model.ActiveElementSnapshots.Add(new ActiveElementSnapshotFile(model.LatestVersionNumber,
                    model.LatestVersion?.Episode ?? model.CreationEpisode, Path.GetFileName(localFile), key));
            }
        }

        private GetUsersWithPermissionsResponse RestUsersWithPermissions(CloudModel model)
        {
            lock (_lock)
            {
                var response = new GetUsersWithPermissionsResponse();
                response.Users.AddRange(RestUsers(model.ElementOwners.Values.Concat(model.WorksetOwners.Values)));
                return response;
            }
        }

        /// <summary>
        /// The users give back every element and workset they hold; editing requests to or from
        /// them end.
        /// </summary>
        private RelinquishUsersResponse RestRelinquishUsers(CloudModel model, RelinquishUsersRequest request)
        {
            var users = new HashSet<int>(request?.Users ?? new List<int>());
            lock (_lock)
            {
                model.CurrentPermissions();
                foreach (long elementId in model.ElementOwners.Where(owner => users.Contains(owner.Value)).Select(owner => owner.Key).ToList())
                {
                    model.ElementOwners.Remove(elementId);
                }
                foreach (int worksetId in model.WorksetOwners.Where(owner => users.Contains(owner.Value)).Select(owner => owner.Key).ToList())
                {
                    model.WorksetOwners.Remove(worksetId);
                }
                model.EditingRequests.RemoveAll(entry => users.Contains(entry.OwnerId) || users.Contains(entry.RequesterId));
                model.MovePermissionsOn();
                return new RelinquishUsersResponse();
            }
        }

        /// <summary>
        /// One page of the model's permissions: the snapshots taken after the caller's base version,
        /// the ownership and the editing requests. Every page carries the ETag of the model's
        /// permission state; a caller that sends it back while nothing changed gets 304.
        /// </summary>
        private GetAllPermissionsResponse RestQueryPermissions(CloudModel model, GetAllPermissionsRequest request, string ifNoneMatch)
        {
            List<ActiveElementSnapshotFile> snapshots;
            List<string> snapshotKeys;
            List<OwnedElement> elements;
            List<OwnedWorkset> worksets;
            List<EditingRequest> requests;
            lock (_lock)
            {
                snapshotKeys = model.ActiveElementSnapshots.Select(snapshot => snapshot.ObjectKey).ToList();
                snapshots = model.ActiveElementSnapshots.Where(snapshot => snapshot.Version > request.BaseModelVersionForAeSnapshots).OrderBy(snapshot => snapshot.Version).ToList();
                elements = model.ElementOwners.OrderBy(owner => owner.Key).Select(owner => new OwnedElement { ElementId = owner.Key, UserId = owner.Value }).ToList();
                worksets = model.WorksetOwners.OrderBy(owner => owner.Key).Select(owner => new OwnedWorkset { WorksetId = owner.Key, UserId = owner.Value }).ToList();
                requests = model.EditingRequests.Select(entry => new EditingRequest { ElementId = entry.ElementId, RequesterUserId = entry.RequesterId, OwnerUserId = entry.OwnerId }).ToList();
            }
            string etag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(
                new { snapshotKeys, elements, worksets, requests })))).Substring(0, 32) + "\"";
            var response = new GetAllPermissionsResponse();
            response.Headers["ETag"] = etag;
            if (ifNoneMatch == etag)
            {
                response.StatusCode = HttpStatusCode.NotModified;
                return response;
            }

            int pages = Math.Max(1, (new[] { snapshots.Count, elements.Count, worksets.Count, requests.Count }.Max() + RestPageSize - 1) / RestPageSize);
            int page = 0;
            if (!string.IsNullOrEmpty(request.PageToken) && (!int.TryParse(request.PageToken, out page) || page < 0 || page >= pages))
            {
                throw new RestError(HttpStatusCode.BadRequest, null, "Unknown page token " + request.PageToken);
            }
            DateTime expires = DateTime.UtcNow + RestSignedUriLifetime;
            response.AeSnapshots.AddRange(snapshots.Skip(page * RestPageSize).Take(RestPageSize).Select(snapshot => new DownloadableResourceInfo
            {
                ResourceInfo = new ResourceInfo { ResourceFileName = snapshot.FileName, LatestEpisodeGuid = snapshot.Episode },
                SignedUri = StorageSigning.CreateSignedUri(Bucket, snapshot.ObjectKey, expires)
            }));
            response.Ownership.OwnedElements.AddRange(elements.Skip(page * RestPageSize).Take(RestPageSize));
            response.Ownership.OwnedWorksets.AddRange(worksets.Skip(page * RestPageSize).Take(RestPageSize));
            response.EditingRequests.AddRange(requests.Skip(page * RestPageSize).Take(RestPageSize));
            lock (_lock)
            {
                response.Users.AddRange(RestUsers(response.Ownership.OwnedElements.Select(owned => owned.UserId)
                    .Concat(response.Ownership.OwnedWorksets.Select(owned => owned.UserId))
                    .Concat(response.EditingRequests.SelectMany(entry => new[] { entry.OwnerUserId, entry.RequesterUserId }))));
            }
            response.LatestVersionForAeSnapshots = snapshots.Select(snapshot => snapshot.Version).Append(request.BaseModelVersionForAeSnapshots).Max();
            response.NextPageToken = page + 1 < pages ? (page + 1).ToString() : null;
            return response;
        }

        /// <summary>
        /// The resources of the model at the version, grouped by the timeline version each was
        /// written at, and a token that opens a read of that version for the user.
        /// </summary>
        private ReadDataResponse RestReadData(CloudModel model, CloudUser user, string timelineVersion)
        {
            lock (_lock)
            {
                if (!int.TryParse(timelineVersion, out int number) || number < 1 || number > model.LatestVersionNumber)
                {
                    throw new RestError(HttpStatusCode.BadRequest, null, "The model has no version " + timelineVersion);
                }
                var session = new ReadSession(Guid.NewGuid(), user, model.Versions[number - 1]);
                model.Reads.Add(session.AccessGuid, session);
                var response = new ReadDataResponse
                {
                    DataAccessToken = new DataAccessToken { AccessGuid = session.AccessGuid, ModelCreationEpisode = model.CreationEpisode }
                };
                foreach (var written in model.Versions[number - 1].Resources.GroupBy(resource => resource.Info.TimelineVersion))
                {
                    response.DataResources[written.Key] = new VersionedDataResources
                    {
                        TimelineVersion = written.Key,
                        Resources = written.Select(resource => new DataResource
                        {
                            Type = resource.Info.ResourceId.ResourceType,
                            Number = resource.Info.ResourceId.ResourceNumber,
                            Revision = resource.Info.Revision,
                            FileName = resource.Info.ResourceFileName,
                            Size = resource.Size
                        }).ToList()
                    };
                }
                return response;
            }
        }

        /// <summary>
        /// A new latest version that holds the resources of the earlier version, written anew.
        /// </summary>
        private ModelRestResponse RestRestoreModel(CloudModel model, CloudUser user, RestoreModelRequest request)
        {
            lock (_lock)
            {
                if (model.ActiveWrite != null)
                {
                    throw new RestError(HttpStatusCode.Conflict, "ModelAccessContention", "The central model is busy: " + model.ActiveWrite.User.Name + " is writing to it.");
                }
                if (request.ToVersion < 1 || request.ToVersion >= model.LatestVersionNumber)
                {
                    throw new RestError(HttpStatusCode.BadRequest, null, "Version " + request.ToVersion + " is not an earlier version of the model.");
                }
                int number = model.LatestVersionNumber + 1;
                IEnumerable<StoredResource> resources = model.Versions[request.ToVersion - 1].Resources.Select(resource => new StoredResource(
                    new ModelDataResourceInfo(resource.Info.ResourceId, number) { ResourceFileName = resource.Info.ResourceFileName, TimelineVersion = number },
                    resource.ObjectKey, resource.Size));
                model.Versions.Add(new CloudModelVersion(number, Guid.NewGuid(), "Restored version " + request.ToVersion, user.Name, resources));
                return new ModelRestResponse();
            }
        }

        private IEnumerable<User> RestUsers(IEnumerable<int> userIds)
        {
            return userIds.Distinct().OrderBy(id => id).Select(UserById).Where(user => user != null)
                .Select(user => new User { UserId = user.Id, UserName = user.Name }).ToList();
        }
    }
}
