using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Creates the channel to the application server's service at net.tcp://{valueA}/{valueB},
    /// where valueA is the server's host and port and valueB the service's name.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string valueA, string valueB)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                                                              new EndpointAddress("net.tcp://" + valueA + "/" + valueB));
            // The channel is the WCF proxy itself, so it can also be used as an IClientChannel.
            Channel = factory.CreateChannel();
        }

        public T Channel { get; private set; }
    }
}
