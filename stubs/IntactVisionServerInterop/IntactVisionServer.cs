// STAND-IN for the native vision core (IntactVisionServerInterop), its image processing and its
// cameras, which are not part of this repository and are not rebuilt. It keeps the bookkeeping of
// groups, image processors, runs and results for real, and its cameras are simulated: any name is
// a camera, and a started camera delivers 25 frames a second, frame n a small 8-bit grey BMP
// computed from the camera name and n. Only the members that the three parts call are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IntactVisionServerInterop
{
    public delegate void NotifyCameraFreeDelegate(string cameraName);
    public delegate void NotifyNewResultDelegate(int resultId, int imageProcessorId);
    public delegate void NotifyImageProcessingSuspendedDelegate(int groupId);
    public delegate void NotifyImageProcessingResumedDelegate(int groupId);

    public static class IntactVisionServer
    {
        private const int Width = 32;
        private const int Height = 24;
        private static readonly TimeSpan FramePeriod = TimeSpan.FromMilliseconds(40);
        private static readonly object Sync = new object();

        private static NotifyCameraFreeDelegate notifyCameraFree;
        private static NotifyNewResultDelegate notifyNewResult;
        private static NotifyImageProcessingSuspendedDelegate notifySuspended;
        private static NotifyImageProcessingResumedDelegate notifyResumed;

        private static int lastGroupId;
        private static int lastImageProcessorId;
        private static int lastResultId;
        private static Dictionary<int, List<int>> groups = new Dictionary<int, List<int>>();
        private static Dictionary<int, ImageProcessor> imageProcessors = new Dictionary<int, ImageProcessor>();
        private static Dictionary<int, Result> results = new Dictionary<int, Result>();
        // camera name -> time the camera was started for webcam mode
        private static Dictionary<string, DateTime> webcams = new Dictionary<string, DateTime>();

        private class ImageProcessor
        {
            public string CameraName;
            public bool Symmetric;
            public bool Running;
            public bool Suspended;
            public DateTime CameraStart;
            public int FirstFrame;
            public List<int> Frames;
        }

        private class Result
        {
            public byte[] VideoImage;
            public byte[] ResultImage;
            public double[] Anomalies;
            public DateTime TimeStamp;
        }

        public static void RegisterCallbackHandlers(NotifyCameraFreeDelegate cameraFree, NotifyNewResultDelegate newResult,
            NotifyImageProcessingSuspendedDelegate suspended, NotifyImageProcessingResumedDelegate resumed)
        {
            lock (Sync)
            {
                notifyCameraFree = cameraFree;
                notifyNewResult = newResult;
                notifySuspended = suspended;
                notifyResumed = resumed;
            }
        }

        public static void Initialize(string applicationPath)
        {
            Clear();
        }

        public static void Release()
        {
            Clear();
        }

        public static int CreateGroup()
        {
            lock (Sync)
            {
                groups.Add(++lastGroupId, new List<int>());
                return lastGroupId;
            }
        }

        public static int CreateImageProcessorForCamera(string cameraName, int stateConfigIndex)
        {
            return CreateImageProcessor(cameraName, false);
        }

        public static int CreateSymmetricLoadProcessorForCamera(string cameraName, int stateConfigIndex)
        {
            return CreateImageProcessor(cameraName, true);
        }

        public static void AddImageProcessorToGroup(int imageProcessorId, int groupId)
        {
            lock (Sync)
            {
                Get(imageProcessors, imageProcessorId, "image processor");
                Get(groups, groupId, "group").Add(imageProcessorId);
            }
        }

        public static void StartImageProcessing(int groupId)
        {
            lock (Sync)
            {
                foreach (ImageProcessor processor in GroupProcessors(groupId))
                {
                    processor.Running = true;
                    processor.Suspended = false;
                    processor.CameraStart = DateTime.Now;
                    processor.FirstFrame = 0;
                    processor.Frames = new List<int>();
                }
            }
        }

        public static void SuspendImageProcessing(int groupId)
        {
            lock (Sync)
            {
                foreach (ImageProcessor processor in GroupProcessors(groupId).Where(p => p.Running && !p.Suspended))
                {
                    TakeFrames(processor);
                    processor.Suspended = true;
                }
            }
            notifySuspended?.Invoke(groupId);
        }

        public static void ResumeImageProcessing(int groupId)
        {
            lock (Sync)
            {
                foreach (ImageProcessor processor in GroupProcessors(groupId).Where(p => p.Running && p.Suspended))
                {
                    // the frame current at resuming was taken while suspended
                    processor.FirstFrame = FrameIndex(processor.CameraStart) + 1;
                    processor.Suspended = false;
                }
            }
            notifyResumed?.Invoke(groupId);
        }

        public static void StopImageProcessing(int groupId)
        {
            var stopped = new List<Tuple<int, int, string>>();
            lock (Sync)
            {
                foreach (int imageProcessorId in Get(groups, groupId, "group"))
                {
                    ImageProcessor processor = imageProcessors[imageProcessorId];
                    if (!processor.Running)
                    {
                        continue;
                    }

                    if (!processor.Suspended)
                    {
                        TakeFrames(processor);
                    }
                    if (processor.Frames.Count == 0)
                    {
                        processor.Frames.Add(FrameIndex(processor.CameraStart));
                    }
                    processor.Running = false;
                    results.Add(++lastResultId, Evaluate(processor));
                    stopped.Add(Tuple.Create(lastResultId, imageProcessorId, processor.CameraName));
                }
            }

            foreach (var result in stopped)
            {
                notifyNewResult?.Invoke(result.Item1, result.Item2);
                notifyCameraFree?.Invoke(result.Item3);
            }
        }

        public static void CancelImageProcessing(int groupId)
        {
            List<string> freed;
            lock (Sync)
            {
                freed = Cancel(GroupProcessors(groupId));
            }
            NotifyCamerasFree(freed);
        }

        public static void CloseImageProcessor(int imageProcessorId)
        {
            List<string> freed;
            lock (Sync)
            {
                freed = Cancel(new[] { Get(imageProcessors, imageProcessorId, "image processor") });
                imageProcessors.Remove(imageProcessorId);
                foreach (List<int> group in groups.Values)
                {
                    group.Remove(imageProcessorId);
                }
            }
            NotifyCamerasFree(freed);
        }

        public static void CloseGroup(int groupId)
        {
            List<string> freed;
            lock (Sync)
            {
                freed = Cancel(GroupProcessors(groupId));
                foreach (int imageProcessorId in groups[groupId])
                {
                    imageProcessors.Remove(imageProcessorId);
                }
                groups.Remove(groupId);
            }
            NotifyCamerasFree(freed);
        }

        public static bool IsCameraFree(string cameraName)
        {
            lock (Sync)
            {
                return !webcams.ContainsKey(cameraName)
                    && !imageProcessors.Values.Any(p => p.Running && p.CameraName == cameraName);
            }
        }

        public static void StartWebcamModeForCameras(string[] cameraNames, int stateConfigIndex)
        {
            lock (Sync)
            {
                foreach (string cameraName in cameraNames.Where(c => !webcams.ContainsKey(c)))
                {
                    webcams.Add(cameraName, DateTime.Now);
                }
            }
        }

        public static void StopWebcamMode()
        {
            lock (Sync)
            {
                webcams.Clear();
            }
        }

        /// <summary>
        /// Gives the newest frame of a camera in webcam mode.
        /// </summary>
        public static void GetWebcamBuffer(string cameraName, DateTime timeStamp, out byte[] image, out DateTime actualTimeStamp)
        {
            DateTime cameraStart;
            lock (Sync)
            {
                cameraStart = Get(webcams, cameraName, "webcam");
            }
            int frame = FrameIndex(cameraStart);
            image = Bmp(Frame(cameraName, frame));
            actualTimeStamp = FrameTime(cameraStart, frame);
        }

        public static void GetResult(int resultId, out byte[] videoImage, out byte[] resultImage, out double[] anomalies, out DateTime timeStamp)
        {
            lock (Sync)
            {
                Result result = Get(results, resultId, "result");
                videoImage = result.VideoImage;
                resultImage = result.ResultImage;
                anomalies = result.Anomalies;
                timeStamp = result.TimeStamp;
            }
        }

        /// <summary>
        /// Removes the results stamped before timeStamp and returns how many.
        /// </summary>
        public static int DeleteOldResults(DateTime timeStamp)
        {
            lock (Sync)
            {
                List<int> old = results.Where(r => r.Value.TimeStamp < timeStamp).Select(r => r.Key).ToList();
                old.ForEach(id => results.Remove(id));
                return old.Count;
            }
        }

        private static void Clear()
        {
            lock (Sync)
            {
                lastGroupId = lastImageProcessorId = lastResultId = 0;
                groups.Clear();
                imageProcessors.Clear();
                results.Clear();
                webcams.Clear();
            }
        }

        private static int CreateImageProcessor(string cameraName, bool symmetric)
        {
            lock (Sync)
            {
                imageProcessors.Add(++lastImageProcessorId, new ImageProcessor { CameraName = cameraName, Symmetric = symmetric });
                return lastImageProcessorId;
            }
        }

        private static T Get<TKey, T>(Dictionary<TKey, T> items, TKey key, string what)
        {
            if (!items.TryGetValue(key, out T item))
            {
                throw new ArgumentException("Unknown " + what + ": " + key);
            }
            return item;
        }

        private static List<ImageProcessor> GroupProcessors(int groupId)
        {
            return Get(groups, groupId, "group").Select(id => imageProcessors[id]).ToList();
        }

        private static List<string> Cancel(IEnumerable<ImageProcessor> processors)
        {
            var freed = new List<string>();
            foreach (ImageProcessor processor in processors.Where(p => p.Running))
            {
                processor.Running = false;
                freed.Add(processor.CameraName);
            }
            return freed;
        }

        private static void NotifyCamerasFree(List<string> cameraNames)
        {
            cameraNames.ForEach(c => notifyCameraFree?.Invoke(c));
        }

        /// <summary>
        /// Index of the newest frame of a camera started at cameraStart.
        /// </summary>
        private static int FrameIndex(DateTime cameraStart)
        {
            return (int)((DateTime.Now - cameraStart).Ticks / FramePeriod.Ticks);
        }

        /// <summary>
        /// Time stamp of a frame of a camera started at cameraStart.
        /// </summary>
        private static DateTime FrameTime(DateTime cameraStart, int frame)
        {
            return cameraStart + TimeSpan.FromTicks(FramePeriod.Ticks * frame);
        }

        /// <summary>
        /// Adds the frames taken since the processor was started or resumed.
        /// </summary>
        private static void TakeFrames(ImageProcessor processor)
        {
            int newest = FrameIndex(processor.CameraStart);
            for (int frame = processor.FirstFrame; frame <= newest; frame++)
            {
                processor.Frames.Add(frame);
            }
        }

        /// <summary>
        /// The result image is the difference of the last frame to the first one, or for a symmetric
        /// load to its own left-right mirror; the anomalies hold that difference's mean per frame.
        /// </summary>
        private static Result Evaluate(ImageProcessor processor)
        {
            byte[] first = Frame(processor.CameraName, processor.Frames[0]);
            byte[] frame = null;
            byte[] difference = null;
            var anomalies = new double[processor.Frames.Count];
            for (int i = 0; i < anomalies.Length; i++)
            {
                frame = Frame(processor.CameraName, processor.Frames[i]);
                difference = Difference(frame, processor.Symmetric ? frame : first, processor.Symmetric);
                anomalies[i] = difference.Average(b => (double)b);
            }

            return new Result
            {
                VideoImage = Bmp(frame),
                ResultImage = Bmp(difference),
                Anomalies = anomalies,
                TimeStamp = FrameTime(processor.CameraStart, processor.Frames.Last())
            };
        }

        private static byte[] Difference(byte[] frame, byte[] reference, bool mirrored)
        {
            var difference = new byte[frame.Length];
            for (int i = 0; i < frame.Length; i++)
            {
                int x = i % Width;
                difference[i] = (byte)Math.Abs(frame[i] - reference[mirrored ? i - x + Width - 1 - x : i]);
            }
            return difference;
        }

        /// <summary>
        /// Grey pixels of frame n of a camera: a ramp that moves two pixels to the right per frame.
        /// </summary>
        private static byte[] Frame(string cameraName, int n)
        {
            int seed = cameraName.Aggregate(17, (hash, c) => hash * 31 + c);
            var pixels = new byte[Width * Height];
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    pixels[y * Width + x] = (byte)(seed + (x - 2 * n) * 8 + y * 4);
                }
            }
            return pixels;
        }

        /// <summary>
        /// An 8-bit BMP file with a grey palette.
        /// </summary>
        private static byte[] Bmp(byte[] pixels)
        {
            const int offset = 14 + 40 + 256 * 4;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((byte)'B');
                writer.Write((byte)'M');
                writer.Write(offset + pixels.Length);
                writer.Write(0);
                writer.Write(offset);
                writer.Write(40);
                writer.Write(Width);
                writer.Write(Height);
                writer.Write((short)1);
                writer.Write((short)8);
                writer.Write(0);
                writer.Write(pixels.Length);
                writer.Write(2835);
                writer.Write(2835);
                writer.Write(256);
                writer.Write(0);
                for (int grey = 0; grey < 256; grey++)
                {
                    writer.Write(grey * 0x010101);
                }
                // rows bottom-up; a width of 32 needs no padding
                for (int y = Height - 1; y >= 0; y--)
                {
                    writer.Write(pixels, y * Width, Width);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
