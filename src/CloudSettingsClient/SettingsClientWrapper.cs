using Autodesk.Bcg.Configuration;
using Autodesk.Revit.Config.Client;
using System;
using System.Threading.Tasks;

namespace CloudSettingsClient
{
    public class SettingsClientWrapper
    {
        // NOTE: It's assumed the service management and version services could be different endpoints with the different
        // region by default. So, to access their service endpoint, please provide corresponding region name in string.

        /// <summary>
        /// Region name for GLOBAL.
        /// </summary>
        public static readonly string DefaultRegion = "GLOBAL";

        /// <summary>
        /// Region name for FEDRAMP.
        /// </summary>
        public static readonly string FederalRegion = "FEDRAMP";

        /// <summary>
        /// Sevice Name of ManagementService
        /// </summary>
        public static readonly string ManagementServiceName = "mgmt";

        /// <summary>
        /// Sevice Name of ModelService
        /// </summary>
        public static readonly string ModelServiceName = "model";

        /// <summary>
        /// Sevice Name of VersioningService
        /// </summary>
        public static readonly string VersioningServiceName = "versioning";

        /// <summary>
        /// Sevice Name of GatewayService
        /// </summary>
        public static readonly string GatewayServiceName = "gateway";

        /// <summary>
        /// Sevice Name of DocsService
        /// </summary>
        public static readonly string DocsServiceName = "docs";

        /// <summary>
        /// Constant value for S3 bucket region info.
        /// </summary>
        public static readonly string S3BucketRegionKey = @"Region";

        /// <summary>
        /// This flag could be used to indentify whether the resident Revit local is targeting FedRAMP or not.
        /// </summary>
        private static bool? isFedRampEnabled = null;

        // Local variable which records the queried service endpoint from config.json
        private static Uri sUri = CloudSettingsClient.AwsEnvironment.CloudFrontUri;
        // Local variable which records the ADP info about the download cloud configuration
        private static string AdpInfo = string.Empty;
        // Local const variable which records the success info about the download cloud configuration
        private static readonly string AdpInfoDownloadSucceed = @"Download cloud configuration settings successfully.";

        // Lock object to set AdpInfo value
        private static readonly object sLockObjForAdp = new object();

        // Local JournelLogger to run through config object which used to get RevitConfiguration as "_Logger" object in RevitCloudClientSeetingsWrapper class
        private static readonly JournalLogger jLogger = new JournalLogger();

        /// <summary>
        /// Caches the result after the first call. If the instance lookup returns null, the flag
        /// stays unset and the session counts as not federal; later calls then retry the lookup.
        /// </summary>
        internal static bool IsFederalEnvironment()
        {
            // Shortcut to skip the same routines in the following calls.
            if (isFedRampEnabled.HasValue)
            {
                return isFedRampEnabled.Value;
            }

            // Any failure during detection is cached as false, so that session keeps using the
            // region the caller passes in.
            try
            {
                // Detect the federal environment base on available string.
                var adWebServices = Autodesk.Revit.AdWebServicesBase.GetInstance();
                if (adWebServices != null)
                {
                    isFedRampEnabled = (adWebServices.Environment == Autodesk.Revit.AdWebServicesEnvironment.Fedramp);
                }
            }
            catch (Exception ex)
            {
                isFedRampEnabled = false;

                DataStorageServices.JournalService.outputComment("IsFederalEnvironment failed due to " + ex.ToString());
            }

            return isFedRampEnabled.GetValueOrDefault();
        }

