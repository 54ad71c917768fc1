/*
 * Lazily creates a single MemoryCacheProvider with double-checked locking. It hands out one
 * IMemoryCache, built with default options on the first GetMemoryCache call and returned on every
 * later call.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace RSCloudClient
{
    /// <summary>
    /// Provides a single <see cref="IMemoryCache"/> instance that is shared across the process.
    /// </summary>
    public class MemoryCacheProvider
    {
        private IMemoryCache _cache;
        private static readonly object LockObject = new object();
        private static MemoryCacheProvider _instance = null;

        public static MemoryCacheProvider Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (LockObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new MemoryCacheProvider();
                        }
                    }
                }

                return _instance;
            }
        }

        public IMemoryCache GetMemoryCache() => _cache ?? (_cache = new MemoryCache(new MemoryCacheOptions()));
    }
}
