// Permission history of a model in the cloud model service stand-in: the permission state at each
// transaction id the service handed out, so that it can tell a caller what changed since its id.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;

namespace CloudStandIn
{
    public partial class CloudModel
    {
        private readonly Dictionary<long, PermissionSnapshot> _permissionHistory = new Dictionary<long, PermissionSnapshot>();

        /// <summary>
        /// The permission state at the current transaction id, recorded the first time it is asked
        /// for.
        /// </summary>
        public PermissionSnapshot CurrentPermissions()
        {
            if (!_permissionHistory.TryGetValue(PermissionsTransaction, out PermissionSnapshot snapshot))
            {
                snapshot = new PermissionSnapshot(this);
                _permissionHistory.Add(PermissionsTransaction, snapshot);
            }
            return snapshot;
        }

        /// <summary>
        /// The permission state at a transaction id, or null when it was never recorded. At the
        /// first id of a model nobody holds anything.
        /// </summary>
        public PermissionSnapshot PermissionsAt(long transaction)
        {
            if (_permissionHistory.TryGetValue(transaction, out PermissionSnapshot snapshot))
            {
                return snapshot;
            }
            return transaction == TransactionId.First.Id ? new PermissionSnapshot(null) : null;
        }

        /// <summary>
        /// Moves the transaction id on when the permissions differ from those recorded at the
        /// current id.
        /// </summary>
        public void MovePermissionsOn()
        {
            if (!CurrentPermissions().SameAs(new PermissionSnapshot(this)))
            {
                PermissionsTransaction++;
                CurrentPermissions();
            }
        }
    }

    /// <summary>
    /// A copy of a model's element and workset holders (by user id) and editing requests.
    /// </summary>
    public class PermissionSnapshot
    {
        /// <summary>
        /// The model's permissions now; with no model, nobody holds anything.
        /// </summary>
        public PermissionSnapshot(CloudModel model)
        {
            Elements = model == null ? new Dictionary<long, int>() : new Dictionary<long, int>(model.ElementOwners);
            Worksets = model == null ? new Dictionary<int, int>() : new Dictionary<int, int>(model.WorksetOwners);
            Requests = model == null ? new List<(long, int, int)>() : model.EditingRequests.Select(request => (request.ElementId, request.RequesterId, request.OwnerId)).ToList();
        }

        public Dictionary<long, int> Elements { get; private set; }
        public Dictionary<int, int> Worksets { get; private set; }
        public List<(long ElementId, int RequesterId, int OwnerId)> Requests { get; private set; }

        public bool SameAs(PermissionSnapshot other)
        {
            return !Changes(Elements, other.Elements).Any() && !Changes(Worksets, other.Worksets).Any() && Requests.SequenceEqual(other.Requests);
        }

        /// <summary>
        /// Each id whose holder differs between the two states, with its holder in the second one
        /// (0 when nobody holds it there).
        /// </summary>
        public static IEnumerable<KeyValuePair<T, int>> Changes<T>(Dictionary<T, int> before, Dictionary<T, int> after)
        {
            foreach (T id in before.Keys.Union(after.Keys))
            {
                after.TryGetValue(id, out int holder);
                if (!before.TryGetValue(id, out int previous) || previous != holder)
                {
                    yield return new KeyValuePair<T, int>(id, holder);
                }
            }
        }
    }
}
