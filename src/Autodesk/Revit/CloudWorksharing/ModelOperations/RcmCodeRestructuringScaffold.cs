/*
 * Holds process-wide service references fetched from the Revit application once it has
 * initialized, so other code, such as the cloud settings lookups for resource downloads, can reach
 * them statically. HandleApplicationInitialized must run before any field is read; until then all
 * three are null.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.CloudConfiguration;
using Autodesk.Revit.CloudWorksharing.DocumentManagement;
using DataStorageClient;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.AECDMTransmitter;
using Autodesk.Extensions;

namespace Autodesk.Revit.CloudWorksharing.ModelOperations
{
    public class RcmCodeRestructuringScaffold
    {
        // Services obtained from the application once it is initialized
        public static ICloudConfigurationProvider CloudConfigurationProvider;
        public static ISynchronousManagementClientAccess SynchronousManagementClientAccess;
        public static IAECDMTransmitter AECDMTransmitter;

        public static void HandleApplicationInitialized(object sender, ApplicationInitializedEventArgs args)
        {
            // If sender is not an Application, the cast yields null and the call throws
            // NullReferenceException.
            CloudConfigurationProvider = (sender as Application).GetExtendedApiService<ICloudConfigurationProvider>();
            SynchronousManagementClientAccess = (sender as Application).GetExtendedApiService<ISynchronousManagementClientAccess>();
            AECDMTransmitter = (sender as Application).GetExtendedApiService<IAECDMTransmitter>();
            // The transmitter is optional and its absence is only logged, while the two Check
            // calls below require the other two services.
            if (!AECDMTransmitterAddOnLoaded())
            {
                DataStorageClientUtils.LogMessage("AECDMTransmitter is not loaded or not installed at all.");
            }
            Check.IsNotNull(CloudConfigurationProvider, nameof(CloudConfigurationProvider));
            Check.IsNotNull(SynchronousManagementClientAccess, nameof(SynchronousManagementClientAccess));
        }

        public static bool AECDMTransmitterAddOnLoaded()
        {
            return AECDMTransmitter != null;
        }
    }
}
