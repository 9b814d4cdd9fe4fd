/*
 * Serves as a test client that first opens its own IIntactVisionServerCallback endpoint and then
 * signs in to the server, so the endpoint is already listening when callbacks may start. Each
 * callback is stored as a short text line such as "NewResult 5 2" or "CameraFree Camera_1", and
 * any waiter is woken. Tests read these lines through WaitUntil and parse results with NewResults.
 * Run drives a whole suspend-and-resume cycle on one camera. Dispose signs out before it aborts
 * the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using IntactVisionServer.Common;
using IntactVisionServer.Contracts;
using IntactVisionServer.WcfParameters;
using Xunit;

namespace IntactVisionServer.Tests
{
    /// <summary>
    /// A client of the server that hosts its own callback endpoint and records what arrives there.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal sealed class Client : IIntactVisionServerCallback, IDisposable
    {
        /// <summary>
        /// All three flags combined (1 | 2 | 4 = 7), the default subscription of a new client.
        /// </summary>
        public const RegisterableEvents AllEvents = RegisterableEvents.RegisterableEventsNotifyCameraFree
            | RegisterableEvents.RegisterableEventsNotifyNewResult
            | RegisterableEvents.RegisterableEventsNotifyImageProcessingSuspendedOrResumes;

        private readonly List<string> notifications = new List<string>();
        private readonly ServiceHost callbackHost;

        /// <summary>
        /// Passing a server lets a second client share an existing channel instead of opening its
        /// own connection.
        /// </summary>
        public Client(int callbackPort, RegisterableEvents events = AllEvents, IIntactVisionServer server = null)
        {
            EndpointAddress = CallbackAddress(callbackPort);
            // Hosting a ready-made instance needs InstanceContextMode.Single, which the attribute
            // sets. ConcurrencyMode.Multiple lets several callbacks run at once, which is why Add
            // locks.
            callbackHost = new ServiceHost(this);
            callbackHost.AddServiceEndpoint(typeof(IIntactVisionServerCallback), ConnectionParameters.CreateBinding(), EndpointAddress);
            callbackHost.Open();
            Server = server ?? ConServer.Connect();
            SignIn(events);
        }

        public static string CallbackAddress(int callbackPort)
        {
            return "net.tcp://localhost:" + callbackPort + "/IntactVisionServerCallback";
        }

        public IIntactVisionServer Server { get; }
        public string EndpointAddress { get; }

        public void SignIn(RegisterableEvents events)
        {
            Server.SignIn(new SignInParameters { EndpointAddress = EndpointAddress, RegisterForEvents = events });
        }

        public void NotifyCameraFree(string cameraName) => Add("CameraFree " + cameraName);
        public void NotifyNewResult(int resultId, int imageProcessorId) => Add("NewResult " + resultId + " " + imageProcessorId);
        public void NotifyImageProcessingSuspended(int groupId) => Add("Suspended " + groupId);
        public void NotifyImageProcessingResumed(int groupId) => Add("Resumed " + groupId);

        /// <summary>
        /// The list itself is the lock and the monitor, and it is shared with WaitUntil.
        /// </summary>
        private void Add(string notification)
        {
            lock (notifications)
            {
                notifications.Add(notification);
                // Wakes every WaitUntil caller so it rechecks its condition right away instead of
                // waiting out its 100 ms slice.
                Monitor.PulseAll(notifications);
            }
        }

        /// <summary>
        /// The condition is always true, so this returns a copy of what has arrived so far without
        /// waiting.
        /// </summary>
        public List<string> Notifications => WaitUntil(n => true);

        /// <summary>
        /// What has arrived, once done says so or after ten seconds.
        /// </summary>
        public List<string> WaitUntil(Func<List<string>, bool> done)
        {
            // The deadline is fixed once, so repeated wake-ups never extend the total wait beyond
            // ten seconds.
            DateTime deadline = DateTime.Now.AddSeconds(10);
            lock (notifications)
            {
                while (!done(notifications) && DateTime.Now < deadline)
                {
                    // Wait releases the lock, letting Add run in the meantime. It then returns on
                    // a pulse or after 100 ms, and the loop checks the condition and the deadline
                    // again.
                    Monitor.Wait(notifications, TimeSpan.FromMilliseconds(100));
                }
                // On timeout this returns normally without failing, so callers must assert on the
                // list they get. It is a copy, so later callbacks do not change it.
                return notifications.ToList();
            }
        }

        /// <summary>
        /// Image processor id to result id, of each NewResult in the notifications.
        /// </summary>
        public static Dictionary<int, int> NewResults(IEnumerable<string> notifications)
        {
            // "NewResult 5 2" is split into id 5 and id 2, giving key 2 (processor) and value 5
            // (result). A second NewResult for the same processor id makes ToDictionary throw.
            return notifications.Where(n => n.StartsWith("NewResult ")).Select(n => n.Split(' '))
                .ToDictionary(n => int.Parse(n[2]), n => int.Parse(n[1]));
        }

        /// <summary>
        /// Runs an image processor on the camera with a suspend and a resume, waits for its
        /// notifications and gives its result id.
        /// </summary>
        public int Run(string cameraName)
        {
            int groupId = Server.CreateGroup();
            int imageProcessorId = Server.CreateImageProcessorForCamera(cameraName, -1);
            Server.AddImageProcessorToGroup(imageProcessorId, groupId);
            Server.StartImageProcessing(groupId);
            Thread.Sleep(100);
            Server.SuspendImageProcessing(groupId);
            WaitUntil(n => n.Contains("Suspended " + groupId));
            Server.ResumeImageProcessing(groupId);
            Server.StopImageProcessing(groupId);
            List<string> arrived = WaitUntil(n => NewResults(n).ContainsKey(imageProcessorId) && n.Contains("CameraFree " + cameraName)
                && n.Contains("Suspended " + groupId) && n.Contains("Resumed " + groupId));
            Assert.Contains("CameraFree " + cameraName, arrived);
            Assert.Contains("Suspended " + groupId, arrived);
            Assert.Contains("Resumed " + groupId, arrived);
            return NewResults(arrived)[imageProcessorId];
        }

        public void Dispose()
        {
            // A CommunicationException from SignOut, for example when the server no longer
            // answers, is ignored so that the host is still shut down.
            try
            {
                Server.SignOut(EndpointAddress);
            }
            catch (CommunicationException)
            {
            }
            // Abort tears the host down at once instead of waiting for open calls to finish.
            callbackHost.Abort();
        }
    }
}
