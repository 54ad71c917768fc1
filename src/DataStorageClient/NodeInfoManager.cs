/*
 * Caches, for each model identity, the accelerator node and host node that serve that model,
 * behind one lazily created process-wide instance. GetNodeInfo is the entry point. It returns a
 * cached entry unless a refresh is asked for; otherwise it resolves the nodes, taking the host
 * from the session token or probing each known host for the model, and stores the result. One
 * ReaderWriterLockSlim guards both the cache and the connection state, so reads can run side by
 * side while writes are exclusive. GeneralRetryAlgo calls DeleteNodeInfo when the server reports a
 * model as missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using DataStorageClient.Exceptions;
using Autodesk.Revit.DB.Collaborate;
using DataStorageClient;
using DataStorageServices;

namespace DataStorageClient
{
    [Serializable]
    public class NodeInfoManager : INodeInfoManager, IDisposable
    {
        private NodeInfoManager() { }

        /// <summary>
        /// Volatile, so the double-checked lock in Instance never hands out a reference before the
        /// constructor has finished; the second null test inside the lock stops two racing threads
        /// from each creating an instance.
        /// </summary>
        private static volatile NodeInfoManager nodeInfoManager;
        private static object lockObj = new Object();

        public static NodeInfoManager Instance
        {
            get
            {
                if (nodeInfoManager == null)
                {
                    lock (lockObj)
                    {
                        if (nodeInfoManager == null)
                        {
                            nodeInfoManager = new NodeInfoManager();
                        }
                    }
                }

                return nodeInfoManager;
            }
        }

        /// <summary>
        /// Writes only when the state actually changes, so the setter's log line is not repeated
        /// when the state is already Failback.
        /// </summary>
        public void setConnectionToFailback()
        {
            if (ConnectionState != ConnectionState.Failback)
            {
                ConnectionState = ConnectionState.Failback;
            }
        }

        private ConnectionState connectionState;
        /// <summary>
        /// Guards both connectionState and nodeInfoCache, so a reader of one waits while the other
        /// is being written.
        /// </summary>
        private ReaderWriterLockSlim nodeInfoStateLock = new ReaderWriterLockSlim();
        public ConnectionState ConnectionState
        {
            get
            {
                try
                {
                    nodeInfoStateLock.EnterReadLock();
                    return connectionState;
                }
                finally
                {
                    // Exits only if the lock is held, so an EnterReadLock that threw does not lead
                    // to releasing a lock that was never taken.
                    if (nodeInfoStateLock.IsReadLockHeld)
                    {
                        nodeInfoStateLock.ExitReadLock();
                    }
                }
            }
            set
            {
                try
                {
                    nodeInfoStateLock.EnterWriteLock();
                    // The new state is logged while the write lock is still held, so log entries
                    // come in the same order as the writes.
                    this.connectionState = value;
                    //log the new state
                    DataStorageClientUtils.LogMessage("Setting NodeInfo context to connection state: [" + Enum.GetName(typeof(ConnectionState), value) + "]");
                }
                finally
                {
                    if (nodeInfoStateLock.IsWriteLockHeld)
                    {
                        nodeInfoStateLock.ExitWriteLock();
                    }
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Releases the lock's OS resources and drops the reference; nothing else is held that
        /// needs freeing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && nodeInfoStateLock != null)
            {
                nodeInfoStateLock.Dispose();
                this.nodeInfoStateLock = null;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Keyed by model identity; entries are added by GetNodeInfo, removed by DeleteNodeInfo and
        /// have their accelerator changed in place by UpdateCurrentAccelerator.
        /// </summary>
        private Dictionary<ModelIdentity, NodeInfo> nodeInfoCache = new Dictionary<ModelIdentity, NodeInfo>();

        /// <summary>
        /// A null identity gives null. With bRefresh the entry is dropped first and then resolved
        /// again; without it, a cache hit is returned straight away. A miss shows up as a
        /// ServerCommunicationException from the lookup, which is swallowed so the code falls
        /// through to resolving and caching.
        /// </summary>
        public NodeInfo GetNodeInfo(ModelIdentity modelIdentity, string hostNodeFromSessionToken, bool bRefresh)
        {
            if (modelIdentity == null)
            {
               return null;
            }
            if (bRefresh)
            {
                DeleteNodeInfo(modelIdentity);
            }
            else
            {
                try
                {
                     return LookupCachedNodeInfo(modelIdentity);
                }
                catch (ServerCommunicationException )
                {
                }
            }

            // Exceptions from FindNodeInfo reach the caller, and in that case nothing is cached.
            NodeInfo result = FindNodeInfo(modelIdentity, hostNodeFromSessionToken);
            // Lookup and add take the lock separately, so two threads can resolve the same model;
            // assigning through the indexer lets the later one replace the entry instead of
            // throwing on a duplicate key.
            AddNodeInfo(modelIdentity, result);
            return result;
        }

        private NodeInfo LookupCachedNodeInfo(ModelIdentity modelIdentity)
        {
            NodeInfo result;
            try
            {
                nodeInfoStateLock.EnterReadLock();
                // A miss is reported by throwing, which GetNodeInfo treats as the signal to
                // resolve the nodes.
                if (!nodeInfoCache.TryGetValue(modelIdentity, out result))
                {
                    throw new Exceptions.ServerCommunicationException(
                        "Could not get NodeInfo for GUID: " +
                        modelIdentity.IdentityGUID.GUID.ToString());
                }
            }
            finally
            {
                if (nodeInfoStateLock.IsReadLockHeld)
                {
                    nodeInfoStateLock.ExitReadLock();
                }
            }
            return result;
        }

        private void AddNodeInfo(ModelIdentity modelIdentity, NodeInfo nodeInfo)
        {
            try
            {
                nodeInfoStateLock.EnterWriteLock();
                nodeInfoCache[modelIdentity] = nodeInfo;
            }
            finally
            {
                if (nodeInfoStateLock.IsWriteLockHeld)
                {
                    nodeInfoStateLock.ExitWriteLock();
                }
            }
        }

        public void DeleteNodeInfo(ModelIdentity modelIdentity)
        {
            try
            {
                nodeInfoStateLock.EnterWriteLock();
                nodeInfoCache.Remove(modelIdentity);
            }
            finally
            {
                if (nodeInfoStateLock.IsWriteLockHeld)
                {
                    nodeInfoStateLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Only properties of the stored NodeInfo objects change, not the dictionary itself, so
        /// enumerating it inside the loop stays valid.
        /// </summary>
        public void UpdateCurrentAccelerator(string currentAccelerator)
        {
            try
            {
                nodeInfoStateLock.EnterWriteLock();
                foreach (var pair in nodeInfoCache)
                {
                    pair.Value.AcceleratorNode = currentAccelerator;
                }
            }
            finally
            {
                if (nodeInfoStateLock.IsWriteLockHeld)
                {
                    nodeInfoStateLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// The accelerator is always the current server setting; only the host can come from the
        /// session token.
        /// </summary>
        private NodeInfo FindNodeInfo(ModelIdentity modelIdentity, string hostNodeFromSessionToken)
        {
            string acceleratorNode = RevitServerAcceleratorNode();
            string hostNode = hostNodeFromSessionToken;
            bool success = true;
            // A null, empty or whitespace host from the token means the host is not known, so
            // every known host node is probed.
            if (string.IsNullOrWhiteSpace(hostNode))
            {
                success = RevitServerHostNode(modelIdentity, out hostNode);
                if (string.IsNullOrEmpty(hostNode))
                {
                    // The host list was read but no host has the model, so the model is treated as
                    // missing rather than unreachable.
                    if (success)
                    {
                        throw new ServerModelMissingException();
                    }
                    else
                    {
                        // The host list itself could not be read, so this is reported as a
                        // communication failure.
                        throw new Exceptions.ServerCommunicationException(
                            "Could not get NodeInfo for GUID: " +
                            modelIdentity.IdentityGUID.GUID.ToString());
                    }
                }
            }
            NodeInfo nodeInfo = new NodeInfo(acceleratorNode,hostNode);
            return nodeInfo;
        }

        /// <summary>
        /// Returns the result of reading the host list, not whether the model was found. hostNode
        /// stays empty unless a candidate reports that the model exists, and the first such
        /// candidate wins.
        /// </summary>
        private bool RevitServerHostNode(ModelIdentity modelIdentity, out string hostNode)
        {
            hostNode = String.Empty;
            ArrayList hostNodes = new ArrayList();
            bool success = ServerInfo.RevitServerHostNodes(out hostNodes);
            foreach (string hostNodeCandidate in hostNodes)
            {
                String purpose = "NodeInfoManager";
                String userName = ManageSSO.getLoginUserName();
                String accessToken = ManageSSO.getAccessToken();
                // Each probe gets its own session token with a fresh operation GUID, built from
                // the current login user and access token.
                ServiceModelSessionToken sessionToken = new ServiceModelSessionToken(modelIdentity, purpose, userName, accessToken, Environment.MachineName, Guid.NewGuid().ToString());
                if (DataStorageDataClient.ModelExists(
                    sessionToken, hostNodeCandidate))
                {
                    hostNode = hostNodeCandidate;
                    return success;
                }
            }
            return success;
        }

        private string RevitServerAcceleratorNode()
        {
            return ServerInfo.CurrentRevitServerAccelerator();
        }
    }
    /// <summary>
    /// Plain pair of node names; AcceleratorNode is rewritten in place for every cached entry by
    /// UpdateCurrentAccelerator.
    /// </summary>
    [Serializable]
    public class NodeInfo
    {
        public string AcceleratorNode
        {
            get;
            set;
        }

        public string HostNode
        {
            get;
            set;
        }

        public NodeInfo(string acceleratorNode, string hostNode)
        {
            AcceleratorNode = acceleratorNode;
            HostNode = hostNode;
        }
    }
}
