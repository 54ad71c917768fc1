using System;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.CloudWorksharing.ModelOperations;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using CloudStandIn;
using DataStorageClient;
using HostStandIn;

namespace Example
{
    /// <summary>
    /// Does the host's part: starts the cloud model service stand-in, raises the host's
    /// "application initialized" event so the library captures the host's services, then creates
    /// a model, saves one resource to central, finds the model again and reads the resource back.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// No exception is caught here, so a failing call ends the process before the return of 0.
        /// </summary>
        public static int Main(string[] args)
        {
            HostSettings settings = HostSettings.Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json"));

            using (CloudModelService service = CloudModelService.Start(settings))
            {
                var application = new Application();
                // The handler must be subscribed before the event is raised, or it would not see
                // this event.
                application.ApplicationInitialized += RcmCodeRestructuringScaffold.HandleApplicationInitialized;
                application.RaiseApplicationInitialized();
                // Only a status line: the run goes on whether the provider shows as captured or
                // missing.
                Console.WriteLine("Started: cloud configuration provider " + (RcmCodeRestructuringScaffold.CloudConfigurationProvider != null ? "captured" : "missing")
                    + ", transmitter " + (RcmCodeRestructuringScaffold.AECDMTransmitterAddOnLoaded() ? "loaded" : "not loaded"));

                string projectGuid = Guid.NewGuid().ToString();
                // The local time stamp (year, month, day, hyphen, then 24-hour hours, minutes and
                // seconds) gives each run its own model path, though two runs within the same
                // second share one.
                string modelPath = "Projects/Example/Tower " + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                var location = new ModelLocation(settings.ServerName, modelPath, ModelLocationType.Server) { Region = "US" };

                // The model has no identity yet, so this token carries a fresh GUID; later tokens
                // use the identity CreateModel returns instead.
                ServiceModelSessionToken createToken = DataStorageClientUtils.createServiceModelSessionToken("CreateModel", projectGuid,
                    new ModelIdentity(new GUIDValue(Guid.NewGuid())), location, settings.UserId, settings.UserName, settings.AccessToken, Environment.MachineName);
                ModelIdentity identity = DataStorageDataClient.CreateModel(createToken, modelPath, new ProductReleaseVersion(), DataFormatVersion.Current, new PermissionsFormatVersion());
                Console.WriteLine("Created model " + modelPath + " with identity " + identity);

                // This token is built once from the returned identity and serves all later calls,
                // including the read-back.
                ServiceModelSessionToken token = DataStorageClientUtils.createServiceModelSessionToken("SaveModel", projectGuid,
                    identity, location, settings.UserId, settings.UserName, settings.AccessToken, Environment.MachineName);
                string localFile = Path.Combine(Path.GetTempPath(), "Elements.dat");
                // The text is 26 characters and File.WriteAllText writes UTF-8 without a byte
                // order mark, so the size printed below is 26 bytes.
                File.WriteAllText(localFile, "Level 1: 42 walls, 7 doors");
                // The access token returned here ties the upload and the commit to this save; the
                // same VersionNumber(-1, 1) is passed again to CommitSave.
                ModelDataAccessToken access = DataStorageDataClient.BeginSave(token, new VersionNumber(-1, 1), true);
                // The local temp file is stored under the resource name "Tower/Elements.dat".
                DataStorageDataClient.UploadFile(token, access, localFile, "Tower/Elements.dat");
                var episode = new EpisodeGuid(new GUIDValue(Guid.NewGuid()));
                DataStorageDataClient.CommitSave(token, access, new VersionNumber(-1, 1), "First save to central", episode, true);
                Console.WriteLine("Saved resource Elements.dat (" + new FileInfo(localFile).Length + " bytes) as version 1");

                Console.WriteLine("Located the model at " + DataStorageDataClient.LocateModel(token)
                    + "; it exists: " + DataStorageDataClient.ModelExists(token));

                var reader = new ModelServiceClient();
                // The local version is built from a default VersionNumber and the Invalid episode
                // and GUID values.
                var noLocalVersion = new ModelVersion(new VersionNumber(), new ModelHistoryCheckInfo(EpisodeGuid.Invalid, GUIDValue.Invalid));
                // The out access token is needed by every ReadData call and by EndReadData; the
                // second out value is discarded.
                var resources = reader.BeginReadData(token, noLocalVersion, out ModelDataAccessToken readAccess, out _, ReadDataOption.ReadAllModelData);
                foreach (var resource in resources)
                {
                    // Each resource is written under a ReadBack folder in the temp path, named
                    // after its resource file name.
                    string readFile = Path.Combine(Path.GetTempPath(), "ReadBack", resource.Key.ResourceFileName);
                    reader.ReadData(token, readAccess, resource.Key, readFile);
                    Console.WriteLine("Read back " + resource.Key.ResourceFileName + " of version " + resource.Key.Revision + ": " + File.ReadAllText(readFile));
                }
                // Closes the read with the same access token, after every listed resource has been
                // read.
                reader.EndReadData(token, readAccess, Guid.Empty);
            }
            return 0;
        }
    }
}
