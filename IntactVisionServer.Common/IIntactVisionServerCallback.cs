using System.ServiceModel;

namespace IntactVisionServer.Contracts
{
    /// <summary>
    /// Hosted by a signed-in client at its SignInParameters.EndpointAddress; the server calls it on events.
    /// </summary>
    [ServiceContract]
    public interface IIntactVisionServerCallback
    {
        [OperationContract]
        void NotifyCameraFree(string cameraName);

        [OperationContract]
        void NotifyNewResult(int resultId, int imageProcessorId);

        [OperationContract]
        void NotifyImageProcessingSuspended(int groupId);

        [OperationContract]
        void NotifyImageProcessingResumed(int groupId);
    }
}
