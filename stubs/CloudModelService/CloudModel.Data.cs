// Read and write state of a model in the cloud model service stand-in: the reads in progress with
// the storage URIs signed for them, and the writes opened and not yet committed or aborted.
using System;
using System.Collections.Generic;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;

namespace CloudStandIn
{
    public partial class CloudModel
    {
        public Dictionary<Guid, ReadSession> Reads { get; } = new Dictionary<Guid, ReadSession>();

        /// <summary>
        /// Writes by access guid, until they commit or abort; a write that a later one of the same
        /// user replaced stays here, so it can learn that it was preempted.
        /// </summary>
        public Dictionary<Guid, WriteSession> Writes { get; } = new Dictionary<Guid, WriteSession>();
    }

    /// <summary>
    /// A read of one version of a model, from BeginReadData to EndReadData.
    /// </summary>
    public class ReadSession
    {
        public ReadSession(Guid accessGuid, CloudUser user, CloudModelVersion version)
        {
            AccessGuid = accessGuid;
            User = user;
            Version = version;
        }

        public Guid AccessGuid { get; private set; }
        public CloudUser User { get; private set; }
        public CloudModelVersion Version { get; private set; }

        /// <summary>
        /// The URIs signed when the read began, one per listed resource; each is handed out once.
        /// </summary>
        public Dictionary<ModelDataResourceInfo, Uri> Signed { get; } = new Dictionary<ModelDataResourceInfo, Uri>();
    }
}
