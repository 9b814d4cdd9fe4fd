using System.Runtime.Serialization;

namespace IntactVisionServer.Common
{
    [DataContract]
    public class SignInParameters
    {
        /// <summary>
        /// Address of the caller's own IIntactVisionServerCallback endpoint.
        /// </summary>
        [DataMember]
        public string EndpointAddress { get; set; }

        [DataMember]
        public RegisterableEvents RegisterForEvents { get; set; }
    }
}
