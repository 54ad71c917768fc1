/*
 * Holds shared message strings for a missing model bundle and for low disk space.
 */
namespace Autodesk.Revit.CloudWorksharing.ModelOperations.Exceptions
{
    public static class ExceptionConstants
    {
        public const string BundleMissingException = "Model missing bundle from S3";
        public const string LowDiskSpaceException = "Low disk space";
    }
}
