/*
 * Runs a two-stage load cycle for each controller position using ten symmetric-load processors.
 * When the position is reached, it waits, starts processing and raises pressure to 25.0. The first
 * pressure-reached event suspends processing. The suspended notification then resumes it, and the
 * resumed notification sets pressure to 0.0. The second pressure-reached event stops processing.
 * PressureReachedCount selects the stage, and ControlledByPLC limits the notification reactions to
 * controller-driven cycles. Once all ten processors report, results are fetched and shown as in
 * the image-processing mode. The next position is requested after ten cameras are reported free.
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
	class SymmetricLoadMode : IMode
	{
		private IMainWindow MainWindow { get; set; }
		private Site Site { get; set; }

		private int groupId;
        /// <summary>
        /// Maps processor id to camera number, 1 to 10. Entries are removed as results arrive, and
        /// an empty map means the group is done.
        /// </summary>
        private Dictionary<int, int> imageProcessors;
        private TaskScheduler mainTaskScheduler;
		private bool ActionTriggerReady { get; set; }
        /// <summary>
        /// 0 before the first pressure-reached event of a cycle and 1 after it; the second event
        /// sets it back to 0.
        /// </summary>
        private int PressureReachedCount { get; set; }
        /// <summary>
        /// True from position reached until the second pressure-reached event. Only while it is
        /// true do the suspended and resumed notifications act.
        /// </summary>
        private bool ControlledByPLC { get; set; }
        private TimeSpan delayBeforeAcquisition;
        /// <summary>
        /// Names of cameras reported free in the current cycle, held in a new list created by each
        /// StartAcquisition.
        /// </summary>
        private List<string> freeCameras;

        public SymmetricLoadMode(IMainWindow mainWindow, Site intact)
        {
            ControlledByPLC = false;
            MainWindow = mainWindow;
            Site = intact;
        }

        public void Initialize()
        {
            // The setting is in milliseconds: "500" waits half a second. A missing or unparsable
            // value throws here.
            delayBeforeAcquisition = TimeSpan.FromMilliseconds(
                double.Parse(ConfigurationManager.AppSettings["DelayBeforeAcquisition"]));
            // Must run on the UI thread, because FromCurrentSynchronizationContext throws when
            // there is no synchronization context.
            mainTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            groupId = -1;
            imageProcessors = new Dictionary<int, int>();

            // bind events
            if (Site != null)
            {
                // Assigning replaces earlier handlers, so only the mode initialized last receives
                // these callbacks.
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
            // groupId is -1 only after all processors have reported. Repeated calls within a cycle
            // are therefore ignored, and the map starts empty.
            if (groupId < 0)
            {
                resultIds.Clear();
                // OnNotifyCameraFree adds to this list, so it needs a StartAcquisition to have run
                // first.
                freeCameras = new List<string>();
                groupId =
                    IntactVisionServerInterop.IntactVisionServer.CreateGroup();

                for (int cam = 1; cam <= 10; cam++)
                {
                    int procId = IntactVisionServerInterop.IntactVisionServer
                        .CreateSymmetricLoadProcessorForCamera(
                            "Camera_" + cam.ToString(), 
                            -1);
                    IntactVisionServerInterop.IntactVisionServer
                        .AddImageProcessorToGroup(
                            procId, 
                            groupId);
                    // For example, processor 42 for Camera_3 gives the entry 42 to 3.
                    imageProcessors.Add(procId, cam);
                }

                IntactVisionServerInterop.IntactVisionServer
                    .StartImageProcessing(groupId);

				MainWindow.ShowText("Image processors started");
            }
        }

        public void StopAcquisition()
        {
            // Nothing is sent while no group is open. The group itself stays open until all
            // results are in.
            if (groupId >= 0)
            {
                MainWindow.ShowText("  Calling StopImageProcessing");
                IntactVisionServerInterop.IntactVisionServer.StopImageProcessing(groupId);
            }
        }

        public void SuspendAcquisition()
        {
            // Only an open group is suspended or resumed; when groupId is -1, the call is skipped
            // without a message.
            if (groupId >= 0)
            {
                MainWindow.ShowText("  Calling SuspendImageProcessing");
                IntactVisionServerInterop.IntactVisionServer.SuspendImageProcessing(groupId);
            }
        }

        public void ResumeAcquisition()
        {
            if (groupId >= 0)
            {
                MainWindow.ShowText("  Calling ResumeImageProcessing");
                IntactVisionServerInterop.IntactVisionServer.ResumeImageProcessing(groupId);
            }
        }

        private void Intact_ActionTriggerChanged(object sender, EventArgs e)
        {
            ActionTriggerReady = true;
        }

        private void Intact_CyclePositionReached(object sender, EventArgs e)
        {
            // Runs on the captured scheduler; the delay below is awaited, so that thread stays free
            // meanwhile.
            Task.Factory.StartNew(async () => 
            {
                // Setting the flag and zeroing the count first makes the following pressure events
                // and notifications treat this as a controller-driven cycle at stage one.
                MainWindow.ShowText(">CyclePositionReached-Handler");
                ControlledByPLC = true;
                PressureReachedCount = 0;
                
                MainWindow.ShowText("  ResetCyclePositionReachedTrigger");
                Site.INTACT1.ResetCyclePositionReachedTrigger();
                MainWindow.ShowText("  Connect"); 
                MainWindow.ShowText("  Delay");
                // compensate valve response time
                await Task.Delay(delayBeforeAcquisition);
                
                MainWindow.ShowText("  StartAcquisition");
                // Runs after the awaited delay, back on the UI thread, because the await resumes
                // on the captured context.
                StartAcquisition();
                MainWindow.ShowText("  StartPressure");
                Site.INTACT1.StartPressure(25.0);
                MainWindow.ShowText("CyclePositionReached-Handler<");
            },
            CancellationToken.None, TaskCreationOptions.None, mainTaskScheduler);
        }

        private void Intact_CyclePressureReached(object sender, EventArgs e)
        {
            // The stage is chosen from the count at the moment the callback fires; the count
            // changes later, inside the task on the UI thread. Example: count 0 takes the first
            // branch and becomes 1; the next event takes the second branch and resets the count to
            // 0.
            if (PressureReachedCount == 0)
            {
                // First stage: reset the trigger and suspend processing. Pressure is released
                // later, from the resumed notification.
                Task.Factory.StartNew(() => 
                {
                    MainWindow.ShowText("> 1. CyclePressureReached");
                    PressureReachedCount += 1;

                    MainWindow.ShowText("  ResetCyclePressureReachedTrigger");
                    Site.INTACT1.ResetCyclePressureReachedTrigger();
                    MainWindow.ShowText("  SuspendAcquisition");
                    SuspendAcquisition();
                    MainWindow.ShowText("1. CyclePressureReached<");
                },
                CancellationToken.None, TaskCreationOptions.None, mainTaskScheduler);
            }
            else
            {
                // Second stage: the controller flag is cleared before stopping, so later suspend
                // or resume notifications no longer act; then processing stops.
                Task.Factory.StartNew(() => 
                {
                    MainWindow.ShowText("> 2. CyclePressureReached");
                    ControlledByPLC = false;
                    PressureReachedCount = 0;

                    MainWindow.ShowText("  ResetCyclePressureReachedTrigger");
                    Site.INTACT1.ResetCyclePressureReachedTrigger();
                    MainWindow.ShowText("  StopAcquisition");
                    StopAcquisition();
                    MainWindow.ShowText("2. CyclePressureReached<");
                },
                CancellationToken.None, TaskCreationOptions.None, mainTaskScheduler);
            }
        }

        /// <summary>
        /// Pairs of result id and camera number for the current cycle, cleared by StartAcquisition.
        /// </summary>
        private List<Tuple<int, int>> resultIds = new List<Tuple<int, int>>();
        /// <summary>
        /// Fetched results for the last finished cycle, cleared when the next cycle completes.
        /// </summary>
        private Dictionary<Tuple<int, int>, IntactVisionResult> results = new Dictionary<Tuple<int, int>, IntactVisionResult>();
        /// <summary>
        /// The processor id must belong to the open group and not have reported yet, or the indexer
        /// throws. When the tenth result arrives, the group is closed and groupId set to -1; after
        /// that, suspend, resume and stop calls skip the group, and notifications for it are
        /// ignored.
        /// </summary>
        public void OnNotifyNewResult(int resultId, int imageProcessorId)
        {
            MainWindow.ShowText("Res-ID " + resultId + " Proc-ID " + imageProcessorId);
            resultIds.Add(Tuple.Create(resultId, imageProcessors[imageProcessorId]));
            imageProcessors.Remove(imageProcessorId);

            if (imageProcessors.Count == 0)
            {
                IntactVisionServerInterop.IntactVisionServer.CloseGroup(groupId);
                groupId = -1;
                // The task gets its own copy, as the next cycle clears and fills resultIds.
                var ids = resultIds.ToArray();
                results.Clear();

                // The blocking GetResult calls run on TaskScheduler.Current here, not on
                // mainTaskScheduler.
                Task.Factory.StartNew(() =>
                {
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

                            // A repeated pair throws here and is shown like a failed fetch; the
                            // remaining ids are still gathered.
                            results.Add(id, res);
                        }
                        catch (Exception ex) 
                        {
                            Task.Factory.StartNew(() => MainWindow.ShowText("GetResult " + id.Item1 + " failed: " + ex.Message),
                                CancellationToken.None, TaskCreationOptions.None, mainTaskScheduler);
                        }
                    }
                }).ContinueWith((x) =>
                {
                    // Runs after the fetch whether or not it faulted, on the context current when
                    // the last result arrived, and shows only the results that were fetched.
                    foreach (var id in results.Keys)
                    {
                        try
                        {
                            var res = results[id];
                            BitmapImage resultImage = null;
                            // A null array makes the MemoryStream constructor throw; the catch
                            // reports it, and the other cameras are still shown.
                            using (var stream = new MemoryStream(res.ResultImage))
                            {
                                resultImage = new BitmapImage();
                                resultImage.BeginInit();
                                resultImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                                // OnLoad makes EndInit read the whole stream, so disposing the
                                // stream afterwards leaves the image usable.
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

        public void OnNotifyImageProcessingSuspended(int groupId)
        {
            // The parameter hides the field. Notifications for any other group, or arriving after
            // groupId was reset to -1, are ignored.
            if (groupId == this.groupId)
            {
                MainWindow.ShowText("OnNotifySuspended");
                // Only a controller-driven cycle resumes right after being suspended, which
                // follows the first pressure-reached event.
                if (ControlledByPLC)
                {
                    MainWindow.ShowText("OnNotifySuspended ResumeAcquisition");
                    ResumeAcquisition();
                }
            }
        }

        public void OnNotifyImageProcessingResumed(int groupId)
        {
            if (groupId == this.groupId)
            {
                MainWindow.ShowText("OnNotifyResumed");
                if (ControlledByPLC)
                {
                    MainWindow.ShowText("OnNotifyResumed StartPressure 0");
                    // Pressure is set to 0.0 only when a site exists; without one, the
                    // notification is only shown.
                    if (Site != null)
                        Site.INTACT1.StartPressure(0.0);
                }
            }
        }
        public void OnNotifyCameraFree(string cameraName)
        {
            MainWindow.ShowText(cameraName + " is free");
            // Counts notifications, not distinct names, so a camera reported twice counts twice.
            freeCameras.Add(cameraName);
            // Only the tenth notification requests the next position; further ones in the same
            // cycle do not repeat the request.
            if (freeCameras.Count == 10)
            {
                MainWindow.ShowText("Send next position");
                if (Site != null)
                    Site.INTACT1.NextPosition();
            }
        }
    }
}
