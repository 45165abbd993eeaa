using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Creates the channel to the application server's service at net.tcp://{server}/{service},
    /// where server is the host and port and service the service's name.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string server, string service)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                                                              new EndpointAddress("net.tcp://" + server + "/" + service));
            // The channel is the WCF proxy itself, so it can also be used as an IClientChannel.
            Channel = factory.CreateChannel();
        }

        public T Channel { get; private set; }
    }
}
