/*
 * Declares the WCF operations a client calls on the vision server. Image processors are created
 * per camera and added to a group by id, and the group is then started, suspended, resumed,
 * stopped or cancelled as a whole. Results are fetched by the id that a signed-in client receives
 * through IIntactVisionServerCallback.NotifyNewResult. SignIn tells the server which callback
 * endpoint to call and for which RegisterableEvents.
 */
using System;
using System.ServiceModel;
using IntactVisionServer.Common;

namespace IntactVisionServer.Contracts
{
    /// <summary>
    /// Service of the vision server: groups of image processors, their runs, results and webcam frames.
    /// </summary>
    [ServiceContract]
    public interface IIntactVisionServer
    {
        [OperationContract]
        int CreateGroup();

        [OperationContract]
        int CreateImageProcessorForCamera(string cameraName, int stateConfigIndex);

        [OperationContract]
        int CreateSymmetricLoadProcessorForCamera(string cameraName, int stateConfigIndex);

        [OperationContract]
        void AddImageProcessorToGroup(int imageProcessorId, int groupId);

        [OperationContract]
        void CloseGroup(int groupId);

        [OperationContract]
        void CloseImageProcessor(int imageProcessorId);

        [OperationContract]
        void StartImageProcessing(int groupId);

        [OperationContract]
        void StopImageProcessing(int groupId);

        [OperationContract]
        void CancelImageProcessing(int groupId);

        [OperationContract]
        void SuspendImageProcessing(int groupId);

        [OperationContract]
        void ResumeImageProcessing(int groupId);

        [OperationContract]
        bool IsCameraFree(string cameraName);

        [OperationContract]
        void StartWebcamModeForCameras(string[] cameraNames, int stateConfigIndex);

        [OperationContract]
        void StopWebcamMode();

        /// <summary>
        /// The tests expect a FaultException here for a result id that was deleted.
        /// </summary>
        [OperationContract]
        IntactVisionResult GetResult(int resultId);

        /// <summary>
        /// The tests expect the count of deleted results as the return value.
        /// </summary>
        [OperationContract]
        int DeleteOldResults(DateTime timeStamp);

        /// <summary>
        /// The tests pass the TimeStamp of the frame they already hold and expect a strictly later
        /// one back.
        /// </summary>
        [OperationContract]
        IntactVisionResult GetWebcamBuffer(string cameraName, DateTime timeStamp);

        /// <summary>
        /// SignOut later takes the same EndpointAddress string that was given here.
        /// </summary>
        [OperationContract]
        void SignIn(SignInParameters signInParameters);

        [OperationContract]
        void SignOut(string endpoint);
    }
}
