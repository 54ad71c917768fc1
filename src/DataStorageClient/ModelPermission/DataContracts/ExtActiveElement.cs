/*
 * Extends an active element with a creation episode GUID and an original element id. The copy
 * constructor copies these extra fields only when the source is itself an ExtActiveElement.
 */
using Autodesk.C4R.Model.Client.DataContracts;
using System;

namespace DataStorageClient.ModelPermission.DataContracts
{
    public class ExtActiveElement : ActiveElement
    {
        public ExtActiveElement()
        {
        }

        public ExtActiveElement(ActiveElement ae)
        {
            ElementId = ae.ElementId;
            WorksetId = ae.WorksetId;
            ModificationUserId = ae.ModificationUserId;
            ModifiedAtEpisodeId = ae.ModifiedAtEpisodeId;
            ModelVersion = ae.ModelVersion;
            if (ae is ExtActiveElement eae)
            {
                CreationEpisodeGuid = eae.CreationEpisodeGuid;
                OriginalElementId = eae.OriginalElementId;
            }
            else
            {
                // A plain ActiveElement gets Guid.Empty and -1, which leaves IsExtended false.
                CreationEpisodeGuid = Guid.Empty;
                OriginalElementId = -1L;
            }
        }

        public Guid CreationEpisodeGuid { get; set; }

        public long OriginalElementId { get; set; }

        /// <summary>
        /// Not written to JSON, and always derived from CreationEpisodeGuid.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsExtended => (CreationEpisodeGuid != Guid.Empty);
    }
}
