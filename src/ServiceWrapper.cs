using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens the channel to the app server. The contract requires a session, so the binding is
    /// net.tcp, which carries one; the endpoint is named after the contract.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string servidor, string puerto)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + servidor + ":" + puerto + "/" + typeof(T).Name));
            this.Channel = factory.CreateChannel();
        }

        public T Channel { get; private set; }
    }
}
