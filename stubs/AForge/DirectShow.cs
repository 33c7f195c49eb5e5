// Stands in for AForge.NET's AForge.Video.DirectShow (a Windows DirectShow webcam): one stand-in webcam, whose frames are
// generated (a moving bar on a grey ramp, the frame number in the corner) 25 times a second while it runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using AForge.Video;

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public class FilterInfo
    {
        public FilterInfo(string name, string monikerString) { Name = name; MonikerString = monikerString; }
        public string Name { get; }
        public string MonikerString { get; }
    }

    /// <summary>The devices of a category: the stand-in webcam for video input, nothing for any other.</summary>
    public class FilterInfoCollection : IEnumerable
    {
        /// <summary>
        /// Only this one made-up device is ever listed, whatever is attached, unlike AForge, which
        /// enumerates the system's DirectShow devices of the requested category.
        /// </summary>
        internal static readonly FilterInfo Webcam = new FilterInfo("Stand-in Webcam", @"@device:pnp:\\?\usb#vid_0000&pid_0000#standin#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global");
        readonly List<FilterInfo> devices = new List<FilterInfo>();

        public FilterInfoCollection(Guid category)
        {
            if (category == FilterCategory.VideoInputDevice)
                devices.Add(Webcam);
        }
        public int Count => devices.Count;
        public FilterInfo this[int index] => devices[index];
        public IEnumerator GetEnumerator() => devices.GetEnumerator();
    }

    public class VideoCaptureDevice
    {
        public event NewFrameEventHandler NewFrame;
        public event VideoSourceErrorEventHandler VideoSourceError;

        readonly string moniker;
        Thread thread;
        volatile bool stop;

        public VideoCaptureDevice(string deviceMoniker) { moniker = deviceMoniker; }

        public void Start()
        {
            if (thread != null && thread.IsAlive)
                return;
            stop = false;
            thread = new Thread(Run) { IsBackground = true, Name = "Webcam" };
            thread.Start();
        }

        public void SignalToStop() { stop = true; }

        public void Stop()
        {
            stop = true;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }

        void Run()
        {
            if (moniker != FilterInfoCollection.Webcam.MonikerString)
            {
                VideoSourceError?.Invoke(this, new VideoSourceErrorEventArgs("Failed creating device object for moniker"));
                return;
            }
            for (int n = 0; !stop; n++)
            {
                // Frames are drawn, not captured, always 640 by 480 and spaced 40 ms after the
                // handlers return, whatever the device's capabilities.
                using (var frame = new Bitmap(640, 480))
                {
                    using (var g = Graphics.FromImage(frame))
                    {
                        using (var ramp = new System.Drawing.Drawing2D.LinearGradientBrush(new Point(0, 0), new Point(640, 0), Color.Black, Color.White))
                            g.FillRectangle(ramp, 0, 0, 640, 480);
                        g.FillRectangle(Brushes.Red, n * 8 % 640, 0, 16, 480);
                        g.DrawString(n.ToString(), SystemFonts.DefaultFont, Brushes.Yellow, 4, 4);
                    }
                    NewFrame?.Invoke(this, new NewFrameEventArgs(frame));
                }
                Thread.Sleep(40);
            }
        }
    }
}
