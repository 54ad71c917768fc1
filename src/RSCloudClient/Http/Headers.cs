/*
 * Builds the User-Agent once from the product release name, with spaces turned into dots, then a
 * slash and the build version.
 */
using DataStorageServices;

namespace RSCloudClient.Http
{
    public static class Headers
    {
        private static readonly string _userAgent;

        static Headers()
        {
            _userAgent = AutoNameService.getProductReleaseName().Replace(" ", ".") + "/" + AutoNameService.getVersionBuild();
        }

        public static string UserAgent => _userAgent;
    }
}
