/*
 * Runs a service call through a patient model-access loop. retryMethod stores the call, then hands
 * this object as an access surrogate to PatientModelAccessService, which can call doAccess and
 * read IsDone and Succeeded. Afterwards the stored value is returned or the stored exception
 * rethrown. Each doAccess either passes the call to a wrapped inner patient algorithm or runs it
 * through a base retry algorithm, which is a GeneralRetryAlgo with five retries unless one is
 * given. Subclasses override the two shouldRetry hooks to choose which outcomes keep the loop
 * going. PatientOperationRetry swaps a patient algorithm into a Retry object until it is disposed.
 */
using System;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using DataStorageClient.Exceptions;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using DataStorageServices;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.RS.Common.ClientServer.Proxy;

namespace DataStorageClient
{
    internal abstract class PatientOperationRetryAlgo : IRetryAlgorithm, IAccessSurrogate
    {
        #region IRetryAlgorithm Members
        /// <summary>
        /// Set only by the wrapping constructor; when present, doAccess passes the call to it
        /// instead of using a base retry algorithm.
        /// </summary>
        private DataStorageServices.IAccessSurrogate mInnerAccessSurrogate;
        private IRetryAlgorithm mBaseRetryAlgo;
        private System.MulticastDelegate mDelegateMethod;
        private object[] mArguments;
        private object mReturnedValue;
        private Exception mLastException;
        /// <summary>
        /// Together with mReturnedValue and mLastException, holds the outcome of the latest
        /// doAccess; IsDone and Succeeded are computed from these three fields.
        /// </summary>
        private bool mIsReturned;
        private bool mIsCancelled;
        private DataStorageServices.CentralLockedCallBackWrapper mCentralLockedCallBackWrapper;

        public PatientOperationRetryAlgo(ServiceModelSessionToken sessionToken, String accessDescription)
            : this(sessionToken, accessDescription, null, null)
        {
        }

        public PatientOperationRetryAlgo(ServiceModelSessionToken sessionToken, String accessDescription, IRetryAlgorithm baseRetryAlgo, CentralLockedCallBackWrapper centralLockedCallBackWrapper)
        {
            mInnerAccessSurrogate = null;
            mBaseRetryAlgo = baseRetryAlgo;
            SessionToken = sessionToken;
            AccessDescription = accessDescription;
            mCentralLockedCallBackWrapper = centralLockedCallBackWrapper;
        }

        /// <summary>
        /// Wrapping form: no base algorithm and no central-locked callback, with token and
        /// description copied from the inner algorithm.
        /// </summary>
        public PatientOperationRetryAlgo(PatientOperationRetryAlgo innerPatientOperationRetryAlgo)
        {
            mInnerAccessSurrogate = innerPatientOperationRetryAlgo;
            mBaseRetryAlgo = null;
            this.SessionToken = innerPatientOperationRetryAlgo.SessionToken;
            AccessDescription = innerPatientOperationRetryAlgo.AccessDescription;
        }

        /// <summary>
        /// The base class never asks for another attempt, so without an override a single doAccess
        /// ends the loop.
        /// </summary>
        protected virtual bool shouldRetryForException(Exception e)
        {
            return false;
        }

        protected virtual bool shouldRetryForReturnedValue(Object oReturn)
        {
            return false;
        }

        public ServiceModelSessionToken SessionToken
        {
            get;
            set;
        }

        public string AccessDescription
        {
            get;
            set;
        }

        private void setMethodAndArguments(System.MulticastDelegate delMethod, ref object[] argList)
        {
            this.mDelegateMethod = delMethod;
            this.mArguments = argList;
        }

        /// <summary>
        /// A contention fault is rethrown as a retry-dismissed fault carrying the same message, so
        /// callers can tell that the patient loop gave up on contention.
        /// </summary>
        private object getReturnedValue()
        {
            if (mLastException != null)
            {
                if (mLastException is FaultException<ModelAccessContentionFault>)
                {
                    throw new FaultException<ModelAccessContentionRetryDismissedFault>(new ModelAccessContentionRetryDismissedFault(), mLastException.Message);
                }

                throw mLastException;
            }

