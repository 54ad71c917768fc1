// Stand-in for the central file helpers: the host's file format is not rebuilt; a central file
// here is a plain container of the downloaded resources plus the basic file info.
using System;
using System.Collections.Generic;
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

        public BasicFileInfo ReadFromRVTFile(string path)
        {
            throw new NotImplementedException();
        }
    }

    public static class RvtFile
    {
        public static void UpdateRvtFileWithModelDataFolder(string folder, DataFormatVersion dataFormatVersion, string rvtPath, IEnumerable<string> deletedResourceNumbers)
        {
            throw new NotImplementedException();
        }

        public static void GenerateRvtFileFromModelDataFolder(string folder, DataFormatVersion dataFormatVersion, string rvtPath, ModelIdentity episodeIdentity, ModelIdentity modelIdentity)
        {
            throw new NotImplementedException();
        }
    }
}
