using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.C4R.Model.Client.DataContracts;
using Autodesk.C4R.PAC.Core.ResourceDownload;
using Autodesk.Http;
using Autodesk.Http.Pipeline;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.RevitServer.Storage;
using CloudStandIn;
using DataStorageClient.Exceptions;
using DataStorageClient.ModelPermission.DataContracts;
using DataStorageClient.ModelPermission.Serialization;
using RSCloudClient.ModelData;
using RSCloudClient.ModelPermission;
using RSCloudClient.ModelPermission.Pipeline;
using RSCloudClient.ModelVersion;
using RSCloudClient.SignedUriHelper;
using Xunit;

namespace DataStorageClient.Tests
{
    public class CloudRestTests
    {
        public CloudRestTests()
        {
            Assert.NotNull(TestHost.Service);
        }

        private static Guid Project => Guid.Parse(TestHost.ProjectGuid);
        private static Guid ModelGuid(ServiceModelSessionToken token) => token.ModelIdentity.IdentityGUID.GUID;
        private static CloudModel Model(ServiceModelSessionToken token) => TestHost.Service.FindModel(ModelGuid(token));
        /// <summary>
        /// A new client on each use, for the region of the test host.
        /// </summary>
        private static ModelPermissionClient Permissions => new ModelPermissionClient(TestHost.Region);

        /// <summary>
        /// Commits the next version and uploads only the file given; after CreateSavedModel the
        /// latest version is 1, so the first call commits version 2.
        /// </summary>
        private static void SaveAgain(ServiceModelSessionToken token, string fileName, string content)
        {
            int version = Model(token).LatestVersionNumber + 1;
            var access = DataStorageDataClient.BeginSave(token, new VersionNumber(-1, version), true);
            string local = Path.Combine(TestHost.Folder, Guid.NewGuid().ToString("N"));
            File.WriteAllText(local, content);
            DataStorageDataClient.UploadFile(token, access, local, fileName);
            DataStorageDataClient.CommitSave(token, access, new VersionNumber(-1, version), "Again", new EpisodeGuid(new GUIDValue(Guid.NewGuid())), true);
        }

        /// <summary>
        /// Writes the given (element id, workset) pairs as the updated elements of one
        /// active-element snapshot file and hands it to the service for the model; each call adds
        /// one more snapshot.
        /// </summary>
        private static void AddSnapshot(ServiceModelSessionToken token, params (long Id, int Workset)[] elements)
        {
            string file = Path.Combine(TestHost.Folder, Guid.NewGuid().ToString("N") + ".aes");
            var snapshot = new AESnapshot();
            snapshot.UpdatedElements.AddRange(elements.Select(e => new ExtActiveElement { ElementId = e.Id, WorksetId = e.Workset }));
            new AESnapshotSerializer().Serialize(file, snapshot);
            TestHost.Service.AddActiveElementSnapshot(ModelGuid(token), file);
        }

        /// <summary>
        /// Only a user holding an element counts: the colleague owns element 5, while the settings
        /// user owns nothing and so has not checked out the model.
        /// </summary>
        [Fact]
        public async Task UsersWithPermissionsAreThoseWhoHoldElements()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Barn", ("Elements.dat", "stalls"));
            Model(token).ElementOwners[5] = TestHost.Colleague.Id;

            Assert.Equal(new[] { "colleague" }, await Permissions.GetUsersWithPermissions(Project, ModelGuid(token)));
            Assert.True(await Permissions.DoesUserCheckOutModel(Project, ModelGuid(token), "colleague"));
            Assert.False(await Permissions.DoesUserCheckOutModel(Project, ModelGuid(token), TestHost.Settings.UserName));
        }

        [Fact]
        public async Task RelinquishUsersFreesWhatTheListedUsersHold()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Shed", ("Elements.dat", "tools"));
            CloudModel model = Model(token);
            model.ElementOwners[5] = TestHost.Colleague.Id;
            // Element 6 belongs to the settings user, whose owner id is the numeric UserId of the
            // settings.
            model.ElementOwners[6] = int.Parse(TestHost.Settings.UserId);

