/*
 * Tests copying a cloud central model to a local zip file and overwriting that copy later. After a
 * new save, an overwrite must download only the changed resource, as seen from "Cache miss"
 * journal lines. The untouched resource must come from the earlier copy. In the second test, a
 * history resource that carries an episode GUID at version 1 makes the overwrite fetch
 * Elements.dat again with no save in between.
 */
using System;
using System.IO;
using System.IO.Compression;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage;
using DataStorageClient.Exceptions;
using Xunit;

namespace DataStorageClient.Tests
{
    public class LocalCopyTests
    {
        /// <summary>
        /// Without overwrite, copying to an existing destination throws
        /// DestinationPathExistsException, as the first test checks.
        /// </summary>
        private static void Copy(ServiceModelSessionToken token, string destination, bool overwrite)
        {
            DataStorageToolClient.CreateRvtFileFromCentralModel(TestHost.ProjectGuid, token.ModelLocation, destination,
                TestHost.Settings.UserId, TestHost.Settings.UserName, TestHost.Settings.AccessToken, false, overwrite);
        }

        private static string Entry(string centralFile, string name)
        {
            // Each resource is a zip entry named after the resource, read back as text.
            using (ZipArchive file = ZipFile.OpenRead(centralFile))
            using (StreamReader reader = new StreamReader(file.GetEntry(name).Open()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The GUID folder does not exist yet, so the copy has to create it.
        /// </summary>
        private static string Destination() => Path.Combine(TestHost.Folder, Guid.NewGuid().ToString("N"), "Copy.central");

        [Fact]
        public void CopyACentralModelLocallyThenApplyItsDelta()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Copy", (RvtFile.HistoryResource, "1"), ("Elements.dat", "walls"), ("Views.dat", "plans"));
            string destination = Destination();
            Copy(token, destination, false);
            Assert.Equal("walls", Entry(destination, "Elements.dat"));

            Guid episode = Guid.NewGuid();
            // Saves a new history and a changed Elements.dat, leaving Views.dat as it was.
            ReadWriteTests.Write(token, episode, (RvtFile.HistoryResource, "2 " + episode), ("Elements.dat", "walls and roof"));
            int journalBefore = TestHost.Journal().Length;
            Copy(token, destination, true);

            string journal = TestHost.Journal().Substring(journalBefore);
            // Only the changed resource is downloaded again.
            Assert.Contains("Cache miss [Elements.dat]", journal);
            Assert.DoesNotContain("Cache miss [Views.dat]", journal);
            Assert.Equal(("walls and roof", "plans"), (Entry(destination, "Elements.dat"), Entry(destination, "Views.dat")));
            BasicFileInfo info = new ModelBasicFileInfoStream(DataFormatVersion.Current).ReadFromRVTFile(destination);
            // The copy's file info must show version 2 and the new episode written in the history
            // above.
            Assert.Equal((2, episode), (info.LatestCentralVersion, info.LatestCentralEpisodeGUID.GUID));

            journalBefore = TestHost.Journal().Length;
            Assert.Throws<DestinationPathExistsException>(() => Copy(token, destination, false));
            // The refusal happens before any data read starts, since no BeginReadData appears in
            // the journal.
            Assert.DoesNotContain("BeginReadData", TestHost.Journal().Substring(journalBefore));
        }

        [Fact]
        public void ALocalCopyOfARolledBackHistoryIsReadAnew()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Rollback", (RvtFile.HistoryResource, "1 " + Guid.NewGuid()), ("Elements.dat", "walls"));
            string destination = Destination();
            Copy(token, destination, false);
            int journalBefore = TestHost.Journal().Length;

            // There is no save between the copies, yet Elements.dat must be fetched again.
            Copy(token, destination, true);

            Assert.Contains("Cache miss [Elements.dat]", TestHost.Journal().Substring(journalBefore));
            Assert.Equal("walls", Entry(destination, "Elements.dat"));
        }
    }
}
