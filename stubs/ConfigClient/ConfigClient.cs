// Stand-in for the cloud configuration client: it reads the configuration JSON from the file the
// host settings name (debug mode) or over HTTP from the configuration service URI, and answers
// endpoints, configuration values and insight endpoints from it. Also the static endpoint
// settings of the base client libraries and the endpoint element of the model proxy
// configuration.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using HostStandIn;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.Config.Client
{
    public interface ILogger
    {
        void LogMessage(string message);
    }

    public abstract class ConfigSettingsAccessor
    {
        protected ConfigSettingsAccessor(ILogger logger)
        {
            Logger = logger;
        }

        public ILogger Logger { get; private set; }

        public abstract Task<string> ReadAsync();
    }

    public class RevitCloudClientSettingsWrapper
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly ConfigSettingsAccessor _accessor;
        private CloudConfigurationDocument _document;

        public RevitCloudClientSettingsWrapper(ConfigSettingsAccessor accessor)
        {
            _accessor = accessor;
        }

        public static string ModelPermissionsServiceName => "model";
        public static string VersioningServiceName => "versioning";

        public static ConfigSettingsAccessor CreateRevitConfigSettingsFileAccessor(ILogger logger) => new FileAccessor(logger);

        public static ConfigSettingsAccessor CreateRevitConfigSettingsServiceAccessor(ILogger logger, Uri configUri) => new ServiceAccessor(logger, configUri);

        public bool AcquiredRevitConfiguration() => _document != null;

        public async Task<Autodesk.Bcg.Configuration.EndpointElement> GetServiceEndpointAsync(string region, string serviceName)
        {
            CloudConfigurationDocument document = await LoadAsync().ConfigureAwait(false);
            return Autodesk.Bcg.Configuration.EndpointElement.From(serviceName, document?.GetEndpoint(region, serviceName));
        }

        public async Task<RevitConfiguration> GetRevitConfigurationAsync()
        {
            CloudConfigurationDocument document = await LoadAsync().ConfigureAwait(false);
            return document?.Root["Configuration"] is JObject configuration ? new RevitConfiguration(configuration) : null;
        }

        public async Task<Autodesk.Bcg.Configuration.EndpointElement> GetInsightServerEndpointAsync() => InsightEndpoint(await LoadAsync().ConfigureAwait(false), "Server");

        public async Task<Autodesk.Bcg.Configuration.EndpointElement> GetInsightHealthEndpointAsync() => InsightEndpoint(await LoadAsync().ConfigureAwait(false), "Health");

        public async Task<Autodesk.Bcg.Configuration.EndpointElement[]> GetInsightSupportURLsAsync()
        {
            CloudConfigurationDocument document = await LoadAsync().ConfigureAwait(false);
            JArray urls = document?.Root["Insight"]?["SupportUrls"] as JArray;
            return urls?.Select(url => Autodesk.Bcg.Configuration.EndpointElement.From("SupportUrl", new Uri((string)url))).ToArray();
        }

        private static Autodesk.Bcg.Configuration.EndpointElement InsightEndpoint(CloudConfigurationDocument document, string name)
        {
            string url = (string)document?.Root["Insight"]?[name];
            return url == null ? null : Autodesk.Bcg.Configuration.EndpointElement.From(name, new Uri(url));
        }

        /// <summary>
        /// Reads the configuration once; a failed read is logged and tried again on the next call.
        /// </summary>
        private async Task<CloudConfigurationDocument> LoadAsync()
        {
            if (_document == null)
            {
                try
                {
                    _accessor.Logger.LogMessage("Reading the cloud configuration");
                    _document = CloudConfigurationDocument.Parse(await _accessor.ReadAsync().ConfigureAwait(false));
                }
                catch (Exception e)
                {
                    _accessor.Logger.LogMessage("Reading the cloud configuration failed: " + e.GetType().Name + " " + e.Message);
                }
            }
            return _document;
        }

        private class FileAccessor : ConfigSettingsAccessor
        {
            public FileAccessor(ILogger logger) : base(logger) { }

            public override Task<string> ReadAsync()
            {
                HostSettings settings = HostSettings.Current;
                return File.ReadAllTextAsync(settings.FullPath(settings.ConfigurationFile));
            }
        }

        private class ServiceAccessor : ConfigSettingsAccessor
        {
            private readonly Uri _configUri;

            public ServiceAccessor(ILogger logger, Uri configUri) : base(logger)
            {
                _configUri = configUri;
            }

            public override async Task<string> ReadAsync()
            {
                using (HttpResponseMessage response = await Client.GetAsync(_configUri).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// The configuration values of the "Configuration" section.
    /// </summary>
    public class RevitConfiguration
    {
        private readonly JObject _values;

        public RevitConfiguration(JObject values)
        {
            _values = values;
        }

        public string GetPubNubOrigin() => (string)_values["PubNubOrigin"];
        public string GetLafOrigin() => (string)_values["LafOrigin"];
        public int GetModelHistoryPageSize() => (int)_values["ModelHistoryPageSize"];
        public string GetUpsOrigin() => (string)_values["UpsOrigin"];
        public bool GetInsightEnabled() => (bool?)_values["InsightEnabled"] ?? false;
    }
}

namespace Autodesk.Bcg.Configuration
{
    public class EndpointElement
    {
        public string Name { get; set; }
        public string Scheme { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Path { get; set; }
        public bool LockItem { get; set; }

        public static EndpointElement From(string name, Uri uri)
        {
            return uri == null ? null : new EndpointElement { Name = name, Scheme = uri.Scheme, Host = uri.Host, Port = uri.Port, Path = uri.AbsolutePath };
        }
    }

    /// <summary>
    /// The static endpoint settings: the endpoints that the host settings list by name.
    /// </summary>
    public class Settings
    {
        public static Settings EndpointSettings { get; } = new Settings();

        public Settings Endpoints => this;

        public EndpointElement GetEndpoint(string name)
        {
            return HostSettings.Current.Endpoints.TryGetValue(name, out string url) ? EndpointElement.From(name, new Uri(url)) : null;
        }
    }
}

namespace Autodesk.C4R.Model.Common.ClientServer.Proxy.Configurations
{
    public class EndpointElement
    {
        public string Name { get; set; }
        public string Scheme { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Path { get; set; }
        public bool LockItem { get; set; }
    }
}
