/*
 * One cache slot pairs a resource with its size and a signed URI that stays null until a batch
 * request fills it in.
 */
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using System;

namespace RSCloudClient.SignedUriHelper
{
    public class SignedUriCacheEntry
    {
        public ModelDataResourceInfo ResourceInfo { get; set; }
        public Uri Uri { get; set; }

        /// <summary>
        /// Fixed at construction; it is summed for batch sizing and for the download rate.
        /// </summary>
        public ulong ResourceSize { get; private set; }

        public SignedUriCacheEntry(ModelDataResourceInfo resourceInfo, ulong resourceSize, Uri uri)
        {
            ResourceInfo = resourceInfo;
            Uri = uri;
            ResourceSize = resourceSize;
        }
    }
}
