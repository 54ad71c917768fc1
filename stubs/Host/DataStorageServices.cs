// Stand-in for the host bridge services the library calls back into: the host's flags, options
// file, journal, product name, usage records and its patient model access loop. The host is not
// rebuilt; each service does the plain work its name says, from the host settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using HostStandIn;

namespace DataStorageServices
{
    public static class RevitDBService
    {
        public static bool serverBasedOperationIsAllowed() => HostSettings.Current.ServerOperationsAllowed;
        public static string getCloudServerName() => HostSettings.Current.ServerName;
        public static bool revitServerUIDisabled() => HostSettings.Current.ServerUIDisabled;
        public static bool sliceTaskWait() => HostSettings.Current.SliceTaskWait;
        public static bool disableClientToAccessS3Directly() => HostSettings.Current.DisableDirectStorageAccess;
        public static bool disableCacheCentralModel() => HostSettings.Current.DisableCacheCentralModel;
        public static bool useBuiltInCloudServerName() => HostSettings.Current.UseBuiltInCloudServerName;
    }

    /// <summary>
    /// Reads the ini-style options file: "[Section]" lines and "key=value" lines under them.
    /// </summary>
    public static class OptionsService
    {
        public static string getProfileString(string section, string key)
        {
            string path = HostSettings.Current.FullPath(HostSettings.Current.OptionsFile);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }

            string currentSection = null;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0 && string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(equals + 1).Trim();
                }
            }
            return null;
        }

        public static int getProfileInt(string section, string key, int defaultValue)
        {
            return int.TryParse(getProfileString(section, key), out int value) ? value : defaultValue;
        }
    }

    public static class JournalService
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Appends the comment as one line to the journal file.
        /// </summary>
        public static void outputComment(string comment)
        {
            string path = HostSettings.Current.FullPath(HostSettings.Current.JournalFile);
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, comment + Environment.NewLine);
            }
        }
    }

    public static class AutoNameService
    {
        public static string getProductReleaseName() => HostSettings.Current.ProductReleaseName;
        public static string getVersionBuild() => HostSettings.Current.VersionBuild;
    }

    public static class AdpService
    {
        public static void OutputAdp(string info, string uri)
        {
            JournalService.outputComment("ADP: " + info + " " + uri);
        }
    }

    /// <summary>
    /// The host's answer, while a central model is busy, to whether the user keeps waiting.
    /// </summary>
    public class CentralLockedCallBackWrapper
    {
        private readonly Func<string, bool> _keepWaiting;

        public CentralLockedCallBackWrapper(Func<string, bool> keepWaiting)
        {
            _keepWaiting = keepWaiting;
        }

        public bool KeepWaiting(string accessDescription) => _keepWaiting(accessDescription);
    }

    public interface IAccessSurrogate
    {
        void doAccess();
        void cancel();
        bool IsDone { get; }
        bool Succeeded { get; }
    }

    public static class PatientModelAccessService
    {
        /// <summary>
        /// Calls doAccess until the surrogate is done. Between tries it waits; when the callback
        /// says to stop, or the tries run out, it cancels the surrogate and returns.
        /// </summary>
        public static void invokePatientModelAccess(IAccessSurrogate surrogate, string centralServer, string relativePath, string accessDescription, CentralLockedCallBackWrapper callback)
        {
            HostSettings settings = HostSettings.Current;
            for (int tries = 1; ; tries++)
            {
                surrogate.doAccess();
                if (surrogate.IsDone)
                {
                    return;
                }
                if (tries >= settings.PatientAccessMaxTries || (callback != null && !callback.KeepWaiting(accessDescription)))
                {
                    JournalService.outputComment("Stopped waiting for " + centralServer + "/" + relativePath + ": " + accessDescription);
                    surrogate.cancel();
                    return;
                }
                JournalService.outputComment("Waiting for " + centralServer + "/" + relativePath + ": " + accessDescription);
                Thread.Sleep(settings.PatientAccessWaitMilliseconds);
            }
        }
    }
}
