using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.RS.Common.Cache;
using Autodesk.Revit.RS.Common.Client.Helper;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using CloudStandIn;
using DataStorageClient.Exceptions;
using DataStorageServices;
using Xunit;

namespace DataStorageClient.Tests
{
    public class ReadWriteTests
    {
        /// <summary>
        /// Default version number with invalid episode and history GUIDs, passed as the base
        /// version wherever a test does not name a specific one.
        /// </summary>
        internal static readonly ModelVersion NoVersion = new ModelVersion(new VersionNumber(), new ModelHistoryCheckInfo(EpisodeGuid.Invalid, GUIDValue.Invalid));

        internal static CloudModel Model(ServiceModelSessionToken token) => TestHost.Service.FindModel(token.ModelIdentity.IdentityGUID.GUID);

        /// <summary>
        /// Single throws unless the latest version has exactly one resource with this file name, so
        /// only names that already exist can be resolved; a resource deleted in the latest version
        /// can no longer be found.
        /// </summary>
        private static ModelDataResourceInfo Info(CloudModel model, string fileName) => model.LatestVersion.Resources.Single(r => r.Info.ResourceFileName == fileName).Info;

        /// <summary>
        /// Writes the content to a new file in the test folder under a 32-hex-digit GUID name and
        /// returns its path, to be used as an upload source.
        /// </summary>
        internal static string Local(string content)
        {
            string path = Path.Combine(TestHost.Folder, Guid.NewGuid().ToString("N"));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Builds a version to commit: first part -1, then the given number and the episode. For
        /// example, NewVersion(2, g) is the version committed as number 2 in episode g.
        /// </summary>
        internal static ModelVersion NewVersion(int number, Guid episode) => new ModelVersion(new VersionNumber(-1, number), new ModelHistoryCheckInfo(new EpisodeGuid(new GUIDValue(episode)), GUIDValue.Invalid));

        /// <summary>
        /// The model's latest resources, read as the host reads them.
        /// </summary>
        internal static Dictionary<string, string> Read(ServiceModelSessionToken token)
        {
            // The local folder is a fresh GUID-named folder, so each read lands in its own place.
            // The returned dictionary maps file name to text, and ToDictionary throws if two
            // resources share a file name.
            var client = new ModelServiceClient();
            var resources = client.BeginReadData(token, NoVersion, out ModelDataAccessToken access, out _, ReadDataOption.ReadAllModelData);
            string folder = Path.Combine(TestHost.Folder, Guid.NewGuid().ToString("N"));
            foreach (var resource in resources)
            {
                client.ReadData(token, access, resource.Key, Path.Combine(folder, resource.Key.ResourceFileName));
            }
            client.EndReadData(token, access, Guid.Empty);
            return resources.ToDictionary(resource => resource.Key.ResourceFileName, resource => File.ReadAllText(Path.Combine(folder, resource.Key.ResourceFileName)));
        }

        /// <summary>
        /// Writes the files over the model's resources of the same name as the next version.
        /// </summary>
        internal static void Write(ServiceModelSessionToken token, Guid episode, params (string FileName, string Content)[] files)
        {
            var client = new ModelServiceClient();
            // Takes the next number from the service side: if the latest version is 1, the files
            // are written as version 2.
            int next = Model(token).LatestVersionNumber + 1;
            ModelDataAccessToken access = client.BeginWriteData(token, NoVersion, new VersionNumber(-1, next));
            foreach (var (fileName, content) in files)
            {
                // The resource id is looked up again for each file and each upload is waited on,
                // so the files go up one at a time and must already exist in the latest version.
                client.GetWriteDataTask(token, access, Info(Model(token), fileName).ResourceId, ModelDataResourceWriteAction.UPDATE, Local(content), fileName, null).Wait();
            }
            client.CommitWriteData(token, access, NewVersion(next, episode), "Update");
        }

        /// <summary>
        /// Checks plain reads, a read session ended without transfers, reads with direct storage
        /// access disabled, and reads served from the local cache in both layouts.
        /// </summary>
        [Fact]
        public void ReadFromCentral()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Reading", ("Elements.dat", "walls"), ("Views.dat", "plans"));

            Assert.Equal(new Dictionary<string, string> { { "Elements.dat", "walls" }, { "Views.dat", "plans" } }, Read(token));
            // Opens a read session and ends it without reading anything; the next session must
            // still list both resources.
            var client = new ModelServiceClient();
            client.BeginReadData(token, NoVersion, out ModelDataAccessToken access, out _, ReadDataOption.ReadAllModelData);
            client.EndReadData(token, access, Guid.Empty);
            Assert.Equal(2, client.BeginReadData(token, NoVersion, out access, out _, ReadDataOption.ReadAllModelData).Count);
            client.EndReadData(token, access, Guid.Empty);
            // With direct storage access switched off, reads must still return the same content;
            // the override restores the setting when it is disposed.
            using (TestHost.Override(settings => settings.DisableDirectStorageAccess = true))
            {
                Assert.Equal("plans", Read(token)["Views.dat"]);
            }

            // Root of the local cache for this test project, as TestHost uses a single project
            // GUID for the whole process.
            string projectCache = Path.Combine(LocalCloudCache.getRootPath(), TestHost.ProjectGuid);
            ModelVersion version = Model(token).LatestVersion.ToModelVersion(GUIDValue.Invalid);
            // Runs the cache check once for each folder layout that HoldVersion can create.
            foreach (bool olderLayout in new[] { false, true })
            {
                // Places Elements.dat in the cached folder for the model's latest version, so the
                // next read can be served from that folder.
                string cached = Path.Combine(PACHelper.HoldVersion(projectCache, token.ModelIdentity.IdentityGUID.GUID, version, olderLayout), "Elements.dat");
                File.WriteAllText(cached, "walls");
                // Only journal text written after this offset is searched, so entries from earlier
                // passes or tests cannot satisfy the assertion.
                int journalBefore = TestHost.Journal().Length;

                Assert.Equal("walls", Read(token)["Elements.dat"]);
                Assert.Contains("Cache hit [" + cached + "]", TestHost.Journal().Substring(journalBefore));
            }
        }

