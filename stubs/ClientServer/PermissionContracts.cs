// Stand-in for the permission data contracts of the cloud model service: element and workset
// ownership records, the transaction ids that version them, and the update payloads the service
// sends back in its binary form (BinaryWriter/BinaryReader; the client opens them with Unicode).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Model
{
    public class TransactionId : IEquatable<TransactionId>
    {
        public TransactionId(long id)
        {
            Id = id;
        }

        public static TransactionId First { get; } = new TransactionId(1);
        public static TransactionId Invalid { get; } = new TransactionId(0);

        public long Id { get; private set; }

        public bool isValid() => Id > 0;

        public bool Equals(TransactionId other) => !(other is null) && Id == other.Id;
        public override bool Equals(object obj) => Equals(obj as TransactionId);
        public override int GetHashCode() => Id.GetHashCode();
        public override string ToString() => Id.ToString();
        public static bool operator ==(TransactionId a, TransactionId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(TransactionId a, TransactionId b) => !(a == b);
    }

    public class PermissionsIdentity
    {
        public PermissionsIdentity(GUIDValue identityGuid)
        {
            IdentityGUID = identityGuid;
        }

        public GUIDValue IdentityGUID { get; private set; }
    }

    public class PermissionsTransactionId
    {
        public PermissionsTransactionId(PermissionsIdentity permissionsIdentity, TransactionId transactionId)
        {
            PermssionsIdentity = permissionsIdentity;
            TransactionId = transactionId;
        }

        public PermissionsIdentity PermssionsIdentity { get; private set; }
        public TransactionId TransactionId { get; private set; }

        public void serialize(BinaryWriter writer)
        {
            writer.Write((PermssionsIdentity?.IdentityGUID ?? GUIDValue.Invalid).GUID.ToByteArray());
            writer.Write((TransactionId ?? TransactionId.Invalid).Id);
        }

        public static PermissionsTransactionId deserialize(BinaryReader reader)
        {
            var identity = new PermissionsIdentity(new GUIDValue(new Guid(reader.ReadBytes(16))));
            return new PermissionsTransactionId(identity, new TransactionId(reader.ReadInt64()));
        }
    }

    [DataContract]
    public class WorksetPermissionId
    {
        public static WorksetPermissionId Invalid { get; } = new WorksetPermissionId();

        [DataMember]
        public int WorksetId { get; set; } = -1;
    }

    [DataContract]
    public class WorksetPermissionInfo
    {
        /// <summary>
        /// Name of the user who holds the workset; empty when nobody does.
        /// </summary>
        [DataMember]
        public string Owner { get; set; } = "";
    }

    [DataContract]
    public class ElementPermissionId
    {
        [DataMember]
        public long ElementId { get; set; } = -1;
    }

    [DataContract]
    public class ElementPermissionInfoExt
    {
        /// <summary>
        /// Name of the user who holds the element; empty when nobody does.
        /// </summary>
        [DataMember]
        public string Owner { get; set; } = "";
    }

    /// <summary>
    /// Who holds one element or one workset.
    /// </summary>
    [DataContract]
    public class PermissionRecord
    {
        public PermissionRecord(WorksetPermissionId worksetId, WorksetPermissionInfo worksetInfo)
        {
            WorksetId = worksetId;
            WorksetInfo = worksetInfo;
        }

        public PermissionRecord(ElementPermissionId elementId, ElementPermissionInfoExt elementInfo)
        {
            ElementId = elementId;
            ElementInfo = elementInfo;
        }

        [DataMember]
        public WorksetPermissionId WorksetId { get; set; }

        [DataMember]
        public WorksetPermissionInfo WorksetInfo { get; set; }

        [DataMember]
        public ElementPermissionId ElementId { get; set; }

        [DataMember]
        public ElementPermissionInfoExt ElementInfo { get; set; }

        public void serialize(BinaryWriter writer)
        {
            writer.Write(ElementId != null);
            if (ElementId != null)
            {
                writer.Write(ElementId.ElementId);
                writer.Write(ElementInfo.Owner);
            }
            else
            {
                writer.Write(WorksetId.WorksetId);
                writer.Write(WorksetInfo.Owner);
            }
        }

        public static PermissionRecord deserialize(BinaryReader reader)
        {
            if (reader.ReadBoolean())
            {
                return new PermissionRecord(new ElementPermissionId { ElementId = reader.ReadInt64() }, new ElementPermissionInfoExt { Owner = reader.ReadString() });
            }
            return new PermissionRecord(new WorksetPermissionId { WorksetId = reader.ReadInt32() }, new WorksetPermissionInfo { Owner = reader.ReadString() });
        }

        internal static void WriteList(BinaryWriter writer, List<PermissionRecord> records)
        {
            writer.Write(records.Count);
            records.ForEach(record => record.serialize(writer));
        }

        internal static List<PermissionRecord> ReadList(BinaryReader reader)
        {
            var records = new List<PermissionRecord>();
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                records.Add(deserialize(reader));
            }
            return records;
        }
    }

    public class UserTable
    {
    }

    /// <summary>
    /// A user's request to edit an element that another user holds, by the two users' names.
    /// </summary>
    public class EditingRequestRecord
    {
        public EditingRequestRecord(long elementId, string requester, string owner)
        {
            ElementId = elementId;
            Requester = requester;
            Owner = owner;
        }

        public long ElementId { get; private set; }
        public string Requester { get; private set; }
        public string Owner { get; private set; }
    }

    public class RequestsPack
    {
        public List<EditingRequestRecord> Requests { get; set; } = new List<EditingRequestRecord>();

        public void serialize(BinaryWriter writer)
        {
            writer.Write(Requests.Count);
            foreach (EditingRequestRecord request in Requests)
            {
                writer.Write(request.ElementId);
                writer.Write(request.Requester);
                writer.Write(request.Owner);
            }
        }

        public void deserialize(BinaryReader reader)
        {
            Requests = new List<EditingRequestRecord>();
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                Requests.Add(new EditingRequestRecord(reader.ReadInt64(), reader.ReadString(), reader.ReadString()));
            }
        }
    }

    /// <summary>
    /// An element the client asks to borrow.
    /// </summary>
    public class KingElementSnapshot
    {
        public KingElementSnapshot(long elementId)
        {
            ElementId = elementId;
        }

        public long ElementId { get; private set; }

        public void serialize(BinaryWriter writer)
        {
            writer.Write(ElementId);
        }

        public static KingElementSnapshot deserialize(BinaryReader reader)
        {
            return new KingElementSnapshot(reader.ReadInt64());
        }
    }

    /// <summary>
    /// The permission changes since a transaction id, and the id they bring the caller to.
    /// </summary>
    public class PermissionsUpdates
    {
        /// <summary>
        /// True when the records are the whole permission state rather than the changes: the
        /// service could not tell what changed since the caller's id.
        /// </summary>
        public bool FullSet { get; set; }

        public PermissionsTransactionId TransId { get; set; }

        /// <summary>
        /// Elements whose holder changed; a record with no owner is an element given back.
        /// </summary>
        public List<PermissionRecord> Elements { get; set; } = new List<PermissionRecord>();

        /// <summary>
        /// Worksets whose holder changed; a record with no owner is a workset given back.
        /// </summary>
        public List<PermissionRecord> Worksets { get; set; } = new List<PermissionRecord>();

        /// <summary>
        /// All editing requests when they changed; null when they did not.
        /// </summary>
        public RequestsPack Requests { get; set; }

        public virtual void serialize(BinaryWriter writer)
        {
            writer.Write(FullSet);
            TransId.serialize(writer);
            PermissionRecord.WriteList(writer, Elements);
            PermissionRecord.WriteList(writer, Worksets);
            writer.Write(Requests != null);
            Requests?.serialize(writer);
        }

        public virtual void deserialize(BinaryReader reader)
        {
            FullSet = reader.ReadBoolean();
            TransId = PermissionsTransactionId.deserialize(reader);
            Elements = PermissionRecord.ReadList(reader);
            Worksets = PermissionRecord.ReadList(reader);
            Requests = null;
            if (reader.ReadBoolean())
            {
                Requests = new RequestsPack();
                Requests.deserialize(reader);
            }
        }
    }

    public class PermissionsRelinquishUpdateData : PermissionsUpdates
    {
    }

    public class PermissionsRequestsUpdateData : PermissionsUpdates
    {
    }

    public class PermissionsWorksetsUpdateData : PermissionsUpdates
    {
        /// <summary>
        /// Worksets asked for that another user holds, with their holder.
        /// </summary>
        public List<PermissionRecord> RefusedWorksets { get; set; } = new List<PermissionRecord>();

        public override void serialize(BinaryWriter writer)
        {
            base.serialize(writer);
            PermissionRecord.WriteList(writer, RefusedWorksets);
        }

        public override void deserialize(BinaryReader reader)
        {
            base.deserialize(reader);
            RefusedWorksets = PermissionRecord.ReadList(reader);
        }
    }

    public class PermissionsElementCheckoutUpdateData : PermissionsUpdates
    {
        /// <summary>
        /// Elements asked for that another user holds, with their holder.
        /// </summary>
        public List<PermissionRecord> RefusedElements { get; set; } = new List<PermissionRecord>();

        public override void serialize(BinaryWriter writer)
        {
            base.serialize(writer);
            PermissionRecord.WriteList(writer, RefusedElements);
        }

        public override void deserialize(BinaryReader reader)
        {
            base.deserialize(reader);
            RefusedElements = PermissionRecord.ReadList(reader);
        }
    }

    /// <summary>
    /// Gives back all worksets and elements the caller holds, except the elements to keep, which
    /// the caller goes on holding (edited elements of worksets given back become borrowed ones).
    /// The counts are the caller's tallies of what it gives back.
    /// </summary>
    public class RelinquishPermissionsOperationData
    {
        public int WorksetsToRelinquishCount { get; set; }
        public int ElementsToRelinquishCount { get; set; }
        public List<long> ElementsToKeepPermissions { get; set; } = new List<long>();
    }

    /// <summary>
    /// Takes and gives back worksets; the elements to keep stay or become the caller's.
    /// </summary>
    public class CheckoutAndRelinquishWorksetsData
    {
        public List<int> WorksetsToCheckout { get; set; } = new List<int>();
        public List<int> WorksetsToRelinquish { get; set; } = new List<int>();
        public List<long> ElementsToKeepPermissions { get; set; } = new List<long>();
    }

    /// <summary>
    /// Editing requests the caller grants or denies (as the holder of their elements) or
    /// retracts (as their requester).
    /// </summary>
    public class EditingRequestsData
    {
        public List<EditingRequestRecord> RequestsToGrant { get; set; } = new List<EditingRequestRecord>();
        public List<EditingRequestRecord> RequestsToDeny { get; set; } = new List<EditingRequestRecord>();
        public List<EditingRequestRecord> RequestsToRetract { get; set; } = new List<EditingRequestRecord>();
        public int ElemCountToGrant => RequestsToGrant.Count;
    }
}
