// Stand-in for the service-contract proxy layer: it hands out buffered, streamed, fast and
// long-running proxies that reach, in process, the service registered under the target node's
// name. A node with no service behaves like an unreachable endpoint. There is one action of each
// kind per node; a proxy carries the OAUTH header values of its node's action of its kind.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.Proxy.Actions;

namespace Autodesk.Revit.RS.Common.ClientServer.Proxy
{
    public interface IClientProxy<T> : IDisposable
    {
        T Proxy { get; }
    }

    public static class AuthHeaderInserter
    {
        public static string OAuthHeader { get; set; }
    }

    public class ProxyProvider
    {
        private readonly ConcurrentDictionary<string, object> _services = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, object> _cache = new ConcurrentDictionary<string, object>();

        public static ProxyProvider Instance { get; } = new ProxyProvider();

        /// <summary>
        /// Makes a service reachable under a node name; a null service removes it.
        /// </summary>
        public void RegisterService<T>(string targetNode, T service) where T : class
        {
            if (service == null)
            {
                _services.TryRemove(targetNode, out _);
            }
            else
            {
                _services[targetNode] = service;
            }
            ClearProxyCache();
        }

        public void ClearProxyCache()
        {
            _cache.Clear();
        }

        public Uri GetProxyUri<T>(IClientAction action)
        {
            BasicHttpAction httpAction = (BasicHttpAction)action;
            return new Uri("http://" + httpAction.TargetNode + "/" + httpAction.Kind + "/" + typeof(T).Name);
        }

        public IClientProxy<T> GetBufferedProxy<T>(string targetNode, bool useCache) where T : class => GetProxy<T>(targetNode, ProxyKind.Buffered, useCache);
        public IClientProxy<T> GetStreamedProxy<T>(string targetNode, bool useCache) where T : class => GetProxy<T>(targetNode, ProxyKind.Streamed, useCache);
        public IClientProxy<T> GetLongRunningBufferedProxy<T>(string targetNode, bool useCache) where T : class => GetProxy<T>(targetNode, ProxyKind.LongRunningBuffered, useCache);
        public IClientProxy<T> GetFastProxy<T>(string targetNode, bool useCache) where T : class => GetProxy<T>(targetNode, ProxyKind.Fast, useCache);

        private IClientProxy<T> GetProxy<T>(string targetNode, ProxyKind kind, bool useCache) where T : class
        {
            if (!useCache)
            {
                return new ClientProxy<T>(CreateChannel<T>(targetNode, kind));
            }
            return (IClientProxy<T>)_cache.GetOrAdd(targetNode + "|" + kind + "|" + typeof(T).FullName, _ => new ClientProxy<T>(CreateChannel<T>(targetNode, kind)));
        }

        private T CreateChannel<T>(string targetNode, ProxyKind kind) where T : class
        {
            T channel = DispatchProxy.Create<T, ServiceChannel<T>>();
            ServiceChannel<T> serviceChannel = (ServiceChannel<T>)(object)channel;
            serviceChannel.Provider = this;
            serviceChannel.TargetNode = targetNode ?? string.Empty;
            serviceChannel.Kind = kind;
            return channel;
        }

        internal object FindService(string targetNode)
        {
            _services.TryGetValue(targetNode, out object service);
            return service;
        }

        private class ClientProxy<T> : IClientProxy<T>
        {
            public ClientProxy(T proxy)
            {
                Proxy = proxy;
            }

            public T Proxy { get; private set; }

            public void Dispose()
            {
            }
        }
    }

    public enum ProxyKind
    {
        Buffered,
        Streamed,
        LongRunningBuffered,
        Fast
    }

    /// <summary>
    /// The channel a proxy calls through: it finds the service under the target node on each call
    /// and lets the service know which kind of proxy the call came through and the OAUTH header
    /// values it carries.
    /// </summary>
    public class ServiceChannel<T> : DispatchProxy where T : class
    {
        [ThreadStatic]
        private static ProxyKind? _currentKind;
        [ThreadStatic]
        private static string[] _currentOAuthHeader;

