/*
 * Starts the Windows service as a separate mono-service process, checks that calls reach it only
 * while that process lives, and checks that a run through it returns a bitmap result.
 */
using System;
using Xunit;

namespace IntactVisionServer.Tests
{
    /// <summary>
    /// The Windows service, run by mono-service as a process of its own.
    /// </summary>
    public class WinServiceTests
    {
        [Fact]
        public void ServiceAnswersWhileItsProcessRuns()
        {
            // The constructor returns once a call succeeds; it retries every 200 ms and throws
            // after the hundredth failed retry.
            using (new WinServiceProcess())
            {
                Assert.True(ConServer.Connect().IsCameraFree("Camera_1"));
            }
            // Dispose killed the process named in the lock file, so a fresh channel must fail.
            Assert.ThrowsAny<Exception>(() => ConServer.Connect().IsCameraFree("Camera_1"));
        }

        [Fact]
        public void ServiceRelaysARunAndItsNotifications()
        {
            using (new WinServiceProcess())
            using (var client = new Client(8732))
            {
                int resultId = client.Run("Camera_1");
                ConServiceTests.AssertBmp(client.Server.GetResult(resultId).VideoImage);
                ConServiceTests.AssertUnreachableEndpointIsSignedOut(client, 8735);
            }
        }
    }
}
