/*
 * Hosts the vision server as a Windows service. The constructor connects the interop layer's event
 * callbacks to the static OnNotify methods of IntactVisionServer before any client can connect.
 * OnStart initializes the interop layer and only then opens the WCF host, so no call arrives
 * before initialization. OnStop closes the host first and releases the interop layer last. Main
 * hands an instance to the service control manager and traces any exception that escapes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using IntactVisionServer.WcfParameters;

namespace IntactVisionServer.WinService
{
    public class IntactVisionWinService : ServiceBase
    {
        public const string INTACTVISIONSERVICENAME = "IntactVisionService";
        private const string TraceName = "IntactVisionWinService";
        /// <summary>
        /// Static fields keep the delegate objects reachable for the life of the process, whatever
        /// the interop layer itself retains.
        /// </summary>
        private static IntactVisionServerInterop.NotifyCameraFreeDelegate NotifyCameraFreeDelegate;
        private static IntactVisionServerInterop.NotifyNewResultDelegate NotifyNewResultDelegate;
        private static IntactVisionServerInterop.NotifyImageProcessingSuspendedDelegate NotifyImageProcessingSuspendedDelegate;
        private static IntactVisionServerInterop.NotifyImageProcessingResumedDelegate NotifyImageProcessingResumedDelegate;

        public IntactVisionWinService()
        {
            ServiceName = INTACTVISIONSERVICENAME;
            ServiceHost = null;
            Trace = new TraceSource(TraceName);
            NotifyCameraFreeDelegate = new IntactVisionServerInterop.NotifyCameraFreeDelegate(IntactVisionServer.OnNotifyCameraFree);
            NotifyNewResultDelegate = new IntactVisionServerInterop.NotifyNewResultDelegate(IntactVisionServer.OnNotifyNewResult);
            NotifyImageProcessingSuspendedDelegate = new IntactVisionServerInterop.NotifyImageProcessingSuspendedDelegate(IntactVisionServer.OnNotifyImageProcessingSuspended);
            NotifyImageProcessingResumedDelegate = new IntactVisionServerInterop.NotifyImageProcessingResumedDelegate(IntactVisionServer.OnNotifyImageProcessingResumed);
            IntactVisionServerInterop.IntactVisionServer.RegisterCallbackHandlers(NotifyCameraFreeDelegate, NotifyNewResultDelegate, NotifyImageProcessingSuspendedDelegate, NotifyImageProcessingResumedDelegate);
        }

        private ServiceHost ServiceHost { get; set; }

        private TraceSource Trace { get; set; }

        protected override void OnStart(string[] args)
        {
            try
            {
                Trace.TraceEvent(TraceEventType.Information, 0, "OnStart");
                Trace.Flush();

                // The full path of the running executable is what gets passed to the interop
                // layer's Initialize.
                var curProcess = Process.GetCurrentProcess();
                var curProcessFilePath = curProcess.MainModule.FileName;

                // A Windows service starts with the System32 folder as its working directory.
                // Switching to the folder of the entry assembly makes relative paths resolve next
                // to the executable.
                var curDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                Trace.TraceEvent(TraceEventType.Information, 0, string.Format("SetCurrentDirectory{0}", curDir));
                Trace.Flush();
                if (Directory.GetCurrentDirectory() != curDir)
                {
                    Directory.SetCurrentDirectory(curDir);
                }

                Trace.TraceEvent(TraceEventType.Information, 0, string.Format("IP.Initialize({0});", curProcessFilePath));
                Trace.Flush();
                IntactVisionServerInterop.IntactVisionServer.Initialize(curProcessFilePath);

                // Covers a start after an earlier host was left open: the old host is closed
                // before a new one replaces it.
                if (ServiceHost != null)
                {
                    Trace.TraceEvent(TraceEventType.Information, 0, "Closing");
                    Trace.Flush();

                    ServiceHost.Close();
                }

                ServiceHost = new ServiceHost(typeof(IntactVisionServer));
                var serviceBinding = ConnectionParameters.CreateBinding();
                // The endpoint address and binding come from ConnectionParameters. Callbacks are
                // built from the same binding factory, so both directions share one binding
                // configuration.
                ServiceHost.AddServiceEndpoint(typeof(Contracts.IIntactVisionServer), serviceBinding, ConnectionParameters.CreateEndpointAddress().ToString());
                ServiceHost.Open();

                Trace.TraceEvent(TraceEventType.Information, 0, "OnStart: opened");
                Trace.Flush();
            }
            catch (Exception e)
            {
                Trace.TraceEvent(TraceEventType.Error, 0, e.ToString());
                Trace.Flush();
                // Rethrowing after tracing lets the service control manager see that the start
                // failed.
                throw;
            }
        }

        protected override void OnStop()
        {
            Trace.TraceEvent(TraceEventType.Information, 0, "OnStop");
            Trace.Flush();

            if (ServiceHost != null)
            {
                // Close throws on a faulted host, so a faulted host is aborted instead.
                if (ServiceHost.State == CommunicationState.Faulted)
                {
                    ServiceHost.Abort();
                }
                else
                {
                    ServiceHost.Close();
                }
                ServiceHost = null;
            }

            // A failing release is only traced, so OnStop still completes and the service can
            // stop.
            try
            {
                // Release Interop Layer
                IntactVisionServerInterop.IntactVisionServer.Release();
            }
            catch (Exception e)
            {
                Trace.TraceEvent(TraceEventType.Error, 0, e.ToString());
                Trace.Flush();
            }
        }

        static void Main(string[] args)
        {
            try
            {
                // Run blocks until the service stops. Exceptions from the constructor, including
                // callback registration, also land in the catch below.
                Run(new IntactVisionWinService());
            }
            catch (Exception e)
            {
                // A new TraceSource is created here because the service instance, and so its
                // Trace, may never have been constructed.
                var trace = new TraceSource(TraceName);
                trace.TraceEvent(TraceEventType.Error, 0, e.ToString());
            }
        }
    }
}
