using System.IO;
using System.Linq;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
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
            // Saving a new model commits version 1, and the empty Empty.dat must come back as an
            // empty string through the normal read path.
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Tower", ("Elements.dat", "walls and doors"), ("Empty.dat", ""));

            Assert.Equal(1, TestHost.Service.FindModel(token.ModelIdentity.IdentityGUID.GUID).LatestVersionNumber);
            Assert.Equal("walls and doors", StoredContent(token, "Elements.dat"));
            Assert.Equal("", ReadWriteTests.Read(token)["Empty.dat"]);
        }

        [Fact]
        public void SaveGoesThroughTheServiceWhenTheHostDisablesDirectStorageAccess()
        {
            // The override lasts until the using block ends; with direct storage access off, the
            // upload must still land as the stored object of the new version.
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

            // The lookups agree with the token whether they are given the server, the server and
            // path, or neither; a path with " copy" appended names no model.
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
        }

        [Fact]
        public void CreatingAModelWhereOneIsFails()
        {
            // Creating a model again at the path of an existing one must throw rather than
            // succeed.
            ServiceModelSessionToken token = TestHost.CreateSavedModel("Depot", ("Elements.dat", "racks"));

            Assert.Throws<CentralModelAlreadyExistsException>(() => DataStorageDataClient.CreateModel(token, token.ModelLocation.RelativePath,
                new ProductReleaseVersion(), DataFormatVersion.Current, new PermissionsFormatVersion()));
        }
    }
}
