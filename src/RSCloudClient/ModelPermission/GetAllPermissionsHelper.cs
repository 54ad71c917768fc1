/*
 * Serves a paged permissions request by reusing one request object and moving its PageToken
 * forward after each page. The caller calls HasPagedResult in a loop until it returns false. After
 * each call it can read that page's snapshot infos, and once the loop ends it can read the merged
 * response. The first page's response object becomes the merged result, and the element, workset
 * and editing-request lists of later pages are appended to it.
 */
using Autodesk.C4R.Model.Client;
using Autodesk.C4R.Model.Client.DataContracts;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RSCloudClient.ModelPermission
{
    /// <summary>
    /// Reads the pages of a GetAllPermissions request one by one and merges them into one response.
    /// </summary>
    internal class GetAllPermissionsHelper
    {
        private readonly IModelPermissionClient _client;
        /// <summary>
        /// The caller's request object is changed: its PageToken is overwritten after every page.
        /// </summary>
        private readonly GetAllPermissionsRequest _request;
        /// <summary>
        /// Set after a page with no next token or with a failed status; from then on no further
        /// request is made.
        /// </summary>
        private bool _lastPageRead;

        public GetAllPermissionsHelper(IModelPermissionClient client, GetAllPermissionsRequest request)
        {
            _client = client;
            _request = request;
        }

        /// <summary>
        /// Replaced by each page, not accumulated.
        /// </summary>
        public IEnumerable<DownloadableResourceInfo> CurrentPageAESnapshotInfos { get; private set; }

        /// <summary>
        /// Null until the first page has been read.
        /// </summary>
        public GetAllPermissionsResponse AggregatedPageResponse { get; private set; }

        /// <summary>
        /// Reads the next page; false once the last page has been read.
        /// </summary>
        public async Task<bool> HasPagedResult()
        {
            if (_lastPageRead)
            {
                return false;
            }

            // The call cannot be cancelled, since CancellationToken.None is passed.
            GetAllPermissionsResponse page = await _client.GetAllPermissionsAsync(_request, CancellationToken.None).ConfigureAwait(false);
            CurrentPageAESnapshotInfos = page.AeSnapshots;
            if (AggregatedPageResponse == null)
            {
                AggregatedPageResponse = page;
            }
            else
            {
                // Lists are appended in page order, and repeated entries are kept.
                AggregatedPageResponse.Ownership.OwnedElements.AddRange(page.Ownership.OwnedElements);
                AggregatedPageResponse.Ownership.OwnedWorksets.AddRange(page.Ownership.OwnedWorksets);
                AggregatedPageResponse.EditingRequests.AddRange(page.EditingRequests);
                // Users whose UserId is already in the merged list are skipped, so a user listed
                // on several pages appears once.
                AggregatedPageResponse.Users.AddRange(page.Users.Where(user => !AggregatedPageResponse.Users.Any(known => known.UserId == user.UserId)));
                // These two are overwritten, so they reflect the last page read; for example, a
                // failed second page leaves the failure status in the merged response.
                AggregatedPageResponse.LatestVersionForAeSnapshots = page.LatestVersionForAeSnapshots;
                AggregatedPageResponse.StatusCode = page.StatusCode;
            }

            _request.PageToken = page.NextPageToken;
            // For example, page 1 with next token "abc" and a success status keeps the loop going;
            // page 2 with an empty token still returns true, and the next call returns false. A
            // failed page is also merged before reading stops.
            _lastPageRead = string.IsNullOrEmpty(page.NextPageToken) || !page.IsSuccessStatusCode;
            return true;
        }
    }
}
