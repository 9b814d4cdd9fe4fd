using System;

namespace IntactVisionServer.Common
{
    /// <summary>
    /// Events a signed-in client is called back on; combine them to register for several.
    /// </summary>
    [Flags]
    public enum RegisterableEvents
    {
        RegisterableEventsNotifyCameraFree = 1,
        RegisterableEventsNotifyNewResult = 2,
        RegisterableEventsNotifyImageProcessingSuspendedOrResumes = 4
    }
}
