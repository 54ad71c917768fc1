/*
 * Adds up PAC cache hit and miss counts and the total cache milliseconds in a dictionary keyed by
 * analytics facet, and reports them as one analytics request. IncrementDuration adds one sample to
 * these totals. LogAnalyticsError adds a sample and then reports it with an ERROR status. The
 * constructor calls Reset so that the three keys exist before any increment reads them.
 */
using System.Collections.Generic;
using Autodesk.Revit.C4R;

namespace DataStorageClient
{
    internal class PacAnalyticsAccumulator : IPacAnalyticsAccumulator
    {
        private IDictionary<SkyscraperFacetConstants, long> _rawData;

        public PacAnalyticsAccumulator()
        {
            _rawData = new Dictionary<SkyscraperFacetConstants, long>();
            Reset();
        }

        public void Reset()
        {
            _rawData[SkyscraperFacetConstants.NumPacCacheHits] = 0L;
            _rawData[SkyscraperFacetConstants.NumPacCacheMisses] = 0L;
            _rawData[SkyscraperFacetConstants.TotalPacCacheMilliseconds] = 0L;
        }

        public void IncrementDuration(PacCacheResult result, long duration)
        {
            long totalMilliseconds = _rawData[SkyscraperFacetConstants.TotalPacCacheMilliseconds];
            _rawData[SkyscraperFacetConstants.TotalPacCacheMilliseconds] = totalMilliseconds + duration;
            // For example, a Hit taking 40 ms on fresh counters leaves hits at 1, misses at 0 and
            // the total at 40.
            var constant = GetCountConstant(result);
            long count = _rawData[constant];
            _rawData[constant] = count + 1;
        }

        public void LogAnalyticsError(string region, PacCacheResult result, long duration)
        {
            IncrementDuration(result, duration);
            LogAnalyticsData(region, false);
        }

        public void LogAnalyticsData(string region, bool successful)
        {
            try
            {
                Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.AnalyticsRequestType, "PAC Cache Hit/Miss");
                Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.HubRegion, region);
                // Sends each accumulated value as text under its own facet.
                foreach (var kvp in _rawData)
                {
                    Skyscraper.AddAnalyticsData(kvp.Key, kvp.Value.ToString());
                }

                Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.AnalyticsRequestStatus, successful ? "OK" : "ERROR");
                Skyscraper.LogAnalyticsRequest(false);
            } catch (System.Exception ex)
            {
                // Analytics failures are only logged, so reporting never throws to the caller.
                DataStorageClientUtils.LogMessage("Exception " + ex.Message + "]");
            }
        }

        private SkyscraperFacetConstants GetCountConstant(PacCacheResult result)
        {
            switch (result)
            {
                case PacCacheResult.Hit:
                    return SkyscraperFacetConstants.NumPacCacheHits;
                // Any value other than Hit counts as a miss.
                default:
                    return SkyscraperFacetConstants.NumPacCacheMisses;
            }
        }
    }
}
