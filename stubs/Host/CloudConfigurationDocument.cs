// The cloud configuration JSON that the stand-ins for the host's configuration provider and for
// the config client read: per region its service endpoints and storage settings, plus the
// configuration values and insight endpoints.
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace HostStandIn
{
    public class CloudConfigurationDocument
    {
        public CloudConfigurationDocument(JObject root)
        {
            Root = root;
        }

        public JObject Root { get; private set; }

        public static CloudConfigurationDocument Parse(string json) => new CloudConfigurationDocument(JObject.Parse(json));

        /// <summary>
        /// The document the host settings name.
        /// </summary>
        public static CloudConfigurationDocument FromSettings()
        {
            HostSettings settings = HostSettings.Current;
            return Parse(File.ReadAllText(settings.FullPath(settings.ConfigurationFile)));
        }

        public JObject Region(string region) => Root["Regions"]?[region] as JObject;

        /// <summary>
        /// The endpoint of a service in a region, or null when either is unknown.
        /// </summary>
        public Uri GetEndpoint(string region, string serviceName)
        {
            string value = (string)Region(region)?["Endpoints"]?[serviceName];
            return value == null ? null : new Uri(value);
        }

        public string GetRegionValue(string region, string key) => (string)Region(region)?[key];
    }
}
