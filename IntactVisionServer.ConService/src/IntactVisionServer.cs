/*
 * Exposes the vision engine over WCF and fans its events back out to signed-in clients. Each
 * service operation writes an opening and a closing console marker around one call into the static
 * IntactVisionServerInterop.IntactVisionServer and returns its result, wrapping out parameters
 * into IntactVisionResult where needed. SignIn and SignOut maintain a static set of client
 * endpoints. That set is shared with the static On* methods, which the interop layer invokes as
 * notification handlers. Each handler passes CallBack a proxy action and an event flag. CallBack
 * snapshots the set, picks the endpoints whose flags match and calls each on its own task,
 * dropping any endpoint whose call fails.
 */
using IntactVisionServer.Common;
using IntactVisionServer.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace IntactVisionServer.ConService
{
    /// <summary>
    /// WCF creates one instance for the whole host and runs only one request on it at a time, so
    /// the service operations never overlap with each other; exception details are returned to
    /// clients in faults. The static notification methods are not service calls, so this
    /// one-at-a-time rule does not cover them.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single, IncludeExceptionDetailInFaults = true)]
    public class IntactVisionServer : IIntactVisionServer
    {
        #region Properties

        /// <summary>
        /// Registered clients, each with a callback address and event flags. It is static because
        /// the On* handlers are static. Every access locks on this set, since SignIn and SignOut,
        /// the CallBack loop and the failure handlers of its tasks run on different threads. The
        /// check in SignIn keeps at most one entry per address.
        /// </summary>
        private static HashSet<SignInParameters> RegisteredEndpoints { get; set; } = new HashSet<SignInParameters>();

        #endregion
        #region IIntactVisionServer Member

        public void AddImageProcessorToGroup(int imageProcessorId, int groupId)
        {
            Console.WriteLine("<=AddImageProcessorToGroup>");
            IntactVisionServerInterop.IntactVisionServer.AddImageProcessorToGroup(imageProcessorId, groupId);
            Console.WriteLine("</AddImageProcessorToGroup>");
        }

        public void CloseGroup(int groupId)
        {
            Console.WriteLine("<=CloseGroup>");
            IntactVisionServerInterop.IntactVisionServer.CloseGroup(groupId);
            Console.WriteLine("</CloseGroup>");
        }

        public void CloseImageProcessor(int imageProcessorId)
        {
            Console.WriteLine("<=CloseImageProcessor>");
            IntactVisionServerInterop.IntactVisionServer.CloseImageProcessor(imageProcessorId);
            Console.WriteLine("</CloseImageProcessor>");
        }

        public int CreateGroup()
        {
            // The try/finally writes the closing marker even when the interop call throws; the
            // void methods have no try, so on an exception their closing marker is skipped.
            try
            {
                Console.WriteLine("<=CreateGroup>");
                return IntactVisionServerInterop.IntactVisionServer.CreateGroup();
            }
            finally
            {
                Console.WriteLine("</CreateGroup>");
            }
        }

        public int CreateImageProcessorForCamera(string cameraName, int stateConfigIndex)
        {
            try
            {
                Console.WriteLine("<=CreateImageProcessorForCamera>");
                return IntactVisionServerInterop.IntactVisionServer.CreateImageProcessorForCamera(cameraName, stateConfigIndex);
            }
            finally
            {
                Console.WriteLine("</CreateImageProcessorForCamera>");
            }
        }

        public int CreateSymmetricLoadProcessorForCamera(string cameraName, int stateConfigIndex)
        {
            try
            {
                Console.WriteLine("<=CreateSymmetricLoadProcessorForCamera>");
                return IntactVisionServerInterop.IntactVisionServer.CreateSymmetricLoadProcessorForCamera(cameraName, stateConfigIndex);
            }
            finally
            {
                Console.WriteLine("</CreateSymmetricLoadProcessorForCamera>");
            }
        }



        public void StartImageProcessing(int groupId)
        {
            Console.WriteLine("<=StartImageProcessing>");
            IntactVisionServerInterop.IntactVisionServer.StartImageProcessing(groupId);
            Console.WriteLine("</StartImageProcessing>");
        }

        public void StopImageProcessing(int groupId)
        {
            Console.WriteLine("<=StopImageProcessing>");
            IntactVisionServerInterop.IntactVisionServer.StopImageProcessing(groupId);
            Console.WriteLine("</StopImageProcessing>");
        }

        public void CancelImageProcessing(int groupId)
        {
            Console.WriteLine("<=CancelImageProcessing>");
            IntactVisionServerInterop.IntactVisionServer.CancelImageProcessing(groupId);
            Console.WriteLine("</CancelImageProcessing>");
        }

        public bool IsCameraFree(string cameraName)
        {
            try
            {
                Console.WriteLine("<=IsCameraFree>");
                return IntactVisionServerInterop.IntactVisionServer.IsCameraFree(cameraName);
            }
            finally
            {
                Console.WriteLine("</IsCameraFree>");
            }
        }

        public void StartWebcamModeForCameras(string[] cameraNames, int stateConfigIndex)
        {
            Console.WriteLine("<=StartWebcamModeForCameras>");
            IntactVisionServerInterop.IntactVisionServer.StartWebcamModeForCameras(cameraNames, stateConfigIndex);
            Console.WriteLine("</StartWebcamModeForCameras>");
        }

        public void StopWebcamMode()
        {
            Console.WriteLine("<=StopWebcamMode>");
            IntactVisionServerInterop.IntactVisionServer.StopWebcamMode();
            Console.WriteLine("</StopWebcamMode>");
        }

        public IntactVisionResult GetResult(int resultId)
        {
            try
            {
                Console.WriteLine("<=GetResult>");
                // The interop returns the result's parts as out parameters, and they are assigned
                // unchanged to a new IntactVisionResult.
                IntactVisionServerInterop.IntactVisionServer.GetResult(resultId, out byte[] videoImage, out byte[] resultImage,
                    out double[] anomalies, out DateTime timeStamp);

                return new IntactVisionResult
                {
                    VideoImage = videoImage,
                    ResultImage = resultImage,
                    Anomalies = anomalies,
                    TimeStamp = timeStamp
                };
            }
            finally
            {
                Console.WriteLine("</GetResult>");
            }
        }

        public int DeleteOldResults(DateTime timeStamp)
        {
            try
            {
                Console.WriteLine("<=DeleteOldResults>");
                return IntactVisionServerInterop.IntactVisionServer.DeleteOldResults(timeStamp);
            }
            finally
            {
                Console.WriteLine("</DeleteOldResults>");
            }
        }

        /// <summary>
        /// TimeStamp in the returned result is the time the interop reports for the frame
        /// (actualTimeStamp), not the requested timeStamp. ResultImage and Anomalies stay at their
        /// defaults.
        /// </summary>
        public IntactVisionResult GetWebcamBuffer(string cameraName, DateTime timeStamp)
        {
            try
            {
                Console.WriteLine("<=GetWebcamBuffer>");
                IntactVisionServerInterop.IntactVisionServer.GetWebcamBuffer(cameraName, timeStamp,
                    out byte[] image, out DateTime actualTimeStamp);

                return new IntactVisionResult
                {
                    VideoImage = image,
                    TimeStamp = actualTimeStamp
                };
            }
            finally
            {
                Console.WriteLine("</GetWebcamBuffer>");
            }
        }

        public void SignIn(SignInParameters signInParameters)
        {
            Console.WriteLine("<=SignIn>");
            lock (RegisteredEndpoints)
            {
                // Matching is by address only, so a repeat sign-in keeps the existing entry and
                // its old event flags; a client that wants different flags must sign out first.
                if (RegisteredEndpoints.Any(re => re.EndpointAddress == signInParameters.EndpointAddress))
                {
                    Console.WriteLine("Endpoint " + signInParameters.EndpointAddress + " already registered");
                }
                else
                {
                    RegisteredEndpoints.Add(signInParameters);
                }
            }
            Console.WriteLine("</SignIn>");
        }

        public void SignOut(string endpoint)
        {
            Console.WriteLine("<=SignOut>");
            lock (RegisteredEndpoints)
            {
                // Removes every entry with this address; an unknown address removes nothing and
                // raises no error.
                RegisteredEndpoints.RemoveWhere(x => x.EndpointAddress == endpoint);
            }
            Console.WriteLine("</SignOut>");
        }

        public void SuspendImageProcessing(int groupId)
        {
            Console.WriteLine("<=SuspendImageProcessing>");
            IntactVisionServerInterop.IntactVisionServer.SuspendImageProcessing(groupId);
            Console.WriteLine("</SuspendImageProcessing>");
        }

        public void ResumeImageProcessing(int groupId)
        {
            Console.WriteLine("<=ResumeImageProcessing>");
            IntactVisionServerInterop.IntactVisionServer.ResumeImageProcessing(groupId);
            Console.WriteLine("</ResumeImageProcessing>");
        }

        #endregion
        /// <summary>
        /// Called by the interop layer through a delegate registered in IntactVisionConService's
        /// constructor, so it runs outside any WCF request; it only schedules delivery and returns
        /// before clients are notified.
        /// </summary>
        public static void OnNotifyCameraFree(string cameraName)
        {
            Console.WriteLine("<=OnNotifyCameraFree>");
            CallBack(proxy =>
            {
                proxy.NotifyCameraFree(cameraName);
            }, RegisterableEvents.RegisterableEventsNotifyCameraFree);
            Console.WriteLine("</OnNotifyCameraFree>");
        }

        public static void OnNotifyNewResult(int resultId, int imageProcessorId)
        {
            Console.WriteLine("<=OnNotifyNewResult>");
            CallBack(proxy =>
            {
                proxy.NotifyNewResult(resultId, imageProcessorId);
            }, RegisterableEvents.RegisterableEventsNotifyNewResult);
            Console.WriteLine("</OnNotifyNewResult>");
        }

        public static void OnNotifyImageProcessingSuspended(int groupId)
        {
            Console.WriteLine("<=OnNotifyImageProcessingSuspended>");
            CallBack(proxy =>
            {
                proxy.NotifyImageProcessingSuspended(groupId);
            }, RegisterableEvents.RegisterableEventsNotifyImageProcessingSuspendedOrResumes);
            Console.WriteLine("</OnNotifyImageProcessingSuspended>");
        }

        public static void OnNotifyImageProcessingResumed(int groupId)
        {
            Console.WriteLine("<=OnNotifyImageProcessingResumed>");
            CallBack(proxy =>
            {
                proxy.NotifyImageProcessingResumed(groupId);
            }, RegisterableEvents.RegisterableEventsNotifyImageProcessingSuspendedOrResumes);
            Console.WriteLine("</OnNotifyImageProcessingResumed>");
        }

        private static void CallBack(Action<IntactVisionServerCallbackProxy> callback, RegisterableEvents registerableEvent)
        {
            IEnumerable<SignInParameters> registeredEndpoints = null;

            // The set is copied under the lock, and the lock is released before any network call.
            // Slow clients therefore do not block SignIn, SignOut or failure removals, and those
            // cannot change the collection while the loop runs.
            lock (RegisteredEndpoints)
            {
                registeredEndpoints = RegisteredEndpoints.ToList();
            }

            try
            {
                Console.WriteLine("<=CallBack>");
                if (registeredEndpoints != null)
                {
                    foreach (SignInParameters endpoint in registeredEndpoints)
                    {
                        // A bitwise flag test: an endpoint matches when any of its
                        // RegisterForEvents bits is set in the event flag, and one registered with
                        // zero never receives anything.
                        if ((registerableEvent & endpoint.RegisterForEvents) != 0)
                        {
                            var remoteAddress = new EndpointAddress(endpoint.EndpointAddress);

                            // Each delivery runs on its own thread-pool task that nobody awaits,
                            // so notifications to different clients proceed in parallel. Their
                            // order across successive notifications is not fixed.
                            Task.Run(() =>
                            {
                                try
                                {
                                    // A fresh proxy is built for each endpoint and each
                                    // notification, using the same binding factory the host uses,
                                    // and it is disposed right after the single call.
                                    using (var proxy = new IntactVisionServerCallbackProxy(WcfParameters.ConnectionParameters.CreateBinding(), remoteAddress))
                                    {
                                        callback(proxy);
                                    }
                                }
                                catch (Exception)
                                {
                                    // Any exception from creating, calling or disposing the proxy
                                    // is discarded. It also drops every entry with that address,
                                    // so the client gets no further notifications until it signs
                                    // in again.
                                    lock (RegisteredEndpoints)
                                    {
                                        RegisteredEndpoints.RemoveWhere(x=>x.EndpointAddress == endpoint.EndpointAddress);
                                    }
                                }
                            });
                        }
                    }
                }
            }
            finally
            {
                Console.WriteLine("</CallBack>");
            }
        }
    }
}
