/*
 * Supplies server node names for a session. The host node comes from the database service, while
 * the accelerator node is chosen from the node info manager's NodeInfo and its connection state.
 * The user's preferred accelerator is read from and written to the RSACCELERATOR2015 setting and
 * cached in a static field. Reading falls back from the user environment variable to the machine
 * one and then to an options file entry. Writing updates the user variable, the cache and the node
 * info manager together.
 */
using System;
using System.Linq;
using System.Collections;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;

namespace DataStorageClient
{
    public static class ServerInfo
    {
        /// <summary>
        /// Both node-list queries throw NotSupportedException on every call, so callers get no node
        /// list.
        /// </summary>
        public static bool RevitServerNodes(out ArrayList nodes)
        {
            throw new NotSupportedException();
        }

        public static bool RevitServerHostNodes(out ArrayList nodes)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns empty for a null token; otherwise nodeName is still empty at the check, so the
        /// cloud server name is fetched whatever the value of lookup.
        /// </summary>
        public static string RevitServerHostNode(ServiceModelSessionToken sessionToken, bool lookup = false)
        {
            string nodeName = string.Empty;
            if (sessionToken == null)
            {
                return nodeName;
            }
            if (String.IsNullOrWhiteSpace(nodeName) || lookup)
            {
                nodeName = DataStorageServices.RevitDBService.getCloudServerName();
            }

            return nodeName;
        }

