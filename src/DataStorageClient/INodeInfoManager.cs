/*
 * Declares the connection states None, Failover and Failback, plus an interface that looks up,
 * deletes and updates node information per model identity.
 */
using System;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;

namespace DataStorageClient
{
    public enum ConnectionState 
    { 
        None,
        Failover, 
        Failback
    };

    public interface INodeInfoManager
    {
        NodeInfo GetNodeInfo(ModelIdentity modelIdentity, String hostNodeFromSessionToken, Boolean bRefresh);
        void DeleteNodeInfo(ModelIdentity modelIdentity);
        void UpdateCurrentAccelerator(String currentAccelerator);
    };
}
