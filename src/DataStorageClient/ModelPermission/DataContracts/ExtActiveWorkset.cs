/*
 * Adds a workset GUID to an active workset. Copying from any ActiveWorkset resets the GUID to
 * empty, so the copy reports IsExtended as false until the GUID is set.
 */
using Autodesk.C4R.Model.Client.DataContracts;
using System;

namespace DataStorageClient.ModelPermission.DataContracts
{
    public class ExtActiveWorkset : ActiveWorkset
    {
        public ExtActiveWorkset()
        {
        }

        public ExtActiveWorkset(ActiveWorkset aw)
        {
            WorksetId = aw.WorksetId;
            IsDeleted = aw.IsDeleted;
            ModifiedAtEpisodeId = aw.ModifiedAtEpisodeId;
            WorksetGuid = Guid.Empty;
        }


        public Guid WorksetGuid { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool IsExtended => (WorksetGuid != Guid.Empty);
    }
}
