/*
 * Gives one process-wide provider of IModelDataClient instances, built on the generic model client
 * provider and its pipeline setup. ModelDataClient reads Instance for both GetClient and Logger.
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
    public class ModelDataClientProvider : ModelClientProvider<IModelDataClient>
    {
        private static ModelDataClientProvider? _instance;

        public static ModelDataClientProvider Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists.
                // The inner test, run under the shared _lockObject, stops two threads that both
                // passed the outer test from creating two providers.
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new ModelDataClientProvider();
                        }
                    }
                }
                return _instance;
            }
        }
    }
}
