// Stand-in for the outside library Teldalin.Web.Model: the in-process cache of web models
// (System.Runtime.Caching's default memory cache).
using System.Runtime.Caching;

namespace Teldalin.Web.Caching
{
    public static class CachingRepository
    {
        public static void RemoveFromCache<T>(string key)
        {
            MemoryCache.Default.Remove(key);
        }
    }
}
