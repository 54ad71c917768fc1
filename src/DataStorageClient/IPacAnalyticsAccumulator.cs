/*
 * Defines the cache hit and miss outcomes and the contract for adding up their counts and
 * durations and reporting them as analytics.
 */
namespace DataStorageClient
{
    public enum PacCacheResult
    {
	    Hit = 0,
	    Miss = 1,
    }

    public interface IPacAnalyticsAccumulator
    {
        void Reset();
        void IncrementDuration(PacCacheResult result, long duration);
        void LogAnalyticsError(string region, PacCacheResult result, long duration);
        void LogAnalyticsData(string region, bool successful);
    }
}
