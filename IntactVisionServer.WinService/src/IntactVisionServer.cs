/*
 * Exposes the vision server over WCF: each contract operation is forwarded unchanged to the static
 * interop layer, and values that come back through out parameters are packed into
 * IntactVisionResult objects. Clients that want push notifications sign in with a callback
 * endpoint address and an event mask. These registrations live in a static set shared by the
 * service instance and the static OnNotify methods. When the interop layer reports an event
 * through an OnNotify method, CallBack opens a new callback proxy on a pool task for each matching
 * endpoint, and drops any endpoint whose call fails. IntactVisionServerCallbackProxy is the client
 * used for those outbound calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using IntactVisionServer.Common;
using IntactVisionServer.Contracts;
using IntactVisionServer.WcfParameters;

namespace IntactVisionServer.WinService
{
    /// <summary>
    /// WCF uses one service object for all clients and runs one call on it at a time. The registry
    /// below is still locked, because CallBack and its tasks are not WCF calls and so fall outside
    /// that serialization.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single, IncludeExceptionDetailInFaults = true)]
    public class IntactVisionServer : IIntactVisionServer
    {
        public void AddImageProcessorToGroup(int imageProcessorId, int groupId)
        {
            IntactVisionServerInterop.IntactVisionServer.AddImageProcessorToGroup(imageProcessorId, groupId);
        }

        public void CloseGroup(int groupId)
        {
            IntactVisionServerInterop.IntactVisionServer.CloseGroup(groupId);
        }

        public void CloseImageProcessor(int imageProcessorId)
        {
            IntactVisionServerInterop.IntactVisionServer.CloseImageProcessor(imageProcessorId);
        }

        public int CreateGroup()
        {
            return IntactVisionServerInterop.IntactVisionServer.CreateGroup();
        }

        public int CreateImageProcessorForCamera(string cameraName, int stateConfigIndex)
        {
            return IntactVisionServerInterop.IntactVisionServer.CreateImageProcessorForCamera(cameraName, stateConfigIndex);
        }

        public int CreateSymmetricLoadProcessorForCamera(string cameraName, int stateConfigIndex)
        {
            return IntactVisionServerInterop.IntactVisionServer.CreateSymmetricLoadProcessorForCamera(cameraName, stateConfigIndex);
        }

        public void StartImageProcessing(int groupId)
        {
            IntactVisionServerInterop.IntactVisionServer.StartImageProcessing(groupId);
        }

        public void StopImageProcessing(int groupId)
        {
            IntactVisionServerInterop.IntactVisionServer.StopImageProcessing(groupId);
        }

        public void CancelImageProcessing(int groupId)
        {
            IntactVisionServerInterop.IntactVisionServer.CancelImageProcessing(groupId);
        }

        public bool IsCameraFree(string cameraName)
        {
            return IntactVisionServerInterop.IntactVisionServer.IsCameraFree(cameraName);
        }

        public void StartWebcamModeForCameras(string[] cameraNames, int stateConfigIndex)
        {
            IntactVisionServerInterop.IntactVisionServer.StartWebcamModeForCameras(cameraNames, stateConfigIndex);
        }

        public void StopWebcamMode()
        {
            IntactVisionServerInterop.IntactVisionServer.StopWebcamMode();
        }

        /// <summary>
        /// The four out values from one interop call are gathered into a single result object. An
        /// exception from the interop call reaches the client as a fault carrying its details,
        /// because IncludeExceptionDetailInFaults is set.
        /// </summary>
        public IntactVisionResult GetResult(int resultId)
        {
            IntactVisionServerInterop.IntactVisionServer.GetResult(resultId, out var videoImage, out var resultImage, out var anomalies, out var timeStamp);
            return new IntactVisionResult
            {
                VideoImage = videoImage,
                ResultImage = resultImage,
                Anomalies = anomalies,
                TimeStamp = timeStamp
            };
        }

        public int DeleteOldResults(DateTime timeStamp)
        {
            return IntactVisionServerInterop.IntactVisionServer.DeleteOldResults(timeStamp);
        }

        /// <summary>
        /// Only the video image and its time stamp are set here. ResultImage and Anomalies are left
        /// unset for webcam frames.
        /// </summary>
        public IntactVisionResult GetWebcamBuffer(string cameraName, DateTime timeStamp)
        {
            IntactVisionServerInterop.IntactVisionServer.GetWebcamBuffer(cameraName, timeStamp, out var videoImage, out var resultTimeStamp);
            return new IntactVisionResult
            {
                VideoImage = videoImage,
                TimeStamp = resultTimeStamp
            };
        }

        /// <summary>
        /// Callback registrations. SignIn, SignOut and the failure path all match entries by
        /// EndpointAddress rather than by the set's own equality, so in practice each address has
        /// at most one entry.
        /// </summary>
        private static HashSet<SignInParameters> RegisteredEndpoints = new HashSet<SignInParameters>();

        public void SignIn(SignInParameters signInParameters)
        {
            lock (RegisteredEndpoints)
            {
                // The first sign-in for an address wins. If a client at address A signs in for new
                // results and later signs in again for camera-free events, the second call is
                // ignored and A keeps only new results. To change its mask, it must sign out
                // first.
                if (!RegisteredEndpoints.Any(re => re.EndpointAddress == signInParameters.EndpointAddress))
                {
                    RegisteredEndpoints.Add(signInParameters);
                }
            }
        }

        public void SignOut(string endpoint)
        {
            lock (RegisteredEndpoints)
            {
                // Removes every registration with that address. An unknown address changes
                // nothing.
                RegisteredEndpoints.RemoveWhere(x => x.EndpointAddress == endpoint);
            }
        }

        public void SuspendImageProcessing(int groupId)
        {
            IntactVisionServerInterop.IntactVisionServer.SuspendImageProcessing(groupId);
        }

        public void ResumeImageProcessing(int groupId)
        {
            IntactVisionServerInterop.IntactVisionServer.ResumeImageProcessing(groupId);
        }

        /// <summary>
        /// Called through the delegate registered in IntactVisionWinService. It maps the interop
        /// event to its callback operation and event flag.
        /// </summary>
        public static void OnNotifyCameraFree(string cameraName)
        {
            CallBack(proxy => proxy.NotifyCameraFree(cameraName), RegisterableEvents.RegisterableEventsNotifyCameraFree);
        }

        public static void OnNotifyNewResult(int resultId, int imageProcessorId)
        {
            CallBack(proxy => proxy.NotifyNewResult(resultId, imageProcessorId), RegisterableEvents.RegisterableEventsNotifyNewResult);
        }

        public static void OnNotifyImageProcessingSuspended(int groupId)
        {
            // Suspended and resumed share one event flag, so a client registered for it receives
            // both notifications.
            CallBack(proxy => proxy.NotifyImageProcessingSuspended(groupId), RegisterableEvents.RegisterableEventsNotifyImageProcessingSuspendedOrResumes);
        }

        public static void OnNotifyImageProcessingResumed(int groupId)
        {
            CallBack(proxy => proxy.NotifyImageProcessingResumed(groupId), RegisterableEvents.RegisterableEventsNotifyImageProcessingSuspendedOrResumes);
        }

        private static void CallBack(Action<IntactVisionServerCallbackProxy> action, RegisterableEvents registerableEvent)
        {
            var endPoints = default(List<SignInParameters>);
            // The set is copied under the lock so the loop runs unlocked, and so tasks that remove
            // failed endpoints do not change the collection being enumerated.
            lock (RegisteredEndpoints)
            {
                endPoints = RegisteredEndpoints.ToList();
            }

            if (endPoints != null)
            { 
                foreach (var endpoint in endPoints)
                {
                    // Bitwise mask test: the endpoint is called when its RegisterForEvents shares
                    // any bit with this event. An endpoint registered only for new results
                    // therefore skips camera-free notifications.
                    if ((registerableEvent & endpoint.RegisterForEvents) != 0)
                    {
                        var endpointAddress = new EndpointAddress(endpoint.EndpointAddress);
                        // Each notification runs on its own pool task, so CallBack returns without
                        // waiting and a slow client does not hold up the others. Two notifications
                        // to the same client are not ordered relative to each other.
                        Task.Run(() =>
                        {
                            try 
                            { 
                                // A new proxy is built per notification, using the same binding
                                // factory as the service endpoint. Disposing it closes the
                                // channel.
                                using (var callBackProxy = new IntactVisionServerCallbackProxy(ConnectionParameters.CreateBinding(), endpointAddress))
                                {
                                    action(callBackProxy);
                                }
                            }
                            catch (Exception)
                            {
                                // Any exception while opening, calling or closing unregisters the
                                // client by address. The client gets no further notifications
                                // until it signs in again.
                                lock (RegisteredEndpoints)
                                {
                                    RegisteredEndpoints.RemoveWhere(x => x.EndpointAddress == endpoint.EndpointAddress);
                                }
                            }
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Outbound client for one signed-in endpoint. Each method forwards to the channel that
    /// ClientBase creates from the binding and address given to the constructor.
    /// </summary>
    internal class IntactVisionServerCallbackProxy : ClientBase<IIntactVisionServerCallback>, IIntactVisionServerCallback
    {
        public IntactVisionServerCallbackProxy()
        {

        }

        public IntactVisionServerCallbackProxy(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {

        }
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
