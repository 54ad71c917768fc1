using System;
using System.Linq;
using System.Threading;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using DataStorageClient.Exceptions;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.Proxy;

namespace DataStorageClient
{
    /// <summary>
    /// Retries a delegate call up to the configured count after the first try. With a count of 5
    /// that is six attempts in all.
    /// </summary>
    public class GeneralRetryAlgo : IRetryAlgorithm
    {
        private uint m_nRetryCount = 1;

        public GeneralRetryAlgo(uint nRetryCount)
        {
            m_nRetryCount = nRetryCount;
        }

        #region IRetryAlgorithm Members

        public virtual object retryMethod(System.MulticastDelegate del, ref object[] argList)
        {
            //Before we attempt to make any service calls, always check to ensure server-based operations are allowed.
            //If DataStorageServices.RevitDBService.serverBasedOperationIsAllowed() returns false, then return.
            // Sending the server a request to sync in this state will cause a RevitServerException to be thrown, which will lead to unpredictable results
            if (!DataStorageServices.RevitDBService.serverBasedOperationIsAllowed())
                throw new ServerCommandSkippedException();

            object retObject = null;
            int retryNum = 0;
            Exception originalException = null;
            // Attempts 0 to 2 run at once. From attempt 3 the wait grows by 2 s each time: 2 s, 4
            // s, 6 s.
            while (retriesLeft(retryNum))
            {
                //sleep before retry. in contrast to patient retry, retry silently immediate and after 2 seconds
                if (shouldDelayRetry(retryNum))
                    Thread.Sleep(((retryNum - 2) * 2000));

                try
                {
                    DateTime before = DateTime.Now;
                    DataStorageClientUtils.LogMessage(String.Format("Time: {0}:{1:d3} Calling: {2}", before.ToString("M/d/yyyy HH:mm:ss"), before.Millisecond,del.Method.Name));
                    retObject = del.DynamicInvoke(argList);
                    DateTime after = DateTime.Now;
                    DataStorageClientUtils.LogMessage(String.Format("Time: {0}:{1:d3} Returned from: {2}", after.ToString("M/d/yyyy HH:mm:ss"), after.Millisecond, del.Method.Name));
                    
                }
                catch (Exception invokeEx)
                {
                    //Clears the service client cache when there is a communication issure (this helps minimize the amount of service unavailable errors that the user sees)
                    ProxyProvider.Instance.ClearProxyCache();
            
                    // DynamicInvoke wraps the callee's exception, so the inner exception is the
                    // real service error. With no inner exception the failure came from the
                    // invocation itself and is not retried.
                    Exception ex = invokeEx.InnerException;

                    if (ex == null)
                    {
                        //Service communication failed. No retry possible.
                        DataStorageClientUtils.LogMessage("Model Service communication failed with no inner exception");
                        DataStorageClientUtils.LogMessage(invokeEx);
                        throw invokeEx;
                    }

                    if (retriesLeft(retryNum))
                    {
                        if (ShouldRetry(ex))
                        {
                            // A quota overflow is thrown at once, because retrying the same
                            // payload would hit the same limit.
                            if (ex.InnerException != null && ex.InnerException is System.ServiceModel.QuotaExceededException)
                            {
                                DataStorageClientUtils.LogMessage(ex.InnerException);
                                throw ex.InnerException;
                            }

                            // The first retryable error is kept and rethrown once retries run out,
                            // rather than the last one.
                            if (originalException == null)
                            {
                                originalException = ex;
                            }
                        }
                        else
                        {
                            if (ex is FaultException<ModelMissingFault> //server-side exception
                                || ex is ServerModelMissingException)
                            {
                                //Model was moved or deleted.
                                //Extract the ModelIdentity from the exception and delete the ModelInfo from the cache.

                                String[] fields = ex.Message.Split(new char[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries);

                                if (fields.Length == 2)
                                {
                                    String[] guidFields = fields[1].Split("GUID".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                                    ModelIdentity modelIdentity = new ModelIdentity(new GUIDValue(new Guid(guidFields[0])));
                                    if (modelIdentity != null)
                                    {
                                        NodeInfoManager.Instance.DeleteNodeInfo(modelIdentity);
                                    }
                                }

                                DataStorageClientUtils.LogMessage(ex);

                                throw ex;
                            }
                            else 
                            {
                                DataStoragePermissionsClient.outputExceptionMessageToJournal(ex);
                                throw ex;
                            }
                        }
                    }

                    DataStorageClientUtils.LogMessage("Retry Count: " + retryNum + " . Caught exception: ");
                    DataStoragePermissionsClient.outputExceptionMessageToJournal(invokeEx.InnerException);
                    // A non-retryable error on the final attempt falls through to here and ends
                    // with originalException, which is null when no retryable error came first.
                    if (retriesLeft(++retryNum))
                    {
                        continue;
                    }
                    else
                    {
                        throw originalException;
                    }
                }

                break;
            }

            return retObject;
        }

        private bool retriesLeft(int retryNum)
        {
            return retryNum <= m_nRetryCount;
        }

        //sleep before retry starting with third retry, in which there were two failures
        private bool shouldDelayRetry(int retryNum)
        {
            return retryNum > 2;
        }

        private bool ShouldRetry(Exception ex)
        {
            return DataStorageExceptionHandlerUtility.IsGeneralServiceFault(ex) ||
                    DataStorageExceptionHandlerUtility.IsServiceCommunicationException(ex);
        }

        #endregion
    }
}
