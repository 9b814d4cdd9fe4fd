/*
 * Starts a server for each test with a using block on ConServer, which is disposed at the end of
 * that block, and calls it over net.tcp, mostly through Client. Callbacks are checked by waiting
 * with Client.WaitUntil, which never fails by itself, and then asserting on what it returned. A
 * short sleep before an Empty or Single assertion leaves time for any unwanted late callback to
 * arrive. Each client that listens at the same time uses a port of its own, counted up from
 * CallbackPort.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using IntactVisionServer.Common;
using IntactVisionServer.Contracts;
using Xunit;

namespace IntactVisionServer.Tests
{
    /// <summary>
    /// The jobs of the console server, called over net.tcp.
    /// </summary>
    public class ConServiceTests
    {
        /// <summary>
        /// The witness uses CallbackPort + 1 and the unreachable endpoint CallbackPort + 2, so no
        /// two listeners collide.
        /// </summary>
        private const int CallbackPort = 8732;

        internal static void AssertBmp(byte[] image)
        {
            // Checks only the two-byte BMP signature, not the header or the pixels.
            Assert.Equal("BM", Encoding.ASCII.GetString(image, 0, 2));
        }

        [Fact]
        public void ConsoleServerAnswersAfterStartAndNotAfterStop()
        {
            using (new ConServer())
            {
                Assert.True(ConServer.Connect().IsCameraFree("Camera_1"));
            }
            // Once the server is disposed, a fresh connection attempt must throw. ThrowsAny
            // accepts any derived exception type.
            Assert.ThrowsAny<Exception>(() => ConServer.Connect().IsCameraFree("Camera_1"));
        }

        [Fact]
        public void ImageProcessingRunOfTwoCamerasNotifiesAndStoresResults()
        {
            using (new ConServer())
            using (var client = new Client(CallbackPort))
            {
                IIntactVisionServer server = client.Server;
                // Taken before the run, so each result's TimeStamp must fall between this value
                // and the moment of the check.
                DateTime start = DateTime.Now;
                int groupId = server.CreateGroup();
                int first = server.CreateImageProcessorForCamera("Camera_1", -1);
                int second = server.CreateImageProcessorForCamera("Camera_2", -1);
                server.AddImageProcessorToGroup(first, groupId);
                server.AddImageProcessorToGroup(second, groupId);
                server.StartImageProcessing(groupId);
                Thread.Sleep(200);
                server.StopImageProcessing(groupId);

                // Waits until both results and both camera frees have arrived, in whatever order
                // they come.
                List<string> arrived = client.WaitUntil(n => Client.NewResults(n).Count == 2
                    && n.Contains("CameraFree Camera_1") && n.Contains("CameraFree Camera_2"));
                Assert.Contains("CameraFree Camera_1", arrived);
                Assert.Contains("CameraFree Camera_2", arrived);
                Dictionary<int, int> results = Client.NewResults(arrived);
                // The keys are processor ids and are sorted, so callback order does not matter.
                // Comparing with { first, second } also expects the second id to be larger than
                // the first.
                Assert.Equal(new[] { first, second }, results.Keys.OrderBy(id => id));
                foreach (int resultId in results.Values)
                {
                    IntactVisionResult result = server.GetResult(resultId);
                    AssertBmp(result.VideoImage);
                    AssertBmp(result.ResultImage);
                    Assert.NotEmpty(result.Anomalies);
                    Assert.InRange(result.TimeStamp, start, DateTime.Now);
                }
            }
        }

        [Fact]
        public void SymmetricLoadRunIsSuspendedResumedAndStoppedWithResult()
        {
            using (new ConServer())
            using (var client = new Client(CallbackPort))
            {
                IIntactVisionServer server = client.Server;
                int groupId = server.CreateGroup();
                int imageProcessorId = server.CreateSymmetricLoadProcessorForCamera("Camera_3", -1);
                server.AddImageProcessorToGroup(imageProcessorId, groupId);
                server.StartImageProcessing(groupId);
                // Suspends right after the start, with no sleep, so an early suspend must still
                // work.
                server.SuspendImageProcessing(groupId);
                Assert.Contains("Suspended " + groupId, client.WaitUntil(n => n.Contains("Suspended " + groupId)));
                server.ResumeImageProcessing(groupId);
                Assert.Contains("Resumed " + groupId, client.WaitUntil(n => n.Contains("Resumed " + groupId)));
                Thread.Sleep(100);
                server.StopImageProcessing(groupId);

                // If the single result belongs to another processor id, the indexer throws
                // KeyNotFoundException.
                Dictionary<int, int> results = Client.NewResults(client.WaitUntil(n => Client.NewResults(n).Count == 1));
                IntactVisionResult result = server.GetResult(results[imageProcessorId]);
                AssertBmp(result.ResultImage);
                Assert.NotEmpty(result.Anomalies);
            }
        }

        [Fact]
        public void CancelFreesTheCameraWithoutResult()
        {
            using (new ConServer())
            using (var client = new Client(CallbackPort))
            {
                IIntactVisionServer server = client.Server;
                int groupId = server.CreateGroup();
                server.AddImageProcessorToGroup(server.CreateImageProcessorForCamera("Camera_4", -1), groupId);
                server.StartImageProcessing(groupId);
                Thread.Sleep(100);
                server.CancelImageProcessing(groupId);

                // A cancel must free the camera just as a stop does.
                Assert.Contains("CameraFree Camera_4", client.WaitUntil(n => n.Contains("CameraFree Camera_4")));
                // Gives a NewResult that should not come 300 ms to arrive before the Empty check.
                Thread.Sleep(300);
                Assert.Empty(Client.NewResults(client.Notifications));
            }
        }

        [Fact]
        public void CameraIsNotFreeWhileARunOrWebcamModeHoldsIt()
        {
            using (new ConServer())
            {
                IIntactVisionServer server = ConServer.Connect();
                int groupId = server.CreateGroup();
                server.AddImageProcessorToGroup(server.CreateImageProcessorForCamera("Camera_5", -1), groupId);
                // The camera counts as free before the start, stays held while the run is
                // suspended, and is freed by the stop.
                Assert.True(server.IsCameraFree("Camera_5"));
                server.StartImageProcessing(groupId);
                Assert.False(server.IsCameraFree("Camera_5"));
                server.SuspendImageProcessing(groupId);
                Assert.False(server.IsCameraFree("Camera_5"));
                server.StopImageProcessing(groupId);
                Assert.True(server.IsCameraFree("Camera_5"));

                // Webcam mode holds the camera as a run does, until StopWebcamMode.
                server.StartWebcamModeForCameras(new[] { "Camera_5" }, 0);
                Assert.False(server.IsCameraFree("Camera_5"));
                server.StopWebcamMode();
                Assert.True(server.IsCameraFree("Camera_5"));
            }
        }

        [Fact]
        public void WebcamBufferGivesNewerFramesOverTime()
        {
            using (new ConServer())
            {
                IIntactVisionServer server = ConServer.Connect();
                server.StartWebcamModeForCameras(new[] { "Camera_6" }, 0);
                // The first call passes the current time. The second passes the first frame's own
                // TimeStamp and, after 100 ms, must get a strictly later one.
                IntactVisionResult first = server.GetWebcamBuffer("Camera_6", DateTime.Now);
                Thread.Sleep(100);
                IntactVisionResult second = server.GetWebcamBuffer("Camera_6", first.TimeStamp);
                server.StopWebcamMode();

                AssertBmp(first.VideoImage);
                AssertBmp(second.VideoImage);
                Assert.True(second.TimeStamp > first.TimeStamp);
            }
        }

        [Fact]
        public void DeleteOldResultsRemovesOnlyOlderResults()
        {
            using (new ConServer())
            using (var client = new Client(CallbackPort))
            {
                int old = client.Run("Camera_7");
                // The 50 ms gap makes the cut time fall between the two runs, so exactly one
                // result, the first, is older than it.
                Thread.Sleep(50);
                DateTime timeStamp = DateTime.Now;
                int recent = client.Run("Camera_8");

                Assert.Equal(1, client.Server.DeleteOldResults(timeStamp));
                // Reading a deleted result must fail with a fault on the client side.
                Assert.ThrowsAny<FaultException>(() => client.Server.GetResult(old));
                AssertBmp(client.Server.GetResult(recent).VideoImage);
            }
        }

        [Fact]
        public void OnlyRegisteredEventsArriveOnceAndNoneAfterSignOut()
        {
            // The witness subscribes to everything and drives the runs. The client listens for
            // NewResult only.
            using (new ConServer())
            using (var witness = new Client(CallbackPort + 1))
            using (var client = new Client(CallbackPort, RegisterableEvents.RegisterableEventsNotifyNewResult))
            {
                // This is a second sign-in of the same endpoint. The Single check below requires
                // that it does not double the callbacks.
                client.SignIn(RegisterableEvents.RegisterableEventsNotifyNewResult);
                int resultId = witness.Run("Camera_9");
                Thread.Sleep(300);
                // The client gets the witness's NewResult too, so notifications are not limited to
                // the client that started the run.
                Assert.Equal(new[] { resultId }, Client.NewResults(client.Notifications).Values);
                Assert.Single(client.Notifications);

                client.Server.SignOut(client.EndpointAddress);
                // A second run after the client's sign-out, whose notifications must not reach the
                // client.
                witness.Run("Camera_9");
                Thread.Sleep(300);
                // After the sign-out the count stays at one.
                Assert.Single(client.Notifications);
            }
        }

        /// <summary>
        /// Signs in an endpoint that nothing listens on and lets a suspend call it back; a client
        /// that then listens there for no events must get nothing of the resume, as the failed
        /// callback signed the endpoint out. One callback a client at a time, as Mono's net.tcp can
        /// lose one of several that arrive at once; each server's test takes a port of its own, and
        /// the client signs in over the witness's channel, as a Mono server can leave a connection
        /// opened just after its refused callback unanswered.
        /// </summary>
        internal static void AssertUnreachableEndpointIsSignedOut(Client witness, int unreachablePort)
        {
            IIntactVisionServer server = witness.Server;
            server.SignIn(new SignInParameters
            {
                EndpointAddress = Client.CallbackAddress(unreachablePort),
                RegisterForEvents = Client.AllEvents
            });
            int groupId = server.CreateGroup();
            server.AddImageProcessorToGroup(server.CreateImageProcessorForCamera("Camera_2", -1), groupId);
            server.StartImageProcessing(groupId);
            server.SuspendImageProcessing(groupId);
            Assert.Contains("Suspended " + groupId, witness.WaitUntil(n => n.Contains("Suspended " + groupId)));
            // Leaves time for the failed callback to the unreachable port to finish before
            // anything starts listening there.
            Thread.Sleep(500);
            // Events 0 subscribes to nothing, so the Empty check below holds only if no callback
            // reaches the endpoint at all.
            using (var revived = new Client(unreachablePort, 0, server))
            {
                server.ResumeImageProcessing(groupId);
                Assert.Contains("Resumed " + groupId, witness.WaitUntil(n => n.Contains("Resumed " + groupId)));
                Thread.Sleep(300);
                Assert.Empty(revived.Notifications);
            }
        }

        [Fact]
        public void UnreachableEndpointIsSignedOutByItsFailedCallback()
        {
            using (new ConServer())
            using (var witness = new Client(CallbackPort))
            {
                AssertUnreachableEndpointIsSignedOut(witness, CallbackPort + 2);
            }
        }

        [Fact]
        public void ClosedImageProcessorAndGroupCannotBeUsed()
        {
            using (new ConServer())
            {
                IIntactVisionServer server = ConServer.Connect();
                int groupId = server.CreateGroup();
                int imageProcessorId = server.CreateImageProcessorForCamera("Camera_10", -1);
                // The closed id can no longer be added to a group.
                server.CloseImageProcessor(imageProcessorId);
                Assert.ThrowsAny<FaultException>(() => server.AddImageProcessorToGroup(imageProcessorId, groupId));
                // Closing the group makes its id unknown, so starting it must fail.
                server.CloseGroup(groupId);
                Assert.ThrowsAny<FaultException>(() => server.StartImageProcessing(groupId));
            }
        }
    }
}
