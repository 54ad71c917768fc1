// Stand-in for the host's cloud configuration provider: endpoints per region and service, and
// per region the storage bucket and provider, all read from the configuration JSON that the host
// settings name.
using System;
using System.Threading.Tasks;
using Autodesk.Http;
using Autodesk.Revit.CloudConfiguration.Abstractions;
using HostStandIn;

namespace Autodesk.Revit.CloudConfiguration
{
    public interface ICloudConfigurationProvider
    {
        Task<UriFragment> GetServiceEndpointAsync(string region, string serviceName);
        ICloudSettings GetCloudSettings();
        string S3BucketRegionKey { get; }
    }
}

namespace Autodesk.Revit.CloudConfiguration.Abstractions
{
    public interface ICloudSettings
    {
        Task<string> GetS3BucketRegionAsync(string region);
        Task<string> GetS3BucketNameAsync(string region);
        Task<string> GetDataStorageProviderNameAsync(string region);
    }
}

namespace HostStandIn
{
    public class CloudConfigurationProvider : Autodesk.Revit.CloudConfiguration.ICloudConfigurationProvider, ICloudSettings
    {
        public string S3BucketRegionKey => "Region";

        public Task<UriFragment> GetServiceEndpointAsync(string region, string serviceName)
        {
            Uri endpoint = CloudConfigurationDocument.FromSettings().GetEndpoint(region, serviceName);
            UriFragment fragment = endpoint == null ? null : new UriFragment
            {
                Scheme = endpoint.Scheme,
                Host = endpoint.Host,
                Port = endpoint.Port,
                Path = endpoint.AbsolutePath
            };
            return Task.FromResult(fragment);
        }

        public ICloudSettings GetCloudSettings() => this;

        public Task<string> GetS3BucketRegionAsync(string region) => Task.FromResult(CloudConfigurationDocument.FromSettings().GetRegionValue(region, "S3BucketRegion"));
        public Task<string> GetS3BucketNameAsync(string region) => Task.FromResult(CloudConfigurationDocument.FromSettings().GetRegionValue(region, "S3BucketName"));
        public Task<string> GetDataStorageProviderNameAsync(string region) => Task.FromResult(CloudConfigurationDocument.FromSettings().GetRegionValue(region, "StorageProviderName"));
    }
}
