// The signing shared by the cloud model service stand-in, which issues signed URIs and write
// credentials, and the storage stand-in, which checks them.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Autodesk.Bcg.Http;

namespace Autodesk.RevitServer.Storage
{
    public static class StorageSigning
    {
        private static readonly byte[] Secret = RandomNumberGenerator.GetBytes(32);
        private static readonly ConcurrentDictionary<string, (string Prefix, string Secret, DateTime Expiration)> Grants = new ConcurrentDictionary<string, (string, string, DateTime)>();

        public static Uri CreateSignedUri(string bucket, string key, DateTime expiresUtc)
        {
            long expires = new DateTimeOffset(expiresUtc).ToUnixTimeSeconds();
            return new Uri("s3://" + bucket + "/" + key + "?expires=" + expires + "&signature=" + Uri.EscapeDataString(Sign(key + "|" + expires)));
        }

        /// <summary>
        /// The object key of a signed URI that is neither expired nor forged.
        /// </summary>
        public static string VerifySignedUri(Uri uri)
        {
            var query = HttpUtility.ParseQueryString(uri.Query);
            string key = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
            if (!long.TryParse(query["expires"], out long expires) || query["signature"] != Sign(key + "|" + expires))
            {
                throw new HttpRequestStatusException(HttpStatusCode.Forbidden, "The request signature does not match.");
            }
            if (DateTimeOffset.FromUnixTimeSeconds(expires) < DateTimeOffset.UtcNow)
            {
                throw new HttpRequestStatusException(HttpStatusCode.Forbidden, "The signed URI has expired.");
            }
            return key;
        }

        /// <summary>
        /// Issues credentials that may write keys under the prefix until they expire.
        /// </summary>
        public static (string AccessKey, string SecretAccessKey, string SessionToken) IssueWriteCredentials(string keyPrefix, DateTime expiresUtc)
        {
            string accessKey = "AK" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();
            string secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(30));
            string sessionToken = Sign(accessKey + "|" + keyPrefix);
            Grants[sessionToken] = (keyPrefix, secret, expiresUtc);
            return (accessKey, secret, sessionToken);
        }

        public static void VerifyWrite(Amazon.SecurityToken.Model.Credentials credentials, string key)
        {
            if (credentials == null || credentials.SessionToken == null
                || !Grants.TryGetValue(credentials.SessionToken, out var grant)
                || grant.Secret != credentials.SecretAccessKey || !key.StartsWith(grant.Prefix, StringComparison.Ordinal))
            {
                throw new HttpRequestStatusException(HttpStatusCode.Forbidden, "Access denied for " + key);
            }
            if (grant.Expiration < DateTime.UtcNow)
            {
                throw new HttpRequestStatusException(HttpStatusCode.Forbidden, "The credentials have expired.");
            }
        }

        private static string Sign(string text)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Secret))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }
    }
}
