/*
 * Keeps one process-wide IDataStorage, created through dependency injection for a named storage
 * provider. Instance is created lazily with double-checked locking. GetStorageProvider returns the
 * cached storage while the requested name matches the current one, and otherwise builds a new one
 * that replaces it. A null configuration falls back to the "S3" provider.
 */
using System;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.RevitServer.Storage;
using Autodesk.RevitServer.Storage.S3;
using DataStorageClient;
using Microsoft.Extensions.DependencyInjection;
using RSCloudClient.Logging;

namespace RSCloudClient
{
    public class DataStorageProvider
    {
        private static readonly object _lockObject = new object();
        private static DataStorageProvider _instance = null;
        /// <summary>
        /// Replaced whenever a different provider name is requested, so callers that alternate
        /// between names rebuild it each time.
        /// </summary>
        private IDataStorage _dataStorage;

        public static DataStorageProvider Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new DataStorageProvider();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Name of the storage provider that is being currently used.
        /// </summary>
        public string CurrentProviderName => _dataStorage?.Name ?? string.Empty;

        public IDataStorage GetStorageProvider(string providerName)
        {
            lock (_lockObject)
            {
                // string.Equals here compares ordinally and is case-sensitive, so "s3" and "S3"
                // count as different names and cause a rebuild.
                if (_dataStorage != null && CurrentProviderName.Equals(providerName))
                {
                    return _dataStorage;
                }

                var serviceCollection = new ServiceCollection();
                // Registers the storage with this provider's Logger and XXHash hashing. A new
                // service provider is built on every switch of provider.
                serviceCollection.AddRevitServerStorage(Logger, providerName, S3HashingAlgorithm.XXHash);

                var serviceProvider = serviceCollection.BuildServiceProvider();
                _dataStorage = serviceProvider.GetRequiredService<IDataStorage>();

                return _dataStorage;
            }
        }

        public IDataStorage GetStorageProvider(RevitServerStorageConfiguration storageConfiguration)
        {
            if (storageConfiguration != null)
            {
                return GetStorageProvider(storageConfiguration.ProviderName);
            }

            return GetStorageProvider("S3");
        }

        public Microsoft.Extensions.Logging.ILogger Logger { get; private set; } = new JournalLogger();
    }
}
