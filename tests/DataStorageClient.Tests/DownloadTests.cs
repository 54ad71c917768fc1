/*
 * Tests that downloading resources from a saved model gets signed URIs for the whole read in one
 * batch. They also check that an expired URI is renewed before downloading, that a download fails
 * with ServerModelCorruptedException when the renewed URIs are expired too, and that a local disk
 * error reaches the caller as an IOException. Each test saves a model through TestHost and opens a
 * read with BeginRead. It then downloads through ResourceDownloadHelper and compares the file
 * text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.C4R.PAC.Core.ResourceDownload;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using DataStorageClient.Exceptions;
using RSCloudClient.SignedUriHelper;
using Xunit;

namespace DataStorageClient.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// Opens a read of all model data at no particular version. The list pairs each resource's
        /// info with its metadata in the order the resources were saved, and the access token
        /// returned here must go with every download.
        /// </summary>
        private static List<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>> BeginRead(ModelServiceClient client, ServiceModelSessionToken token, out ModelDataAccessToken access)
        {
            return client.BeginReadData(token, ReadWriteTests.NoVersion, out access, out _, ReadDataOption.ReadAllModelData);
        }

        private static string Download(ResourceDownloadHelper helper, ServiceModelSessionToken token, ModelDataAccessToken access, ModelDataResourceInfo info)
        {
            // Every call gets its own new GUID folder, so resources with the same ResourceFileName
            // from different calls never overwrite each other.
            string file = Path.Combine(Directory.CreateDirectory(Path.Combine(TestHost.Folder, Guid.NewGuid().ToString("N"))).FullName, info.ResourceFileName);
            helper.Download(new ResourceToDownload { ResourceInfo = info, LocalDataFile = file, SessionToken = token, ModelDataAccessToken = access });
            return File.ReadAllText(file);
        }

        [Fact]
        public void DownloadResourcesWithBatchedSignedUris()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Batch", ("Elements.dat", "walls"), ("Views.dat", "plans"), ("Sheets.dat", "A1"));
            var resources = BeginRead(new ModelServiceClient(), token, out ModelDataAccessToken access);
            // Only journal text written after this length is searched, so entries from saving the
            // model don't count.
            int journalBefore = TestHost.Journal().Length;

            // One helper over the whole list serves all three downloads, and the journal is
            // expected to show a single batch that gave DataUrls to all 3 elements.
            var helper = new ResourceDownloadHelper(resources, access);
            Assert.Equal(new[] { "walls", "plans", "A1" }, resources.Select(resource => Download(helper, token, access, resource.Key)));
            Assert.Contains("3 elements got DataUrls", TestHost.Journal().Substring(journalBefore));
        }

        [Fact]
        public void AnExpiredSignedUriIsRenewedOnceAndADiskErrorIsHandedOn()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Expiry", ("Elements.dat", "walls"), ("Views.dat", "plans"));
            // The lifetime is shared service state, so it is saved here and put back in finally
            // even when an assert fails.
            TimeSpan lifetime = TestHost.Service.SignedUriLifetime;
            try
            {
                // A negative lifetime makes every signed URI issued during this read already
                // expired.
                TestHost.Service.SignedUriLifetime = TimeSpan.FromMinutes(-1);
                var client = new ModelServiceClient();
                var resources = BeginRead(client, token, out ModelDataAccessToken access);
                // Restored before any download, so a renewal request receives URIs that are still
                // valid.
                TestHost.Service.SignedUriLifetime = lifetime;

                string file = Path.Combine(TestHost.Folder, Guid.NewGuid().ToString("N"), "Elements.dat");
                // The GUID folder is not created beforehand, so this passing read shows that
                // ReadData creates it and replaces the expired URI before fetching.
                client.ReadData(token, access, resources[0].Key, file);
                Assert.Equal("walls", File.ReadAllText(file));
                // A helper built over only the second resource still downloads it, although its
                // batched URI had expired too.
                Assert.Equal("plans", Download(new ResourceDownloadHelper(resources.Skip(1).ToList(), access), token, access, resources[1].Key));
                string notAFolder = ReadWriteTests.Local("a file");
                // The path puts a file where a folder should be, and the disk error must come out
                // as an IOException, not as a service exception.
                Assert.ThrowsAny<IOException>(() => new ResourceDownloadHelper(resources, access).Download(new ResourceToDownload
                    { ResourceInfo = resources[0].Key, LocalDataFile = Path.Combine(notAFolder, "Elements.dat"), SessionToken = token, ModelDataAccessToken = access }));

                // Left negative through the download this time, so the renewed URI is expired as
                // well and the download gives up.
                TestHost.Service.SignedUriLifetime = TimeSpan.FromMinutes(-1);
                resources = BeginRead(new ModelServiceClient(), token, out access);
                Assert.Throws<ServerModelCorruptedException>(() => Download(new ResourceDownloadHelper(resources, access), token, access, resources[0].Key));

                // A download measured at under a byte a millisecond leaves no resource in the next batch.
                var cache = new SignedUriCache(access);
                cache.AddItems(resources);
                var views = new ResourceToDownload { ResourceInfo = resources[1].Key, SessionToken = token, ModelDataAccessToken = access };
                Uri expired = cache.GetItem(views);
                cache.SetItemProcessed(resources[0].Key, 1000);
                cache.RefreshCache(views);
                // Even though the batch is emptied, RefreshCache must still replace the expired
                // URI for views with a different one.
                Assert.NotEqual(expired, cache.GetItem(views));
            }
            finally
            {
                TestHost.Service.SignedUriLifetime = lifetime;
            }
        }
    }
}
