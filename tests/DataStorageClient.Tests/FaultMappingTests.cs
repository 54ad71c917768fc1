/*
 * Tests how service faults and communication errors become the client's own exceptions. The static
 * Create helpers throw the mapped exception, or return false for anything they don't map. The two
 * handleException delegates map faults the same way, GeneralRetryAlgo decides which failures to
 * retry, and an intercepting Retry wraps unmapped failures in ServiceException. A
 * ModelMissingFault must drop the cached NodeInfo for its model. This shows as a new instance when
 * the same identity is looked up again.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Authorization;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.System;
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
            // A mapped fault is reported by throwing, and the fault's reason becomes the message.
            // A false return only means that no mapping applied, as the last asserts of this test
            // check.
            var mapped = Assert.Throws<CentralModelHasNewVersionException>(() => CentralModelException.CreateCentralModelException(newVersion));
            Assert.Equal("someone saved first", mapped.Message);

            var serviceFault = new FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.System.ServiceFault>(
                new Autodesk.Revit.RS.Common.ClientServer.DataContract.System.ServiceFault(), "service failed");
            var service = Assert.Throws<ServiceException>(() => ServiceException.CreateServiceOrServiceCommunicationException(serviceFault));
            Assert.Equal("service failed", service.Message);

            var unreachable = new EndpointNotFoundException("no endpoint");
            var communication = Assert.Throws<ServerCommunicationException>(() => ServiceException.CreateServiceOrServiceCommunicationException(unreachable));
            // A transport failure is wrapped, and the original exception must be the very inner
            // exception.
            Assert.Same(unreachable, communication.InnerException);

            var unmapped = new InvalidOperationException("plain");
            Assert.False(CentralModelException.CreateCentralModelException(unmapped));
            Assert.False(ServiceException.CreateServiceOrServiceCommunicationException(unmapped));
        }

        /// <summary>
        /// The detail is a default-constructed T, so cases differ only by fault type and message.
        /// </summary>
        private static FaultException<T> Fault<T>(string message = "fault") where T : new() => new FaultException<T>(new T(), message);

        private static object Run(GeneralRetryAlgo algo, Func<object> call)
        {
            // retryMethod takes its arguments by ref, so the empty array has to live in a local.
            object[] args = new object[0];
            return algo.retryMethod(call, ref args);
        }

        [Fact]
        public void HandlersTurnEachFaultIntoItsException()
        {
            var identity = new ModelIdentity(new GUIDValue(Guid.NewGuid()));
            ServiceModelSessionToken token = TestHost.Token(identity, "Projects/Tests/Faults");
            var skipped = new ServerCommandSkippedException();
            var cases = new (Exception Fault, Type Mapped)[]
            {
                (new EndpointNotFoundException("down"), typeof(ServerCommunicationException)),
                (Fault<ModelCorruptedFault>(), typeof(ServerModelCorruptedException)),
                (Fault<PermissionSourceCorruptionFault>(), typeof(ServerPermissionException)),
                (Fault<UnauthenticatedUserFault>(), typeof(ServerUnauthenticatedUserException)),
                (Fault<UnauthorizedResourceFault>(), typeof(ServerUnauthorizedResourceException)),
                (Fault<ModelHasNewVersionFault>(), typeof(ServerServiceInsideException))
            };
            // Both handlers run through the same cases, so they must map every fault identically.
            foreach (Action<Exception, ServiceSessionToken> handle in new Action<Exception, ServiceSessionToken>[] { DataStorageExceptionHanlder.handleException, DataStoragePermissionsClient.handleException })
            {
                // Looking up the node info first caches it. The missing-model fault below must
                // evict that entry, so the next lookup returns a different instance.
                NodeInfo cached = NodeInfoManager.Instance.GetNodeInfo(identity, TestHost.Settings.ServerName, false);
                Assert.IsType<ServerModelMissingException>(Record.Exception(() => handle(Fault<ModelMissingFault>(), token)));
                Assert.NotSame(cached, NodeInfoManager.Instance.GetNodeInfo(identity, TestHost.Settings.ServerName, false));
                foreach (var (fault, mapped) in cases)
                {
                    // Unlike CreateCentralModelException, these handlers report
                    // ModelHasNewVersionFault as ServerServiceInsideException.
                    Assert.IsType(mapped, Record.Exception(() => handle(fault, token)));
                }
                // An exception that is already the client's own comes back as the same instance,
                // not a copy.
                Assert.Same(skipped, Record.Exception(() => handle(skipped, token)));
            }

            ServiceModelSessionToken saved = TestHost.CreateSavedModel("Faults", ("Elements.dat", "slabs"));
            Assert.Throws<ServerDataException>(() => DataStorageDataClient.BeginSave(saved, new VersionNumber(-1, 7), false));
            // The override lasts only for the using block. During it, an access token the service
            // doesn't know must surface as an unauthenticated user.
            using (TestHost.Override(settings => settings.AccessToken = "unknown-access-token"))
            {
                Assert.Throws<ServerUnauthenticatedUserException>(() => DataStoragePermissionsClient.IsServiceAlive(saved, TestHost.Settings.ServerName));
            }
        }

        [Fact]
        public void GeneralRetryAlgoRetriesServiceFailuresOnly()
        {
            var first = new EndpointNotFoundException("first");
            var failures = new Queue<Exception>(new Exception[] { first, Fault<ServiceFault>(), new TimeoutException("third") });
            int calls = 0;
            // GeneralRetryAlgo(2) makes three calls, one plus two retries, and then throws the
            // first failure, not the last.
            Assert.Same(first, Record.Exception(() => Run(new GeneralRetryAlgo(2), () => { calls++; throw failures.Dequeue(); })));
            Assert.Equal(3, calls);
            // calls is 3 here, so the first call makes it 4 and throws a timeout. The single retry
            // makes it 5 and returns 42, which shows a timeout is retried.
            Assert.Equal(42, Run(new GeneralRetryAlgo(1), () => ++calls == 4 ? throw new TimeoutException() : 42));

            var quota = new QuotaExceededException("too large");
            calls = 0;
            // A CommunicationException caused by QuotaExceededException is not retried: only one
            // call runs, and the inner quota exception is what surfaces.
            Assert.Same(quota, Record.Exception(() => Run(new GeneralRetryAlgo(2), () => { calls++; throw new CommunicationException("failed", quota); })));
            Assert.Equal(1, calls);

            var identity = new ModelIdentity(new GUIDValue(Guid.NewGuid()));
            NodeInfo cached = NodeInfoManager.Instance.GetNodeInfo(identity, TestHost.Settings.ServerName, false);
            // The model GUID appears only in the message text, so evicting that model's node info
            // must rely on parsing it. The fault itself is still rethrown unchanged.
            var missing = Fault<ModelMissingFault>("The central model is missing (GUID" + identity.IdentityGUID.GUID + ")");
            Assert.Same(missing, Record.Exception(() => Run(new GeneralRetryAlgo(2), () => throw missing)));
            Assert.NotSame(cached, NodeInfoManager.Instance.GetNodeInfo(identity, TestHost.Settings.ServerName, false));

            using (TestHost.Override(settings => settings.ServerOperationsAllowed = false))
            {
                // With server operations disallowed, the call never runs, so calls is still 1 from
                // the quota case.
                Assert.Throws<ServerCommandSkippedException>(() => Run(new GeneralRetryAlgo(2), () => calls++));
            }
            Assert.Equal(1, calls);
        }

        [Fact]
        public void InterceptingRetryMapsFaultsAndReportsUnmappedOnes()
        {
            // With zero retries, every failure goes straight to the mapping.
            var retry = new Retry(new GeneralRetryAlgo(0), true);

            Assert.Throws<CentralModelHasNewVersionException>(() => retry.FuncWith1Params<int, int>(_ => throw Fault<ModelHasNewVersionFault>(), 0));
            // An exception that no mapping knows is reported as ServiceException instead of
            // escaping as it is.
            Assert.Throws<ServiceException>(() => retry.FuncWith1Params<int, int>(_ => throw new InvalidOperationException("plain"), 0));
        }
    }
}
