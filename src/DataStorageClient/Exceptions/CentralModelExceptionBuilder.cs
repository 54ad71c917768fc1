/*
 * Turns exceptions caught from service calls into typed client exceptions. Each exception class
 * carries FaultToExceptionMap attributes naming the WCF fault exception types it stands for. On
 * first use, CentralModelException and ServiceException each scan the executing assembly for
 * themselves and their subclasses, read those attributes, and fill their own dictionary from fault
 * type to exception type. CreateCentralModelException and
 * CreateServiceOrServiceCommunicationException look up the caught exception's runtime type and
 * throw a new mapped exception, or a fixed one for a few other cases. Otherwise they return false,
 * so a caller can try the next converter; neither ever returns true.
 */
using System.Collections.Generic;
using System.Reflection;

namespace DataStorageClient.Exceptions
{
   
    /// <summary>
    /// Empty fault detail type whose only use here is as the type argument of the FaultException
    /// mapped to CentralModelAccessContentionRetryDismissedException.
    /// </summary>
    public class ModelAccessContentionRetryDismissedFault
    {
      public ModelAccessContentionRetryDismissedFault()
      {
      }
    }

    /// <summary>
    /// Both fault types map to CentralModelException itself; FindAllDerivedExceptionTypesAndSelf
    /// yields the base type too, so these entries are registered.
    /// </summary>
    [FaultToExceptionMap(typeof(System.ServiceModel.FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.ModelCorruptedFault>))]
    [FaultToExceptionMap(typeof(System.ServiceModel.FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.ModelFault>))]
    public class CentralModelException : System.Exception
    {
        public CentralModelException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException) { }

        public CentralModelException() { }

        public CentralModelException(string message) : base(message) { }

        protected CentralModelException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { } 
     
        /// <summary>
        /// Set only after every attribute has been added, so a reader that sees true also sees a
        /// complete map.
        /// </summary>
        private static bool sMapIntialized = false;
        /// <summary>
        /// Keys are exact FaultException&lt;T&gt; types and values are CentralModelException or a
        /// subclass. A fault type may be declared by only one class in the hierarchy, because a
        /// second Add of the same key throws ArgumentException.
        /// </summary>
        private static Dictionary<System.Type, System.Type> sMap = new Dictionary<System.Type, System.Type>();
   
        /// <summary>
        /// Get standard warning message for user.
        /// </summary>
        public virtual string GetErrorDesciption()
        {
          return "An internal error happened on the central model, please contact the server administrator.";
        }

        /// <summary>
        /// The lookup uses ex.GetType(), so only an exact match on a mapped fault type converts.
        /// For example, a FaultException&lt;ModelAccessContentionFault&gt; becomes a
        /// CentralModelAccessContentionException carrying ex.Message.
        /// </summary>
        public static bool CreateCentralModelException(System.Exception ex)
        {
          if (CanTransformToCentralModelException(ex))
          {
            // Activator picks the single-string constructor, so every mapped class needs one; the
            // original exception is not attached as the inner exception.
            throw (System.Activator.CreateInstance(sMap[ex.GetType()], new object[] { ex.Message }) as CentralModelException);
          }
          else if (ex is ServerModelMissingException)
          {
            // The replacement is built with no message and no inner exception.
            throw new CentralModelMissingException();
          }
          else
          {
            return false;
          }
        }

        /// <summary>
        /// Double-checked initialisation: callers test the flag without the lock, and the flag is
        /// tested again inside the lock so concurrent first callers build the map only once.
        /// </summary>
        private static void InitializeMap()
        {
            lock (sMap)
            {
                if (!sMapIntialized)
                {
                    System.Collections.Generic.IEnumerable<System.Type> exceptionTypes = FindAllDerivedExceptionTypesAndSelf();
                    foreach (System.Type type in exceptionTypes)
                    {
                        // Passing inherit false returns only attributes declared on the class
                        // itself. A subclass therefore does not re-register its parent's faults,
                        // which would make Add throw on a duplicate key.
                        System.Object[] faultToExceptionMapAttributes = type.GetCustomAttributes(typeof(FaultToExceptionMapAttribute), false);
                        if (faultToExceptionMapAttributes != null)
                        {
                            foreach (System.Attribute attr in faultToExceptionMapAttributes)
                            {
                                sMap.Add((attr as FaultToExceptionMapAttribute).FaultType, type);
                            }
                        }
                    }
                    sMapIntialized = true;
                }
            }
        }

