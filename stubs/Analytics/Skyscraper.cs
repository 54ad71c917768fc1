// Stand-in for the host's usage analytics: facets are collected per request, and each logged
// request becomes one journal line. Also the host's web services environment: federal when the
// host settings' FederalEnvironment flag is set.
using System.Collections.Generic;
using System.Linq;
using DataStorageServices;
using HostStandIn;

namespace Autodesk.Revit.C4R
{
    public enum SkyscraperFacetConstants
    {
        NumPacCacheHits,
        NumPacCacheMisses,
        TotalPacCacheMilliseconds,
        AnalyticsRequestType,
        HubRegion,
        AnalyticsRequestStatus,
        ElapsedTimeInMilliseconds,
        ActionDetails,
        OperationStatus,
        Document_Size,
        BytesCopied,
        BytesRead,
        Duration,
        CacheUsage,
        Outcome
    }

    public static class Skyscraper
    {
        private static readonly object _lock = new object();
        private static readonly List<KeyValuePair<SkyscraperFacetConstants, string>> _facets = new List<KeyValuePair<SkyscraperFacetConstants, string>>();

        public static void AddAnalyticsData(SkyscraperFacetConstants facet, string value)
        {
            lock (_lock)
            {
                _facets.Add(new KeyValuePair<SkyscraperFacetConstants, string>(facet, value));
            }
        }

        /// <summary>
        /// Writes the collected facets as one journal line and starts a new request.
        /// </summary>
        public static void LogAnalyticsRequest(bool immediate)
        {
            string line;
            lock (_lock)
            {
                line = "Analytics: " + string.Join("; ", _facets.Select(f => f.Key + "=" + f.Value));
                _facets.Clear();
            }
            JournalService.outputComment(line);
        }
    }
}

namespace Autodesk.Revit
{
    public enum AdWebServicesEnvironment
    {
        Production,
        Fedramp
    }

    /// <summary>
    /// The host's web services base; here only its environment, from the host settings.
    /// </summary>
    public class AdWebServicesBase
    {
        private AdWebServicesBase() { }

        public static AdWebServicesBase GetInstance() => new AdWebServicesBase();

        public AdWebServicesEnvironment Environment => HostSettings.Current.FederalEnvironment ? AdWebServicesEnvironment.Fedramp : AdWebServicesEnvironment.Production;
    }
}
