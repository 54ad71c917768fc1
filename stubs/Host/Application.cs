// Stand-in for the host application: it holds the services it offers to add-ins and raises its
// "application initialized" event. The host itself is not rebuilt.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.Events;
using HostStandIn;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        /// <summary>
        /// A host that offers its cloud configuration provider and its management client access.
        /// </summary>
        public Application()
        {
            OfferService<Autodesk.Revit.CloudConfiguration.ICloudConfigurationProvider>(new CloudConfigurationProvider());
            OfferService<Autodesk.Revit.CloudWorksharing.DocumentManagement.ISynchronousManagementClientAccess>(new SynchronousManagementClientAccess());
        }

        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;

        public void OfferService<T>(T service) where T : class
        {
            if (service == null)
            {
                _services.Remove(typeof(T));
            }
            else
            {
                _services[typeof(T)] = service;
            }
        }

        public T GetExtendedApiService<T>() where T : class
        {
            return _services.TryGetValue(typeof(T), out object service) ? (T)service : null;
        }

        public void RaiseApplicationInitialized()
        {
            ApplicationInitialized?.Invoke(this, new ApplicationInitializedEventArgs());
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class ApplicationInitializedEventArgs : EventArgs
    {
    }
}

namespace Autodesk.Revit.AECDMTransmitter
{
    public interface IAECDMTransmitter
    {
    }
}

namespace Autodesk.Revit.CloudWorksharing.DocumentManagement
{
    public interface ISynchronousManagementClientAccess
    {
    }
}

namespace HostStandIn
{
    public class SynchronousManagementClientAccess : Autodesk.Revit.CloudWorksharing.DocumentManagement.ISynchronousManagementClientAccess
    {
    }
}
