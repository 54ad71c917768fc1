// Stand-in for the permission data contracts of the cloud model service: element and workset
// ownership records, the transaction ids that version them, and the update payloads the service
// sends back in its binary form.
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
        [DataMember]
        public string Owner { get; set; } = "";

        [DataMember]
        public int WorksetId { get; set; } = -1;
    }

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
    }

    public class UserTable
    {
    }

    public class RequestsPack
    {
    }

    public class KingElementSnapshot
    {
        public void serialize(BinaryWriter writer)
        {
            throw new NotImplementedException();
        }
    }

    public class PermissionsUpdates
    {
        public void deserialize(BinaryReader reader)
        {
            throw new NotImplementedException();
        }
    }

    public class PermissionsRelinquishUpdateData
    {
        public void deserialize(BinaryReader reader)
        {
            throw new NotImplementedException();
        }
    }

    public class PermissionsWorksetsUpdateData
    {
        public void deserialize(BinaryReader reader)
        {
            throw new NotImplementedException();
        }
    }

    public class PermissionsRequestsUpdateData
    {
        public void deserialize(BinaryReader reader)
        {
            throw new NotImplementedException();
        }
    }

    public class PermissionsElementCheckoutUpdateData
    {
        public void deserialize(BinaryReader reader)
        {
            throw new NotImplementedException();
        }
    }

    public class RelinquishPermissionsOperationData
    {
        public int WorksetsToRelinquishCount { get; set; }
        public int ElementsToRelinquishCount { get; set; }
        public List<long> ElementsToKeepPermissions { get; set; } = new List<long>();
    }

    public class CheckoutAndRelinquishWorksetsData
    {
        public List<int> WorksetsToCheckout { get; set; } = new List<int>();
        public List<int> WorksetsToRelinquish { get; set; } = new List<int>();
        public List<long> ElementsToKeepPermissions { get; set; } = new List<long>();
    }

    public class EditingRequestsData
    {
        public int ElemCountToGrant { get; set; }
    }
}
