using System;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using DataStorageClient.Exceptions;
using Xunit;

namespace DataStorageClient.Tests
{
    public class FaultMappingTests
    {
        [Fact]
        public void MappedFaultsBecomeTheirExceptionsAndOthersAreLeft()
        {
            var newVersion = new FaultException<ModelHasNewVersionFault>(new ModelHasNewVersionFault(), "someone saved first");
            var mapped = Assert.Throws<CentralModelHasNewVersionException>(() => CentralModelException.CreateCentralModelException(newVersion));
            Assert.Equal("someone saved first", mapped.Message);

            var serviceFault = new FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.System.ServiceFault>(
                new Autodesk.Revit.RS.Common.ClientServer.DataContract.System.ServiceFault(), "service failed");
            var service = Assert.Throws<ServiceException>(() => ServiceException.CreateServiceOrServiceCommunicationException(serviceFault));
            Assert.Equal("service failed", service.Message);

            var unreachable = new EndpointNotFoundException("no endpoint");
            var communication = Assert.Throws<ServerCommunicationException>(() => ServiceException.CreateServiceOrServiceCommunicationException(unreachable));
            Assert.Same(unreachable, communication.InnerException);

            var unmapped = new InvalidOperationException("plain");
            Assert.False(CentralModelException.CreateCentralModelException(unmapped));
            Assert.False(ServiceException.CreateServiceOrServiceCommunicationException(unmapped));
        }
    }
}
