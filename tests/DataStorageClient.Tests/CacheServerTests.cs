/*
 * Checks how the cache server name for a model session is chosen. The host node comes from the
 * server name in the host settings, and the accelerator comes from the RSACCELERATOR2015 entry of
 * the options file. The accelerator falls back to the host node when that entry is malformed or
 * when the connection is in failover. While the host reports its server UI as disabled, the
 * current accelerator reads as empty.
 */
using System;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Xunit;

namespace DataStorageClient.Tests
{
    public class CacheServerTests
    {
        private const string CacheNode = "cache.test.localhost";

        /// <summary>
        /// Each test instance first checks that the shared TestHost service exists, so a missing
        /// host fails the test at once.
        /// </summary>
        public CacheServerTests()
        {
            Assert.NotNull(TestHost.Service);
        }

        /// <summary>
        /// Each call makes a token for a new random model GUID under the same relative path, so
        /// every call names a model no earlier call used.
        /// </summary>
        private static ServiceModelSessionToken NewModelToken() => TestHost.Token(new ModelIdentity(new GUIDValue(Guid.NewGuid())), "Projects/Tests/Cached");

        // The first well-formed cache server name found is kept for the process, so the names that
        // count as none come first. User and machine environment variables exist only on Windows:
        // here .NET reads them as unset and ignores writes, so the options file decides.
        [Fact]
        public void CacheServerNodesFromTheOptionsFile()
        {
            string host = TestHost.Settings.ServerName;
            // A model session gets the server name of the settings as its host node, while a null
            // token gives an empty host and accelerator node.
            Assert.Equal(host, ServerInfo.RevitServerHostNode(NewModelToken()));
            Assert.Equal("", ServerInfo.RevitServerHostNode(null));
            Assert.Equal("", ServerInfo.RevitServerAcceleratorNode(null));

            // Each of these values leaves the current accelerator empty, so the accelerator node
            // of a model falls back to the host node.
            foreach (string none in new[] { " none ", "bad name!" })
            {
                using (UtilityTests.Options("[DataStorageServer]\nRSACCELERATOR2015=" + none))
                {
                    Assert.Equal("", ServerInfo.CurrentRevitServerAccelerator());
                    Assert.Equal(host, ServerInfo.RevitServerAcceleratorNode(NewModelToken()));
                }
            }

            using (UtilityTests.Options("[DataStorageServer]\nRSACCELERATOR2015=" + CacheNode))
            {
                // While the host reports its server UI disabled, the configured name is not used;
                // once the override is disposed, the same options file gives the cache node.
                using (TestHost.Override(s => s.ServerUIDisabled = true))
                {
                    Assert.Equal("", ServerInfo.CurrentRevitServerAccelerator());
                }
                Assert.Equal(CacheNode, ServerInfo.CurrentRevitServerAccelerator());
            }
            // The options file scope has ended here, yet the kept name still answers for a new
            // token.
            ServiceModelSessionToken token = NewModelToken();
            Assert.Equal(CacheNode, ServerInfo.RevitServerAcceleratorNode(token));

            // Failover sends the accelerator node back to the host node; the state lives on the
            // shared NodeInfoManager instance, so it is set back to None afterwards.
            NodeInfoManager.Instance.ConnectionState = ConnectionState.Failover;
            Assert.Equal(host, ServerInfo.RevitServerAcceleratorNode(token));
            NodeInfoManager.Instance.ConnectionState = ConnectionState.None;

            // Once a name is kept, setting another one is refused with false and changes neither
            // the current accelerator nor the node of the token.
            Assert.False(ServerInfo.SetCurrentRevitServerAccelerator(token, "other.test.localhost"));
            Assert.Equal(CacheNode, ServerInfo.CurrentRevitServerAccelerator());
            Assert.Equal(CacheNode, ServerInfo.RevitServerAcceleratorNode(token));
        }
    }
}
