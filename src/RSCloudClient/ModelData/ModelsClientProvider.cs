/*
 * Gives one process-wide provider of IModelsDataClient instances, sharing the pipeline and options
 * setup of the generic model client provider.
 */
using Autodesk.Http;
using RSCloudClient.ModelPermission;
using Autodesk.Revit.Config.Client;
using Autodesk.C4R.Model.Client.Logging;
using RSCloudClient.ModelPermission.Pipeline;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Autodesk.C4R.Model.Client;

namespace RSCloudClient.ModelData
{
    public class ModelsClientProvider : ModelClientProvider<IModelsDataClient>
    {
        private static ModelsClientProvider? _instance;

        public static ModelsClientProvider Instance
        {
            get
            {
                // Double-checked locking: the lock on _lockObject is taken only while no instance
                // exists. The second check makes sure a thread that waited on the lock reuses the
                // provider another thread has just created.
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new ModelsClientProvider();
                        }
                    }
                }
                return _instance;
            }
        }
    }
}
