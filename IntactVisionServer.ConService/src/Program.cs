/*
 * Hosts the vision server as a console process. The constructor wires IntactVisionServer's static
 * notification handlers into the interop layer. Start then initializes the engine with the
 * executable's path and opens a WCF host for the service contract on the configured TCP binding
 * and address. Main runs the constructor and Start, blocks until a key is pressed, then calls
 * Stop, which closes the host before releasing the engine. Errors go to the console and to a
 * TraceSource named IntactVisionConService.
 */
using IntactVisionServer.Common;
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using IntactVisionServerInterop;

namespace IntactVisionServer.ConService
{
    public class IntactVisionConService
    {
        #region Constants and Ctor

        private const string TRACENAME = "IntactVisionConService";
        #endregion

        #region Properties

        private ServiceHost ServiceHost { get; set; }
        private TraceSource Trace { get; set; }


        #endregion

        #region Ctors

        public IntactVisionConService()
        {
            ServiceHost = null;
            Console.WriteLine("... initializing trace");
            Trace = new TraceSource(TRACENAME);
            Console.WriteLine("... registering callback handlers");
            // The delegates are created once and stored in static fields, which keep them
            // referenced for the life of the process after they are handed to the interop layer.
            NotifyCameraFreeDelegate = new NotifyCameraFreeDelegate(IntactVisionServer.OnNotifyCameraFree);
            NotifyNewResultDelegate = new NotifyNewResultDelegate(IntactVisionServer.OnNotifyNewResult);
            NotifyImageProcessingSuspendedDelegate = new NotifyImageProcessingSuspendedDelegate(IntactVisionServer.OnNotifyImageProcessingSuspended);
            NotifyImageProcessingResumedDelegate = new NotifyImageProcessingResumedDelegate(IntactVisionServer.OnNotifyImageProcessingResumed);

            // Registration happens here in the constructor, before Start calls Initialize.
            IntactVisionServerInterop.IntactVisionServer.RegisterCallbackHandlers(NotifyCameraFreeDelegate, 
                NotifyNewResultDelegate, NotifyImageProcessingSuspendedDelegate, NotifyImageProcessingResumedDelegate);
        }



        #endregion

        #region Methods

        /// <summary>
        /// Starts service.
        /// </summary>
        private void Start()
        {
            try
            {
                Trace.TraceEvent(TraceEventType.Information, 0, "OnStart");

                Console.WriteLine("Initializing Vision server, please wait!");
                // The full path of this executable is passed to the engine. The service endpoint
                // is opened only after Initialize returns, so no client call reaches an engine
                // that has not been initialized.
                IntactVisionServerInterop.IntactVisionServer.Initialize(Process.GetCurrentProcess().MainModule.FileName);
                Console.WriteLine("... initialized.");

                // Only a second call to Start finds an existing host, which is closed before being
                // replaced.
                if (ServiceHost != null)
                {
                    Trace.TraceEvent(TraceEventType.Information, 0, "Closing");
                    ServiceHost.Close();
                }

                // Passing the type rather than an instance lets WCF create the single instance
                // that InstanceContextMode.Single calls for.
                ServiceHost = new ServiceHost(typeof(IntactVisionServer)); //console host
                NetTcpBinding tcpBinding = WcfParameters.ConnectionParameters.CreateBinding();
                ServiceHost.AddServiceEndpoint(typeof(Contracts.IIntactVisionServer), tcpBinding, WcfParameters.ConnectionParameters.CreateEndpointAddress().ToString());
                // Open the ServiceHost to create listeners and start listening for messages.
                ServiceHost.Open();
                Trace.TraceEvent(TraceEventType.Information, 0, "OnStart: opened");
            }
            catch (Exception oException)
            {
                Trace.TraceEvent(TraceEventType.Error, 0, oException.ToString());
                // Rethrown after tracing, so Main reports the error and skips both the key wait
                // and Stop.
                throw;
            }
        }

        /// <summary>
        /// Stops service.
        /// </summary>
        private void Stop()
        {
            Trace.TraceEvent(TraceEventType.Information, 0, "OnStop");
            if (ServiceHost != null)
            {
                // WCF's Close throws on a faulted host, so a faulted host is aborted instead. In
                // both cases the reference is cleared, so a later Stop skips this block.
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

            try
            {
                // Release errors are traced and not rethrown, so a failure here never reaches
                // Main.
                IntactVisionServerInterop.IntactVisionServer.Release();
            }
            catch (Exception oException)
            {
                Trace.TraceEvent(TraceEventType.Error, 0, oException.ToString());
            }
        }

        #endregion
        #region Private members

        private static NotifyCameraFreeDelegate NotifyCameraFreeDelegate;
        private static NotifyNewResultDelegate NotifyNewResultDelegate;
        private static NotifyImageProcessingSuspendedDelegate NotifyImageProcessingSuspendedDelegate;
        private static NotifyImageProcessingResumedDelegate NotifyImageProcessingResumedDelegate;


        /// <summary>
        /// Main entry.
        /// </summary>
        static void Main(string[] args)
        {
            // Hooked first so that exceptions escaping any later step are passed to the handler
            // below.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            try
            {
                Console.WriteLine("IntactVisionServer.ConService");
                Console.WriteLine("========================================================");
                IntactVisionConService oService = new IntactVisionConService();
                oService.Start();
                Console.WriteLine("Press key to stop");
                Console.ReadKey();
                oService.Stop();
            }
            catch (Exception oException)
            {
                Console.WriteLine(oException.Message);
                // A new TraceSource is created because the failing step may have been the
                // constructor, which leaves no service instance; using the same name sends the
                // entry to the same configured listeners.
                TraceSource oTrace = new TraceSource(TRACENAME);
                oTrace.TraceEvent(TraceEventType.Error, 0, oException.ToString());
            }
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Console.WriteLine(e.ToString());
        }

        #endregion
    }
}