        /// <summary>
        /// Creates the settings wrapper at most once per process using double-checked locking. The
        /// check outside the lock avoids contention once a configuration has been acquired. The
        /// check inside the lock stops two threads from both building a wrapper.
        /// </summary>
        internal static RevitCloudClientSettingsWrapper GetCloudSettings()
        {
            // A wrapper that exists but has not acquired its configuration is treated as missing.
            // Each call then builds a new wrapper, so a failed download is retried on the next
            // call.
            if (HasRevitConfiguration())
            {
                return rvtCloudSettingsWrapper;
            }

            lock (sLockObj)
            {
                if (HasRevitConfiguration())
                {
                    return rvtCloudSettingsWrapper;
                }

                // When the debug switch reads endpoints from a file, the local settings accessor
                // is used and the service is never contacted.
                if (Autodesk.Revit.DB.Collaborate.DebugModeInterface.readEndpointConfigFromFile()) // For debug purpose.
                {
                    rvtCloudSettingsWrapper = new RevitCloudClientSettingsWrapper(RevitCloudClientSettingsWrapper.CreateRevitConfigSettingsFileAccessor(jLogger));
                }
                else
                {
                    // Since the diagnostic was previously done at the config loading time for cloud.exe, we could check on the
                    // original static endpoint, in which the config service URL should be stored before first time GetConfig(), for the CLOUD_DIAG pupose.
                    var endpoint = Autodesk.Bcg.Configuration.Settings.EndpointSettings.Endpoints.GetEndpoint("ServiceConfig");
                    // A localhost ServiceConfig endpoint is logged as a failure and null is
                    // returned. sUri is left unchanged and no wrapper is created, so every later
                    // call takes this path again.
                    if (endpoint != null && endpoint.Host == "localhost")
                    {
                        var logEndpoint = new UriBuilder(endpoint.Scheme, endpoint.Host, endpoint.Port, endpoint.Path).Uri;
                        DataStorageServices.JournalService.outputComment(string.Format("Fail to get revit config from {0}.", logEndpoint.ToString()));
                        return null;
                    }

                    // A missing ServiceConfig endpoint falls back to the built-in CloudFront
                    // config URI. sUri is stored here so that RecordAdpInfo can report which
                    // address the download came from.
                    sUri = endpoint != null ? new UriBuilder(endpoint.Scheme, endpoint.Host, endpoint.Port, endpoint.Path).Uri : CloudSettingsClient.AwsEnvironment.CloudFrontUri;

                    rvtCloudSettingsWrapper = new RevitCloudClientSettingsWrapper(RevitCloudClientSettingsWrapper.CreateRevitConfigSettingsServiceAccessor(jLogger, sUri));
                }

                return rvtCloudSettingsWrapper;
            }
        }

        internal static Autodesk.C4R.Model.Common.ClientServer.Proxy.Configurations.EndpointElement ConvertFromBcgEndpointElement(EndpointElement bcgEndpointElement)
        {
            return new Autodesk.C4R.Model.Common.ClientServer.Proxy.Configurations.EndpointElement()
            {
                Host = bcgEndpointElement.Host,
                LockItem = bcgEndpointElement.LockItem,
                Name = bcgEndpointElement.Name,
                Path = bcgEndpointElement.Path,
                Port = bcgEndpointElement.Port,
                Scheme = bcgEndpointElement.Scheme
            };
        }

        /// <summary>
        /// Get service endpoint with specified region name and service name. Please use static string variable DefaultRegion to define the region name.
        /// </summary>
        /// <param name="geoRegionName">Region name which defines the endpoint you are requesting for.</param>
        /// <param name="servicename">Service names which are defined as the static constant variables in SettingsClientWrapper, such as ManagementServiceName.</param>
        /// <returns>An endpoint of the service requested.</returns>
        public static async Task<EndpointElement> GetServiceEndpointAsync(string geoRegionName, string servicename)
        {
            // In a federal session the region is forced to FEDRAMP whatever the caller passed.
            // This happens before the settings are loaded, so region lookups never reach the
            // global endpoints there.
            try
            {
                // Override endpoint region value
                if (IsFederalEnvironment())
                {
                    geoRegionName = FederalRegion;

                    DataStorageServices.JournalService.outputComment("Federal environment detected");
                }

                var wrapper = GetCloudSettings();
                if (wrapper != null)
                {
                    var endpoint = await wrapper.GetServiceEndpointAsync(geoRegionName, servicename).ConfigureAwait(false);
                    return endpoint;
                }
            }
            catch (Exception ex)
            {
                DataStorageServices.JournalService.outputComment("GetServiceEndpointAsync failed due to " + ex.ToString());
            }
            finally
            {
                // Runs on success, on failure and on the early null return, so the download status
                // is recorded after every endpoint lookup.
                RecordAdpInfo();
            }

            return null;
        }

