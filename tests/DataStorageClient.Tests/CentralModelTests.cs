using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.RevitServer.Storage;
using CloudStandIn;
using DataStorageClient.Exceptions;
using Xunit;

namespace DataStorageClient.Tests
{
    public class CentralModelTests
    {
        private static string StoredContent(ServiceModelSessionToken token, string fileName)
        {
            CloudModel model = TestHost.Service.FindModel(token.ModelIdentity.IdentityGUID.GUID);
            StoredResource resource = model.LatestVersion.Resources.Single(r => r.Info.ResourceFileName == fileName);
            return File.ReadAllText(FileSystemStorage.ObjectPath(resource.ObjectKey));
        }

        [Fact]
        public void CreateAndSaveACentralModel()
        {
            int journalBefore = TestHost.Journal().Length;

            ServiceModelSessionToken token = TestHost.CreateSavedModel("Tower", ("Elements.dat", "walls and doors"));

            Assert.Equal(1, TestHost.Service.FindModel(token.ModelIdentity.IdentityGUID.GUID).LatestVersionNumber);
            Assert.Equal("walls and doors", StoredContent(token, "Elements.dat"));
            Assert.Contains("SendActivity: Could not send activity notification to PAC.", TestHost.Journal().Substring(journalBefore));
        }

        [Fact]
        public void SaveGoesThroughTheServiceWhenTheHostDisablesDirectStorageAccess()
        {
            using (TestHost.Override(settings => settings.DisableDirectStorageAccess = true))
            {
                ServiceModelSessionToken token = TestHost.CreateSavedModel("Annex", ("Views.dat", "plans and sections"));

                Assert.Equal("plans and sections", StoredContent(token, "Views.dat"));
            }
        }

        [Fact]
        public void FindAModel()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Bridge", ("Elements.dat", "deck"));
            string modelPath = token.ModelLocation.RelativePath;
            string server = TestHost.Settings.ServerName;

            Assert.Equal(token.ModelIdentity, DataStorageDataClient.IdentifyModel(token, server, modelPath, true));
            Assert.Equal(modelPath, DataStorageDataClient.LocateModel(token));
            Assert.Equal(modelPath, DataStorageDataClient.LocateModel(token, server));
            Assert.True(DataStorageDataClient.ModelExists(token));
            Assert.True(DataStorageDataClient.ModelExists(token, server, modelPath));
            Assert.True(DataStorageDataClient.ModelExists(token, server));
            Assert.False(DataStorageDataClient.ModelExists(token, server, modelPath + " copy"));
            Assert.Equal(DataFormatVersion.Current, DataStorageDataClient.ModelDataFormatVersion(token));
            Assert.Equal(DataFormatVersion.Current, DataStorageDataClient.ModelDataFormatVersion(token, server));
            Assert.True(DataStorageDataClient.IsServiceAlive(server));

            Assert.Equal(163, DataStorageDataClient.GetMaxModelPathLength(token, server));
            Assert.True(DataStorageDataClient.IsValidServerModelPath(token, server, modelPath));
            Assert.True(DataStorageDataClient.FolderExists(token, server, "Projects/Tests"));
            Assert.Equal(LockStatus.OK, DataStorageDataClient.LockData(token, 0, null, out EpisodeGuid creationDate));
            Assert.Equal(EpisodeGuid.Invalid, creationDate);
            Assert.Equal(LockStatus.DoubleUnlock, DataStorageDataClient.UnlockData(token));
            Assert.True(DataStorageDataClient.IsDataLocked(token));
            Assert.False(DataStorageDataClient.IsModelLockedByAdmin(token, out bool readOnly));
        }

        [Fact]
        public void ModelCallsFailAsTheServiceAnswers()
        {
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Depot", ("Elements.dat", "racks"));
            string server = TestHost.Settings.ServerName;

            var missingIdentity = new ModelIdentity(new GUIDValue(Guid.NewGuid()));
            ServiceModelSessionToken missing = TestHost.Token(missingIdentity, "Projects/Tests/Gone");
            NodeInfo cached = NodeInfoManager.Instance.GetNodeInfo(missingIdentity, server, false);
            Assert.Throws<ServerModelMissingException>(() => DataStorageDataClient.LocateModel(missing));
            Assert.NotSame(cached, NodeInfoManager.Instance.GetNodeInfo(missingIdentity, server, false));

            Assert.Throws<CentralModelAlreadyExistsException>(() => DataStorageDataClient.CreateModel(token, token.ModelLocation.RelativePath,
                new ProductReleaseVersion(), DataFormatVersion.Current, new PermissionsFormatVersion()));

            using (TestHost.Override(settings => settings.ServerOperationsAllowed = false))
            {
                Assert.Throws<ServerCommandSkippedException>(() => DataStorageDataClient.LocateModel(token));
            }

            using (TestHost.Override(settings => settings.ServerName = "unknown.test.localhost"))
            {
                Assert.Throws<ServerCommunicationException>(() => DataStorageDataClient.ModelDataFormatVersion(token));
            }
        }
    }
}
