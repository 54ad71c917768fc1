// Stand-in for the local shared cache helpers: where the cache of cloud models lives on this
// machine, and which model versions it holds.
using System;
using System.Collections.Generic;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using HostStandIn;

namespace Autodesk.Revit.RS.Common.Cache
{
    public static class LocalCloudCache
    {
        public static string getRootPath() => HostSettings.Current.FullPath(HostSettings.Current.CacheFolder);
    }
}

namespace Autodesk.Revit.RS.Common.Client.Helper
{
    public interface ICacheModelProvider
    {
        bool HasVersion(ModelVersion version);
    }

    public static class PACHelper
    {
        public static string GetPACCacheDir(string projectCacheDir, Guid modelGuid)
        {
            throw new NotImplementedException();
        }

        public static ICacheModelProvider GetCacheModelProvider(string sharedSrc, Guid modelGuid, IEnumerable<ModelVersion> versions)
        {
            throw new NotImplementedException();
        }
    }
}