        /// <summary>
        /// Lazily builds the map on first call, then checks that the mapped type is
        /// CentralModelException or derives from it.
        /// </summary>
        private static bool CanTransformToCentralModelException(System.Exception ex)
        {
            if (!sMapIntialized)
            {
                InitializeMap();
            }

            if (sMap.ContainsKey(ex.GetType()))
            {
                // IsSubclassOf is false for the type itself, so IsEquivalentTo is needed to accept
                // the two faults mapped directly to CentralModelException.
                if (sMap[ex.GetType()].IsSubclassOf(typeof(CentralModelException))
                  || sMap[ex.GetType()].IsEquivalentTo(typeof(CentralModelException)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lazy iterator, so GetTypes runs only when InitializeMap enumerates it. Only the
        /// executing assembly is searched, and the base type is yielded last.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Type> FindAllDerivedExceptionTypesAndSelf()
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (System.Type type in asm.GetTypes())
            {
                if (type.IsSubclassOf(typeof(CentralModelException)))
                {
                    yield return type;
                }
            }

            yield return typeof(CentralModelException);
        }
    }

    /// <summary>
    /// Its subclass at 452 maps a different fault. Because attributes are read without inheritance,
    /// this contention fault still resolves to this class, not the subclass.
    /// </summary>
    [FaultToExceptionMap(typeof(System.ServiceModel.FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess.ModelAccessContentionFault>))]
    public class CentralModelAccessContentionException : CentralModelException
    {
        public CentralModelAccessContentionException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException) { }

        public CentralModelAccessContentionException()
            : base() { }

        public CentralModelAccessContentionException(string message) : base(message) { }

        protected CentralModelAccessContentionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { } 

        /// <summary>
        /// Overrides the generic message so a contention failure gets its own user-facing text.
        /// </summary>
        public override string GetErrorDesciption()
        {
          return "The central model is being accessed by another client.";
        }
    }

    /// <summary>
    /// The fault type is the local ModelAccessContentionRetryDismissedFault, unlike the other
    /// attributes, which use data-contract fault types.
    /// </summary>
    [FaultToExceptionMap(typeof(System.ServiceModel.FaultException<ModelAccessContentionRetryDismissedFault>))]
    public class CentralModelAccessContentionRetryDismissedException : CentralModelAccessContentionException
    {
        public CentralModelAccessContentionRetryDismissedException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException) { }

        public CentralModelAccessContentionRetryDismissedException()
            : base() { }

        public CentralModelAccessContentionRetryDismissedException(string message) : base(message) { }

        protected CentralModelAccessContentionRetryDismissedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

        public override string GetErrorDesciption()
        {
          return "The central model is being accessed by another client, and the user dismisses the retry.";
        }
    }

    [FaultToExceptionMap(typeof(System.ServiceModel.FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess.ModelDataAccessTokenExpiredFault>))]
    public class CentralModelDataAccessTokenExpiredException : CentralModelException
    {
        public CentralModelDataAccessTokenExpiredException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException) { }

        public CentralModelDataAccessTokenExpiredException()
            : base() { }

        public CentralModelDataAccessTokenExpiredException(string message) : base(message) { }

