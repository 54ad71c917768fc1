/*
 * Tests that RcmCodeRestructuringScaffold.HandleApplicationInitialized captures the services an
 * Application offers, journals a missing transmitter, and rejects a null required service. Each
 * test uses its own Application. The tests assert that the captured services are the ones each
 * Application offers. Dispose raises the shared TestHost.Application's event again, so later tests
 * see the shared host's services once more.
 */
using System;
using Autodesk.Revit.AECDMTransmitter;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.CloudConfiguration;
using Autodesk.Revit.CloudWorksharing.DocumentManagement;
using Autodesk.Revit.CloudWorksharing.ModelOperations;
using Xunit;

namespace DataStorageClient.Tests
{
    public class StartTests : IDisposable
    {
        /// <summary>
        /// Empty implementation whose instance is only compared by identity.
        /// </summary>
        private class Transmitter : IAECDMTransmitter
        {
        }

        public StartTests()
        {
            Assert.NotNull(TestHost.Service);
        }

        public void Dispose()
        {
            TestHost.Application.RaiseApplicationInitialized();
        }

        [Fact]
        public void StartCapturesTheServicesTheHostOffers()
        {
            var application = new Application();
            var transmitter = new Transmitter();
            application.OfferService<IAECDMTransmitter>(transmitter);
            // The handler is wired to the event exactly as TestHost wires the shared application.
            application.ApplicationInitialized += RcmCodeRestructuringScaffold.HandleApplicationInitialized;

            application.RaiseApplicationInitialized();

            Assert.Same(application.GetExtendedApiService<ICloudConfigurationProvider>(), RcmCodeRestructuringScaffold.CloudConfigurationProvider);
            Assert.Same(application.GetExtendedApiService<ISynchronousManagementClientAccess>(), RcmCodeRestructuringScaffold.SynchronousManagementClientAccess);
            Assert.Same(transmitter, RcmCodeRestructuringScaffold.AECDMTransmitter);
            Assert.True(RcmCodeRestructuringScaffold.AECDMTransmitterAddOnLoaded());
        }

        [Fact]
        public void StartWithoutTheTransmitterJournalsThatItIsNotLoaded()
        {
            var application = new Application();
            int before = TestHost.Journal().Length;

            // Called directly with null event arguments on an application that was offered no
            // transmitter.
            RcmCodeRestructuringScaffold.HandleApplicationInitialized(application, null);

            Assert.False(RcmCodeRestructuringScaffold.AECDMTransmitterAddOnLoaded());
            Assert.Contains("AECDMTransmitter is not loaded", TestHost.Journal().Substring(before));
        }

        [Fact]
        public void StartWithoutARequiredServiceThrows()
        {
            var application = new Application();
            // Offering null for a required service makes the handler throw ArgumentNullException
            // naming that property.
            application.OfferService<ICloudConfigurationProvider>(null);

            var error = Assert.Throws<ArgumentNullException>(() => RcmCodeRestructuringScaffold.HandleApplicationInitialized(application, null));
            Assert.Equal("CloudConfigurationProvider", error.ParamName);
        }
    }
}
