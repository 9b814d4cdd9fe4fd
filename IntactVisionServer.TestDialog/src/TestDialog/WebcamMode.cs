/*
 * Shows live frames from ten cameras without image processing. StartAcquisition switches the
 * server to webcam mode for Camera_1 to Camera_10 and starts a background loop. The loop polls
 * each camera's buffer every 50 ms and reports only frames newer than the last one seen. A
 * Progress object created on the calling thread decodes those frames and displays them there.
 * StopAcquisition cancels the loop, waits for it to end, and then leaves webcam mode.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NeoIntactTwinCatMini;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Linq;
using IntactVisionServer.Common;
using IntactVisionServerInterop;
using System.IO;

namespace IntactVisionServer.TestDialog
{
    class WebcamMode : IMode
    {
        private IMainWindow MainWindow { get; set; }

        private TaskScheduler mainTaskScheduler;

        public WebcamMode(IMainWindow mainWindow)
        {
            MainWindow = mainWindow;
        }

        public void Initialize()
        {
            // Used only to show polling errors on the UI thread; frames reach the window through
            // Progress instead.
            mainTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
        }

        public void Uninitialize()
        {
        }

        public void StartAcquisition()
        {
            int[] cams = new int[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
            // Each camera's last-seen time starts at the start time, so only frames stamped later
            // than that are shown.
            DateTime[] timestamps = new DateTime[] {
                DateTime.Now, DateTime.Now, DateTime.Now, DateTime.Now,
                DateTime.Now, DateTime.Now, DateTime.Now, DateTime.Now,
                DateTime.Now, DateTime.Now };
            IntactVisionServerInterop.IntactVisionServer.StartWebcamModeForCameras(
                cams.Select(c => "Camera_" + c).ToArray(),
                0);
            // Progress captures the synchronization context when constructed, so this handler runs
            // on the thread that called StartAcquisition. That thread must be the UI thread for
            // the image updates.
            IProgress<Tuple<int, byte[], DateTime>> progress = new Progress<Tuple<int, byte[], DateTime>>(
                (p) =>
                {
                    // Item1 is the camera number, Item2 the encoded frame and Item3 its timestamp.
                    // OnLoad lets EndInit read the frame before the stream is disposed.
                    using (var stream = new MemoryStream(p.Item2))
                    {
                        var bi = new BitmapImage();
                        bi.BeginInit();
                        bi.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.UriSource = null;
                        bi.StreamSource = stream;
                        bi.EndInit();
                        var image = MainWindow.GetVideoImage(p.Item1);
                        MainWindow.WriteInfoVideo(p.Item1, p.Item3.ToString());
                        image.Source = bi;
                    }
                });
            ctsSystem = new CancellationTokenSource();
            loop = SystemLoop(new TaskParameters()
            {
                CancellationToken = ctsSystem.Token,
                Progress = progress,
                Cams = cams,
                TimeStamps = timestamps
            });
        }

        CancellationTokenSource ctsSystem;
        Task loop;
        /// <summary>
        /// Blocks until the loop's current round ends. The loop only posts to the UI thread and
        /// does not wait on it.
        /// </summary>
        public void StopAcquisition()
        {
            try
            {
                // Both fields are null before the first StartAcquisition, so a stop at that point
                // only leaves webcam mode.
                ctsSystem?.Cancel();
                loop?.Wait();
            }
            catch (AggregateException) { }
            catch (TaskCanceledException) { };
            // Runs even when waiting threw, for example when cancellation came before the task
            // started.
            IntactVisionServerInterop.IntactVisionServer.StopWebcamMode();
        }

        /// <summary>
        /// Passed to the task as its state object. TimeStamps holds one entry per element of Cams,
        /// and the loop updates it in place.
        /// </summary>
        internal class TaskParameters
        {
            public int[] Cams { get; set; }
            public DateTime[] TimeStamps { get; set; }
            public IProgress<Tuple<int, byte[], DateTime>> Progress { get; set; }
            public CancellationToken CancellationToken { get; set; }
        }
        private Task SystemLoop(TaskParameters parameters)
        {
            return Task.Factory.StartNew((_parameters) =>
            {
                try
                {
                    int count = 0;
                    TaskParameters taskParameters = _parameters as TaskParameters;
                    // Cancelling makes the Delay wait throw, which ends the loop through the catch
                    // below.
                    while (!taskParameters.CancellationToken.IsCancellationRequested)
                    {
                        //check each 50 milliseconds
                        Task.Delay(TimeSpan.FromMilliseconds(50), taskParameters.CancellationToken).Wait();
                        count++;

                        //check every camera
                        for (int i = 0; i < taskParameters.Cams.Length; i++)
                        {
                            byte[] image;
                            DateTime recTimeStamp;
                            IntactVisionServerInterop.IntactVisionServer.GetWebcamBuffer("Camera_" + taskParameters.Cams[i],
                                taskParameters.TimeStamps[i],
                                out image,
                                out recTimeStamp);
                            // Example: with t0 stored and t0 plus 40 ms received, the frame is
                            // reported and becomes the new mark. The same frame on the next poll
                            // is not newer and is skipped.
                            if (recTimeStamp > taskParameters.TimeStamps[i])
                            {
                                taskParameters.TimeStamps[i] = recTimeStamp;
                                // Report posts to the UI thread and returns without waiting for
                                // the frame to be displayed.
                                taskParameters.Progress.Report(new Tuple<int, byte[], DateTime>(taskParameters.Cams[i], image, recTimeStamp));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Cancelling ends the loop here too; any other error is shown, as polling stops.
                    if (!parameters.CancellationToken.IsCancellationRequested)
                    {
                        Task.Factory.StartNew(() => MainWindow.ShowText("Webcam polling stopped: " + e.Message),
                            CancellationToken.None, TaskCreationOptions.None, mainTaskScheduler);
                    }
                }
            },
            parameters,
            parameters.CancellationToken);
        }

        public void SuspendAcquisition()
        {
            MainWindow.ShowText("Mode supports no suspending");
        }

        public void ResumeAcquisition()
        {
            MainWindow.ShowText("Mode supports no resuming");
        }

        public void OnNotifyCameraFree(string cameraName)
        {
        }

        public void OnNotifyNewResult(int resultId, int imageProcessorId)
        {
        }

        public void OnNotifyImageProcessingSuspended(int groupId)
        {
        }

        public void OnNotifyImageProcessingResumed(int groupId)
        {
        }
    }
}
