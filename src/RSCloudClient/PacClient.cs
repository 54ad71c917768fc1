/*
 * Talks to a local PAC service over named pipes through one lazily created instance. SendActivity
 * sends an event name with a pipe-separated context string, built from the public format strings,
 * on a fresh channel for each call, and logs instead of throwing when delivery fails. GetStream
 * asks the streamed endpoint for a named stream of a project and model, copies it into a temporary
 * file that deletes itself, and returns null on any failure. Both methods close their channel when
 * done and abort it if closing throws.
 */
using System;
using System.ServiceModel;
using System.IO;
using System.ServiceModel.Channels;

namespace RSCloudClient
{
    public class PacClient
    {

        /// <summary>
        /// Volatile with a second null test under syncRoot, so concurrent first calls create
        /// exactly one instance.
        /// </summary>
        private static volatile PacClient instance;
        private static object syncRoot = new object();
        /// <summary>
        /// Local named-pipe endpoints: one for buffered activity messages, one for streamed
        /// responses.
        /// </summary>
        private static string SEND_ENDPOINT_URL = @"net.pipe://localhost/PacService";
        private static string GET_ENDPOINT_URL = @"net.pipe://localhost/PacServiceStreamed";

        public static string TOUCH_EVENT = "Touch";
        public static string TOUCH_CONTEXT = "{0}|{1}";
                                            //{0}User, {1}Model

        public static string BEGIN_SYNC_EVENT = "BeginSync";
        public static string BEGIN_SYNC_CONTEXT = "{0}|{1}|{2}|{3}|{4}|{5}|{6}";
                                                //{0}User, {1}Project, {2}Model,
                                                //{3}FullSyncForced, {4}FullSyncModel,
                                                //{5}PreviousTipRedundancy, {6}worksetLocation

        public static string REQUEST_STREAM_EVENT = "RequestStream";
        public static string REQUEST_STREAM_CONTEXT = "{0}|{1}|{2}";
                                                    //{0}Project, {1}Model, {2}Stream
        

        private PacClient() { }

        public static PacClient Instance
        {
            get 
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new PacClient();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Failures are only logged, so callers never see an exception and get no signal that the
        /// notification was lost.
        /// </summary>
        public void SendActivity(string activity, string context)
        {
            using (ChannelFactory<IPacService> cf = new ChannelFactory<IPacService>(
                     new NetNamedPipeBinding(), new EndpointAddress(SEND_ENDPOINT_URL)))
            {
                IPacService pacService = null;
                try
                {
                    pacService = cf.CreateChannel();
                    pacService.SendActivity(activity, context);
                }
                catch (System.Exception)
                {
                    DataStorageClient.DataStorageClientUtils.LogMessage("SendActivity: Could not send activity notification to PAC.");
                }
                finally
                {
                    try
                    {
                        // Close is tried first; if it throws, the channel is aborted so its
                        // resources are still released.
                        if (pacService != null) ((IChannel)pacService).Close();
                    }
                    catch (System.Exception)
                    {
                        ((IChannel)pacService).Abort();
                    }
                    finally
                    {
                        pacService = null;
                    }
                }
            }
        }

        public Stream GetStream(Guid project, Guid model, string stream)
        {   
            Stream returnStream = null;

            NetNamedPipeBinding binding = new NetNamedPipeBinding();
            // Only the response is streamed, so a large stream does not have to fit in memory as
            // one message.
            binding.TransferMode = TransferMode.StreamedResponse;
            // Buffers are 640 KiB (655,360 bytes).
            binding.MaxBufferSize = 640 * 1024;
            binding.MaxBufferPoolSize = 640 * 1024;
            // The limit is above Int32.MaxValue, so responses over 2 GB can be received.
            binding.MaxReceivedMessageSize = 6147483647L;

            binding.ReaderQuotas.MaxArrayLength = 16 * 1024;
            binding.ReaderQuotas.MaxBytesPerRead = 4096;
            binding.ReaderQuotas.MaxDepth = 32;
            binding.ReaderQuotas.MaxNameTableCharCount = 16 * 1024;
            binding.ReaderQuotas.MaxStringContentLength = 30 * 1024;


            binding.OpenTimeout = TimeSpan.FromSeconds(60);
            binding.CloseTimeout = TimeSpan.FromSeconds(60);
            // Long send timeout so a very large stream can still be transferred in full.
            binding.SendTimeout = TimeSpan.FromHours(9);
            binding.ReceiveTimeout = TimeSpan.FromMinutes(10);

            using (ChannelFactory<IPacService> cf = new ChannelFactory<IPacService>(
                    binding, new EndpointAddress(GET_ENDPOINT_URL)))
            {
                IPacService pacService = null;
                try
                {
                    pacService = cf.CreateChannel();
                    if (pacService != null)
                    {
                        // The channel is closed below, so the streamed response is read whole into
                        // a temporary file, deleted when the caller disposes the returned stream.
                        using (Stream response = pacService.GetStream(project.ToString(),
                        model.ToString(), stream))
                        {
                            // Opened with FileShare.None, so no other handle can use the temporary
                            // file while the caller holds the stream.
                            returnStream = new FileStream(Path.GetTempFileName(), FileMode.Open, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
                            response.CopyTo(returnStream);
                            // Rewound so the caller reads from the start of the copied data.
                            returnStream.Position = 0;
                        }
                    }

                }
                catch (System.Exception)
                {
                    // Disposing a partly written copy deletes its temporary file because of
                    // DeleteOnClose.
                    returnStream?.Dispose();
                    returnStream = null;
                }
                finally
                {
                    try
                    {
                        if (pacService != null) ((IChannel)pacService).Close();
                    }
                    catch (System.Exception)
                    {
                        ((IChannel)pacService).Abort();
                    }
                    finally
                    {
                        pacService = null;
                    }
                }
                // The returned stream is owned by the caller, who must dispose it to delete the
                // temporary file.
                return returnStream;
            }
        }
    }
}
