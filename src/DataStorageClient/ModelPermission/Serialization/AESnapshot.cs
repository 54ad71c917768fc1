/*
 * Holds updated and deleted active elements and worksets, and writes or reads such a snapshot as a
 * JSON file. The serializer is built once for each AESnapshotSerializer and reused on every call.
 * Each call opens the file, streams JSON through it and closes it.
 */
using DataStorageClient.ModelPermission.DataContracts;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace DataStorageClient.ModelPermission.Serialization
{
    public class AESnapshot
    {
        /// <summary>
        /// Each list starts empty, so a new snapshot serializes as four empty arrays rather than as
        /// nulls.
        /// </summary>
        public List<ExtActiveElement> UpdatedElements { get; set; } = new List<ExtActiveElement>();
        public List<ExtActiveElement> DeletedElements { get; set; } = new List<ExtActiveElement>();

        public List<ExtActiveWorkset> UpdatedWorksets { get; set; } = new List<ExtActiveWorkset>();
        public List<ExtActiveWorkset> DeletedWorksets { get; set; } = new List<ExtActiveWorkset>();
    }

    public class AESnapshotSerializer
    {
        private JsonSerializer _serializer;

        public AESnapshotSerializer()
        {
            // Writes compact output. Null values are still written, and JSON members with no
            // matching property are skipped when reading.
            _serializer = new JsonSerializer
            {
                NullValueHandling = NullValueHandling.Include,
                Formatting = Formatting.None,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };
        }

        public void Serialize(string path, AESnapshot aeSnapshot)
        {
            using (StreamWriter sw = new StreamWriter(path))
            {
                using (JsonTextWriter writer = new JsonTextWriter(sw))
                {
                    _serializer.Serialize(writer, aeSnapshot);
                }
            }
        }

        public AESnapshot Deserialize(string path)
        {
            using (StreamReader sr = new StreamReader(path))
            {
                using (JsonTextReader reader = new JsonTextReader(sr))
                {
                    return _serializer.Deserialize<AESnapshot>(reader);
                }
            }
        }
    }
}