        /// <summary>
        /// Returns empty unless the token carries a valid ModelIdentity; GetNodeInfo is called with
        /// refresh set to false.
        /// </summary>
        public static string RevitServerAcceleratorNode(ServiceModelSessionToken sessionToken, bool lookup = false)
        {
            if (sessionToken == null || object.ReferenceEquals(sessionToken.ModelIdentity, null) || !sessionToken.ModelIdentity.isValid())
            {
                return String.Empty;
            }

            String centralServerName = String.Empty;
            if(sessionToken.ModelLocation != null)
            {
                centralServerName = sessionToken.ModelLocation.CentralServer; 
            }
            // The central server from the model location, or empty when there is none, is given as
            // the host node hint.
            NodeInfo nodeInfo = NodeInfoManager.Instance.GetNodeInfo(sessionToken.ModelIdentity, centralServerName, false);
            if (nodeInfo != null)
            {
                // During failover the host node is returned even when an accelerator is known.
                // Example: with HostNode "a" and AcceleratorNode "b", state None gives "b" and
                // state Failover gives "a".
                if (NodeInfoManager.Instance.ConnectionState == ConnectionState.Failover)
                {
                    return nodeInfo.HostNode;
                }
                else if (String.IsNullOrEmpty(nodeInfo.AcceleratorNode))
                {
                    // With no accelerator recorded, the host node is also used.
                    return nodeInfo.HostNode;
                }   
                else
                {
                    return nodeInfo.AcceleratorNode;
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Options-file section searched last for the accelerator setting.
        /// </summary>
        private static String sDataStorageServerSection = "DataStorageServer";//for getting gRevitServerAccelerator
        /// <summary>
        /// Cache of the normalized accelerator; an empty value is recomputed on every
        /// CurrentRevitServerAccelerator call, so a setting of none is re-read each time.
        /// </summary>
        private static String sCurrentRevitServerAccelerator = String.Empty;

        /// <summary>
        /// Returns empty when the server UI is disabled. Otherwise the lookup order is user
        /// environment variable, then machine environment variable, then the options file. A
        /// failure reading either variable is logged and ends the search with empty instead of
        /// trying the next source.
        /// </summary>
        private static string GetCurrentRevitServerAccelerator()
        {
            if (DataStorageServices.RevitDBService.revitServerUIDisabled())
            {
                return String.Empty;
            }

            string rsAccelerator = String.Empty;
            if (String.IsNullOrEmpty(rsAccelerator))
            {
                //2. User environment variable
                try
                {
                    rsAccelerator = Environment.GetEnvironmentVariable("RSACCELERATOR2015", EnvironmentVariableTarget.User);
                }
                catch (Exception ex)
                {
                    DataStorageClientUtils.LogMessage("ServerInfo.GetCurrentRevitServerAccelerator failed to get "
                        + "RSACCELERATOR2015"
                        + " user environment variable.");
                    DataStoragePermissionsClient.outputExceptionMessageToJournal(ex);
                    return String.Empty;
                }

                if (String.IsNullOrEmpty(rsAccelerator))//Not found in user env variable
                {
                    //3. System environment variable
                    try
                    {
                        rsAccelerator = Environment.GetEnvironmentVariable("RSACCELERATOR2015", EnvironmentVariableTarget.Machine);
                    }
                    catch (Exception ex)
                    {
                        DataStorageClientUtils.LogMessage("ServerInfo.GetCurrentRevitServerAccelerator failed to get "
                            + "RSACCELERATOR2015"
                            + " system environment variable.");
                        DataStoragePermissionsClient.outputExceptionMessageToJournal(ex);
                        return String.Empty;
                    }
                }

                // The options file is consulted only when both environment variables are unset or
                // empty.
                if (String.IsNullOrEmpty(rsAccelerator))//Not found in Machine env variable
                {
                    //4. retrieve from options.ini
                    rsAccelerator = DataStorageServices.OptionsService.getProfileString(sDataStorageServerSection, "RSACCELERATOR2015");
                }
            }
            return rsAccelerator;
        }//end method GetCurrentRevitServerAccelerator()

        /// <summary>
        /// Returns the cached value when it is non-empty; otherwise it fetches, trims and
        /// normalizes the value.
        /// </summary>
        public static string CurrentRevitServerAccelerator()
        {
            if (String.IsNullOrEmpty(sCurrentRevitServerAccelerator))
            {
                sCurrentRevitServerAccelerator = GetCurrentRevitServerAccelerator();

                // A null from the lookup is returned as empty but leaves the cache null, so the
                // next call looks up again.
                if (sCurrentRevitServerAccelerator == null)
                {
                    return String.Empty;
                }
                sCurrentRevitServerAccelerator = sCurrentRevitServerAccelerator.Trim();
                // Either the localized none text (current culture, case-insensitive) or the
                // literal None (invariant culture) means no accelerator.
                if (sCurrentRevitServerAccelerator.Equals(RSCloudClient.Properties.Resources.STR_NONE, StringComparison.CurrentCultureIgnoreCase)
                     || sCurrentRevitServerAccelerator.Equals("None", StringComparison.InvariantCultureIgnoreCase))
                {
                    sCurrentRevitServerAccelerator = String.Empty;
                }
                else if (!SharedUtils.isWellFormedServerName(sCurrentRevitServerAccelerator))
                {
                    // Names that SharedUtils.isWellFormedServerName rejects are also treated as no
                    // accelerator.
                    sCurrentRevitServerAccelerator = String.Empty;
                }
            }

            return sCurrentRevitServerAccelerator;
        }

        /// <summary>
        /// Writes the value to the user environment variable and reads it back; success is reported
        /// only when the value read back equals what was written.
        /// </summary>
        public static Boolean SetCurrentRevitServerAccelerator(ServiceSessionToken sessionToken, String newRSAccelerator)
        {
            // An empty request is stored as the localized none text, so clearing the accelerator
            // still writes a value.
            if (String.IsNullOrEmpty(newRSAccelerator))
            {
                newRSAccelerator = RSCloudClient.Properties.Resources.STR_NONE;
            }

            Boolean isRSAcceleratorSet = false;
            try
            {
                Environment.SetEnvironmentVariable("RSACCELERATOR2015",
                    newRSAccelerator, EnvironmentVariableTarget.User);

                isRSAcceleratorSet = (newRSAccelerator == Environment.GetEnvironmentVariable("RSACCELERATOR2015", EnvironmentVariableTarget.User));
            }
            catch (Exception ex)
            {
                DataStorageClientUtils.LogMessage("ServerInfo.SetCurrentRevitServerAccelerator failed to set "
                    + "RSACCELERATOR2015"
                    + " user environment variable.");
                DataStoragePermissionsClient.outputExceptionMessageToJournal(ex);
                return false;
            }

            if (isRSAcceleratorSet)
            {
                // Both none markers are cached as empty, matching how
                // CurrentRevitServerAccelerator normalizes them.
                if (newRSAccelerator != RSCloudClient.Properties.Resources.STR_NONE && !newRSAccelerator.Equals("None", StringComparison.InvariantCultureIgnoreCase))
                {
                    sCurrentRevitServerAccelerator = newRSAccelerator;
                }
                else
                {
                    sCurrentRevitServerAccelerator = string.Empty;
                }

                // The node info manager receives the new accelerator and its connection state is
                // reset to None, so an earlier failover no longer forces the host node in
                // RevitServerAcceleratorNode.
                NodeInfoManager.Instance.UpdateCurrentAccelerator(sCurrentRevitServerAccelerator);
                NodeInfoManager.Instance.ConnectionState = ConnectionState.None;
            }
            return isRSAcceleratorSet;
        }//end method SetCurrentRevitServerAccelerator()
    }
}
