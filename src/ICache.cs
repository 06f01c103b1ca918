/*
 * Public cache contract: return the value stored under a key or build it with a synchronous or
 * asynchronous factory, optionally with a retention interval, and clear the cache.
 */
namespace ApplicationBlock.Caching
{
    using System;
    using System.Threading.Tasks;

    public interface ICache
    {
        TResult GetOrAdd<TResult>(string key, Func<TResult> valueFactory, TimeSpan retentionInterval) where TResult : class;
        TResult GetOrAdd<TResult>(string key, Func<TResult> valueFactory) where TResult : class;

        Task<TResult> GetOrAddAsync<TResult>(string key, Func<Task<TResult>> valueFactory, TimeSpan retentionInterval) where TResult : class;
        Task<TResult> GetOrAddAsync<TResult>(string key, Func<Task<TResult>> valueFactory) where TResult : class;

        void Clear();
    }
}
