// Stand-in for the cloud storage client library. Provider "S3" keeps objects as files under the
// storage folder of the host settings. Reads take signed URIs (s3://bucket/key?expires=&signature=)
// and writes take the temporary credentials the cloud model service issued; an expired or forged
// URI or credential fails with 403, a missing object with 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Bcg.Http;
using Autodesk.RevitServer.Storage.S3;
using HostStandIn;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Autodesk.RevitServer.Storage
{
    public interface IDataStorage
    {
        string Name { get; }
        Task GetFileAsync(GetDataRequest request, string localFile, CancellationToken cancellationToken = default);
        Task PutFileAsync(PutDataRequest request, string localFile, CancellationToken cancellationToken);
    }

    public class GetDataRequest
    {
        public Uri Uri { get; set; }
        public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>();
    }

    public class PutDataRequest
    {
        public string Key { get; set; }
        public string ContentType { get; set; }
        public IDictionary<string, object> Metadata { get; } = new Dictionary<string, object>();
    }

    public static class ProviderFactory
    {
        public static IDataStorage CreateProvider(string providerName)
        {
            if (providerName != FileSystemStorage.ProviderName)
            {
                throw new NotSupportedException("Unknown storage provider " + providerName);
            }
            return new FileSystemStorage();
        }
    }

    public static class StorageServiceCollectionExtensions
    {
        public static IServiceCollection AddRevitServerStorage(this IServiceCollection services, ILogger logger, string providerName, S3HashingAlgorithm hashing)
        {
            services.AddSingleton<IDataStorage>(provider => ProviderFactory.CreateProvider(providerName));
            return services;
        }
    }

    public class FileSystemStorage : IDataStorage
    {
        public const string ProviderName = "S3";

        public string Name => ProviderName;

        public static string ObjectPath(string key)
        {
            string root = HostSettings.Current.FullPath(HostSettings.Current.StorageFolder);
            return Path.Combine(root, key.Replace('/', Path.DirectorySeparatorChar));
        }

        public async Task GetFileAsync(GetDataRequest request, string localFile, CancellationToken cancellationToken = default)
        {
            string key = StorageSigning.VerifySignedUri(request.Uri);
            string objectPath = ObjectPath(key);
            if (!File.Exists(objectPath))
            {
                throw new HttpRequestStatusException(HttpStatusCode.NotFound, "No object under " + key);
            }
            using (FileStream source = File.OpenRead(objectPath))
            using (FileStream target = File.Create(localFile))
            {
                await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task PutFileAsync(PutDataRequest request, string localFile, CancellationToken cancellationToken)
        {
            request.Metadata.TryGetValue("TemporaryCredentials", out object credentials);
            StorageSigning.VerifyWrite(credentials as Amazon.SecurityToken.Model.Credentials, request.Key);
            string objectPath = ObjectPath(request.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(objectPath));
            using (FileStream source = File.OpenRead(localFile))
            using (FileStream target = File.Create(objectPath))
            {
                await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}

namespace Autodesk.RevitServer.Storage.S3
{
    public enum S3HashingAlgorithm
    {
        MD5,
        XXHash
    }
}
