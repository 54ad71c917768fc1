// Stand-in for the dependency-injection container namespace the library registers into and
// resolves from: instances by type and optional name.
using System;
using System.Collections.Generic;

namespace Microsoft.Practices.Unity
{
    public abstract class LifetimeManager
    {
    }

    public class ContainerControlledLifetimeManager : LifetimeManager
    {
    }

    public interface IUnityContainer
    {
        IUnityContainer RegisterInstance<TInterface>(string name, TInterface instance, LifetimeManager lifetimeManager);
        T Resolve<T>();
        T Resolve<T>(string name);
    }

    public class UnityContainer : IUnityContainer
    {
        private readonly Dictionary<(Type, string), object> _instances = new Dictionary<(Type, string), object>();

        public IUnityContainer RegisterInstance<TInterface>(string name, TInterface instance, LifetimeManager lifetimeManager)
        {
            lock (_instances)
            {
                _instances[(typeof(TInterface), name)] = instance;
            }
            return this;
        }

        public T Resolve<T>() => Resolve<T>(null);

        public T Resolve<T>(string name)
        {
            lock (_instances)
            {
                if (_instances.TryGetValue((typeof(T), name), out object instance))
                {
                    return (T)instance;
                }
            }
            // Anything unregistered throws InvalidOperationException in this stub, unlike Unity,
            // which builds unregistered concrete classes itself and throws
            // ResolutionFailedException only when resolution fails.
            throw new InvalidOperationException("No instance of " + typeof(T).Name + " is registered under the name '" + name + "'.");
        }
    }
}
