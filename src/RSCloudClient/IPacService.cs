/*
 * WCF service contract with a one-way activity notification and a request-reply call that returns
 * a stream.
 */
using System.IO;
using System.ServiceModel;

namespace RSCloudClient
{
    [ServiceContract]
    public interface IPacService
    {
        [OperationContract(IsOneWay = true)]
        void SendActivity(string activity, string context);

        [OperationContract]
        Stream GetStream(string project, string model, string stream);
    }
}
