// State of a model that only the REST routes of the cloud model service stand-in serve: the
// active-element snapshot files, kept in storage, that the permission queries hand out.
using System;
using System.Collections.Generic;

namespace CloudStandIn
{
    public partial class CloudModel
    {
        /// <summary>
        /// In the order they were taken.
        /// </summary>
        public List<ActiveElementSnapshotFile> ActiveElementSnapshots { get; } = new List<ActiveElementSnapshotFile>();
    }

    /// <summary>
    /// A snapshot of the active elements and worksets taken at a version of the model.
    /// </summary>
    public class ActiveElementSnapshotFile
    {
        public ActiveElementSnapshotFile(int version, Guid episode, string fileName, string objectKey)
        {
            Version = version;
            Episode = episode;
            FileName = fileName;
            ObjectKey = objectKey;
        }

        public int Version { get; private set; }
        public Guid Episode { get; private set; }
        public string FileName { get; private set; }
        public string ObjectKey { get; private set; }
    }
}
