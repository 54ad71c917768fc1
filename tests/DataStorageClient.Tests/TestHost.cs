using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.CloudWorksharing.ModelOperations;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using CloudStandIn;
using HostStandIn;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataStorageClient.Tests
{
    /// <summary>
    /// The host's part for the tests: settings in a temp folder, the cloud model service stand-in
    /// under the settings' server name, and the library started by the host's event.
    /// </summary>
    internal static class TestHost
    {
        /// <summary>
        /// Every session token is built for this region, which matches the US entry in
        /// configuration.json.
        /// </summary>
        public const string Region = "US";
        /// <summary>
        /// Lazy runs Start once, on the first access to Service, and every later access reuses that
        /// service.
        /// </summary>
        private static readonly Lazy<CloudModelService> _service = new Lazy<CloudModelService>(Start);

        public static CloudModelService Service => _service.Value;
        public static HostSettings Settings => Service.Settings;
        public static Application Application { get; private set; }
        public static string Folder { get; private set; }
        /// <summary>
        /// One project GUID for the whole process, shared by all tokens and by the cache path in
        /// ReadWriteTests.
        /// </summary>
        public static string ProjectGuid { get; } = Guid.NewGuid().ToString();

        /// <summary>
        /// A second user of the service, besides the signed-in one.
        /// </summary>
        public static CloudUser Colleague { get; private set; }

        private static CloudModelService Start()
        {
            // A unique folder per process, so runs do not share settings, journals or uploaded
            // files.
            Folder = Path.Combine(Path.GetTempPath(), "dsc-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            int port = FreePort();
            string endpoint = "http://127.0.0.1:" + port + "/";
            var regions = new
            {
                US = new { Endpoints = new { model = endpoint, versioning = endpoint }, S3BucketRegion = "us-east-1", S3BucketName = "models", StorageProviderName = "S3" },
                FEDRAMP = new { Endpoints = new { model = endpoint + "fed/", versioning = endpoint + "fed/" }, S3BucketRegion = "us-gov-west-1", S3BucketName = "models", StorageProviderName = "S3" }
            };
            var configuration = new { PubNubOrigin = "pubsub.test", LafOrigin = "laf.test", ModelHistoryPageSize = 40, UpsOrigin = "ups.test", InsightEnabled = true };
            var insight = new { Server = endpoint + "insight", Health = endpoint + "insight/health", SupportUrls = new[] { endpoint + "support/1", endpoint + "support/2" } };
            File.WriteAllText(Path.Combine(Folder, "configuration.json"), JsonConvert.SerializeObject(new { Regions = regions, Configuration = configuration, Insight = insight }));
            var settings = new HostSettings
            {
                ServerName = "cloud.test.localhost",
                UserId = "7",
                UserName = "tester",
                AccessToken = "tester-access-token",
                IdToken = "tester-id-token",
                RestPort = port,
                PatientAccessWaitMilliseconds = 20,
                PatientAccessMaxTries = 5
            };
            // The settings are written and then loaded back through HostSettings.Load, so the
            // service gets the object as the loader produces it rather than the one built here.
            File.WriteAllText(Path.Combine(Folder, "settings.json"), JsonConvert.SerializeObject(settings));
            HostSettings loaded = HostSettings.Load(Path.Combine(Folder, "settings.json"));

            CloudModelService service = CloudModelService.Start(loaded);
            // The colleague is added before the library starts, so ColleagueToken can be used in
            // any test.
            Colleague = service.AddUser("colleague", "colleague-access-token");
            Application = new Application();
            Application.ApplicationInitialized += RcmCodeRestructuringScaffold.HandleApplicationInitialized;
            Application.RaiseApplicationInitialized();
            return service;
        }

        public static string JournalPath => Settings.FullPath(Settings.JournalFile);

        public static string Journal()
        {
            // Returns an empty string before any journal exists, so a test taking Journal().Length
            // as its offset starts from 0.
            return File.Exists(JournalPath) ? File.ReadAllText(JournalPath) : "";
        }

        /// <summary>
        /// Changes the settings until the result is disposed.
        /// </summary>
        public static IDisposable Override(Action<HostSettings> change)
        {
            // Takes a deep copy through a JSON round trip before the change, so later edits to
            // Settings cannot alter the snapshot.
            HostSettings saved = JsonConvert.DeserializeObject<HostSettings>(JsonConvert.SerializeObject(Settings));
            change(Settings);
            // Restores into the same Settings instance, which the service keeps using. Replace
            // makes collections such as Endpoints be rebuilt from the snapshot instead of merged
            // with values added during the override. Nested overrides undo in reverse order as
            // their using blocks end.
            return new Restore(() => JsonConvert.PopulateObject(JsonConvert.SerializeObject(saved), Settings, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace }));
        }

        public static ServiceModelSessionToken Token(ModelIdentity identity, string modelPath, string operation = "Test")
        {
            return TokenFor(Settings.UserId, Settings.UserName, Settings.AccessToken, identity, modelPath, operation);
        }

        /// <summary>
        /// A session token of the colleague for the same model.
        /// </summary>
        public static ServiceModelSessionToken ColleagueToken(ServiceModelSessionToken token, string operation = "Test")
        {
            // Same model identity and path as the given token, but the colleague's id, name and
            // access token, so the service sees a second user on the model.
            return TokenFor(Colleague.Id.ToString(), Colleague.Name, Colleague.AccessToken, token.ModelIdentity, token.ModelLocation.RelativePath, operation);
        }

        private static ServiceModelSessionToken TokenFor(string userId, string userName, string accessToken, ModelIdentity identity, string modelPath, string operation)
        {
            // Server-type location on the settings' server name, tagged with the US region.
            var location = new ModelLocation(Settings.ServerName, modelPath, ModelLocationType.Server) { Region = Region };
            return DataStorageClientUtils.createServiceModelSessionToken(operation, ProjectGuid, identity, location,
                userId, userName, accessToken, Environment.MachineName);
        }

        /// <summary>
        /// A new model at a unique path, saved to central once with the given files as resources.
        /// </summary>
        public static ServiceModelSessionToken CreateSavedModel(string name, params (string FileName, string Content)[] resources)
        {
            // Appending 8 hex digits of a new GUID keeps model paths unique even when tests reuse
            // a name.
            string modelPath = "Projects/Tests/" + name + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The model is created with a token holding a random identity, and the identity the
            // service returns is used for the real token.
            ModelIdentity identity = DataStorageDataClient.CreateModel(Token(new ModelIdentity(new GUIDValue(Guid.NewGuid())), modelPath), modelPath,
                new ProductReleaseVersion(), DataFormatVersion.Current, new PermissionsFormatVersion());
            ServiceModelSessionToken token = Token(identity, modelPath);
            ModelDataAccessToken access = DataStorageDataClient.BeginSave(token, new VersionNumber(-1, 1), true);
            foreach (var (fileName, content) in resources)
            {
                // Each file gets its own GUID subfolder, so it keeps its given file name even when
                // two models use the same names.
                string local = Path.Combine(Folder, Guid.NewGuid().ToString("N"), fileName);
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                File.WriteAllText(local, content);
                // The remote name is the model name, a slash, and the file name.
                DataStorageDataClient.UploadFile(token, access, local, name + "/" + fileName);
            }
            // The model is saved as version 1 with a new episode.
            DataStorageDataClient.CommitSave(token, access, new VersionNumber(-1, 1), "First save", new EpisodeGuid(new GUIDValue(Guid.NewGuid())), true);
            return token;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private class Restore : IDisposable
        {
            private readonly Action _restore;

            public Restore(Action restore)
            {
                _restore = restore;
            }

            public void Dispose() => _restore();
        }
    }
}