        protected CentralModelDataAccessTokenExpiredException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { } 
    }

    [FaultToExceptionMap(typeof(System.ServiceModel.FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess.ModelDataAccessTokenInvalidFault>))]
    public class CentralModelDataAccessTokenInvalidException : CentralModelException
    {
        public CentralModelDataAccessTokenInvalidException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException) { }

        public CentralModelDataAccessTokenInvalidException()
            : base() { }

        public CentralModelDataAccessTokenInvalidException(string message) : base(message) { }

        protected CentralModelDataAccessTokenInvalidException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { } 
    }

    [FaultToExceptionMap(typeof(System.ServiceModel.FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.ModelHasNewVersionFault>))]
    public class CentralModelHasNewVersionException : CentralModelException
    {
        public  CentralModelHasNewVersionException()
            : base() { }

        public  CentralModelHasNewVersionException(string message) : base(message) { }

        public CentralModelHasNewVersionException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException) { }

        public CentralModelHasNewVersionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Separate hierarchy from CentralModelException, with its own map and flag. A fault listed
    /// here converts only through CreateServiceOrServiceCommunicationException.
    /// </summary>
    [FaultToExceptionMap(typeof(System.ServiceModel.FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.System.ServiceFault>))]
    public class ServiceException : System.Exception
    {
        public ServiceException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException) { }

        public ServiceException() { }

        public ServiceException(string message) : base(message) { }

        protected ServiceException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { } 

        /// <summary>
        /// Same role as in CentralModelException, but this flag guards only ServiceException's own
        /// map.
        /// </summary>
        private static bool sMapIntialized = false;
        /// <summary>
        /// Maps fault types to ServiceException or its subclasses, and is filled from attributes
        /// found on that hierarchy only.
        /// </summary>
        private static Dictionary<System.Type, System.Type> sMap = new Dictionary<System.Type, System.Type>();

        public virtual string GetErrorDesciption()
        {
          return "An internal error happened on the server, please contact the server administrator.";
        }

        /// <summary>
        /// Tries three outcomes in order: a mapped fault throws its ServiceException type, a
        /// transport-level failure throws ServerCommunicationException, and anything else returns
        /// false. For example, a TimeoutException becomes ServerCommunicationException with an
        /// empty message and the timeout as inner exception.
        /// </summary>
        public static bool CreateServiceOrServiceCommunicationException(System.Exception ex)
        {
          if (CanTransformToServiceException(ex))
          {
            throw (System.Activator.CreateInstance(sMap[ex.GetType()], new object[] { ex.Message }) as ServiceException);
          }
          else if (IsServiceCommunicationException(ex) || ex is ServerCommunicationException)
          {
            throw new ServerCommunicationException(
                    "", ex);
          }
          else
          {
            return false;
          }
        }

        /// <summary>
        /// Same double-checked build as CentralModelException.InitializeMap, but scanning only the
        /// ServiceException hierarchy.
        /// </summary>
        private static void InitializeMap()
        {
            lock (sMap)
            {
                if (!sMapIntialized)
                {
                    System.Collections.Generic.IEnumerable<System.Type> exceptionTypes = FindAllDerivedExceptionTypesAndSelf();
                    foreach (System.Type type in exceptionTypes)
                    {
                        System.Object[] faultToExceptionMapAttributes = type.GetCustomAttributes(typeof(FaultToExceptionMapAttribute), false);
                        if (faultToExceptionMapAttributes != null)
                        {
                            foreach (System.Attribute attr in faultToExceptionMapAttributes)
                            {
                                sMap.Add((attr as FaultToExceptionMapAttribute).FaultType, type);
                            }
                        }
                    }
                    sMapIntialized = true;
                }
            }
        }

        /// <summary>
        /// Builds the map on first call; the IsEquivalentTo test admits the ServiceFault entry
        /// mapped to ServiceException itself.
        /// </summary>
        private static bool CanTransformToServiceException(System.Exception ex)
        {
            if (!sMapIntialized)
            {
                InitializeMap();
            }

            if (sMap.ContainsKey(ex.GetType()))
            {
                if (sMap[ex.GetType()].IsSubclassOf(typeof(ServiceException))
                  || sMap[ex.GetType()].IsEquivalentTo(typeof(ServiceException)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Order matters here: FaultException derives from CommunicationException, so it must be
        /// rejected before the CommunicationException test. Otherwise a fault reported by the
        /// server would be treated as a connection failure.
        /// </summary>
        private static bool IsServiceCommunicationException(System.Exception e)
        {
            // ProxyGenerationException is checked first, so it always counts as a communication
            // failure.
            if (e is Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions.ProxyGenerationException)
            {
                return true;
            }

            if (e is System.ServiceModel.FaultException)
            {
                return false;
            }

            // These types cover transport, timeout, disposed channel, activation, bad address and
            // message-size failures, which all end up as ServerCommunicationException.
            if (e is System.ServiceModel.CommunicationException ||
                e is System.ObjectDisposedException ||
                e is System.TimeoutException ||
                e is System.ServiceModel.ServiceActivationException ||
                e is System.UriFormatException ||
                e is System.ServiceModel.QuotaExceededException)
                return true;
            return false;
        }

        /// <summary>
        /// Same lazy scan as in CentralModelException, restricted to ServiceException and its
        /// subclasses in the executing assembly.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Type> FindAllDerivedExceptionTypesAndSelf()
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (System.Type type in asm.GetTypes())
            {
                if (type.IsSubclassOf(typeof(ServiceException)))
                {
                    yield return type;
                }
            }

            yield return typeof(ServiceException);
        }
    }

    /// <summary>
    /// Has no FaultToExceptionMap attribute, so InitializeMap registers no fault for it and
    /// CreateServiceOrServiceCommunicationException never produces it.
    /// </summary>
    public class CollaborationNotAvailableExternalResourceException : ServiceException
    {
        public CollaborationNotAvailableExternalResourceException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException) { }

        public CollaborationNotAvailableExternalResourceException()
            : base() { }

        public CollaborationNotAvailableExternalResourceException(string message) : base(message) { }

        protected CollaborationNotAvailableExternalResourceException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Overrides the generic server message; unlike the base text, this one tells the user to
        /// retry later by hand.
        /// </summary>
        public override string GetErrorDesciption()
        {
          return "The Collaboration for Autodesk Revit service is not available at this time because of an external resource. Later manual retry is recommended.";
        }
    }
}
