// Permission state of a model in the cloud model service stand-in: who holds which elements and
// worksets, the editing requests between users, and the transaction id that each change of
// them moves on.
using System.Collections.Generic;

namespace CloudStandIn
{
    public partial class CloudModel
    {
        /// <summary>
        /// Element id to the id of the user who holds the element.
        /// </summary>
        public Dictionary<long, int> ElementOwners { get; } = new Dictionary<long, int>();

        /// <summary>
        /// Workset id to the id of the user who holds the workset.
        /// </summary>
        public Dictionary<int, int> WorksetOwners { get; } = new Dictionary<int, int>();

        public List<EditingRequestEntry> EditingRequests { get; } = new List<EditingRequestEntry>();

        public long PermissionsTransaction { get; set; } = 1;
    }

    /// <summary>
    /// A user's request to edit an element that another user holds.
    /// </summary>
    public class EditingRequestEntry
    {
        public EditingRequestEntry(long elementId, int requesterId, int ownerId)
        {
            ElementId = elementId;
            RequesterId = requesterId;
            OwnerId = ownerId;
        }

        public long ElementId { get; private set; }
        public int RequesterId { get; private set; }
        public int OwnerId { get; private set; }
    }
}
