// Stand-in for the base client libraries the library uses: the application services container,
// the object cache (handed on to Microsoft.Extensions.Caching.Memory), diagnostics logging, the
// account's OAuth header values and the HTTP status failure of storage requests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using Autodesk.Bcg.Caching;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Practices.Unity;

namespace Autodesk.Bcg
{
    public class ApplicationServices
    {
        private ApplicationServices()
        {
            Container.RegisterInstance<IObjectCache>(null, new MemoryObjectCache(), new ContainerControlledLifetimeManager());
        }

        public static ApplicationServices Instance { get; } = new ApplicationServices();

        public IUnityContainer Container { get; } = new UnityContainer();
    }
}

namespace Autodesk.Bcg.Caching
{
    public interface IObjectCache
    {
        object Get(string key);
        object AddOrGetExisting(string key, object value, DateTimeOffset absoluteExpiration);
    }

    public class MemoryObjectCache : IObjectCache
    {
        private readonly MemoryCache _cache = new MemoryCache(new MemoryCacheOptions());

        public object Get(string key) => _cache.Get(key);

        /// <summary>
        /// Adds the value until its expiry unless the key is held already; returns the value held
        /// before, or null.
        /// </summary>
        public object AddOrGetExisting(string key, object value, DateTimeOffset absoluteExpiration)
        {
            lock (_cache)
            {
                if (_cache.TryGetValue(key, out object existing))
                {
                    return existing;
                }
                _cache.Set(key, value, absoluteExpiration);
                return null;
            }
        }
    }
}

namespace Autodesk.Bcg.Diagnostics
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }

    public interface ILog
    {
    }

    public abstract class AbstractLog : ILog
    {
        protected AbstractLog(string name, object formatProvider)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public abstract bool IsDebugEnabled { get; }
        public abstract bool IsErrorEnabled { get; }
        public abstract bool IsFatalEnabled { get; }
        public abstract bool IsInfoEnabled { get; }
        public abstract bool IsWarnEnabled { get; }

        protected abstract void WriteInternal(LogLevel level, object message, Exception exception);
    }
}

namespace Autodesk.Bcg.Http.Content
{
    public class HttpHeaderValueCollection<T> : IEnumerable<T>
    {
        private readonly List<T> _values = new List<T>();

        public void Add(T value) => _values.Add(value);

        public IEnumerator<T> GetEnumerator() => _values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Bcg.Account
{
    /// <summary>
    /// The signed-in account; its OAuth header values come from the host's sign-in.
    /// </summary>
    public class AccountManager
    {
        public static AccountManager Instance { get; } = new AccountManager();

        public Autodesk.Bcg.Http.Content.HttpHeaderValueCollection<string> OAuthHeaderValues(int clientType)
        {
            var values = new Autodesk.Bcg.Http.Content.HttpHeaderValueCollection<string>();
            string header = Autodesk.Revit.DB.Collaborate.ManageSSO.getOAuth2Header();
            if (!string.IsNullOrEmpty(header))
            {
                values.Add(header);
            }
            return values;
        }
    }

    public class OAuthConnectionException : Exception
    {
        public OAuthConnectionException(string apiVersion, string minimumSupportedClientVersion, string message)
            : base(message)
        {
            ApiVersion = apiVersion;
            MinimumSupportedClientVersion = minimumSupportedClientVersion;
        }

        public string ApiVersion { get; private set; }
        public string MinimumSupportedClientVersion { get; private set; }
    }
}

namespace Autodesk.Bcg.Http
{
    public class HttpRequestStatusException : Exception
    {
        public HttpRequestStatusException(HttpStatusCode statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; private set; }
    }
}
