// Stand-in for the host's sign-in service. Sign-in is not rebuilt: the signed-in user, the access
// token and the id token come from the host settings, and the headers and signed URLs are built
// from them. Also the debug-mode switches (read endpoints from the configuration file, from the
// settings) and the native exception helper that turns the host's native failure into the
// managed exception the caller maps it to.
using System;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB.ExceptionHelper;
using HostStandIn;

namespace Autodesk.Revit.DB.Collaborate
{
    public static class ManageSSO
    {
        private static readonly string[] MethodNames = { "GET", "POST", "HEAD", "PUT", "DELETE" };
        private static bool _signedOut;

        private static bool IsSignedIn => !_signedOut && !string.IsNullOrEmpty(HostSettings.Current.AccessToken);

        public static string getLoginUserName() => IsSignedIn ? HostSettings.Current.UserName : "";
        public static string getLoginUserId() => IsSignedIn ? HostSettings.Current.UserId : "";
        public static string getAccessToken() => IsSignedIn ? HostSettings.Current.AccessToken : "";
        public static string getIdToken() => IsSignedIn ? HostSettings.Current.IdToken : "";

        /// <summary>
        /// "Bearer token", or empty when nobody is signed in.
        /// </summary>
        public static string getOAuth2Header() => IsSignedIn ? "Bearer " + HostSettings.Current.AccessToken : "";

        /// <summary>
        /// An OAuth header for the request (method 0 to 4: GET, POST, HEAD, PUT, DELETE), or empty
        /// when nobody is signed in.
        /// </summary>
        public static string getOAuthHeader(string requestUrl, int method)
        {
            if (!IsSignedIn)
            {
                return "";
            }
            return "OAuth oauth_token=\"" + HostSettings.Current.AccessToken + "\", oauth_signature=\"" + Sign(MethodNames[method] + "&" + requestUrl) + "\"";
        }

        /// <summary>
        /// The URL with the user's token and a signature of the URL and request type appended.
        /// </summary>
        public static string getSignedUrl(string url, int requestType)
        {
            if (!IsSignedIn)
            {
                return "";
            }
            string separator = url.Contains("?") ? "&" : "?";
            return url + separator + "oauth_token=" + Uri.EscapeDataString(HostSettings.Current.AccessToken) + "&oauth_signature=" + Uri.EscapeDataString(Sign(requestType + "&" + url));
        }

        public static void logIntoA360(ref string statusMessage, NativeExceptionHelper helper)
        {
            SignIn(helper);
            statusMessage = "Signed in as " + HostSettings.Current.UserName;
        }

        public static void logIntoA360(ref string userName, ref string password, NativeExceptionHelper helper)
        {
            SignIn(helper);
            userName = HostSettings.Current.UserName;
        }

        /// <summary>
        /// Ends the session; the next sign-in starts it again for the user of the settings.
        /// </summary>
        public static void signOut()
        {
            _signedOut = true;
        }

        private static void SignIn(NativeExceptionHelper helper)
        {
            if (string.IsNullOrEmpty(HostSettings.Current.UserName) || string.IsNullOrEmpty(HostSettings.Current.AccessToken))
            {
                helper.RaiseNativeException(NativeExceptionHelper.RevitServerUnauthenticatedUserNativeException);
            }
            _signedOut = false;
        }

        private static string Sign(string text)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(HostSettings.Current.AccessToken)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }
    }

    public static class DebugModeInterface
    {
        public static bool readEndpointConfigFromFile() => HostSettings.Current.ReadEndpointConfigFromFile;
    }
}

namespace Autodesk.Revit.DB.ExceptionHelper
{
    /// <summary>
    /// Maps a native failure raised inside a host call to the managed exception the caller gave.
    /// </summary>
    public class NativeExceptionHelper : IDisposable
    {
        public const string RevitServerUnauthenticatedUserNativeException = "RevitServerUnauthenticatedUserNativeException";

        private readonly System.Collections.Generic.KeyValuePair<string, Exception> _mapping;

        public NativeExceptionHelper(System.Collections.Generic.KeyValuePair<string, Exception> mapping)
        {
            _mapping = mapping;
        }

        public void RaiseNativeException(string nativeExceptionName)
        {
            if (_mapping.Key == nativeExceptionName)
            {
                throw _mapping.Value;
            }
            throw new InvalidOperationException(nativeExceptionName);
        }

        public void Dispose()
        {
        }
    }
}
