/*
 * Supplies one process-wide provider of model permission clients. Instance creates it on first use
 * with a null check, a lock on the base class lock object and a second null check, so concurrent
 * first callers share one instance.
 */
using Autodesk.C4R.Model.Client;

namespace RSCloudClient.ModelPermission
{
    public class ModelPermissionsClientProvider : ModelClientProvider<IModelPermissionClient>
    {
        private static ModelPermissionsClientProvider _instance;
        public static ModelPermissionsClientProvider Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new ModelPermissionsClientProvider();
                        }
                    }
                }

                return _instance;
            }
        }
    }
}
