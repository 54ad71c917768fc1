/*
 * Holds the outcome of reading permissions updates: the updates themselves and the latest
 * permissions transaction id.
 */
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;

namespace DataStorageClient.Result
{
    public class ReadAllPermissionsUpdatesResult
    {
        public PermissionsUpdates PermissionsUpdates { get; set; }

        public PermissionsTransactionId LatestTransId { get; set; }

        public ReadAllPermissionsUpdatesResult()
        {
        }
    }
}
