/*
 * Tests element and workset permissions shared by the test user and TestHost.Colleague. The cases
 * cover lending and refusing elements, taking and giving back worksets, answering editing
 * requests, reading changes since a transaction id, the static permissions client, and waiting for
 * a model held by another save. Each call passes the transaction id from the previous result, and
 * NoId starts a chain. Holders turns results into sorted "id:owner" strings, and Model looks at
 * the service's stored model directly. BufferedLimit lowers the buffered message limit for one
 * block, and JournalDuring captures the journal lines showing which proxy ran.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using CloudStandIn;
using DataStorageClient.Exceptions;
using DataStorageClient.Result;
using DataStorageServices;
using Xunit;

namespace DataStorageClient.Tests
{
    public class PermissionTests
    {
        /// <summary>
        /// Passing this id means there is no earlier transaction, so a read with it returns the
        /// full set of permissions.
        /// </summary>
        private static readonly PermissionsTransactionId NoId = new PermissionsTransactionId(new PermissionsIdentity(GUIDValue.Invalid), TransactionId.Invalid);
        private static readonly ModelVersion Local = new ModelVersion(new VersionNumber(-1, 1), new ModelHistoryCheckInfo(EpisodeGuid.Invalid, new GUIDValue(Guid.NewGuid())));
        private static readonly string Me = TestHost.Settings.UserName;
        private static readonly string They = TestHost.Colleague.Name;
        private readonly ModelServiceClient _client = new ModelServiceClient();

        private static List<KingElementSnapshot> Elements(params int[] ids) => ids.Select(id => new KingElementSnapshot(id)).ToList();

        /// <summary>
        /// Element records are keyed by element id and workset records by workset id. An owner that
        /// is null or empty prints as "id:", which is how released items show.
        /// </summary>
        private static string Holders(IEnumerable<PermissionRecord> records) => string.Join(",", records
            .Select(r => r.ElementId != null ? (r.ElementId.ElementId, r.ElementInfo.Owner) : (r.WorksetId.WorksetId, r.WorksetInfo.Owner))
            .OrderBy(r => r.Item1).Select(r => r.Item1 + ":" + r.Owner));

        private static CloudModel Model(ServiceModelSessionToken token) => TestHost.Service.FindModel(token.ModelIdentity.IdentityGUID.GUID);

        private static string JournalDuring(Action action)
        {
            int before = TestHost.Journal().Length;
            action();
            return TestHost.Journal().Substring(before);
        }

        /// <summary>
        /// Dispose puts back the earlier limit, so a lowered limit ends with its using block.
        /// </summary>
        private sealed class BufferedLimit : IDisposable
        {
            private readonly long _saved = TestHost.Service.BufferedMessageLimit;

            public BufferedLimit(long bytes) => TestHost.Service.BufferedMessageLimit = bytes;

            public void Dispose() => TestHost.Service.BufferedMessageLimit = _saved;
        }

        [Fact]
        public void CheckoutElementsLendsFreeElementsAndRefusesHeldOnes()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Gallery");
            // The colleague takes element 9 first, so it is held by someone else.
            _client.checkoutElements(TestHost.ColleagueToken(token), NoId, Elements(9), false, false, Local, out var theirs);

            Assert.True(_client.checkoutElements(token, theirs.TransId, Elements(1, 2), false, false, Local, out var mine));
            Assert.Equal($"1:{Me},2:{Me}", Holders(mine.Elements));

            // Element 3 is free but 9 is held, so the whole request fails. Element 3 is not lent,
            // and with the request flag off no editing request is stored.
            Assert.False(_client.checkoutElements(token, mine.TransId, Elements(3, 9), false, false, Local, out var refused));
            Assert.Equal($"9:{They}", Holders(refused.RefusedElements));
            Assert.False(Model(token).ElementOwners.ContainsKey(3));
            Assert.Empty(Model(token).EditingRequests);

            // With the flag before the version set to true, the refusal records one request from
            // this user to the holder of 9.
            Assert.False(_client.checkoutElements(token, mine.TransId, Elements(9), false, true, Local, out var asked));
            EditingRequestRecord request = Assert.Single(asked.Requests.Requests);
            Assert.Equal((9L, Me, They), (request.ElementId, request.Requester, request.Owner));
        }

        [Fact]
        public void WorksetsAndElementsAreTakenAndGivenBack()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Workshop");
            ServiceModelSessionToken colleague = TestHost.ColleagueToken(token);
            _client.CheckoutAndRelinquishWorksets(colleague, Local, NoId, new CheckoutAndRelinquishWorksetsData { WorksetsToCheckout = { 2 } });
            _client.checkoutElements(colleague, NoId, Elements(8), false, false, Local, out _);

            // Worksets 1 and 4 are taken. Workset 2 stays with the colleague and appears both in
            // Worksets, under its owner, and in RefusedWorksets.
            var taken = _client.CheckoutAndRelinquishWorksets(token, Local, NoId, new CheckoutAndRelinquishWorksetsData { WorksetsToCheckout = { 1, 2, 4 } });
            Assert.Equal($"1:{Me},2:{They},4:{Me}", Holders(taken.Worksets));
            Assert.Equal($"2:{They}", Holders(taken.RefusedWorksets));

            // Only workset 1 is given back, because 2 isn't held by this user. Element 3 was never
            // checked out, yet it comes back owned because it is listed to keep.
            var back = _client.CheckoutAndRelinquishWorksets(token, Local, taken.TransId,
                new CheckoutAndRelinquishWorksetsData { WorksetsToRelinquish = { 1, 2 }, ElementsToKeepPermissions = { 3 } });
            Assert.Equal("1:", Holders(back.Worksets));
            Assert.Equal($"3:{Me}", Holders(back.Elements));

            _client.checkoutElements(token, back.TransId, Elements(1, 2), false, false, Local, out var more);
            // Only counts are given here. The result shows elements 1 and 3 and workset 4
            // released, while element 2, listed to keep, stays owned.
            var all = _client.RelinquishPermissions(token, Local, more.TransId,
                new RelinquishPermissionsOperationData { WorksetsToRelinquishCount = 1, ElementsToRelinquishCount = 2, ElementsToKeepPermissions = { 2 } });
            Assert.Equal("1:,3:", Holders(all.Elements));
            Assert.Equal("4:", Holders(all.Worksets));

            // Element 8 belongs to the colleague, so keeping it fails the whole request. The
            // stored owners are then exactly elements 2 and 8.
            Assert.Throws<PermissionsKeepOwnershipFailedException>(() => _client.RelinquishPermissions(token, Local, all.TransId,
                new RelinquishPermissionsOperationData { ElementsToKeepPermissions = { 2, 8 } }));
            Assert.Equal(new long[] { 2, 8 }, Model(token).ElementOwners.Keys.OrderBy(id => id));
        }

        [Fact]
        public void EditingRequestsAreGrantedDeniedOrRetracted()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Studio");
            ServiceModelSessionToken colleague = TestHost.ColleagueToken(token);
            _client.checkoutElements(colleague, NoId, Elements(5, 6, 7), false, false, Local, out _);
            // Asking for 5, 6 and 7, all held by the colleague, makes one request each. The
            // requests are sorted by element id so they can be picked by position.
            _client.checkoutElements(token, NoId, Elements(5, 6, 7), false, true, Local, out var asked);
            List<EditingRequestRecord> requests = asked.Requests.Requests.OrderBy(request => request.ElementId).ToList();

            // The colleague grants 5 and denies 6, which leaves only the request for 7 pending.
            var answered = _client.GrantDenyRetractEditingRequests(colleague, Local, asked.TransId,
                new EditingRequestsData { RequestsToGrant = { requests[0] }, RequestsToDeny = { requests[1] } });
            Assert.Equal($"5:{Me}", Holders(answered.Elements));
            Assert.Equal(new long[] { 7 }, answered.Requests.Requests.Select(request => request.ElementId));

            // Retracting the request for 7 leaves none, and after the denial element 6 still
            // belongs to the colleague.
            var retracted = _client.GrantDenyRetractEditingRequests(token, Local, answered.TransId, new EditingRequestsData { RequestsToRetract = { requests[2] } });
            Assert.Empty(retracted.Requests.Requests);
            Assert.Equal(TestHost.Colleague.Id, Model(token).ElementOwners[6]);
        }

        [Fact]
        public void ReadAllPermissionsUpdatesGivesTheChangesSinceTheCallersId()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Library");
            _client.checkoutElements(token, NoId, Elements(1, 2), false, false, Local, out var mine);
            // The colleague's 50 elements, ids 10 to 59, come in the transaction after this
            // user's, so the changes since that transaction are exactly those 50.
            _client.checkoutElements(TestHost.ColleagueToken(token), NoId, Elements(Enumerable.Range(10, 50).ToArray()), false, false, Local, out var theirs);
            ReadAllPermissionsUpdatesResult all = null, since = null;

            using (new BufferedLimit(512))
            {
                // An invalid id goes to the streamed proxy; a valid one tries the buffered proxy
                // first, which cannot carry the answer.
                Assert.DoesNotContain("message size quota", JournalDuring(() => all = _client.readAllPermissionsUpdates(token, NoId, Local)));
                Assert.Contains("message size quota", JournalDuring(() => since = _client.readAllPermissionsUpdates(token, mine.TransId, Local)));
            }

            // A read from NoId returns every record, 2 + 50 = 52, and marks them as the full set.
            Assert.True(all.PermissionsUpdates.FullSet);
            Assert.Equal(52, all.PermissionsUpdates.Elements.Count);
            Assert.False(since.PermissionsUpdates.FullSet);
            Assert.Equal(Enumerable.Repeat(They, 50), since.PermissionsUpdates.Elements.Select(record => record.ElementInfo.Owner));
            Assert.Equal(theirs.TransId.TransactionId, since.LatestTransId.TransactionId);
            // Reading from the latest id gives no updates: PermissionsUpdates is null, not an
            // empty set.
            Assert.Null(_client.readAllPermissionsUpdates(token, since.LatestTransId, Local).PermissionsUpdates);
        }

        [Fact]
        public void PermissionsClientKeepsItsAnswersAndMapsUnsupportedCalls()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Office");

            // Locking through the static client reports success with a count of 0, and unlocking
            // reports the lock released.
            Assert.Equal(LockStatus.Outcome_Success, DataStoragePermissionsClient.lockPermissions(token, false, Local, out uint tally));
            Assert.Equal(0u, tally);
            Assert.Equal(LockStatus.Outcome_LockReleased, DataStoragePermissionsClient.unlockPermissions(token));
            // Even with nothing to write, the first transaction id is issued for this model's
            // identity.
            DataStoragePermissionsClient.writeUpdatedElementPermissionsRecords(token, null, null, null, out PermissionsTransactionId first);
            Assert.Equal(token.ModelIdentity.IdentityGUID, first.PermssionsIdentity.IdentityGUID);
            Assert.Equal(TransactionId.First, first.TransactionId);
            Assert.True(DataStoragePermissionsClient.IsServiceAlive(token, TestHost.Settings.ServerName));

            // commitPermissions is not supported and surfaces as ServerServiceInsideException.
            Assert.Throws<ServerServiceInsideException>(() => DataStoragePermissionsClient.commitPermissions(token));
        }

        [Fact]
        public void ABusyModelIsWaitedOutAndLargeRequestsGoStreamed()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Harbour");
            ServiceModelSessionToken colleague = TestHost.ColleagueToken(token);
            // The colleague's open save holds the model, so the next checkout finds it busy.
            var access = DataStorageDataClient.BeginSave(colleague, new VersionNumber(-1, 2), false);
            int waits = 0;
            // The callback runs while the model is locked. It counts the wait and finishes the
            // colleague's save to free the model, then returns true, and the checkout is then
            // expected to succeed after exactly one wait.
            var client = new ModelServiceClient(new CentralLockedCallBackWrapper(description =>
            {
                waits++;
                DataStorageDataClient.CommitSave(colleague, access, new VersionNumber(-1, 2), "Colleague's save", new EpisodeGuid(new GUIDValue(Guid.NewGuid())), false);
                return true;
            }));
            Assert.True(client.checkoutElements(token, NoId, Elements(1), false, false, Local, out var first));
            Assert.Equal(1, waits);

            PermissionsElementCheckoutUpdateData many = null;
            // Under an 8192-byte limit, the request for 2500 elements must go streamed, which the
            // journal reports as a large amount of permissions.
            using (new BufferedLimit(8192))
            {
                Assert.Contains("large amount of permissions", JournalDuring(() =>
                    Assert.True(client.checkoutElements(token, first.TransId, Elements(Enumerable.Range(2, 2500).ToArray()), false, false, Local, out many))));
            }
            Assert.Equal(2500, many.Elements.Count);
        }
    }
}
