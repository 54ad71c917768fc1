// Stand-in for the local shared cache helpers: where the cache of cloud models lives on this
// machine, and which model versions it holds. Under <project cache>/PacCache the local cache
// service keeps a model either per episode (<model guid>/<episode guid>/<resource files>) or in
// the older layout (CollaborationCache/<model guid>/<resource files>, with a "versions" index
// of the versions whose files it holds, one "<version> <episode guid>" line each).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        private const string SharedFolder = "PacCache";
        private const string OlderLayoutFolder = "CollaborationCache";
        private const string VersionsIndex = "versions";

        /// <summary>
        /// The model's folder in the shared cache: the older layout's when the cache has one for
        /// the model, else the per-episode one.
        /// </summary>
        public static string GetPACCacheDir(string projectCacheDir, Guid modelGuid)
        {
            string older = OlderLayoutDir(Path.Combine(projectCacheDir, SharedFolder), modelGuid);
            return Directory.Exists(older) ? older : Path.Combine(projectCacheDir, SharedFolder, modelGuid.ToString());
        }

        /// <summary>
        /// Which of the versions the older layout holds for the model.
        /// </summary>
        public static ICacheModelProvider GetCacheModelProvider(string sharedSrc, Guid modelGuid, IEnumerable<ModelVersion> versions)
        {
            string index = Path.Combine(OlderLayoutDir(sharedSrc, modelGuid), VersionsIndex);
            var held = new HashSet<string>(File.Exists(index) ? File.ReadAllLines(index) : new string[0]);
            return new CacheModelProvider(versions.Where(version => held.Contains(IndexLine(version))).ToList());
        }

        /// <summary>
        /// For the local cache service's part: the folder to put a version's resource files in;
        /// in the older layout the version is also entered in the index.
        /// </summary>
        public static string HoldVersion(string projectCacheDir, Guid modelGuid, ModelVersion version, bool olderLayout)
        {
            if (!olderLayout)
            {
                return Directory.CreateDirectory(Path.Combine(projectCacheDir, SharedFolder, modelGuid.ToString(), version.HistoryCheckInfo.LatestEpisodeGuid.ToString())).FullName;
            }
            string folder = Directory.CreateDirectory(OlderLayoutDir(Path.Combine(projectCacheDir, SharedFolder), modelGuid)).FullName;
            File.AppendAllLines(Path.Combine(folder, VersionsIndex), new[] { IndexLine(version) });
            return folder;
        }

        private static string OlderLayoutDir(string sharedSrc, Guid modelGuid) => Path.Combine(sharedSrc, OlderLayoutFolder, modelGuid.ToString());

        private static string IndexLine(ModelVersion version) => version.Version.Minor + " " + version.HistoryCheckInfo.LatestEpisodeGuid;

        private class CacheModelProvider : ICacheModelProvider
        {
            private readonly List<ModelVersion> _held;

            public CacheModelProvider(List<ModelVersion> held)
            {
                _held = held;
            }

            public bool HasVersion(ModelVersion version) => _held.Contains(version);
        }
    }
}