        internal ProxyProvider Provider { get; set; }
        internal string TargetNode { get; set; }
        internal ProxyKind Kind { get; set; }

        /// <summary>
        /// The kind of proxy the service call running on this thread came through.
        /// </summary>
        public static ProxyKind? CurrentKind => _currentKind;

        /// <summary>
        /// The OAUTH header values of the service call running on this thread, or null.
        /// </summary>
        public static string[] CurrentOAuthHeader => _currentOAuthHeader;

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            object service = Provider.FindService(TargetNode);
            if (!(service is T))
            {
                throw new EndpointNotFoundException("There was no endpoint listening at http://" + TargetNode + "/" + typeof(T).Name + ".");
            }

            ProxyKind? previous = _currentKind;
            string[] previousHeader = _currentOAuthHeader;
            _currentKind = Kind;
            _currentOAuthHeader = BasicHttpAction.Find(TargetNode, Kind)?.Headers.GetValues("OAUTH");
            try
            {
                return targetMethod.Invoke(service, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                _currentKind = previous;
                _currentOAuthHeader = previousHeader;
            }
        }
    }
}

namespace Autodesk.Revit.RS.Common.ClientServer.Proxy.Actions
{
    public interface IClientAction
    {
    }

    public class BasicHttpAction : IClientAction
    {
        private static readonly ConcurrentDictionary<(string, ProxyKind), BasicHttpAction> Actions = new ConcurrentDictionary<(string, ProxyKind), BasicHttpAction>();

        protected BasicHttpAction(string targetNode, ProxyKind kind)
        {
            TargetNode = targetNode;
            Kind = kind;
        }

        public string TargetNode { get; private set; }
        public ProxyKind Kind { get; private set; }
        public WebHeaderCollection Headers { get; } = new WebHeaderCollection();

        internal static BasicHttpAction Find(string targetNode, ProxyKind kind)
        {
            return Actions.TryGetValue((targetNode ?? string.Empty, kind), out BasicHttpAction action) ? action : null;
        }

        /// <summary>
        /// The one action of the kind for the node.
        /// </summary>
        protected static TAction Of<TAction>(string targetNode, ProxyKind kind, Func<string, TAction> create) where TAction : BasicHttpAction
        {
            return (TAction)Actions.GetOrAdd((targetNode ?? string.Empty, kind), _ => create(targetNode));
        }
    }

    public class BasicHttpBufferAction : BasicHttpAction
    {
        private BasicHttpBufferAction(string targetNode) : base(targetNode, ProxyKind.Buffered) { }

        public static BasicHttpBufferAction GetAction(string targetNode) => Of(targetNode, ProxyKind.Buffered, node => new BasicHttpBufferAction(node));
    }

    public class BasicHttpStreamAction : BasicHttpAction
    {
        private BasicHttpStreamAction(string targetNode) : base(targetNode, ProxyKind.Streamed) { }

        public static BasicHttpStreamAction GetAction(string targetNode, bool secure) => Of(targetNode, ProxyKind.Streamed, node => new BasicHttpStreamAction(node));
    }

    public class BasicHttpLongRunningBufferAction : BasicHttpAction
    {
        private BasicHttpLongRunningBufferAction(string targetNode) : base(targetNode, ProxyKind.LongRunningBuffered) { }

        public static BasicHttpLongRunningBufferAction GetAction(string targetNode, bool secure) => Of(targetNode, ProxyKind.LongRunningBuffered, node => new BasicHttpLongRunningBufferAction(node));
    }

    public class BasicHttpFastAction : BasicHttpAction
    {
        private BasicHttpFastAction(string targetNode) : base(targetNode, ProxyKind.Fast) { }

        public static BasicHttpFastAction GetAction(string targetNode, bool secure) => Of(targetNode, ProxyKind.Fast, node => new BasicHttpFastAction(node));
    }
}
