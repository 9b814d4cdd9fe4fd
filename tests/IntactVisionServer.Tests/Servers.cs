using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using IntactVisionServer.ConService;
using IntactVisionServer.Contracts;
using IntactVisionServer.WcfParameters;
using Xunit;

// One port and the interop's static state are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IntactVisionServer.Tests
{
    /// <summary>
    /// The console server, started and stopped by its own Start and Stop.
    /// </summary>
    internal sealed class ConServer : IDisposable
    {
        private readonly IntactVisionConService service = new IntactVisionConService();

        public ConServer()
        {
            Invoke("Start");
        }

        public void Dispose()
        {
            Invoke("Stop");
        }

        private void Invoke(string method)
        {
            typeof(IntactVisionConService).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);
        }

        public static IIntactVisionServer Connect()
        {
            return ChannelFactory<IIntactVisionServer>.CreateChannel(ConnectionParameters.CreateBinding(), ConnectionParameters.CreateEndpointAddress());
        }
    }

    /// <summary>
    /// The Windows service run by mono-service as the README runs it, stopped by killing the process in its lock file.
    /// </summary>
    internal sealed class WinServiceProcess : IDisposable
    {
        private readonly string lockFile = Path.Combine(Path.GetTempPath(), "IntactVisionService-" + Guid.NewGuid() + ".lock");

        public WinServiceProcess()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            Run("mono-service", "-l:" + lockFile + " -d:" + directory + " " + Path.Combine(directory, "IntactVisionServer.WinService.exe"));
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    ConServer.Connect().IsCameraFree("Camera_1");
                    return;
                }
                catch (Exception) when (attempt < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            var process = Process.GetProcessById(int.Parse(File.ReadAllText(lockFile).Trim()));
            Run("kill", process.Id.ToString());
            process.WaitForExit(20000);
        }

        private static void Run(string command, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }
    }
}