            // The unknown name "nobody" does not fail the call; only the colleague's element 5 is
            // freed, and element 6 stays.
            await Permissions.RelinquishUsers(Project, ModelGuid(token), new[] { "colleague", "nobody" });
            Assert.Equal(new[] { 6L }, model.ElementOwners.Keys);

            // The colleague now holds nothing, and the journal after this point shows no
            // users:relinquish request, so such a call sends none.
            int before = TestHost.Journal().Length;
            await Permissions.RelinquishUsers(Project, ModelGuid(token), new[] { "colleague" });
            Assert.DoesNotContain("users:relinquish", TestHost.Journal().Substring(before));
        }

        [Fact]
        public void PermissionUpdatesMergeTheSnapshotsOfEveryPageAndAnswerNoChangeToTheirETag()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Mill", ("Elements.dat", "beams"));
            // Element 10 appears in the first and third snapshots, with worksets 1 and 2; the
            // merged answer keeps workset 2, the later one, while elements 11 and 12 come through
            // as given.
            AddSnapshot(token, (10, 1), (11, 1));
            AddSnapshot(token, (12, 1));
            AddSnapshot(token, (10, 2));
            Model(token).ElementOwners[10] = TestHost.Colleague.Id;

            ExtPermissionUpdates updates = Permissions.GetAllPermissionUpdates(token, 0, 1, Guid.Empty, Guid.NewGuid(), false, null, null);

            // Ownership is joined to the snapshot data: element 10's owner is the colleague, who
            // is also the only user listed.
            Assert.Equal(new[] { 10L, 11L, 12L }, updates.ElementInformation.Keys.OrderBy(id => id));
            Assert.Equal(2, updates.ElementInformation[10].ActiveElement.WorksetId);
            Assert.Equal(TestHost.Colleague.Id, updates.ElementInformation[10].OwnedElement.UserId);
            Assert.Equal("colleague", updates.Users.Single().UserName);
            Assert.Equal(1, updates.LatestVersionForAeSnapshots);

            // Passing the ETag of the previous answer gets back no element information and the
            // same ETag, meaning nothing changed.
            ExtPermissionUpdates unchanged = Permissions.GetAllPermissionUpdates(token, 1, 1, Guid.Empty, Guid.NewGuid(), false, null, updates.ETag);
            Assert.Null(unchanged.ElementInformation);
            Assert.Equal(updates.ETag, unchanged.ETag);
        }

        [Fact]
        public async Task DataAtATimelineVersionListsTheResourcesOfEveryVersion()
        {
            // Worked sizes: "walls" is 5 bytes and "plans and sections" is 18; the second save
            // uploads only Views.dat.
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Silo", ("Elements.dat", "walls"), ("Views.dat", "plans"));
            SaveAgain(token, "Views.dat", "plans and sections");

            var (resources, access) = await new ModelDataClient(TestHost.Region).BeginReadDataAtTimelineVersion(Project, ModelGuid(token), 2);

            // At timeline version 2, Elements.dat is still listed with version 1 and Views.dat
            // with version 2; sorting by file name fixes the order for the comparison.
            Assert.Equal(new[] { ("Elements.dat", 1, 5UL), ("Views.dat", 2, 18UL) },
                resources.Select(r => (r.Key.ResourceFileName, r.Key.TimelineVersion, r.Value.ResourceSize)).OrderBy(r => r.Item1));
            // The data access token carries the creation episode of the model.
            Assert.Equal(Model(token).CreationEpisode, access.ModelCreationEpisode.GUIDValue.GUID);

            // Reading at version 1 and downloading Views.dat through the helper yields the content
            // of that version, "plans", and not the later content.
            var (earlier, earlierAccess) = await new ModelDataClient(TestHost.Region).BeginReadDataAtTimelineVersion(Project, ModelGuid(token), 1);
            string file = Path.Combine(TestHost.Folder, Guid.NewGuid().ToString("N"));
            new ResourceDownloadHelper(earlier, earlierAccess).Download(new ResourceToDownload
                { ResourceInfo = earlier.Single(r => r.Key.ResourceFileName == "Views.dat").Key, LocalDataFile = file, SessionToken = token, ModelDataAccessToken = earlierAccess });
            Assert.Equal("plans", File.ReadAllText(file));
        }

        [Fact]
        public async Task RestoringAVersionMakesItTheLatest()
        {
            // Version 1 holds "one" and version 2 holds "two"; restoring version 1 adds version 3
            // with the content of version 1 instead of removing version 2.
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Hall", ("Elements.dat", "one"));
            SaveAgain(token, "Elements.dat", "two");

            await new ModelVersionClient(TestHost.Region).RestoreModelToVersion(Project, ModelGuid(token), 1);

            CloudModelVersion latest = Model(token).LatestVersion;
            Assert.Equal(3, latest.Number);
            Assert.Equal("one", File.ReadAllText(FileSystemStorage.ObjectPath(latest.Resources.Single().ObjectKey)));
        }

        [Fact]
        public async Task ProvidersGiveOneClientPerRegion()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Fort", ("Elements.dat", "walls"));
            Model(token).ElementOwners[5] = TestHost.Colleague.Id;
            Assert.Equal(new[] { "colleague" }, await new ModelPermissionClient("FEDRAMP").GetUsersWithPermissions(Project, ModelGuid(token)));

            var versioning = VersioningClientProvider.Instance;
            // A provider hands out one client per region: the same instance on repeat calls and
            // different ones across regions; an unknown region throws ArgumentNullException.
            Assert.NotNull(versioning.GetClient("US"));
            Assert.Same(versioning.GetClient("US"), versioning.GetClient("US"));
            Assert.NotSame(versioning.GetClient("US"), versioning.GetClient("FEDRAMP"));
            Assert.Throws<ArgumentNullException>(() => versioning.GetClient("NOWHERE"));

            var permissions = ModelPermissionsClientProvider.Instance;
            Assert.Same(permissions.GetClient("US"), permissions.GetClient("US"));
            Assert.NotSame(permissions.GetClient("US"), permissions.GetClient("FEDRAMP"));
            // The permissions provider and the model data provider do not share a client for the
            // same region.
            Assert.NotSame(permissions.GetClient("US"), RSCloudClient.ModelData.ModelDataClientProvider.Instance.GetClient("US"));
            Assert.NotNull(ModelsClientProvider.Instance.GetClient("US"));
        }

        [Fact]
        public async Task RequestsCarryTheUserAndAreSignedWithItsBearerHeader()
        {
            // The request arrives with the caller's own correlation id, and running the handler
            // twice on one context shows which headers it keeps and which it renews.
            var request = new RestRequest();
            request.Headers[HeaderNames.XAdsCorrelationId] = "caller-correlation";
            var context = new RestClientContext(request, HttpMethod.Get, "users", typeof(RestResponse));
            var headers = new RequestHeadersHandler();
            await headers.PreInvokeAsync(context, CancellationToken.None);
            string firstRequestId = request.Headers[HeaderNames.XAdsRequestId];
            await headers.PreInvokeAsync(context, CancellationToken.None);

            // The user agent is fixed and the caller's correlation id is kept, while the request
            // id is new on each invocation; the user and id token headers come from the host
            // settings.
            Assert.Equal(RSCloudClient.Http.Headers.UserAgent, request.Headers[HeaderNames.UserAgent]);
            Assert.Equal("caller-correlation", request.Headers[HeaderNames.XAdsCorrelationId]);
            Assert.NotEqual(firstRequestId, request.Headers[HeaderNames.XAdsRequestId]);
            Assert.Equal(TestHost.Settings.UserId, request.Headers[HeaderNames.XAdsContextUser]);
            Assert.Equal(TestHost.Settings.IdToken, request.Headers["x-ads-id-token"]);

            var signer = new AutodeskNetOAuth2Signer();
            // A local function, so the same signing call can be both asserted on and passed to
            // Assert.Throws.
            string Sign() => signer.SignAsHeader(context, CancellationToken.None).Result.Value.ToString();
            Assert.Equal("Bearer " + TestHost.Settings.AccessToken, Sign());
            // Signing out through ManageSSO leaves the bearer header unchanged; only an empty
            // access token in the settings makes signing throw UnauthenticatedClientUserException.
            ManageSSO.signOut();
            Assert.Equal("Bearer " + TestHost.Settings.AccessToken, Sign());
            using (TestHost.Override(settings => settings.AccessToken = ""))
            {
                Assert.Throws<UnauthenticatedClientUserException>(Sign);
            }
        }

        /// <summary>
        /// Inner handler whose response is whatever the function returns; since SendAsync is not
        /// async, an exception from the function escapes SendAsync directly.
        /// </summary>
        private class Answer(Func<RestResponse> answer) : IRestClientHandler
        {
            public Task SendAsync(IRestClientContext context, CancellationToken cancellationToken)
            {
                context.ResponseContext.Response = answer();
                return Task.CompletedTask;
            }
        }

        [Fact]
        public async Task ErrorsBecomeTheExceptionsOfTheirStatusAndCode()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Keep", ("Elements.dat", "stones"));
            var versions = new ModelVersionClient(TestHost.Region);
            // The service does not know a random model GUID. Restoring the existing model to
            // version 1, which is already its latest, fails with exactly CentralModelException. A
            // stale access token is rejected as an unauthenticated user.
            await Assert.ThrowsAsync<CentralModelMissingException>(() => versions.RestoreModelToVersion(Project, Guid.NewGuid(), 1));
            await Assert.ThrowsAsync<CentralModelException>(() => versions.RestoreModelToVersion(Project, ModelGuid(token), 1));
            using (TestHost.Override(settings => settings.AccessToken = "stale-token"))
            {
                await Assert.ThrowsAsync<ServerUnauthenticatedUserException>(() => versions.RestoreModelToVersion(Project, ModelGuid(token), 1));
            }

            // Runs DetailedErrorHandler over a fixed inner answer, so status and error code are
            // mapped to exceptions without any service.
            Func<Task> Send(Func<RestResponse> answer) => () => new DetailedErrorHandler { InnerHandler = new Answer(answer) }
                .SendAsync(new RestClientContext(new RestRequest(), HttpMethod.Post, "x", typeof(ModelRestResponse)), CancellationToken.None);
            Func<Task> Status(HttpStatusCode status, string code) => Send(() => new ModelRestResponse { StatusCode = status, Code = code });
            // A known code with its status gives its own exception, and an unknown code under
            // Conflict gives a plain Exception. NotModified passes without throwing, and an
            // HttpRequestException from the transport becomes ServerCommunicationException.
            await Assert.ThrowsAsync<CentralModelHasNewVersionException>(Status(HttpStatusCode.Conflict, "ModelHasNewVersion"));
            await Assert.ThrowsAsync<CentralModelDataAccessTokenExpiredException>(Status(HttpStatusCode.Forbidden, "ModelDataAccessTokenExpired"));
            Assert.IsType<Exception>(await Assert.ThrowsAnyAsync<Exception>(Status(HttpStatusCode.Conflict, "SomethingElse")));
            await Status(HttpStatusCode.NotModified, null)();
            await Assert.ThrowsAsync<ServerCommunicationException>(Send(() => throw new HttpRequestException("refused")));
        }

        [Fact]
        public void ContentionRetryRunsTheRequestInThePatientAccessLoop()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Yard", ("Elements.dat", "cranes"));
            string operation = token.OperationGUID;
            int before = TestHost.Journal().Length;

            // Passing true where the other calls pass false runs the request inside the patient
            // retry loop, which the journal records; the OperationGUID of the token is replaced.
            Assert.NotNull(Permissions.GetAllPermissionUpdates(token, 0, 1, Guid.Empty, Guid.NewGuid(), true, null, null));

            Assert.NotEqual(operation, token.OperationGUID);
            Assert.Contains("PatientOperationRetryAlgo.retryMethod", TestHost.Journal().Substring(before));
        }
    }
}
