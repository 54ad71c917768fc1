// The cloud model service stand-in's permission calls: borrowing and returning elements and
// worksets, editing requests, and the permission updates since a transaction. Each answer goes
// back in the binary form of the permission contracts; a buffered call whose message is larger
// than the buffered binding takes fails as that transport fails.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Message;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.Proxy;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model;

namespace CloudStandIn
{
    public partial class CloudModelService
    {
        /// <summary>
        /// The largest message, in bytes, that the buffered bindings carry (the client keeps its
        /// buffered permission calls under 640 KB of it). Streamed calls have no such limit.
        /// </summary>
        public long BufferedMessageLimit { get; set; } = 1024 * 1024;

        /// <summary>
        /// Lends the elements to the caller when nobody else holds any of them; otherwise lends
        /// none and, when asked, places an editing request for each one another user holds. A
        /// pre-checkout only tells whether the elements could be lent.
        /// </summary>
        public CheckoutElementsResponseMessage CheckoutElements(CheckoutElementsRequestMessage request)
        {
            CloudModel model = Model(request.SessionToken, out CloudUser user);
            CarryBuffered(request.ToCheckoutElementsData.Length);
            var elements = new List<long>();
            using (var reader = new BinaryReader(request.ToCheckoutElementsData, Encoding.Unicode, true))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    elements.Add(KingElementSnapshot.deserialize(reader).ElementId);
                }
            }
            lock (_lock)
            {
                Begin(model, user);
                List<long> refused = elements.Where(element => HeldByOther(model.ElementOwners, element, user)).Distinct().ToList();
                if (refused.Count == 0 && !request.PreCheckout)
                {
                    elements.ForEach(element => model.ElementOwners[element] = user.Id);
                }
                if (request.PlaceRequest)
                {
                    foreach (long element in refused)
                    {
                        int holder = model.ElementOwners[element];
                        if (!model.EditingRequests.Any(entry => entry.ElementId == element && entry.RequesterId == user.Id && entry.OwnerId == holder))
                        {
                            model.EditingRequests.Add(new EditingRequestEntry(element, user.Id, holder));
                        }
                    }
                }
                var updates = Commit<PermissionsElementCheckoutUpdateData>(model, request.BasePermTransactionId);
                updates.RefusedElements.AddRange(refused.Select(element => ElementRecord(element, model.ElementOwners[element])));
                return new CheckoutElementsResponseMessage { PermissionsUpdatesData = Send(updates), Checkedout = refused.Count == 0 };
            }
        }

        public PermissionsUpdatesResponseMessage RelinquishPermissions(RelinquishPermissionsRequestMessage request)
        {
            CloudModel model = Model(request.SessionToken, out CloudUser user);
            lock (_lock)
            {
                Begin(model, user);
                List<long> keep = request.RelinquishPermissionsData.ElementsToKeepPermissions;
                Keep(model, user, keep);
                foreach (int workset in model.WorksetOwners.Where(entry => entry.Value == user.Id).Select(entry => entry.Key).ToList())
                {
                    model.WorksetOwners.Remove(workset);
                }
                foreach (long element in model.ElementOwners.Where(entry => entry.Value == user.Id && !keep.Contains(entry.Key)).Select(entry => entry.Key).ToList())
                {
                    model.ElementOwners.Remove(element);
                }
                return new PermissionsUpdatesResponseMessage { PermissionsUpdatesData = Send(Commit<PermissionsRelinquishUpdateData>(model, request.BasePermTransactionId)) };
            }
        }

        /// <summary>
        /// Gives back the caller's worksets to relinquish and lends it each workset to check out
        /// that no other user holds.
        /// </summary>
        public CheckoutAndRelinquishWorksetsResponseMessage CheckoutAndRelinquishWorksets(CheckoutAndRelinquishWorksetsRequestMessage request)
        {
            CloudModel model = Model(request.SessionToken, out CloudUser user);
            CheckoutAndRelinquishWorksetsData data = request.WorksetsData;
            lock (_lock)
            {
                Begin(model, user);
                Keep(model, user, data.ElementsToKeepPermissions);
                foreach (int workset in data.WorksetsToRelinquish.Where(workset => model.WorksetOwners.TryGetValue(workset, out int holder) && holder == user.Id).ToList())
                {
                    model.WorksetOwners.Remove(workset);
                }
                List<int> refused = data.WorksetsToCheckout.Where(workset => HeldByOther(model.WorksetOwners, workset, user)).Distinct().ToList();
                data.WorksetsToCheckout.Except(refused).ToList().ForEach(workset => model.WorksetOwners[workset] = user.Id);
                var updates = Commit<PermissionsWorksetsUpdateData>(model, request.BasePermTransactionId);
                updates.RefusedWorksets.AddRange(refused.Select(workset => WorksetRecord(workset, model.WorksetOwners[workset])));
                return new CheckoutAndRelinquishWorksetsResponseMessage { PermissionsWorksetsUpdateData = Send(updates) };
            }
        }

        /// <summary>
        /// A grant lends the element to the requester; a deny or a retract removes the request.
        /// Requests that are gone, or that the caller neither holds the element of nor placed, are
        /// passed over.
        /// </summary>
        public GrantDenyRetractEditingRequestsResponseMessage GrantDenyRetractEditingRequests(GrantDenyRetractEditingRequestsRequestMessage request)
        {
            CloudModel model = Model(request.SessionToken, out CloudUser user);
            EditingRequestsData data = request.RequestsData;
            lock (_lock)
            {
                Begin(model, user);
                foreach (EditingRequestEntry entry in model.EditingRequests.Where(entry => entry.OwnerId == user.Id && Matches(entry, data.RequestsToGrant)).ToList())
                {
                    model.ElementOwners[entry.ElementId] = entry.RequesterId;
                }
                model.EditingRequests.RemoveAll(entry => (entry.OwnerId == user.Id && Matches(entry, data.RequestsToDeny)) || (entry.RequesterId == user.Id && Matches(entry, data.RequestsToRetract)));
                return new GrantDenyRetractEditingRequestsResponseMessage { PermissionsRequestsUpdateData = Send(Commit<PermissionsRequestsUpdateData>(model, request.BasePermTransactionId)) };
            }
        }

        /// <summary>
        /// The changes since the caller's transaction id (everything when the service cannot tell)
        /// and the latest id; no data when nothing changed.
        /// </summary>
        public ReadAllPermissionsUpdatesResponseMessage ReadAllPermissionsUpdates_Stream(ReadAllPermissionsUpdatesRequestMessage request)
        {
            CloudModel model = Model(request.SessionToken, out CloudUser user);
            lock (_lock)
            {
                Begin(model, user);
                PermissionsUpdates updates = Updates<PermissionsUpdates>(model, request.LocalTransId);
                bool unchanged = !updates.FullSet && updates.Elements.Count == 0 && updates.Worksets.Count == 0 && updates.Requests == null;
                return new ReadAllPermissionsUpdatesResponseMessage { PermissionsUpdatesData = unchanged ? null : Send(updates), LatestTransId = updates.TransId };
            }
        }

        /// <summary>
        /// Refuses the call while another user's write holds the model, and records the
        /// permissions at the current transaction id before the call changes them.
        /// </summary>
        private static void Begin(CloudModel model, CloudUser user)
        {
            RefuseOtherWriter(model, user);
            model.CurrentPermissions();
        }

        /// <summary>
        /// Drops the editing requests whose element its holder no longer holds, moves the
        /// transaction id on if anything changed, and gives the changes since the caller's id.
        /// </summary>
        private T Commit<T>(CloudModel model, PermissionsTransactionId since) where T : PermissionsUpdates, new()
        {
            model.EditingRequests.RemoveAll(entry => !model.ElementOwners.TryGetValue(entry.ElementId, out int holder) || holder != entry.OwnerId);
            model.MovePermissionsOn();
            return Updates<T>(model, since);
        }

        private T Updates<T>(CloudModel model, PermissionsTransactionId since) where T : PermissionsUpdates, new()
        {
            PermissionSnapshot now = model.CurrentPermissions();
            PermissionSnapshot before = since?.PermssionsIdentity?.IdentityGUID == model.Identity.IdentityGUID && since.TransactionId != null && since.TransactionId.isValid()
                ? model.PermissionsAt(since.TransactionId.Id)
                : null;
            var updates = new T
            {
                FullSet = before == null,
                TransId = new PermissionsTransactionId(new PermissionsIdentity(model.Identity.IdentityGUID), new TransactionId(model.PermissionsTransaction))
            };
            before = before ?? new PermissionSnapshot(null);
            updates.Elements.AddRange(PermissionSnapshot.Changes(before.Elements, now.Elements).Select(change => ElementRecord(change.Key, change.Value)));
            updates.Worksets.AddRange(PermissionSnapshot.Changes(before.Worksets, now.Worksets).Select(change => WorksetRecord(change.Key, change.Value)));
            if (updates.FullSet || !before.Requests.SequenceEqual(now.Requests))
            {
                updates.Requests = new RequestsPack { Requests = now.Requests.Select(entry => new EditingRequestRecord(entry.ElementId, UserName(entry.RequesterId), UserName(entry.OwnerId))).ToList() };
            }
            return updates;
        }

        /// <summary>
        /// The elements to keep stay or become the caller's; one that another user holds fails the
        /// whole call before it changes anything.
        /// </summary>
        private static void Keep(CloudModel model, CloudUser user, List<long> elements)
        {
            if (elements.Any(element => HeldByOther(model.ElementOwners, element, user)))
            {
                throw Fault<PermissionsKeepOwnershipFailedFault>("Another user holds an element whose permissions were to be kept.");
            }
            elements.ForEach(element => model.ElementOwners[element] = user.Id);
        }

        private static bool HeldByOther<T>(Dictionary<T, int> holders, T id, CloudUser user)
        {
            return holders.TryGetValue(id, out int holder) && holder != user.Id;
        }

        private bool Matches(EditingRequestEntry entry, List<EditingRequestRecord> requests)
        {
            return requests.Any(request => request.ElementId == entry.ElementId && request.Requester == UserName(entry.RequesterId));
        }

        private string UserName(int id)
        {
            return UserById(id)?.Name ?? "";
        }

        private PermissionRecord ElementRecord(long element, int holder)
        {
            return new PermissionRecord(new ElementPermissionId { ElementId = element }, new ElementPermissionInfoExt { Owner = UserName(holder) });
        }

        private PermissionRecord WorksetRecord(int workset, int holder)
        {
            return new PermissionRecord(new WorksetPermissionId { WorksetId = workset }, new WorksetPermissionInfo { Owner = UserName(holder) });
        }

        /// <summary>
        /// The answer in its binary form.
        /// </summary>
        private Stream Send(PermissionsUpdates updates)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.Unicode, true))
            {
                updates.serialize(writer);
            }
            CarryBuffered(stream.Length);
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// A buffered binding refuses a message larger than its limit, as the transport reports it.
        /// </summary>
        private void CarryBuffered(long size)
        {
            ProxyKind? kind = ServiceChannel<IModelService>.CurrentKind;
            if (kind != null && kind != ProxyKind.Streamed && size > BufferedMessageLimit)
            {
                throw new CommunicationException("The message of " + size + " bytes could not be carried by the buffered binding.",
                    new QuotaExceededException("The maximum message size quota for incoming messages (" + BufferedMessageLimit + ") has been exceeded. To increase the quota, use the MaxReceivedMessageSize property on the appropriate binding element."));
            }
        }
    }
}
