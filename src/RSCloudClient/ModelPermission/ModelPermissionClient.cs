/*
 * Reads and changes model permission state on a regional cloud service for one project and model.
 * The user lookup, the check-out test and the relinquish call all build on
 * GetFullUsersWithPermissions. GetAllPermissionUpdates pages through a full permission request and
 * downloads each active-element snapshot file the pages point to. It merges those snapshots into
 * maps keyed by id, then folds the maps and the response's ownership data into one
 * ExtPermissionUpdates. Every service client and the logger come from the shared
 * ModelPermissionsClientProvider instance, using the region given at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.C4R.Model.Client;
using Autodesk.C4R.Model.Client.DataContracts;
using Microsoft.Extensions.Logging;
using DataStorageClient;
using DataStorageClient.ModelPermission.DataContracts;
using DataStorageClient.ModelPermission.Serialization;
using DataStorageServices;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using System.Net;
using System.IO;

namespace RSCloudClient.ModelPermission
{
    public class ModelPermissionClient
    {
        /// <summary>
        /// Region key passed to the provider on every call; it is set only in the constructor, so
        /// one instance talks to one region.
        /// </summary>
        private string _region;
        public ModelPermissionClient(string region)
        {
            _region = region;
        }

        /// <summary>
        /// Relinquish users
        /// </summary>
        /// <param name="projectGuid">The project GUID.</param>
        /// <param name="modelGuid">The model GUID.</param>
        /// <param name="usersToRelinquish">The users to relinquish.</param>        
        public async Task RelinquishUsers(Guid projectGuid, Guid modelGuid, IEnumerable<string> usersToRelinquish)
        {
            // Fetches the full user records so names can be mapped to the numeric ids that the
            // relinquish request needs. ToDictionary throws ArgumentException if the server
            // returns two users with the same name.
            IEnumerable<User> allUsers = await GetFullUsersWithPermissions(projectGuid, modelGuid).ConfigureAwait(false);
            Dictionary<string, int> userNameToUserId = allUsers.ToDictionary(x => x.UserName, x => x.UserId);

            // Prepare a list of user IDs for each given user name.
            List<int> userIdsToRelinquish = new List<int>(usersToRelinquish.Count());
            // Names missing from the server's list are skipped rather than failing the call.
            // Matching uses the dictionary's default comparer, which is ordinal and
            // case-sensitive.
            foreach (string userToRelinquish in usersToRelinquish)
            {
                if (!userNameToUserId.TryGetValue(userToRelinquish, out int userIdToRelinquish))
                {
                    // This user was not found in server.
                    continue;
                }

                userIdsToRelinquish.Add(userIdToRelinquish);
            }

            // If no name matched, no request is sent. For example, names {"a","b"} where only "b"
            // exists sends one id, while {"x"} with no match returns here.
            if (!userIdsToRelinquish.Any())
            {
                return;
            }

            IModelPermissionClient client = ModelPermissionsClientProvider.Instance.GetClient(_region);

            RelinquishUsersRequest relinquishUsersRequest = new RelinquishUsersRequest
            {
                ProjectGuid = projectGuid,
                ModelGuid = modelGuid,
                Users = userIdsToRelinquish
            };

            // Sent with CancellationToken.None, so the call cannot be cancelled from here;
            // exceptions from the service propagate to the caller.
            await client.RelinquishUsersAsync(relinquishUsersRequest, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Check if the specified users checks out the project.
        /// </summary>
        /// <param name="projectGuid">The project GUID.</param>
        /// <param name="modelGuid">The model GUID.</param>
        /// <param name="userName">User name to check for.</param>
        public async Task<bool> DoesUserCheckOutModel(Guid projectGuid, Guid modelGuid, string userName)
        {
            // Membership test over the server's user names with the default case-sensitive string
            // comparison; an empty user list yields false.
            var users = await GetUsersWithPermissions(projectGuid, modelGuid).ConfigureAwait(false);
            return users.Contains(userName);
        }

        /// <summary>
        /// Gets all users checks out the project.
        /// </summary>
        /// <param name="projectGuid">The project GUID.</param>
        /// <param name="modelGuid">The model GUID.</param>
        public async Task<IEnumerable<string>> GetUsersWithPermissions(Guid projectGuid, Guid modelGuid)
        {
            IEnumerable<User> users = await GetFullUsersWithPermissions(projectGuid, modelGuid).ConfigureAwait(false);
            // The projection is lazy: the names are produced when the caller enumerates the
            // result, not here.
            return users.Select(x => x.UserName);
        }

        /// <summary>
        /// Gets the full data for all users checks out the project.
        /// </summary>
        /// <param name="projectGuid">The project GUID.</param>
        /// <param name="modelGuid">The model GUID.</param>
        private async Task<IEnumerable<User>> GetFullUsersWithPermissions(Guid projectGuid, Guid modelGuid)
        {
            var provider = ModelPermissionsClientProvider.Instance;

            IModelPermissionClient client = provider.GetClient(_region);
            
            var logger = ModelPermissionsClientProvider.Instance.Logger;
            
            var request = new GetUsersWithPermissionsRequest()
            {
                ProjectGuid = projectGuid,
                ModelGuid = modelGuid
            };

            // On failure only a fixed message is logged, not the exception. The bare throw then
            // rethrows, so the caller still gets the original exception and stack trace.
            try
            {
                GetUsersWithPermissionsResponse response = await client.GetUsersWithPermissionsAsync(request, CancellationToken.None).ConfigureAwait(false);

                return response.Users;
            }
            catch (Exception)
            {
                logger.LogError("ModelPermissionClient:GetFullUsersWithPermissions error");
                throw;
            }
        }

        /// <summary>
        /// Synchronous entry point that blocks on each paged request. Returns null when any
        /// snapshot download or deserialization fails. On HTTP 304 it returns an object holding
        /// only the version and the etag. Otherwise it returns the combined element, workset, user
        /// and editing-request data.
        /// </summary>
        public ExtPermissionUpdates GetAllPermissionUpdates(ServiceModelSessionToken sessionToken,
            int baseVersionForAeSnapshots, int localModelVersion, Guid latestEpisodeGuid, Guid clientModelGuid,
            bool retryOnContention, CentralLockedCallBackWrapper contentionCallback, string etag)
        {
            var cp = ModelPermissionsClientProvider.Instance;
            IModelPermissionClient client = cp.GetClient(_region);

            // ProjectGUID is a string on the token and is parsed here, so a malformed value throws
            // FormatException before any request is made.
            GetAllPermissionsRequest request = new GetAllPermissionsRequest()
            {
                ProjectGuid = Guid.Parse(sessionToken.ProjectGUID),
                ModelGuid = sessionToken.ModelIdentity.IdentityGUID.GUID,
                ClientModelGuid = clientModelGuid,
                LocalModelVersion = localModelVersion,
                BaseModelVersionForAeSnapshots = baseVersionForAeSnapshots,
                LatestEpisodeGuid = latestEpisodeGuid,
                LocalMachineName = sessionToken.ClientMachineName,
                RetryOnContention = retryOnContention
            };

            // The retry algorithm travels in the request's Properties bag under this fixed key. It
            // is built from the session token, an operation name and the caller's contention
            // callback, and is attached only when retrying was asked for.
            if (retryOnContention)
            {
                var modelAccessContentionRetryAlgo = new ModelAccessContentionRetryAlgo(sessionToken, "ReadAllPermissionsUpdates", contentionCallback);
                request.Properties["ModelAccessContentionRetryAlgo"] = modelAccessContentionRetryAlgo;
            }

            // A non-blank etag makes the request conditional; a null or whitespace-only etag sends
            // no If-None-Match header.
            if (!string.IsNullOrWhiteSpace(etag))
            {
                request.Headers.Add("If-None-Match", etag);
            }

            // The four maps live across all pages. A later snapshot entry for the same element or
            // workset id replaces an earlier one, whichever page it came from.
            Dictionary<long, ExtActiveElement> updatedElementsMap = new Dictionary<long, ExtActiveElement>();
            Dictionary<long, ExtActiveElement> deletedElementsMap = new Dictionary<long, ExtActiveElement>();
            Dictionary<int, ExtActiveWorkset> updatedWorksetsMap = new Dictionary<int, ExtActiveWorkset>();
            Dictionary<int, ExtActiveWorkset> deletedWorksetsMap = new Dictionary<int, ExtActiveWorkset>();

            GetAllPermissionsHelper getAllPermissionsHelper = new GetAllPermissionsHelper(client, request);
            // Each loop turn blocks the calling thread on HasPagedResult, and the loop ends when
            // it returns false.
            while (getAllPermissionsHelper.HasPagedResult().GetAwaiter().GetResult())
            {
                var pagedAeInfos = getAllPermissionsHelper.CurrentPageAESnapshotInfos;
                if (pagedAeInfos != null)
                {
                    // Returning null on the first failed page discards everything merged so far,
                    // including data from earlier pages.
                    if (!DownloadLatestAEs(pagedAeInfos, sessionToken, updatedElementsMap, deletedElementsMap, updatedWorksetsMap, deletedWorksetsMap))
                    {
                        return null;
                    }
                }
            }

            // HTTP 304 -> return no changes.
            GetAllPermissionsResponse aggregatedResponse = getAllPermissionsHelper.AggregatedPageResponse;

            // On 304 the caller's own baseline version and etag are echoed back. No element,
            // workset, user or editing-request collections are set.
            if (aggregatedResponse.StatusCode == HttpStatusCode.NotModified)
            {
                return new ExtPermissionUpdates
                {
                    LatestVersionForAeSnapshots = baseVersionForAeSnapshots,
                    ETag = etag,
                };
            }
            // Reached only when the status is not 304; EnsureSuccess checks the status before any
            // data is combined.
            aggregatedResponse.EnsureSuccess();

            // ElementInformation and WorksetInformation start empty so the combine step can add
            // entries by id. EditingRequests and Users are replaced there by the response's lists.
            var permissionUpdates = new ExtPermissionUpdates
            {
                EditingRequests = new List<EditingRequest>(),
                ElementInformation = new Dictionary<long, CombinedElementInfo>(),
                WorksetInformation = new Dictionary<int, CombinedWorksetInfo>(),
                Users = new List<User>()
            };
            CombineAllPermissionUpdateItems(permissionUpdates, aggregatedResponse, updatedElementsMap.Values.AsEnumerable(),
                deletedElementsMap.Values.AsEnumerable(), updatedWorksetsMap.Values.AsEnumerable(), deletedWorksetsMap.Values.AsEnumerable());

            return permissionUpdates;
        }

        /// <summary>
        /// Download the latest AEs file and the concurrent history files, and merge the results into the permission results.
        /// </summary>
        private bool DownloadLatestAEs(IEnumerable<DownloadableResourceInfo> activeElementsSnapshotInfos, ServiceModelSessionToken sessionToken, Dictionary<long, ExtActiveElement> updatedElementsMap, Dictionary<long, ExtActiveElement> deletedElementsMap, Dictionary<int, ExtActiveWorkset> updatedWorksetsMap, Dictionary<int, ExtActiveWorkset> deletedWorksetsMap)
        {
            // Stays true only if every snapshot downloads and deserializes to a non-null object.
            // The first failure sets it to false and stops the loop, so later snapshots are not
            // processed.
            bool success = true;

            // Use to save all of the read temp file names.
            List<string> fileNames = new List<string>();

            try
            {
                ModelServiceClient modelServiceClient = new ModelServiceClient();
                AESnapshotSerializer aeSerializer = new AESnapshotSerializer();

                // Read in the data and merge it into the maps.
                foreach (DownloadableResourceInfo activeElementSnapshotItem in activeElementsSnapshotInfos)
                {
                    // GetTempFileName already creates an empty file on disk, so the name is
                    // recorded at once. The finally block then deletes the file even if the
                    // download fails.
                    string uniqueFileName = Path.GetTempFileName();
                    fileNames.Add(uniqueFileName);

                    // Download data file:
                    try
                    {
                        // Downloads the snapshot into the temp file, using its resource name,
                        // episode GUID and signed URI.
                        modelServiceClient.ReadData(sessionToken, activeElementSnapshotItem.ResourceInfo.ResourceFileName, activeElementSnapshotItem.ResourceInfo.LatestEpisodeGuid, activeElementSnapshotItem.SignedUri, uniqueFileName);
                    }
                    catch (Exception ex)
                    {
                        ModelPermissionsClientProvider.Instance.Logger.LogError(ex, "ModelPermissionClient:Failed to download resource " + activeElementSnapshotItem.ResourceInfo.ResourceFileName + " to " + uniqueFileName);
                        success = false;
                        break;
                    }

                    // Deserialize AEs:
                    AESnapshot aeSnapshot;
                    try
                    {
                        aeSnapshot = aeSerializer.Deserialize(uniqueFileName);
                    }
                    catch (Exception ex)
                    {
                        ModelPermissionsClientProvider.Instance.Logger.LogError(ex, "ModelPermissionClient:Failed to deserialize resource " + activeElementSnapshotItem.ResourceInfo.ResourceFileName);
                        success = false;
                        break;
                    }

                    // A null result counts as a failure, ending the loop with success set to
                    // false.
                    if (aeSnapshot == null)
                    {
                        // we don't expect it to be null, treat this as exception.
                        ModelPermissionsClientProvider.Instance.Logger.LogWarning("ModelPermissionClient:Empty AESnapshot for resource " + activeElementSnapshotItem.ResourceInfo.ResourceFileName);
                        success = false;
                        break;
                    }

                    // The last write for an id wins, across snapshots in the order given. For
                    // example, if snapshots 1 and 2 both list element 42 as updated, the map keeps
                    // the entry from snapshot 2. An id can sit in both the updated map and the
                    // deleted map.
                    foreach (ExtActiveElement element in aeSnapshot.UpdatedElements)
                    {
                        updatedElementsMap[element.ElementId] = element;
                    }
                    foreach (ExtActiveElement element in aeSnapshot.DeletedElements)
                    {
                        deletedElementsMap[element.ElementId] = element;
                    }
                    foreach (ExtActiveWorkset workset in aeSnapshot.UpdatedWorksets)
                    {
                        updatedWorksetsMap[workset.WorksetId] = workset;
                    }
                    foreach (ExtActiveWorkset workset in aeSnapshot.DeletedWorksets)
                    {
                        deletedWorksetsMap[workset.WorksetId] = workset;
                    }
                }

                // The return value is fixed before the finally block runs. If File.Delete throws
                // there, that exception replaces the result.
                return success;
            }
            finally
            {
                // Make sure to clean all temp files after we read in their content.
                foreach (string fileName in fileNames)
                {
                    // Deletes every temp file created so far, including one left by a failed
                    // download or deserialization.
                    if (File.Exists(fileName))
                        File.Delete(fileName);
                }
            }
        }

        /// <summary>
        /// Order matters. Deleted elements are applied after updated ones, so when an id is in
        /// both, the deleted record ends up as ActiveElement. Ownership is applied last and fills
        /// only the owned side of each entry. Example: element 5 updated, element 5 deleted and
        /// element 9 owned gives 5 -&gt; {ActiveElement: deleted record, OwnedElement: null} and 9
        /// -&gt; {ActiveElement: null, OwnedElement: owned record}.
        /// </summary>
        private void CombineAllPermissionUpdateItems(ExtPermissionUpdates permissionsUpdates, GetAllPermissionsResponse getAllPermissionsResponse,
            IEnumerable<ExtActiveElement> updatedElements, IEnumerable<ExtActiveElement> deletedElements, IEnumerable<ExtActiveWorkset> updatedWorksets, IEnumerable<ExtActiveWorkset> deletedWorksets)
        {
            // Updated elements.
            UpdateCombinedActiveElementInfo(permissionsUpdates, updatedElements);
            // Deleted elements.
            UpdateCombinedActiveElementInfo(permissionsUpdates, deletedElements);

            // Updated worksets.
            UpdateCombinedActiveWorksetInfo(permissionsUpdates, updatedWorksets);
            // Deleted worksets.
            UpdateCombinedActiveWorksetInfo(permissionsUpdates, deletedWorksets);

            // Owned elements.
            UpdateOwnedElements(permissionsUpdates, getAllPermissionsResponse.Ownership.OwnedElements);
            // Owned worksets.
            UpdateOwnedWorksets(permissionsUpdates, getAllPermissionsResponse.Ownership.OwnedWorksets);

            // The response's lists replace the empty ones the caller created.
            permissionsUpdates.EditingRequests = getAllPermissionsResponse.EditingRequests;
            permissionsUpdates.Users = getAllPermissionsResponse.Users;
            permissionsUpdates.LatestVersionForAeSnapshots = getAllPermissionsResponse.LatestVersionForAeSnapshots;
            // ETag falls back to an empty string when the response has no ETag header, so a full
            // response never carries the request's etag back.
            permissionsUpdates.ETag = "";
            if (getAllPermissionsResponse.Headers.TryGetValue("ETag", out var etag))
            {
                permissionsUpdates.ETag = etag;
            }
        }

        /// <summary>
        /// Adds or updates one entry per element id, setting only ActiveElement. An existing entry
        /// keeps its OwnedElement, and a later element with the same id overwrites the earlier
        /// ActiveElement.
        /// </summary>
        private static void UpdateCombinedActiveElementInfo(ExtPermissionUpdates permissionUpdates, IEnumerable<ExtActiveElement> activeElements)
        {
            foreach (var activeElement in activeElements)
            {
                if (permissionUpdates.ElementInformation.TryGetValue(activeElement.ElementId, out var combinedInfo))
                {
                    combinedInfo.ActiveElement = activeElement;
                }
                else
                {
                    permissionUpdates.ElementInformation.Add(activeElement.ElementId, new CombinedElementInfo
                    {
                        ActiveElement = activeElement,
                        OwnedElement = null
                    });
                }
            }
        }

        /// <summary>
        /// Workset counterpart of UpdateCombinedActiveElementInfo, keyed by WorksetId and setting
        /// only ActiveWorkset.
        /// </summary>
        private static void UpdateCombinedActiveWorksetInfo(ExtPermissionUpdates permissionUpdates, IEnumerable<ExtActiveWorkset> activeWorksets)
        {
            foreach (var activeWorkset in activeWorksets)
            {
                if (permissionUpdates.WorksetInformation.TryGetValue(activeWorkset.WorksetId, out var combinedInfo))
                {
                    combinedInfo.ActiveWorkset = activeWorkset;
                }
                else
                {
                    permissionUpdates.WorksetInformation.Add(activeWorkset.WorksetId, new CombinedWorksetInfo
                    {
                        ActiveWorkset = activeWorkset,
                        OwnedWorkset = null
                    });
                }
            }
        }

        /// <summary>
        /// Sets only OwnedElement. An entry already created from active-element data keeps its
        /// ActiveElement, and an id seen only here gets a new entry with ActiveElement set to null.
        /// </summary>
        private void UpdateOwnedElements(ExtPermissionUpdates permissionUpdates, IEnumerable<OwnedElement> ownedElements)
        {
            foreach (var ownedElement in ownedElements)
            {
                if (permissionUpdates.ElementInformation.TryGetValue(ownedElement.ElementId, out var combinedInfo))
                {
                    combinedInfo.OwnedElement = ownedElement;
                }
                else
                {
                    permissionUpdates.ElementInformation.Add(ownedElement.ElementId, new CombinedElementInfo
                    {
                        ActiveElement = null,
                        OwnedElement = ownedElement
                    });
                }
            }
        }

        /// <summary>
        /// Workset counterpart of UpdateOwnedElements, keyed by WorksetId.
        /// </summary>
        private void UpdateOwnedWorksets(ExtPermissionUpdates permissionUpdates, IEnumerable<OwnedWorkset> ownedWorksets)
        {
            foreach (var ownedWorkset in ownedWorksets)
            {
                if (permissionUpdates.WorksetInformation.TryGetValue(ownedWorkset.WorksetId, out var combinedInfo))
                {
                    combinedInfo.OwnedWorkset = ownedWorkset;
                }
                else
                {
                    permissionUpdates.WorksetInformation.Add(ownedWorkset.WorksetId, new CombinedWorksetInfo
                    {
                        ActiveWorkset = null,
                        OwnedWorkset = ownedWorkset
                    });
                }
            }
        }
    }
}
