/*
 * Tests standalone helpers of the library one at a time against the running TestHost. The helpers
 * cover the local cache client, the snapshot serializer, host-name resolution, the options file,
 * the storage provider, waits, the user agent, user sorting, cache analytics, folder dumping and
 * the process check. Most journal checks take the journal length first and search only the text
 * written after it. Options gives a test its own options file for the length of a using block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.C4R.Model.Client.DataContracts;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.RevitServer.Storage;
using DataStorageClient.Exceptions;
using DataStorageClient.ModelPermission.DataContracts;
using DataStorageClient.ModelPermission.Serialization;
using RSCloudClient;
using RSCloudClient.Http;
using RSCloudClient.ModelPermission;
using RSCloudClient.Threading;
using Xunit;

namespace DataStorageClient.Tests
{
    public class UtilityTests
    {
        public UtilityTests()
        {
            Assert.NotNull(TestHost.Service);
        }

        /// <summary>
        /// Points the host at a new options file holding the text, until the result is disposed.
        /// </summary>
        internal static IDisposable Options(string text)
        {
            // A GUID in the name gives each call its own file; the override puts OptionsFile back
            // when the result is disposed.
            string name = "options-" + Guid.NewGuid().ToString("N") + ".ini";
            File.WriteAllText(Path.Combine(TestHost.Folder, name), text);
            return TestHost.Override(s => s.OptionsFile = name);
        }

        [Fact]
        public void LocalCacheServiceNoticesTakeTheirErrorPath()
        {
            int before = TestHost.Journal().Length;

            PacClient.Instance.SendActivity(PacClient.TOUCH_EVENT, string.Format(PacClient.TOUCH_CONTEXT, "tester", "Tower"));

            // The test expects the activity notification to fail and be journaled, and the stream
            // lookup for random GUIDs to return null.
            Assert.Contains("SendActivity: Could not send activity notification to PAC.", TestHost.Journal().Substring(before));
            Assert.Null(PacClient.Instance.GetStream(Guid.NewGuid(), Guid.NewGuid(), "Elements.dat"));
        }

        [Fact]
        public void SnapshotRoundTripKeepsExtendedElements()
        {
            Guid creation = Guid.NewGuid();
            var snapshot = new AESnapshot();
            // An element with extended fields set, which must come back with IsExtended true and
            // the same ids and episode.
            snapshot.UpdatedElements.Add(new ExtActiveElement { ElementId = 12, CreationEpisodeGuid = creation, OriginalElementId = 7 });
            // Wrapping a plain ActiveElement must read back with IsExtended false and
            // OriginalElementId -1.
            snapshot.DeletedElements.Add(new ExtActiveElement(new ActiveElement { ElementId = 13 }));
            snapshot.UpdatedWorksets.Add(new ExtActiveWorkset { WorksetId = 2, WorksetGuid = Guid.NewGuid() });
            string path = Path.Combine(TestHost.Folder, Guid.NewGuid().ToString("N") + ".json");
            var serializer = new AESnapshotSerializer();

            serializer.Serialize(path, snapshot);
            AESnapshot read = serializer.Deserialize(path);

            ExtActiveElement extended = Assert.Single(read.UpdatedElements);
            Assert.Equal((12L, creation, 7L, true), (extended.ElementId, extended.CreationEpisodeGuid, extended.OriginalElementId, extended.IsExtended));
            ExtActiveElement plain = Assert.Single(read.DeletedElements);
            Assert.Equal((13L, -1L, false), (plain.ElementId, plain.OriginalElementId, plain.IsExtended));
            Assert.True(Assert.Single(read.UpdatedWorksets).IsExtended);
            // An empty file must deserialize to null rather than throw.
            File.WriteAllText(path, "");
            Assert.Null(serializer.Deserialize(path));
        }

        [Fact]
        public void HostNamesResolveOnceWhateverTheirCase()
        {
            // 300 characters is longer than any DNS host name can be, so this name cannot resolve
            // and is expected back unchanged.
            string unresolvable = "Unresolvable-" + new string('x', 300);

            Assert.Equal("localhost", HostDNSEntryManager.Instance.GetHostDNSName("localhost"));
            // Different casing must still resolve to the same "localhost" result.
            Assert.Equal("localhost", HostDNSEntryManager.Instance.GetHostDNSName("LocalHost"));
            Assert.Equal(unresolvable, HostDNSEntryManager.Instance.GetHostDNSName(unresolvable));
            Assert.Equal("", HostDNSEntryManager.Instance.GetHostDNSName(""));
        }

        [Fact]
        public void CompressionThresholdComesFromTheOptionsFile()
        {
            using (Options("[DataStorageClient]\nThresholdOfCompressingElementToBorrow=500"))
            {
                // The threshold is inclusive: with 500 in the options file, 499 elements are not
                // compressed and 500 are.
                Assert.False(DataStorageClientOptions.NeedCompressElementsToCheckout(499));
                Assert.True(DataStorageClientOptions.NeedCompressElementsToCheckout(500));
            }
        }

        [Fact]
        public void StorageProviderIsKeptPerName()
        {
            // Asking again by the same name must give the same instance, and so must a null
            // storage configuration.
            IDataStorage storage = DataStorageProvider.Instance.GetStorageProvider("S3");

            Assert.Same(storage, DataStorageProvider.Instance.GetStorageProvider("S3"));
            Assert.Same(storage, DataStorageProvider.Instance.GetStorageProvider((RevitServerStorageConfiguration)null));
        }

        [Fact]
        public void WaitsEndWhenTheTaskOrAHandleIsDone()
        {
            Task task = Task.Delay(50);
            WaitHelper.WaitTask(task);
            Assert.True(task.IsCompleted);

            // Only the second handle is set, so the returned index is 1.
            Assert.Equal(1, WaitHelper.WaitAnyHandles(new WaitHandle[] { new ManualResetEvent(false), new ManualResetEvent(true) }));
        }

        [Fact]
        public void UserAgentIsTheProductReleaseAndBuild()
        {
            Assert.Equal("Host.Product.2027/27.0.0.0", Headers.UserAgent);
        }

        [Fact]
        public void UsersAreSortedById()
        {
            // Two users share id 3. The expected "abcd" needs ascending ids, with c before d as
            // they appear in the input.
            var users = new[] { new User { UserId = 3, UserName = "c" }, new User { UserId = 1, UserName = "a" }, new User { UserId = 3, UserName = "d" }, new User { UserId = 2, UserName = "b" } };

            Assert.Equal("abcd", string.Concat(ModelPermissionHelpers.SortUsers(users).Select(user => user.UserName)));
        }

        [Fact]
        public void PacCacheTotalsAreReportedThroughAnalytics()
        {
            var accumulator = new PacAnalyticsAccumulator();
            int before = TestHost.Journal().Length;

            // One hit of 40 ms and one miss of 60 ms give one of each and a total of 100 ms. The
            // journaled line carries these counts with an ERROR status.
            accumulator.IncrementDuration(PacCacheResult.Hit, 40);
            accumulator.LogAnalyticsError("US", PacCacheResult.Miss, 60);

            Assert.Contains("HubRegion=US; NumPacCacheHits=1; NumPacCacheMisses=1; TotalPacCacheMilliseconds=100; AnalyticsRequestStatus=ERROR", TestHost.Journal().Substring(before));
        }

        [Fact]
        public void DumpFolderDeletesAndRecreates()
        {
            string folder = Path.Combine(TestHost.Folder, "dump-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "inner"));
            File.WriteAllText(Path.Combine(folder, "inner", "old.dat"), "old");

            // With true, the folder is emptied but kept; without the flag, the folder itself is
            // deleted.
            Assert.True(DataStorageClientUtils.DumpFolder(folder, true));
            Assert.Empty(Directory.GetFileSystemEntries(folder));
            Assert.True(DataStorageClientUtils.DumpFolder(folder));
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void ProcessCheckEndsInTheFacadesErrorPathWithoutWindowsManagement()
        {
            // Without Windows Management the check fails with PlatformNotSupportedException, which
            // is expected wrapped in ServerServiceInsideException.
            var error = Assert.Throws<ServerServiceInsideException>(() => DataStorageDataClient.MultipleRevitApplicationsAreOpen());
            Assert.IsType<PlatformNotSupportedException>(error.InnerException);
        }
    }
}
