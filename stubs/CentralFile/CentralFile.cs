// Stand-in for the central file helpers: the host's file format is not rebuilt; a central file
// here is a zip container of the downloaded resource files plus the basic file info. The file's
// identity is the one it is generated with; its central version and episode come from the model's
// own history, which the host keeps in its "History" resource ("<central version> <episode guid>"
// per line, the latest last).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage
{
    public class BasicFileInfo
    {
        public int LatestCentralVersion { get; set; }
        public GUIDValue LatestCentralEpisodeGUID { get; set; }
        public ModelIdentity Identity { get; set; }
    }

    public class ModelBasicFileInfoStream
    {
        public ModelBasicFileInfoStream(DataFormatVersion dataFormatVersion)
        {
        }

        /// <summary>
        /// The file's basic info; null when the file holds no history that places it in central.
        /// </summary>
        public BasicFileInfo ReadFromRVTFile(string path)
        {
            using (ZipArchive file = ZipFile.OpenRead(path))
            {
                string identity = RvtFile.Text(file, RvtFile.IdentityEntry);
                string[] latest = RvtFile.Text(file, RvtFile.HistoryResource)?.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim().Split(' ');
                if (identity == null || latest == null || !int.TryParse(latest[0], out int version))
                {
                    return null;
                }
                return new BasicFileInfo
                {
                    Identity = new ModelIdentity(new GUIDValue(Guid.Parse(identity))),
                    LatestCentralVersion = version,
                    LatestCentralEpisodeGUID = latest.Length > 1 ? new GUIDValue(Guid.Parse(latest[1])) : GUIDValue.Invalid
                };
            }
        }
    }

    public static class RvtFile
    {
        public const string HistoryResource = "History";
        internal const string IdentityEntry = "(identity)";

        /// <summary>
        /// Puts the folder's resource files into the central file over the entries of the same
        /// name. The entries are known by file name only, so resources deleted by number cannot
        /// be taken out: such a delta is refused and the caller generates the file anew.
        /// </summary>
        public static void UpdateRvtFileWithModelDataFolder(string folder, DataFormatVersion dataFormatVersion, string rvtPath, IEnumerable<string> deletedResourceNumbers)
        {
            if (deletedResourceNumbers.Any())
            {
                throw new NotSupportedException("The central file cannot take out resources " + string.Join(", ", deletedResourceNumbers) + " by number.");
            }
            using (ZipArchive file = ZipFile.Open(rvtPath, ZipArchiveMode.Update))
            {
                Put(file, folder);
            }
        }

        /// <summary>
        /// Writes a new central file of the folder's resource files, with the episode identity as
        /// the file's identity.
        /// </summary>
        public static void GenerateRvtFileFromModelDataFolder(string folder, DataFormatVersion dataFormatVersion, string rvtPath, ModelIdentity episodeIdentity, ModelIdentity modelIdentity)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(rvtPath));
            File.Delete(rvtPath);
            using (ZipArchive file = ZipFile.Open(rvtPath, ZipArchiveMode.Update))
            {
                Put(file, folder);
                using (StreamWriter writer = new StreamWriter(file.CreateEntry(IdentityEntry).Open()))
                {
                    writer.Write(episodeIdentity.IdentityGUID.GUID.ToString());
                }
            }
        }

        internal static string Text(ZipArchive file, string entryName)
        {
            ZipArchiveEntry entry = file.GetEntry(entryName);
            if (entry == null)
            {
                return null;
            }
            using (StreamReader reader = new StreamReader(entry.Open()))
            {
                return reader.ReadToEnd();
            }
        }

        private static void Put(ZipArchive file, string folder)
        {
            foreach (string path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                string name = Path.GetRelativePath(folder, path).Replace(Path.DirectorySeparatorChar, '/');
                file.GetEntry(name)?.Delete();
                file.CreateEntryFromFile(path, name);
            }
        }
    }
}
