using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens a sessionful net.tcp channel of contract T to the application server at the given
    /// host and TCP port.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string host, string port)
        {
            var binding = new NetTcpBinding(SecurityMode.None);
            var address = new EndpointAddress("net.tcp://" + host + ":" + port + "/KNmIdomiWCF");
            Channel = new ChannelFactory<T>(binding, address).CreateChannel();
        }
    }
}