        /// <summary>
        /// Walks a model from version 1 to 3 and then aborts a fourth version. Along the way it
        /// uses updates, creates and deletes, uploads with separate write credentials, and a
        /// session whose commit is taken over by another session.
        /// </summary>
        [Fact]
        public void WriteToCentral()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Writing", ("Elements.dat", "walls"), ("Views.dat", "plans"));
            CloudModel model = Model(token);
            ModelVersion first = model.LatestVersion.ToModelVersion(GUIDValue.Invalid);
            var client = new ModelServiceClient();

            // Writes version 2 on top of the first version; no other session has committed yet, so
            // no preemptive commit is reported.
            ModelDataAccessToken access = client.BeginWriteData(token, first, new VersionNumber(-1, 2));
            Assert.False(client.CheckForPreemptiveCommit(token, access));
            var elements = new WriteDataRecord(new ModelDataResource(Info(model, "Elements.dat"), ModelDataResourceWriteAction.UPDATE), Local("walls and roof"));
            // This upload passes write-data credentials and a record, not the session's access
            // token; the record's resource is then listed in the commit.
            client.GetWriteDataTask(token, client.GetWriteDataCredentials(token), elements, null).Wait();
            // Creates Sheets.dat under a new resource id, so version 2 holds three resources.
            client.GetWriteDataTask(token, access, new ModelDataResourceId(0, 90), ModelDataResourceWriteAction.CREATE, Local("A1"), "Sheets.dat", null).Wait();
            ModelVersion second = NewVersion(2, Guid.NewGuid());
            client.CommitWriteData(token, access, second, "Roof", new List<ModelDataResource> { elements.Resource });
            // After the commit only the new version counts as up to date.
            Assert.True(client.IsUpToDate(token, second));
            Assert.False(client.IsUpToDate(token, first));

            using (TestHost.Override(settings => settings.DisableDirectStorageAccess = true))
            {
                // Opens two write sessions for version 3; the second one commits, and the first
                // must then report a preemptive commit.
                ModelDataAccessToken replaced = client.BeginWriteData(token, second, new VersionNumber(-1, 3));
                access = client.BeginWriteData(token, second, new VersionNumber(-1, 3));
                // A delete has no local file, so the path is null.
                client.GetWriteDataTask(token, access, Info(model, "Views.dat").ResourceId, ModelDataResourceWriteAction.DELETE, null, "Views.dat", null).Wait();
                // Sheets.dat was created in version 2, so Info can now resolve its id for an
                // update.
                client.GetWriteDataTask(token, access, Info(model, "Sheets.dat").ResourceId, ModelDataResourceWriteAction.UPDATE, Local("A2"), "Sheets.dat", null).Wait();
                client.CommitWriteData(token, access, NewVersion(3, Guid.NewGuid()), "No views");
                Assert.True(client.CheckForPreemptiveCommit(token, replaced));
            }

            // The aborted session must leave no trace: the latest version stays 3 and Draft.dat
            // does not appear in the read.
            access = client.BeginWriteData(token, NoVersion, new VersionNumber(-1, 4));
            client.GetWriteDataTask(token, access, new ModelDataResourceId(0, 91), ModelDataResourceWriteAction.CREATE, Local("draft"), "Draft.dat", null).Wait();
            client.AbortWriteData(token, access);

            Assert.Equal(3, model.LatestVersionNumber);
            Assert.Equal(new Dictionary<string, string> { { "Elements.dat", "walls and roof" }, { "Sheets.dat", "A2" } }, Read(token));
        }

        [Fact]
        public void ContentionIsWaitedOutUntilTheHostGivesUp()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Busy", ("Elements.dat", "walls"));
            ServiceModelSessionToken colleague = TestHost.ColleagueToken(token);
            var colleagueClient = new ModelServiceClient();
            ModelDataAccessToken held = colleagueClient.BeginWriteData(colleague, NoVersion, new VersionNumber(-1, 2));

            // The callback releases the colleague's write session and returns true, so the read is
            // tried again and succeeds with the single resource.
            var patient = new ModelServiceClient(new CentralLockedCallBackWrapper(access => { colleagueClient.AbortWriteData(colleague, held); return true; }));
            Assert.Single(patient.BeginReadData(token, NoVersion, out _, out _, ReadDataOption.ReadAllModelData));

            // The colleague takes the write session again for the dismissal case.
            held = colleagueClient.BeginWriteData(colleague, NoVersion, new VersionNumber(-1, 2));
            // This callback returns false, so the read must end with
            // CentralModelAccessContentionRetryDismissedException.
            var dismissive = new ModelServiceClient(new CentralLockedCallBackWrapper(access => false));
            Assert.Throws<CentralModelAccessContentionRetryDismissedException>(() => dismissive.BeginReadData(token, NoVersion, out _, out _, ReadDataOption.ReadAllModelData));
            // Releases the colleague's session so the model is not left held for later tests.
            colleagueClient.AbortWriteData(colleague, held);
        }
    }
}
