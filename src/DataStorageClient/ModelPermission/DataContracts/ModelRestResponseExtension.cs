/*
 * Throws when a model REST response has failed, and treats 304 Not Modified as success, as
 * DetailedErrorHandler does. The message includes the status, the code and the message.
 */
using Autodesk.C4R.Model.Client.DataContracts;
using System;
using System.Net;

namespace DataStorageClient.ModelPermission.DataContracts
{
    public static class ModelRestResponseExtension
    {
        public static void EnsureSuccess(this ModelRestResponse response)
        {
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotModified)
            {
                throw new Exception($"Unhandled unsuccessful response: {response.StatusCode}, {response.Code}, {response.Message}");
            }
        }
    }
}
