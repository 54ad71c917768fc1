// Stand-ins for two Windows-only parts of the platform. Named pipes for WCF are not available
// here: creating a channel over NetNamedPipeBinding fails with PlatformNotSupportedException, as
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
            throw new PlatformNotSupportedException("Named pipe channels are not supported on this platform.");
        }
    }
}

namespace System.Windows.Forms
{
    public static class Application
    {
        public static void DoEvents()
        {
        }
    }
}
