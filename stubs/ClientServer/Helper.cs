// Stand-in for the helper namespaces of the service-contract layer: the proxy generation
// failure and the server name check.
using System;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions
{
    public class ProxyGenerationException : Exception
    {
        public ProxyGenerationException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Utils
{
    public static class SharedUtils
    {
        private static readonly Regex ServerName = new Regex(@"^[A-Za-z0-9]([A-Za-z0-9\-]{0,61}[A-Za-z0-9])?(\.[A-Za-z0-9]([A-Za-z0-9\-]{0,61}[A-Za-z0-9])?)*$");

        /// <summary>
        /// A host name or an IPv4 address: dot-separated labels of letters, digits and inner hyphens.
        /// </summary>
        public static bool isWellFormedServerName(string serverName)
        {
            return !string.IsNullOrEmpty(serverName) && serverName.Length <= 253 && ServerName.IsMatch(serverName);
        }
    }
}