        public static bool HasRevitConfiguration()
        {
            // The field is read without the lock. Callers that see true can use the wrapper
            // directly.
            return rvtCloudSettingsWrapper != null && rvtCloudSettingsWrapper.AcquiredRevitConfiguration();
        }

        /// <summary>
        /// Get revit configuration.
        /// </summary>
        /// <returns>Revit configuration.</returns>
        public static async Task<RevitConfiguration> GetRevitConfigurationAsync()
        {
            try
            {
                var wrapper = GetCloudSettings();
                if (wrapper != null)
                {
                    RevitConfiguration config = await wrapper.GetRevitConfigurationAsync().ConfigureAwait(false);
                    return config;
                }
            }
            catch (Exception ex)
            {
                DataStorageServices.JournalService.outputComment("GetRevitConfigurationAsync failed due to " + ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Get pubnub origin value.
        /// </summary>
        /// <returns>pubnub origin</returns>
        public static string GetPubNubOrigin()
        {
            // Blocks the calling thread on the async path. Inner awaits use ConfigureAwait(false)
            // so they do not need the caller's synchronization context to finish.
            return GetPubNubOriginAsync().Result;
        }

        /// <summary>
        /// Get pubnub origin async value.
        /// </summary>
        /// <returns>pubnub origin</returns>
        public static async Task<string> GetPubNubOriginAsync()
        {
            var config = await GetRevitConfigurationAsync().ConfigureAwait(false);

            if (config != null)
            {
                return config.GetPubNubOrigin();
            }

            return null;
        }

        /// <summary>
        /// Get laf origin value.
        /// </summary>
        /// <returns>laf origin</returns>
        public static string GetLafOrigin()
        {
            return GetLafOriginAsync().Result;
        }

        /// <summary>
        /// Get laf origin value.
        /// </summary>
        /// <returns>laf origin</returns>
        public static async Task<string> GetLafOriginAsync()
        {
            var config = await GetRevitConfigurationAsync().ConfigureAwait(false);
            if (config != null)
            {
                return config.GetLafOrigin();
            }

            return null;
        }

        /// <summary>
        /// Get model history page size value.
        /// </summary>
        /// <returns>if failed it returns default value.</returns>
        public static int GetModelHistoryPageSize()
        {
            return GetModelHistoryPageSizeAsync().Result;
        }

        /// <summary>
        /// Get model history page size async value.
        /// </summary>
        public static async Task<int> GetModelHistoryPageSizeAsync()
        {
            var config = await GetRevitConfigurationAsync().ConfigureAwait(false);
            return config != null ? config.GetModelHistoryPageSize() : 0;
        }

        /// <summary>
        // Get UpsOrigin value.
        /// </summary>
        /// <returns>Returns null if can't find UpsOrigin value.</returns>
        public static string GetUpsOrigin()
        {
            return GetUpsOriginAsync().Result;
        }

        /// <summary>
        /// Get UpsOrigin value.
        /// </summary>
        /// <returns>Returns null if can't find UpsOrigin value.</returns>
        public static async Task<string> GetUpsOriginAsync()
        {
            var config = await GetRevitConfigurationAsync().ConfigureAwait(false);
            if (config != null)
            {
                return config.GetUpsOrigin();
            }

            return null;
        }

        /// <summary>
        /// Get is insight enabled value.
        /// </summary>
        /// <returns>if failed it returns default value false.</returns>
        public static bool GetIsInsightEnabled()
        {
            return GetIsInsightEnabledAsync().Result;
        }

        /// <summary>
        /// Get is insight enabled async value.
        /// </summary>
        /// <returns>if failed it returns default value false.</returns>
        public static async Task<bool> GetIsInsightEnabledAsync()
        {
            var config = await GetRevitConfigurationAsync().ConfigureAwait(false);
            return config != null && config.GetInsightEnabled();
        }

        /// <summary>
        /// Get insight endpoint.
        /// </summary>
        /// <returns>Insight endpoint, or null if not found.</returns>
        public static async Task<EndpointElement> GetInsightEndpointAsync()
        {
            try
            {
                return await GetCloudSettings().GetInsightServerEndpointAsync();
            }
            catch (Exception ex)
            {
                DataStorageServices.JournalService.outputComment("GetInsightEndpointAsync failed due to " + ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Get insight health endpoint.
        /// </summary>
        /// <returns>Insight health endpoint, or null if not found.</returns>
        public static async Task<EndpointElement> GetInsightHealthEndpointAsync()
        {
            try
            {
                return await GetCloudSettings().GetInsightHealthEndpointAsync();
            }
            catch (Exception ex)
            {
                DataStorageServices.JournalService.outputComment("GetInsightHealthEndpointAsync failed due to " + ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Get insight support URLs.
        /// </summary>
        /// <returns>Insight support URLs, or null if not found.</returns>
        public static async Task<EndpointElement[]> GetInsightSupportURLsAsync()
        {
            try
            {
                return await GetCloudSettings().GetInsightSupportURLsAsync();
            }
            catch (Exception ex)
            {
                DataStorageServices.JournalService.outputComment("GetInsightSupportURLsAsync failed due to " + ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Sends the download status to ADP only when the status text has changed, so repeated
        /// lookups do not flood the log with identical entries. Nothing is recorded in debug file
        /// mode.
        /// </summary>
        private static void RecordAdpInfo()
        {
            // Record the download revit cloud configuration status into ADP for CLOUD_DIAG
            if (!Autodesk.Revit.DB.Collaborate.DebugModeInterface.readEndpointConfigFromFile())
            {
                try
                {
                    if (HasRevitConfiguration())
                    {
                        // These checks outside the lock are a fast exit only. The value is decided
                        // again inside the lock, because the configuration state may change
                        // between the two reads.
                        if (AdpInfo == AdpInfoDownloadSucceed) return;
                    }
                    else
                    {
                        if (AdpInfo == jLogger.DownloadRevitCloudConfigStatusAndDetailInfo) return;
                    }

                    lock (sLockObjForAdp)
                    {
                        if (HasRevitConfiguration())
                        {
                            AdpInfo = AdpInfoDownloadSucceed;
                        }
                        else
                        {
                            // When the download fails without any logged exception text, the
                            // status is recorded as "Unknown". The check above compares against
                            // the raw value, which is null in that case, so "Unknown" is sent
                            // again on every call.
                            AdpInfo = jLogger.DownloadRevitCloudConfigStatusAndDetailInfo ?? "Unknown";

                            // No need to get sUri from GetCloudSettings since it's done while getting static endpoint "ServiceConfig" before GetRevitConfigurationAsync().Wait() called.
                        }
                    }

                    // This call is outside the lock, so two threads can each send the same status
                    // once.
                    DataStorageServices.AdpService.OutputAdp(AdpInfo, sUri.AbsoluteUri);
                }
                catch (Exception ex)
                {
                    DataStorageServices.JournalService.outputComment("RecordDownloadRevitCloudConfigStatus failed due to " + ex.ToString());
                }
            }
        }

        // Local variable which records a Revit configuration
        private static RevitCloudClientSettingsWrapper rvtCloudSettingsWrapper;
        // Lock object to set cloud setting object
        private static readonly object sLockObj = new object();
    }

    // Local class: Adapter to connect journal log with cloud clients.
    internal class JournalLogger : ILogger
    {
        // Local variable which records the download revit cloud configuration status for CLOUD_DIAG
        public string DownloadRevitCloudConfigStatusAndDetailInfo { get; private set; } = null;
        // Local const variable which define the download revit cloud configuration start info string for CLOUD_DIAG
        private const string DownloadStart = @"Start downloading Revit config from service";

        /// <summary>
        /// Log message.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public void LogMessage(string message)
        {
            // Only messages containing "Exception" replace the stored status. The most recent
            // failure wins, and earlier successes or progress messages never clear it.
            if (message.Contains(@"Exception"))
            {
                DownloadRevitCloudConfigStatusAndDetailInfo = message;
            }
            DataStorageServices.JournalService.outputComment(message);
        }
    }
}
