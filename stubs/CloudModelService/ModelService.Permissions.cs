// The cloud model service stand-in's permission calls: borrowing and returning elements and
// worksets, editing requests, and the permission updates since a transaction.
using System;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Message;

namespace CloudStandIn
{
    public partial class CloudModelService
    {
        public PermissionsUpdatesResponseMessage RelinquishPermissions(RelinquishPermissionsRequestMessage request) => throw new NotImplementedException();
        public CheckoutAndRelinquishWorksetsResponseMessage CheckoutAndRelinquishWorksets(CheckoutAndRelinquishWorksetsRequestMessage request) => throw new NotImplementedException();
        public GrantDenyRetractEditingRequestsResponseMessage GrantDenyRetractEditingRequests(GrantDenyRetractEditingRequestsRequestMessage request) => throw new NotImplementedException();
        public ReadAllPermissionsUpdatesResponseMessage ReadAllPermissionsUpdates_Stream(ReadAllPermissionsUpdatesRequestMessage request) => throw new NotImplementedException();
        public CheckoutElementsResponseMessage CheckoutElements(CheckoutElementsRequestMessage request) => throw new NotImplementedException();
    }
}
