/*
 * Runs one inspection cycle for each controller position. When the position is reached, it waits
 * the configured delay, puts ten image processors for Camera_1 to Camera_10 into one group, starts
 * processing and then raises pressure to 50.0. When the pressure is reached, it stops processing
 * and asks for the next position. Each result notification removes its processor from
 * imageProcessors. The last one closes the group and resets groupId to -1 so the next cycle can
 * start, then fetches all results and shows their images on the UI thread. Initialize must run
 * first, on the UI thread, because it captures the scheduler that all window work goes through.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Configuration;
using NeoIntactTwinCatMini;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using IntactVisionServer.Common;
using IntactVisionServerInterop;
using System.IO;

namespace IntactVisionServer.TestDialog
{
    class ImageProcessingMode : IMode
    {
        private IMainWindow MainWindow { get; set; }
        private Site Site { get; set; }

        private int groupId;
        /// <summary>
        /// Maps each processor id returned by the server to its camera number, 1 to 10. Entries are
        /// removed as results arrive, so an empty map means the group is finished.
        /// </summary>
        private Dictionary<int, int> imageProcessors;
        private TaskScheduler mainTaskScheduler;
        private bool ActionTriggerReady { get; set; }
        private TimeSpan delayBeforeAcquisition;

        public ImageProcessingMode(IMainWindow mainWindow, Site site)
        {
            MainWindow = mainWindow;
            Site = site;
        }

        public void Initialize()
        {
            // The setting is in milliseconds: "500" gives half a second. A missing key, or text
            // that double.Parse rejects, throws here before any field below is set.
            delayBeforeAcquisition = TimeSpan.FromMilliseconds(
                double.Parse(ConfigurationManager.AppSettings["DelayBeforeAcquisition"]));
            // Throws if the current thread has no synchronization context. The handlers below use
            // this scheduler to run their work on the UI thread.
            mainTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            // -1 means no group is open, which lets StartAcquisition create one.
            groupId = -1;
            imageProcessors = new Dictionary<int, int>();

            // bind events
            if (Site != null)
            {
                // Assigning replaces any handler set earlier, so these callbacks reach only the
                // mode that was initialized last.
                Site.INTACT1.CyclePositionReached = Intact_CyclePositionReached;
                Site.INTACT1.CyclePressureReached = Intact_CyclePressureReached;
                Site.INTACT1.OperationDone = Intact_ActionTriggerChanged;
            }
        }

        public void Uninitialize()
        {
        }

        public void StartAcquisition()
        {
            // groupId returns to -1 only after every processor has reported. A second call during
            // a cycle therefore does nothing, and the map is empty whenever this block runs.
            if (groupId < 0)
            {
                resultIds.Clear();
                groupId =
                    IntactVisionServerInterop.IntactVisionServer.CreateGroup();
                for (int cam = 1; cam <= 10; cam++)
                {
                    int procId = IntactVisionServerInterop.IntactVisionServer
                        .CreateImageProcessorForCamera(
                            "Camera_" + cam.ToString(), 
                            -1);
                    IntactVisionServerInterop.IntactVisionServer
                        .AddImageProcessorToGroup(
                            procId, 
                            groupId);
                    // For example, if the server returns 42 for Camera_3, the entry 42 to 3 later
                    // turns that processor's result into camera slot 3.
                    imageProcessors.Add(procId, cam);
                }

                // Processing starts only once all ten processors are in the group.
                IntactVisionServerInterop.IntactVisionServer
                    .StartImageProcessing(groupId);

                MainWindow.ShowText("Image processors started");
            }
        }

        public void StopAcquisition()
        {
            // The group stays open after stopping; OnNotifyNewResult closes it once all ten
            // results are in.
            if (groupId >= 0)
            {
                IntactVisionServerInterop.IntactVisionServer.StopImageProcessing(groupId);
            }

            MainWindow.ShowText("Image processors stopped");
        }

        private void Intact_ActionTriggerChanged(object sender, EventArgs e)
        {
            ActionTriggerReady = true;
        }

        private void Intact_CyclePressureReached(object sender, EventArgs e)
        {
            // Runs on the UI thread through mainTaskScheduler, in this order: reset the trigger,
            // stop processing, then request the next position.
            Task.Factory.StartNew(() => 
            {
                Site.INTACT1.ResetCyclePressureReachedTrigger();
                StopAcquisition();
                Site.INTACT1.NextPosition();
            },
            CancellationToken.None, TaskCreationOptions.None, mainTaskScheduler);
        }

        private void Intact_CyclePositionReached(object sender, EventArgs e)
        {
            // The async lambda starts on the UI scheduler, and the await resumes on the captured
            // UI context. StartAcquisition and then StartPressure therefore run there, after the
            // delay.
            Task.Factory.StartNew(async () => 
            {
                Site.INTACT1.ResetCyclePositionReachedTrigger();
                // compensate valve response time
                await Task.Delay(delayBeforeAcquisition);
                StartAcquisition();
                Site.INTACT1.StartPressure(50.0);
            },
            CancellationToken.None, TaskCreationOptions.None, mainTaskScheduler);
        }

        /// <summary>
        /// Pairs of result id and camera number collected during the current cycle;
        /// StartAcquisition clears it.
        /// </summary>
        private List<Tuple<int, int>> resultIds = new List<Tuple<int, int>>();
        /// <summary>
        /// Results fetched for the last finished cycle, keyed by those pairs. It is cleared when
        /// the next cycle's last result arrives.
        /// </summary>
        private Dictionary<Tuple<int, int>, IntactVisionResult> results = new Dictionary<Tuple<int, int>, IntactVisionResult>();
        /// <summary>
        /// imageProcessorId must belong to the open group and not have reported yet, or the indexer
        /// throws. Example: result 7 from processor 42 adds (7, 3) and leaves nine entries. On the
        /// tenth call, the caller's thread needs a synchronization context, because the display
        /// continuation captures it.
        /// </summary>
        public void OnNotifyNewResult(int resultId, int imageProcessorId)
        {
            MainWindow.ShowText("Res-ID " + resultId + " Proc-ID " + imageProcessorId);
            resultIds.Add(Tuple.Create(resultId, imageProcessors[imageProcessorId]));
            imageProcessors.Remove(imageProcessorId);

            if (imageProcessors.Count == 0)
            {
                // The group is closed and groupId reset before fetching starts, so a new position
                // can begin a fresh cycle in the meantime.
                IntactVisionServerInterop.IntactVisionServer.CloseGroup(groupId);
                groupId = -1;
                // The task gets its own copy, as the next cycle clears and fills resultIds.
                var ids = resultIds.ToArray();
                results.Clear();

                // No scheduler is passed here, so the blocking GetResult calls run on
                // TaskScheduler.Current rather than on mainTaskScheduler.
                Task.Factory.StartNew(() =>
                {
                    // A result that cannot be fetched is reported, and the others are still
                    // gathered.
                    foreach (var id in ids)
                    {
                        try
                        {
                            byte[] videoImg;
                            byte[] resultImg;
                            double[] anomalies;
                            DateTime timeStamp;

                            IntactVisionServerInterop.IntactVisionServer.GetResult(id.Item1,
                                out videoImg, out resultImg, out anomalies, out timeStamp);

                            IntactVisionResult res = new IntactVisionResult()
                            {
                                VideoImage = videoImg,
                                ResultImage = resultImg,
                                Anomalies = anomalies,
                                TimeStamp = timeStamp
                            };

                            // A repeated pair throws here and is reported like a failed fetch.
                            results.Add(id, res);
                        }
                        catch (Exception ex) 
                        {
                            // The report goes through mainTaskScheduler because ShowText touches
                            // the window, and this loop may run off the UI thread.
                            Task.Factory.StartNew(() => MainWindow.ShowText("GetResult " + id.Item1 + " failed: " + ex.Message),
                                CancellationToken.None, TaskCreationOptions.None, mainTaskScheduler);
                        }
                    }
                }).ContinueWith((x) =>
                {
                    // With TaskContinuationOptions.None, this runs whether or not the fetch
                    // faulted. It runs on the context captured when the last result arrived and
                    // shows only the pairs that were actually fetched.
                    foreach (var id in results.Keys)
                    {
                        try
                        {
                            var res = results[id];
                            BitmapImage resultImage = null;
                            // A null image array makes the MemoryStream constructor throw; the
                            // catch below reports it, and the remaining cameras are still shown.
                            using (var stream = new MemoryStream(res.ResultImage))
                            {
                                resultImage = new BitmapImage();
                                resultImage.BeginInit();
                                resultImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                                // OnLoad makes EndInit read the whole stream, so the image stays
                                // usable after the using block disposes the stream.
                                resultImage.CacheOption = BitmapCacheOption.OnLoad;
                                resultImage.UriSource = null;
                                resultImage.StreamSource = stream;
                                resultImage.EndInit();
                            }

                            BitmapImage videoImage = null;
                            using (var stream = new MemoryStream(res.VideoImage))
                            {
                                videoImage = new BitmapImage();
                                videoImage.BeginInit();
                                videoImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                                videoImage.CacheOption = BitmapCacheOption.OnLoad;
                                videoImage.UriSource = null;
                                videoImage.StreamSource = stream;
                                videoImage.EndInit();
                            }

                            if (resultImage != null && videoImage != null)
                            {
                                // Item2, the camera number, picks the window slot.
                                MainWindow.GetResultImage(id.Item2).Source = resultImage;
                                MainWindow.GetVideoImage(id.Item2).Source = videoImage;
                            }
                        }
                        catch (Exception ex) 
                        {
                            MainWindow.ShowText("Result of camera " + id.Item2 + " not shown: " + ex.Message);
                        }
                    }
                }, 
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.FromCurrentSynchronizationContext());
            }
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

        public void OnNotifyImageProcessingSuspended(int groupId)
        {
        }

        public void OnNotifyImageProcessingResumed(int groupId)
        {
        }
    }
}