            return this.mReturnedValue;
        }

        public virtual object retryMethod(System.MulticastDelegate del, ref object[] argList)
        {
            //Before we attempt to make any service calls, always check to ensure server-based operations are allowed.
            //If DataStorageServices.RevitDBService.serverBasedOperationIsAllowed() returns false, then return.
            // Sending the server a request to sync in this state will cause a RevitServerException to be thrown, which will lead to unpredictable results
            if (!DataStorageServices.RevitDBService.serverBasedOperationIsAllowed())
                throw new ServerCommandSkippedException();

            //make sure we record a different operation GUID than any DMS sent to Revit SDK context.
            this.setMethodAndArguments(del, ref argList);
            // With no session token, a throwaway token with purpose "Unknown" is built only for
            // logging, and the access runs against an empty server location.
            ServiceSessionToken oldSessionToken = this.SessionToken;
            ModelLocation modelLocation;
            if (oldSessionToken == null)
            {
                // we will use "Unknown" for the purpose since we don't have any other choice
                String purpose = "Unknown";
                String userName = ManageSSO.getLoginUserName();
                String accessToken = ManageSSO.getAccessToken();
                oldSessionToken = new ServiceSessionToken(purpose, userName, accessToken, Environment.MachineName, Guid.NewGuid().ToString());
                modelLocation = new ModelLocation(string.Empty, string.Empty, ModelLocationType.Server);
            }
            else
            {
                // This changes the shared SessionToken object, so each patient run is logged under
                // a fresh operation GUID.
                oldSessionToken.OperationGUID = Guid.NewGuid().ToString();
                modelLocation = this.SessionToken.ModelLocation;
            }

            DataStorageClientUtils.LogServiceSessionToken("PatientOperationRetryAlgo.retryMethod", oldSessionToken);

            mIsCancelled = false;
            // Blocks until the service has finished driving this surrogate.
            DataStorageServices.PatientModelAccessService.invokePatientModelAccess(this, modelLocation.CentralServer, modelLocation.RelativePath, this.AccessDescription, mCentralLockedCallBackWrapper);
            if (mIsCancelled && this.IsDone == true)
                DataStorageClientUtils.LogMessage("Unexpected situation when canceling patient operation");
            // The outcome comes from the last doAccess, so an exception raised inside the loop
            // only reaches the caller here.
            return this.getReturnedValue();
        }

        /// <summary>
        /// Clears the previous outcome first, so IsDone and Succeeded describe only this attempt.
        /// </summary>
        public void doAccess()
        {
            this.mIsReturned = false;
            this.mReturnedValue = null;
            this.mLastException = null;
            try
            {
                if (mInnerAccessSurrogate != null)
                {
                    PatientOperationRetryAlgo innerPatientRetryAlgo = mInnerAccessSurrogate as PatientOperationRetryAlgo;
                    // The inner algorithm runs the same delegate and arguments. Its
                    // getReturnedValue rethrows its own exception, which the catch below stores as
                    // this one's; a contention fault arrives already turned into a retry-dismissed
                    // fault.
                    innerPatientRetryAlgo.setMethodAndArguments(this.mDelegateMethod, ref this.mArguments);
                    innerPatientRetryAlgo.doAccess();
                    this.mReturnedValue = innerPatientRetryAlgo.getReturnedValue();
                }
                else
                {
                    // With the default GeneralRetryAlgo(5), attempts run for retry numbers 0 to 5,
                    // so up to six calls, with sleeps of 2, 4 and 6 seconds before the fourth,
                    // fifth and sixth.
                    IRetryAlgorithm baseRetry = mBaseRetryAlgo != null ? mBaseRetryAlgo : new GeneralRetryAlgo(5);
                    this.mReturnedValue = baseRetry.retryMethod(this.mDelegateMethod, ref this.mArguments);
                }
                this.mIsReturned = true;
            }
            catch (Exception ex)
            {
                //Clears the service client cache when there is a communication issure (this helps minimize the amount of service unavailable errors that the user sees)
                ProxyProvider.Instance.ClearProxyCache();
                // The exception is kept rather than rethrown, so the patient loop can ask IsDone
                // whether to try again.
                mLastException = ex;
                this.mIsReturned = false;
            }
        }

