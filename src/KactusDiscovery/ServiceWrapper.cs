namespace KactusDiscovery
{
    using System.ServiceModel;

    /// <summary>
    /// Builds the WCF client channel of contract T on the application server valueA (host) at
    /// port valueB, over net.tcp, which carries the session that the contract requires.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string valueA, string valueB)
        {
            EndpointAddress address = new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/" + typeof(T).Name);
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), address);
            this.Channel = factory.CreateChannel();
        }
    }
}
