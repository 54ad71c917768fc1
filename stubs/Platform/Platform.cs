// Stand-ins for two Windows-only parts of the platform. Named pipes for WCF are not available
// here: a channel over NetNamedPipeBinding fails to open with PlatformNotSupportedException, as
// WCF does on a platform without them. There is no host window either, so DoEvents has no
// messages to pump.
using System;
using System.ServiceModel.Channels;
using System.Xml;

namespace System.ServiceModel
{
    public class NetNamedPipeBinding : Binding
    {
        public override string Scheme => "net.pipe";

        public TransferMode TransferMode { get; set; }
        public int MaxBufferSize { get; set; }
        public long MaxBufferPoolSize { get; set; }
        public long MaxReceivedMessageSize { get; set; }
        public XmlDictionaryReaderQuotas ReaderQuotas { get; } = new XmlDictionaryReaderQuotas();

        public override BindingElementCollection CreateBindingElements()
        {
            // Pairs a text encoder with the pipe transport, unlike the WCF NetNamedPipeBinding,
            // which encodes its messages in binary.
            return new BindingElementCollection { new TextMessageEncodingBindingElement(), new NamedPipeTransportBindingElement() };
        }

        private class NamedPipeTransportBindingElement : TransportBindingElement
        {
            public override string Scheme => "net.pipe";

            public override BindingElement Clone() => new NamedPipeTransportBindingElement();

            public override bool CanBuildChannelFactory<TChannel>(BindingContext context) => typeof(TChannel) == typeof(IRequestChannel);

            public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
            {
                return (IChannelFactory<TChannel>)(object)new NamedPipeChannelFactory(context.Binding);
            }
        }

        private class NamedPipeChannelFactory : ChannelFactoryBase<IRequestChannel>
        {
            public NamedPipeChannelFactory(IDefaultCommunicationTimeouts timeouts) : base(timeouts) { }

            protected override IRequestChannel OnCreateChannel(EndpointAddress address, Uri via) => new NamedPipeRequestChannel(this, address, via);
            protected override void OnOpen(TimeSpan timeout) { }
            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => Threading.Tasks.Task.CompletedTask;
            protected override void OnEndOpen(IAsyncResult result) { }
        }

        private class NamedPipeRequestChannel : ChannelBase, IRequestChannel
        {
            public NamedPipeRequestChannel(ChannelManagerBase manager, EndpointAddress address, Uri via) : base(manager)
            {
                RemoteAddress = address;
                Via = via;
            }

            public EndpointAddress RemoteAddress { get; private set; }
            public Uri Via { get; private set; }

            private static Exception NotSupported() => new PlatformNotSupportedException("Named pipe channels are not supported on this platform.");

            protected override void OnOpen(TimeSpan timeout) => throw NotSupported();
            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => throw NotSupported();
            protected override void OnEndOpen(IAsyncResult result) => throw NotSupported();
            protected override void OnClose(TimeSpan timeout) { }
            protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) => Threading.Tasks.Task.CompletedTask;
            protected override void OnEndClose(IAsyncResult result) { }
            protected override void OnAbort() { }

            public Message Request(Message message) => throw NotSupported();
            public Message Request(Message message, TimeSpan timeout) => throw NotSupported();
            public IAsyncResult BeginRequest(Message message, AsyncCallback callback, object state) => throw NotSupported();
            public IAsyncResult BeginRequest(Message message, TimeSpan timeout, AsyncCallback callback, object state) => throw NotSupported();
            public Message EndRequest(IAsyncResult result) => throw NotSupported();
        }
    }
}

namespace System.Windows.Forms
{
    public static class Application
    {
        /// <summary>
        /// Returns at once, unlike Windows Forms, whose DoEvents processes the messages waiting in
        /// the queue of the calling thread before returning.
        /// </summary>
        public static void DoEvents()
        {
        }
    }
}