        /// <summary>
        /// Done when any inner surrogate is done and the outcome needs no retry: either it failed
        /// with an exception the hook rejects, or it returned a value the hook accepts. For
        /// example, a contention fault in ModelAccessContentionRetryAlgo gives false here.
        /// </summary>
        public bool IsDone
        {
            get
            {
                return ((mInnerAccessSurrogate == null) || (mInnerAccessSurrogate.IsDone)) &&
                       ((!mIsReturned && !shouldRetryForException(mLastException)) ||
                        (mIsReturned && !shouldRetryForReturnedValue(mReturnedValue)));
            }
        }

        /// <summary>
        /// True only when a value was returned, the hook accepts it, and any inner surrogate also
        /// succeeded.
        /// </summary>
        public bool Succeeded
        {
            get
            {
                return ((mInnerAccessSurrogate == null) || (mInnerAccessSurrogate.Succeeded)) &&
                        (mIsReturned && !shouldRetryForReturnedValue(mReturnedValue));
            }
        }

        /// <summary>
        /// Only sets a flag; retryMethod logs when a run was cancelled yet reports itself done.
        /// </summary>
        public void cancel()
        {
            this.mIsCancelled = true;
        }
        #endregion
    }

    /// <summary>
    /// Keeps the patient loop going while the call fails with a model access contention fault.
    /// </summary>
    internal class ModelAccessContentionRetryAlgo : PatientOperationRetryAlgo
    {
        public ModelAccessContentionRetryAlgo(ServiceModelSessionToken sessionToken, String accessDesc, CentralLockedCallBackWrapper centralLockedCallBackWrapper)
            : this(sessionToken, accessDesc, null, centralLockedCallBackWrapper)
        {
        }

        public ModelAccessContentionRetryAlgo(ServiceModelSessionToken sessionToken, String accessDesc, IRetryAlgorithm baseRetryAlgo, CentralLockedCallBackWrapper centralLockedCallBackWrapper)
            : base(sessionToken, accessDesc, baseRetryAlgo, centralLockedCallBackWrapper)
        {
        }

        public ModelAccessContentionRetryAlgo(PatientOperationRetryAlgo innerPatientOperationRetryAlgo)
            : base(innerPatientOperationRetryAlgo)
        {
        }

        protected override bool shouldRetryForException(Exception e)
        {
            if (e is FaultException<ModelAccessContentionFault>)
            {
                return true;
            }

            return base.shouldRetryForException(e);
        }
    }
    /// <summary>
    /// Installs a patient algorithm on a Retry object and puts the earlier algorithm back on
    /// Dispose, so it is meant for a using block. A null Retry makes both steps do nothing.
    /// </summary>
    internal class PatientOperationRetry : IDisposable
    {
        Retry mRetryObj;
        IRetryAlgorithm mOriginalRetryAlgo;
        public PatientOperationRetry(Retry retry, PatientOperationRetryAlgo patientRetryAlgo)
        {
            if (retry == null)
            {
                return;
            }

            this.mRetryObj = retry;
            this.mOriginalRetryAlgo = retry.RetryAlgorithm;
            retry.RetryAlgorithm = patientRetryAlgo;
        }

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && mRetryObj != null)
            {
                mRetryObj.RetryAlgorithm = mOriginalRetryAlgo;
            }
        }
        #endregion
    }
}
