/*
 * Groups one set of permission updates: workset and element information keyed by int and long ids,
 * users, editing requests, the latest version for active-element snapshots, and an ETag.
 */
using Autodesk.C4R.Model.Client.DataContracts;
using System.Collections.Generic;

namespace DataStorageClient.ModelPermission.DataContracts
{
    public class ExtPermissionUpdates
    {
        public IDictionary<int, CombinedWorksetInfo> WorksetInformation { get; set; }
        public IDictionary<long, CombinedElementInfo> ElementInformation { get; set; }
        public IEnumerable<User> Users { get; set; }
        public IEnumerable<EditingRequest> EditingRequests { get; set; }
        public int LatestVersionForAeSnapshots { get; set; }
        public string ETag { get; set; }

    }
}
