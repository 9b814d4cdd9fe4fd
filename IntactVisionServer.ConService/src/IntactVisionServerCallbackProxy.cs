/*
 * WCF client for the callback contract the server uses to notify signed-in clients; each method
 * passes its arguments unchanged to the channel. CallBack builds it with an explicit binding and
 * address, while the parameterless constructor leaves the endpoint to application configuration.
 */
using IntactVisionServer.Contracts;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace IntactVisionServer.ConService
{
    class IntactVisionServerCallbackProxy
        : ClientBase<IIntactVisionServerCallback>, IIntactVisionServerCallback
    {

        public IntactVisionServerCallbackProxy() { }
        public IntactVisionServerCallbackProxy(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress) { }

        public void NotifyCameraFree(string cameraName)
        {
            Channel.NotifyCameraFree(cameraName);
        }

        public void NotifyImageProcessingResumed(int groupId)
        {
            Channel.NotifyImageProcessingResumed(groupId);
        }

        public void NotifyImageProcessingSuspended(int groupId)
        {
            Channel.NotifyImageProcessingSuspended(groupId);
        }

        public void NotifyNewResult(int resultId, int imageProcessorId)
        {
            Channel.NotifyNewResult(resultId, imageProcessorId);
        }
    }
}
