// Stand-in for the fault details that the cloud model service sends inside FaultException<T>.
namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Model
{
    public class ModelCorruptedFault { }
    public class ModelFault { }
    public class ModelHasNewVersionFault { }
    public class ModelIncompatibleRollbackFault { }
    public class ModelIncompatibleRelinquishFault { }
    public class ModelIncompatibleSTCWithoutSaveFault { }
    public class ModelMissingFault { }
    public class ModelAlreadyExistsFault { }
    public class PermissionSourceCorruptionFault { }
    public class PermissionsKeepOwnershipFailedFault { }
}

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess
{
    public class ModelAccessContentionFault { }
    public class ModelAccessDeniedFault { }
    public class ModelDataAccessTokenExpiredFault { }
    public class ModelDataAccessTokenInvalidFault { }
}

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.System
{
    public class ServiceFault { }
}

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Authorization
{
    public class UnauthenticatedUserFault { }
    public class UnauthorizedResourceFault { }
}

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks
{
    public enum LockStatus
    {
        OK,
        Error,
        CouldNotLock,
        CouldNotUnlock,
        DoubleUnlock,
        Outcome_Success,
        Outcome_LockReleased
    }
}
