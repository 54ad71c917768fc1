using System;
using System.Collections.Generic;
using System.Net;

namespace DataStorageClient
{
    /// <summary>
    /// This is a singleton class used to resolve host name and cache the result.
    /// It is to respond to a Revit IPM request: when specifying the Revit Server Host,
    /// if it is a fully qualified name, we want to use it as is instead of resolving it.
    /// Also, we want to cache the DNS result so that we won't resolve it multiple times.
    /// </summary>
    public class HostDNSEntryManager
    {
        #region Members

        /// <summary>
        /// volatile is required by the double-checked lock in Instance, so no thread sees a partly
        /// built instance.
        /// </summary>
        private static volatile HostDNSEntryManager sHostDNSEntryManager = null;

        private static object lockForCreateInstance = new object();

        private Dictionary<String, IPHostEntry> m_hostNameToDNSEntryMap = null;

        private static object lockForAccessMap = new object();

        #endregion

        #region Methods

        private HostDNSEntryManager()
        {
            m_hostNameToDNSEntryMap = new Dictionary<String, IPHostEntry>();
        }

        public static HostDNSEntryManager Instance
        {
            get
            {
                if (sHostDNSEntryManager == null)
                {
                    lock (lockForCreateInstance)
                    {
                        // Checked again inside the lock because another thread may have created
                        // the instance while this one waited.
                        if (sHostDNSEntryManager == null)
                        {
                            sHostDNSEntryManager = new HostDNSEntryManager();
                        }

                    }
                }

                return sHostDNSEntryManager;
            }
        }

        /// <summary>
        /// Acquire DNS host name associated with the hostName passed in, caller could provide 
        /// a fully qualified name or just simple host name and it will resolve into full name.
        /// If the name couldn't be resolved, we will return the "host node" name as passed in.
        /// </summary>
        public String GetHostDNSName(String hostNameOrAddress)
        {
            // Null or empty input returns an empty string and never reaches DNS.
            if (String.IsNullOrEmpty(hostNameOrAddress))
            {
                return String.Empty;
            }

            // Lower-casing makes the cache key case-insensitive; "Host" and "HOST" share one
            // entry.
            string hostName = hostNameOrAddress.ToLower();
            String result = null;
            // The DNS lookup runs while the lock is held, so concurrent callers wait for it.
            lock (lockForAccessMap)
            {
                if (m_hostNameToDNSEntryMap.ContainsKey(hostName))
                {
                    result = m_hostNameToDNSEntryMap[hostName].HostName;
                }
                else
                {
                    IPHostEntry dnsEntry = null;
                    try
                    {
                        dnsEntry = Dns.GetHostEntry(hostName); //GetHostEntry
                    }
                    catch (Exception e)
                    {
                        DataStorageClientUtils.LogMessage(String.Format("Failed to resolve DNS entry of Host {0}: {1}",
                            hostNameOrAddress, e.Message));
                        // A failed lookup is not cached, so it is tried again on the next call;
                        // the name is returned with its original casing.
                        return hostNameOrAddress;
                    }

                    m_hostNameToDNSEntryMap[hostName] = dnsEntry;
                    result = dnsEntry.HostName;
                }
            }
            return result;
        }
        #endregion
    }
}
