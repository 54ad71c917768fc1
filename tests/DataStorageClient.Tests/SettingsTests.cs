using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Bcg.Configuration;
using Autodesk.Revit.Config.Client;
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
            using (var server = new ConfigServer(File.ReadAllText(TestHost.Settings.FullPath(TestHost.Settings.ConfigurationFile))))
            using (TestHost.Override(s => { s.FederalEnvironment = true; s.ReadEndpointConfigFromFile = false; }))
            {
                try
                {
                    TestHost.Settings.Endpoints["ServiceConfig"] = "http://localhost:1/config.json";
                    int before = TestHost.Journal().Length;
                    Assert.Null(await SettingsClientWrapper.GetServiceEndpointAsync("US", "model"));
                    Assert.Contains(" config from http://localhost:1/config.json.", TestHost.Journal().Substring(before));
                    var noConfiguration = Assert.Throws<AggregateException>(() => SettingsClientWrapper.GetModelHistoryPageSize());
                    Assert.IsType<NullReferenceException>(noConfiguration.InnerException);

                    TestHost.Settings.Endpoints["ServiceConfig"] = server.Uri;
                    before = TestHost.Journal().Length;
                    Assert.Null(await SettingsClientWrapper.GetServiceEndpointAsync("US", "model"));
                    Assert.Null(await SettingsClientWrapper.GetServiceEndpointAsync("US", "model"));
                    Assert.Equal(2, server.Requests);
                    Assert.False(SettingsClientWrapper.HasRevitConfiguration());
                    string adp = Assert.Single(TestHost.Journal().Substring(before).Split(Environment.NewLine), line => line.StartsWith("ADP: "));
                    Assert.Contains("500", adp);
                    Assert.EndsWith(server.Uri, adp);

                    server.Status = HttpStatusCode.OK;
                    Assert.NotNull(await SettingsClientWrapper.GetServiceEndpointAsync("US", "model"));
                    Assert.Contains("ADP: Download cloud configuration settings successfully. " + server.Uri, TestHost.Journal().Substring(before));
                }
                finally
                {
                    TestHost.Settings.Endpoints.Remove("ServiceConfig");
                }
            }
        }

        [Fact]
        public async Task ServiceEndpointIsTheFederalRegionsInAFederalSession()
        {
            using (TestHost.Override(s => s.FederalEnvironment = true))
            {
                EndpointElement endpoint = await SettingsClientWrapper.GetServiceEndpointAsync("US", SettingsClientWrapper.ModelServiceName);

                Assert.Equal(("127.0.0.1", TestHost.Settings.RestPort, "/fed/"), (endpoint.Host, endpoint.Port, endpoint.Path));
                Assert.Null(await SettingsClientWrapper.GetServiceEndpointAsync("US", SettingsClientWrapper.DocsServiceName));
            }
        }

        [Fact]
        public async Task ConfigurationValuesInBothForms()
        {
            RevitConfiguration configuration = await SettingsClientWrapper.GetRevitConfigurationAsync();

            Assert.Equal(40, configuration.GetModelHistoryPageSize());
            Assert.Equal(("pubsub.test", "pubsub.test"), (SettingsClientWrapper.GetPubNubOrigin(), await SettingsClientWrapper.GetPubNubOriginAsync()));
            Assert.Equal(("laf.test", "laf.test"), (SettingsClientWrapper.GetLafOrigin(), await SettingsClientWrapper.GetLafOriginAsync()));
            Assert.Equal((40, 40), (SettingsClientWrapper.GetModelHistoryPageSize(), await SettingsClientWrapper.GetModelHistoryPageSizeAsync()));
            Assert.Equal(("ups.test", "ups.test"), (SettingsClientWrapper.GetUpsOrigin(), await SettingsClientWrapper.GetUpsOriginAsync()));
            Assert.Equal((true, true), (SettingsClientWrapper.GetIsInsightEnabled(), await SettingsClientWrapper.GetIsInsightEnabledAsync()));
        }

        [Fact]
        public async Task InsightEndpointsOnceTheConfigurationIsRead()
        {
            await SettingsClientWrapper.GetRevitConfigurationAsync();

            Assert.True(SettingsClientWrapper.HasRevitConfiguration());
            Assert.Equal("/insight", (await SettingsClientWrapper.GetInsightEndpointAsync()).Path);
            Assert.Equal("/insight/health", (await SettingsClientWrapper.GetInsightHealthEndpointAsync()).Path);
            Assert.Equal(new[] { "/support/1", "/support/2" }, (await SettingsClientWrapper.GetInsightSupportURLsAsync()).Select(url => url.Path));
        }

        /// <summary>
        /// Serves the configuration JSON on 127.0.0.1, or answers with the status set.
        /// </summary>
        private sealed class ConfigServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly byte[] _body;

            public ConfigServer(string body)
            {
                _body = Encoding.UTF8.GetBytes(body);
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                string root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                Uri = root + "config.json";
                _listener.Prefixes.Add(root);
                _listener.Start();
                Task.Run(Serve);
            }

            public string Uri { get; }
            public HttpStatusCode Status { get; set; } = HttpStatusCode.InternalServerError;
            public int Requests { get; private set; }

            private async Task Serve()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context = await _listener.GetContextAsync();
                    Requests++;
                    context.Response.StatusCode = (int)Status;
                    if (Status == HttpStatusCode.OK)
                    {
                        await context.Response.OutputStream.WriteAsync(_body);
                    }
                    context.Response.Close();
                }
            }

            public void Dispose() => _listener.Close();
        }
    }
}
