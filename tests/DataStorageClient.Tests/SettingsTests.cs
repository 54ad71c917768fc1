/*
 * Tests how SettingsClientWrapper reads cloud configuration and service endpoints from the files
 * and REST port that TestHost sets up. WrittenOrder makes xunit run this class's tests in the
 * order they are written. The first test drives download failures and retries by switching
 * endpoint and file settings inside overrides. Later tests read endpoints, configuration values
 * and Insight URLs. One of them loads a second copy of the library so that a static getter runs
 * with no cached configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Autodesk.Bcg.Configuration;
using CloudSettingsClient;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace DataStorageClient.Tests
{
    /// <summary>
    /// Runs the tests of a class in the order they are written.
    /// </summary>
    public class WrittenOrder : ITestCaseOrderer
    {
        /// <summary>
        /// The ordering key is each test method's metadata token. SettingsTests names this type
        /// through its full name and assembly.
        /// </summary>
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
            => testCases.OrderBy(t => ((IReflectionMethodInfo)t.TestMethod.Method).MethodInfo.MetadataToken);
    }

    // The wrapper keeps the first configuration it acquires and the federal flag of its first endpoint
    // lookup for the whole process: the failures come first, and every lookup here is made in a federal session.
    [TestCaseOrderer("DataStorageClient.Tests.WrittenOrder", "DataStorageClient.Tests")]
    public class SettingsTests
    {
        public SettingsTests()
        {
            Assert.NotNull(TestHost.Service);
        }

        [Fact]
        public async Task ConfigurationServiceFailuresAreRefusedOrTriedAgain()
        {
            string serviceConfig = "http://127.0.0.1:" + TestHost.Settings.RestPort + "/config.json";
            // Federal session with endpoint configuration not taken from a file, so the wrapper
            // has to download the service configuration over HTTP.
            using (TestHost.Override(s => { s.FederalEnvironment = true; s.ReadEndpointConfigFromFile = false; }))
            {
                // Points the service configuration at port 1 on localhost, where the download
                // fails. The lookup returns null, and the history page size and Insight flag fall
                // back to 0 and false.
                TestHost.Settings.Endpoints["ServiceConfig"] = "http://localhost:1/config.json";
                int before = TestHost.Journal().Length;
                Assert.Null(await SettingsClientWrapper.GetServiceEndpointAsync("US", "model"));
                Assert.Contains(" config from http://localhost:1/config.json.", TestHost.Journal().Substring(before));
                Assert.Equal(0, SettingsClientWrapper.GetModelHistoryPageSize());
                Assert.False(SettingsClientWrapper.GetIsInsightEnabled());

                TestHost.Settings.Endpoints["ServiceConfig"] = serviceConfig;
                before = TestHost.Journal().Length;
                // The URL is reachable now, but the configuration file name has no file in the
                // test folder, so each of the two lookups logs its own failure, and exactly one
                // ADP line reports the 404 for the URL.
                using (TestHost.Override(s => s.ConfigurationFile = "missing.json"))
                {
                    Assert.Null(await SettingsClientWrapper.GetServiceEndpointAsync("US", "model"));
                    Assert.Null(await SettingsClientWrapper.GetServiceEndpointAsync("US", "model"));
                }
                string[] journal = TestHost.Journal().Substring(before).Split(Environment.NewLine);
                Assert.Equal(2, journal.Count(line => line.StartsWith("Reading the cloud configuration failed")));
                Assert.False(SettingsClientWrapper.HasRevitConfiguration());
                string adp = Assert.Single(journal, line => line.StartsWith("ADP: "));
                Assert.Contains("404", adp);
                Assert.EndsWith(serviceConfig, adp);

                // Once the file setting is restored, the same URL serves the configuration, the
                // lookup returns an endpoint, and the journal shows the successful download.
                Assert.NotNull(await SettingsClientWrapper.GetServiceEndpointAsync("US", "model"));
                Assert.Contains("ADP: Download cloud configuration settings successfully. " + serviceConfig, TestHost.Journal().Substring(before));
            }
        }

        [Fact]
        public async Task ServiceEndpointIsTheFederalRegionsInAFederalSession()
        {
            using (TestHost.Override(s => s.FederalEnvironment = true))
            {
                EndpointElement endpoint = await SettingsClientWrapper.GetServiceEndpointAsync("US", SettingsClientWrapper.ModelServiceName);

                Assert.Equal(("127.0.0.1", TestHost.Settings.RestPort, "/fed/"), (endpoint.Host, endpoint.Port, endpoint.Path));
                // The configuration has no docs endpoint, so that lookup returns null.
                Assert.Null(await SettingsClientWrapper.GetServiceEndpointAsync("US", SettingsClientWrapper.DocsServiceName));
            }
        }

        [Fact]
        public void ConfigurationValuesComeFromTheConfiguration()
        {
            // The expected value is the PubNubOrigin written into configuration.json by TestHost.
            Assert.Equal("pubsub.test", SettingsClientWrapper.GetPubNubOrigin());
        }

        [Fact]
        public async Task InsightEndpointsAreReadEvenWhenNoGetterReadTheConfigurationFirst()
        {
            // A fresh load of the library, in which no getter has read the configuration yet.
            Type fresh = new AssemblyLoadContext("fresh settings").LoadFromAssemblyPath(typeof(SettingsClientWrapper).Assembly.Location)
                .GetType(typeof(SettingsClientWrapper).FullName);
            // The method is static and takes no arguments, so it is invoked on a null target with
            // no argument array. Its task result is awaited like the normal call's.
            Assert.Equal("/insight", (await (Task<EndpointElement>)fresh.GetMethod(nameof(SettingsClientWrapper.GetInsightEndpointAsync)).Invoke(null, null)).Path);

            // The health and support URLs come from the Insight section of the same configuration
            // file.
            Assert.Equal("/insight/health", (await SettingsClientWrapper.GetInsightHealthEndpointAsync()).Path);
            Assert.Equal(new[] { "/support/1", "/support/2" }, (await SettingsClientWrapper.GetInsightSupportURLsAsync()).Select(url => url.Path));
        }
    }
}
