using System.ServiceModel;

namespace IntactVisionServer.WcfParameters
{
    /// <summary>
    /// Binding and address of the server, also used for the callbacks to signed-in clients.
    /// </summary>
    public static class ConnectionParameters
    {
        // Room for the images and anomalies of an IntactVisionResult.
        private const int MaxMessageSize = 64 * 1024 * 1024;

        public static NetTcpBinding CreateBinding()
        {
            var binding = new NetTcpBinding(SecurityMode.None)
            {
                MaxReceivedMessageSize = MaxMessageSize,
                MaxBufferSize = MaxMessageSize
            };
            binding.ReaderQuotas.MaxArrayLength = MaxMessageSize;
            return binding;
        }

        public static EndpointAddress CreateEndpointAddress()
        {
            return new EndpointAddress("net.tcp://localhost:8731/IntactVisionServer");
        }
    }
}
