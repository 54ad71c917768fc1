/*
 * Routes calls through an IRetryAlgorithm. Each typed wrapper packs its arguments into an object
 * array, and the private worker hands that array by ref to the algorithm. The worker then returns
 * a list whose slot 0 is the delegate's return value, followed by the arguments in their original
 * order. Wrappers with out parameters seed them with default values and read them back from the
 * list at their argument position plus one. The algorithm is created lazily with a default when
 * none is set, and a constructor flag decides whether failures are rethrown as is or translated.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;

namespace DataStorageClient
{
    /// <summary>
    /// Invokes a delegate, possibly more than once. WorkerMethodForRetrying treats its return value
    /// as the delegate's result and reads out values back from argList after it returns.
    /// </summary>
    public interface IRetryAlgorithm
    {
        /// <summary>
        /// argList is passed by ref, so an implementation can write out values into it or replace
        /// the array; the worker reads whatever array is left.
        /// </summary>
        Object retryMethod(MulticastDelegate del, ref Object[] argList);
    }

    internal class Retry
    {
        /// <summary>
        /// May be null; WorkerMethodForRetrying then replaces it with a GeneralRetryAlgo allowing 5
        /// retries.
        /// </summary>
        private IRetryAlgorithm m_retryAlgo;
        /// <summary>
        /// When true, exceptions from the algorithm go to the exception factory calls in the worker
        /// instead of propagating unchanged.
        /// </summary>
        private bool m_interceptException;

        public Retry(IRetryAlgorithm retryAlgo, bool interceptException = false)
        {
            this.m_retryAlgo = retryAlgo;
            this.m_interceptException = interceptException;
        }

        /// <summary>
        /// Setting null makes the next wrapped call fall back to the default algorithm.
        /// </summary>
        public IRetryAlgorithm RetryAlgorithm
        {
            get
            {
                return m_retryAlgo;
            }
            set
            {
                m_retryAlgo = value;
            }
        }

        #region RetryVoid methods

        public delegate void
            delVoidSTUiio<S, T, V>
            (S s, T t, out V v
            );

        /// <summary>
        /// Arguments become [s, t, u] and the result list is [return, s, t, u]; a void delegate's
        /// return slot is never read, so u comes from index 3.
        /// </summary>
        public void RetVoidThreeDiffParamIIO<S, T, U>(delVoidSTUiio<S, T, U> del, S s, T t, out U u)
        {
            List<Object> argList = new List<Object>();

            // An out parameter must be assigned before it can be put into the argument array, so
            // it starts as default(U) and keeps that value if the algorithm leaves the slot
            // unchanged.
            u = default(U);

            argList = WorkerMethodForRetrying(del, s, t, u);

            u = (U)argList[3];
        }

        public delegate void
            delVoidSTTTUiiiio<S, T, U>
            (S s, T t, T t2, T t3, out U v
            );

        public void RetVoidFiveDiffParamIIIIO<S, T, U>(delVoidSTTTUiiiio<S, T, U> del, S s, T t, T t2, T t3, out U u)
        {
            List<Object> argList = new List<Object>();

            u = default(U);
            argList = WorkerMethodForRetrying(del, s, t, t2, t3, u);

            // The result list [ret, s, t, t2, t3, u] puts u at index 5.
            u = (U)argList[5];
        }

        #endregion

        #region RetryBool methods
        /// <summary>
        /// Delegate for RetBoolTwoDiffParamIO
        /// </summary>
        /// <returns>boolean value</returns>
        public delegate
            bool delBoolSTio
            <S, T>
            (S s,
            out T t
            );

        public bool RetBoolTwoDiffParamIO<S, T>(delBoolSTio<S, T> del, S s, out T t)
        {
            List<Object> argList = new List<Object>();

            t = default(T);
            argList = WorkerMethodForRetrying(del, s, t);
            t = (T)argList[2];
            // Convert.ToBoolean maps a null return slot to false, so a call that ended in an
            // intercepted exception without a rethrow reports false here.
            return Convert.ToBoolean(argList[0]);
        }

        public delegate
            bool delBoolSTUiio
            <S, T, U>
            (S s, T t, out U u
            );

        public bool RetBoolThreeDiffParamIIO<S, T, U>(delBoolSTUiio<S, T, U> del, S s, T t, out U u)
        {
            List<Object> argList = new List<Object>();

            u = default(U);
            argList = WorkerMethodForRetrying(del, s, t, u);
            u = (U)argList[3];
            return Convert.ToBoolean(argList[0]);
        }

        public delegate
            bool delBoolSTUioo
            <S, T, U>
            (S s,
            out T t, out U u
            );

        /// <summary>
        /// Both outs follow s, so in [ret, s, t, u] they are read from indices 2 and 3.
        /// </summary>
        public bool RetBoolThreeDiffParamIOO<S, T, U>(delBoolSTUioo<S, T, U> del, S s, out T t, out U u)
        {
            List<Object> argList = new List<Object>();

            t = default(T);
            u = default(U);

            argList = WorkerMethodForRetrying(del, s, t, u);
            t = (T)argList[2];
            u = (U)argList[3];
            return Convert.ToBoolean(argList[0]);
        }

        public delegate
            bool delBoolSTTUUiiioo
            <S, T, U>
            (
            S s, T t1, T t2,
            out U u1, out U u2
            );

        public bool RetBoolThreeDiffParamIIIOO<S, T, U>(delBoolSTTUUiiioo<S, T, U> del, S s, T t1, T t2, out U u1, out U u2)
        {
            List<Object> argList = new List<Object>();

            u1 = default(U);
            u2 = default(U);

            argList = WorkerMethodForRetrying(del, s, t1, t2, u1, u2);
            // Arguments are [s, t1, t2, u1, u2]; with the return value prepended, the outs land at
            // 4 and 5.
            u1 = (U)argList[4];
            u2 = (U)argList[5];
            return Convert.ToBoolean(argList[0]);
        }

        public delegate
            bool delBoolSTUViiio
            <S, T, U, V>
            (S s, T t, U u,
            out V v
            );

        /// <summary>
        /// v is the fourth argument, hence index 4 once the return slot is in front.
        /// </summary>
        public bool RetBoolFourDiffParamIIIO<S, T, U, V>(delBoolSTUViiio<S, T, U, V> del, S s, T t, U u, out V v)
        {
            List<Object> argList = new List<Object>();

            v = default(V);
            argList = WorkerMethodForRetrying(del, s, t, u, v);

            v = (V)argList[4];
            return Convert.ToBoolean(argList[0]);
        }

        public delegate
            void delVoidSTUViiio
            <S, T, U, V>
            (S s, T t, U u,
            out V v
            );

        public void RetVoidFourDiffParamIIIO<S, T, U, V>(delVoidSTUViiio<S, T, U, V> del, S s, T t, U u, out V v)
        {
            List<Object> argList = new List<Object>();

            v = default(V);

            argList = WorkerMethodForRetrying(del, s, t, u, v);

            v = (V)argList[4];
        }

        public delegate
            bool delBoolSTUViooo
            <S, T, U, V>
            (S s, 
            out T t, out U u, out V v
            );

        public bool RetBoolFourDiffParamIOOO<S, T, U, V>(delBoolSTUViooo<S, T, U, V> del, S s, out T t, out U u, out V v)
        {
            List<Object> argList = new List<Object>();

            t = default(T);
            u = default(U);
            v = default(V);

            argList = WorkerMethodForRetrying(del, s, t, u, v);

            t = (T)argList[2];
            u = (U)argList[3];
            v = (V)argList[4];
            return Convert.ToBoolean(argList[0]);
        }

        public delegate
            bool delBoolSTUVVWiiiiio
            <S, T, U, V, W>
            (S s,
            T t, U u, V v1, V v2,
            out W w
            );

        public bool RetBoolSixDiffParamIIIIIO<S, T, U, V, W>(delBoolSTUVVWiiiiio<S, T, U, V, W> del, S s, T t, U u, V v1, V v2, out W w)
        {
            List<Object> argList = new List<Object>();

            w = default(W);
            argList = WorkerMethodForRetrying(del, s, t, u, v1, v2, w);

            // The list is [ret, s, t, u, v1, v2, w], so w is at index 6.
            w = (W)argList[6];
            return Convert.ToBoolean(argList[0]);
        }

        public delegate
            bool delBoolSTUVVWXiiiiiio
            <S, T, U, V, W, X>
            (S s,
            T t, U u, V v1, V v2, W w,
            out X x
            );

        public bool RetBoolSixDiffParamIIIIIIO<S, T, U, V, W, X>(delBoolSTUVVWXiiiiiio<S, T, U, V, W, X> del, S s, T t, U u, V v1, V v2, W w, out X x)
        {
            List<Object> argList = new List<Object>();

            x = default(X);
            argList = WorkerMethodForRetrying(del, s, t, u, v1, v2, w, x);

            x = (X)argList[7];
            return Convert.ToBoolean(argList[0]);
        }

        public delegate
            ModelIdentity delModelIdentitySTTUVWXiiiiiio
            <S, T, U, V, W, X>
            (S s,
            T t1, T t2, U u, V v, W w,
            out X x
            );

        public ModelIdentity RetModelIdentitySevenDiffParamIIIIIIO<S, T, U, V, W, X>(delModelIdentitySTTUVWXiiiiiio<S, T, U, V, W, X> del, S s, T t1, T t2, U u, V v, W w, out X x)
        {
            List<Object> argList = new List<Object>();

            x = default(X);
            argList = WorkerMethodForRetrying(del, s, t1, t2, u, v, w, x);

            x = (X)argList[7];
            // Using as rather than a cast yields null when the return slot is null or holds
            // another type, instead of throwing.
            return argList[0] as ModelIdentity;
        }


        public delegate
            bool delBoolSTUUViiooo
            <S, T, U, V>
            (S s, T t, 
            out U u, out U u2,
            out V v
            );

        /// <summary>
        /// In [ret, s, t, u1, u2, v], the three outs are read from indices 3, 4 and 5.
        /// </summary>
        public bool RetBoolFiveDiffParamIIOOO<S, T, U, V>(delBoolSTUUViiooo<S, T, U, V> del, S s, T t, out U u1, out U u2, out V v)
        {
            List<Object> argList = new List<Object>();

            u1 = default(U);
            u2 = default(U);
            v = default(V);

            argList = WorkerMethodForRetrying(del, s, t, u1, u2, v);

            u1 = (U)argList[3];
            u2 = (U)argList[4];
            v = (V)argList[5];
            return Convert.ToBoolean(argList[0]);
        }

        #endregion

        #region RetryLockStatus methods

        /// <summary>
        /// Delegate for RetLockStatusFourDiffParamIIIO
        /// </summary>
        public delegate
            LockStatus delLockStatusSTUV
            <S, T, U, V>(
            S s, T t, U u,
            out V v
            );

        public LockStatus RetLockStatusFourDiffParamIIIO<S, T, U, V>(
            delLockStatusSTUV<S, T, U, V> del,
            S s,
            T t,
            U u,
            out V v)
        {
            List<Object> argList = new List<Object>();

            v = default(V);

            argList = WorkerMethodForRetrying(del, s, t, u, v);

            v = (V)argList[4];
            // Unboxes the return slot directly, so it must hold a LockStatus value.
            return (LockStatus)argList[0];
        }

        /// <summary>
        /// Delegate for RetLockStatusFiveDiffParamIIIIO
        /// </summary>
        public delegate
            LockStatus delLockStatusRSTUV<R, S, T, U, V>(
            R r, S s, T t, U u,
            out V v);

        /// <summary>
        /// With r in front, the single out v sits at index 5 of [ret, r, s, t, u, v].
        /// </summary>
        public LockStatus RetLockStatusFiveDiffParamIIIIO<R, S, T, U, V>(
            delLockStatusRSTUV<R, S, T, U, V> del,
            R r,
            S s,
            T t,
            U u,
            out V v)
        {
            List<Object> argList = new List<Object>();

            v = default(V);

            argList = WorkerMethodForRetrying(del, r, s, t, u, v);

            v = (V)argList[5];
            return (LockStatus)argList[0];
        }
        #endregion

        #region RetrySpecialMap methods

        public delegate
            ModelDataResourceMap
            delSpecialMapSTTUVWXiiiooii
            <R, S, T, U, V, W, X>
            (S s,
            T t1, T t2,
            out U u, out V v,
            W w, X x
            );

        /// <summary>
        /// The outs u and v sit between the inputs, so they are read from indices 4 and 5 of [ret,
        /// s, t1, t2, u, v, w, x]; the trailing w and x slots are not read back.
        /// </summary>
        public ModelDataResourceMap RetSpecialmapSixDiffParamIIIOOII<R, S, T, U, V, W, X>(delSpecialMapSTTUVWXiiiooii<R, S, T, U, V, W, X> del, S s, T t1, T t2, out U u, out V v, W w, X x)
        {
            u = default(U);
            v = default(V);

            List<Object> argList = WorkerMethodForRetrying(del, s, t1, t2, u, v, w, x);

            u = (U)argList[4];
            v = (V)argList[5];
            return (ModelDataResourceMap)argList[0];
        }

       #endregion


        #region Actions

        /// <summary>
        /// Action wrappers discard the result list; only the worker's retry and exception handling
        /// apply.
        /// </summary>
        public void ActWith1Params<S>(Action<S> del, S s)
        {
            WorkerMethodForRetrying(del, s);
        }

        public void ActWith2Params<S, T>(Action<S, T> del, S s, T t)
        {
            WorkerMethodForRetrying(del, s, t);
        }

        public void ActWith3Params<S, T, U>(Action<S, T, U> del, S s, T t, U u)
        {
            WorkerMethodForRetrying(del, s, t, u);
        }

        public void ActWith4Params<S, T, U, V>(Action<S, T, U, V> del, S s, T t, U u, V v)
        {
            WorkerMethodForRetrying(del, s, t, u, v);
        }

        public void ActWith6Params<S, T, U, V, W, X>(Action<S, T, U, V, W, X> del, S s, T t, U u, V v, W w, X x)
        {
            WorkerMethodForRetrying(del, s, t, u, v, w, x);
        }

        #endregion

        #region Func


        /// <summary>
        /// Func wrappers cast slot 0, the delegate's return value, back to R; they have no out
        /// parameters to copy back.
        /// </summary>
        public R FuncWith1Params<R, S>(Func<S, R> del, S s)
        {
            return (R)WorkerMethodForRetrying(del, s)[0];
        }

        public R FuncWith2Params<R, S, T>(Func<S, T, R> del, S s, T t)
        {
            return (R)WorkerMethodForRetrying(del, s, t)[0];
        }

        public R FuncWith3Params<R, S, T, U>(Func<S, T, U, R> del, S s, T t, U u)
        {
            return (R)WorkerMethodForRetrying(del, s, t, u)[0];
        }

        public R FuncWith4Params<R, S, T, U, V>(Func<S, T, U, V, R> del, S s, T t, U u, V v)
        {
            return (R)WorkerMethodForRetrying(del, s, t, u, v)[0];
        }

        public R FuncWith5Params<R, S, T, U, V, W>(Func<S, T, U, V, W, R> del, S s, T t, U u, V v, W w)
        {
            return (R)WorkerMethodForRetrying(del, s, t, u, v, w)[0];
        }

        public R FuncWith6Params<R, S, T, U, V, W, X>(Func<S, T, U, V, W, X, R> del, S s, T t, U u, V v, W w, X x)
        {
            return (R)WorkerMethodForRetrying(del, s, t, u, v, w, x)[0];
        }
        
        #endregion

        /// <summary>
        /// Worker method for retrying failed calls to DLL.
        /// </summary>
        /// <param name="del">Callback delegate to perform the operation.</param>
        /// <param name="list">Arguments to the callback delegate.</param>
        /// <returns>List of returned results including return value and output,
        /// inout parameters.  The first item is the return value and if any output
        /// or inout parameters then those follow. The list of objects must be cast
        /// to the proper type by the caller.</returns>
        private List<Object> WorkerMethodForRetrying(MulticastDelegate del, params Object[] list)
        {
            // The field is filled on first use, so later calls reuse the same algorithm instance.
            if (m_retryAlgo == null)
            {
                m_retryAlgo = new GeneralRetryAlgo(/*default number of max retries*/5u);
            }

            Object retObj = null;
            try
            {
                // list is passed by ref so that values the delegate writes to out parameters, or a
                // replacement array, are visible below.
                retObj = m_retryAlgo.retryMethod(del, ref list);
            }
            //Add this catch block so that FaultException implementations could be expressed more concisely.
            //We no longer have to add one catch block to handle the exception at each method level.
            catch(Exception e){
                // With interception on, the two factory calls are tried in order, and the second
                // runs only if the first returns false. If either returns true, this block ends
                // without throwing and the result list is built with a null return value.
                if (m_interceptException)
                {
                    if (!(Exceptions.CentralModelException.CreateCentralModelException(e)
                        ||  Exceptions.ServiceException.CreateServiceOrServiceCommunicationException(e)))
                    {
                        // Neither factory reported a match, so a ServiceException is raised in
                        // place of the caught exception.
                        throw new Exceptions.ServiceException("The current FaultException do not have corresponding managed exception. Please check if it is implemented.");
                    }
                }
                else 
                {
                    // throw; rethrows the caught exception and keeps its original stack trace.
                    throw;
                }
            }

            // Slot 0 always holds the return value, null for void delegates, so every argument
            // position shifts by one; the typed wrappers rely on this offset.
            List<object> resultList = new List<object>();
            resultList.Add(retObj);
            // The algorithm may have replaced the array through ref; a null array leaves a
            // one-element list.
            if (list != null)
            {
                for (int index = 0; index < list.GetLength(0); index++)
                {
                    resultList.Add(list.GetValue(index));
                }
            }

            return resultList;
        }//end worker method
    }//end of class
}
