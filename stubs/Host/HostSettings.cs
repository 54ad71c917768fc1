// Settings of the stand-ins for the host application, its sign-in and the cloud model service:
// one JSON file, read once at start. Relative paths are taken from the file's folder.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace HostStandIn
{
    public class HostSettings
    {
        public static HostSettings Current { get; set; } = new HostSettings();

        public string ServerName { get; set; } = "";
        public string UserId { get; set; } = "";
        public string UserName { get; set; } = "";
        public string AccessToken { get; set; } = "";
        public string IdToken { get; set; } = "";
        public string JournalFile { get; set; } = "journal.txt";
        public string OptionsFile { get; set; } = "options.ini";
        public string StorageFolder { get; set; } = "storage";
        public string CacheFolder { get; set; } = "cache";
        public int RestPort { get; set; }
        public string ConfigurationFile { get; set; } = "configuration.json";
        public Dictionary<string, string> Endpoints { get; set; } = new Dictionary<string, string>();
        public string ProductReleaseName { get; set; } = "Host Product 2027";
        public string VersionBuild { get; set; } = "27.0.0.0";
        public int PatientAccessWaitMilliseconds { get; set; } = 1000;
        public int PatientAccessMaxTries { get; set; } = 30;
        public bool ServerOperationsAllowed { get; set; } = true;
        public bool DisableDirectStorageAccess { get; set; }
        public bool SliceTaskWait { get; set; }
        public bool ServerUIDisabled { get; set; }
        public bool DisableCacheCentralModel { get; set; }
        public bool UseBuiltInCloudServerName { get; set; }
        public bool ReadEndpointConfigFromFile { get; set; } = true;
        public bool FederalEnvironment { get; set; }

        [JsonIgnore]
        public string BaseFolder { get; private set; } = Directory.GetCurrentDirectory();

        /// <summary>
        /// Reads the settings file and makes it the current settings.
        /// </summary>
        public static HostSettings Load(string path)
        {
            HostSettings settings = JsonConvert.DeserializeObject<HostSettings>(File.ReadAllText(path)) ?? new HostSettings();
            settings.BaseFolder = Path.GetDirectoryName(Path.GetFullPath(path));
            Current = settings;
            return settings;
        }

        public string FullPath(string path)
        {
            return string.IsNullOrEmpty(path) ? path : Path.GetFullPath(Path.Combine(BaseFolder, path));
        }
    }
}
