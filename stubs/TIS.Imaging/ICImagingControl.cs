// Stands in for The Imaging Source IC Imaging Control .NET (TIS.Imaging): one colour camera whose frames come from the stand-in sensor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CameraSensor;

namespace TIS.Imaging
{
    public enum EventExecutionMode { Invoke }

    public class Device
    {
        public string Name { get; internal set; }
    }

    public class VideoFormat
    {
        internal int Width, Height;
        public override string ToString() => "RGB24 (" + Width + "x" + Height + ")";
    }

    public class ICImagingControl
    {
        const string DeviceName = "DFK standin";
        internal readonly Sensor Sensor = new Sensor(800, 600);
        Thread live;

        public ICImagingControl()
        {
            VCDPropertyItems = new VCDPropertyItems(this);
        }

        public Device DeviceCurrent { get; private set; }
        public bool DeviceValid => DeviceCurrent != null;
        public EventExecutionMode ImageAvailableExecutionMode { get; set; }
        BaseSink sink;
        public BaseSink Sink { get => sink; set { sink = value; if (value != null) value.Control = this; } }
        public VCDPropertyItems VCDPropertyItems { get; }
        public VideoFormat[] VideoFormats => DeviceValid ? new[] { new VideoFormat { Width = 800, Height = 600 }, new VideoFormat { Width = 400, Height = 300 } } : new VideoFormat[0];
        int format;
        // The current video format, by the name VideoFormats gives it; frames come at its size.
        public string VideoFormat
        {
            get => VideoFormats[format].ToString();
            set { int i = Array.FindIndex(VideoFormats, f => f.ToString() == value); format = i >= 0 ? i : throw new ArgumentException("No video format " + value); }
        }
        public int ImageWidth => DeviceValid ? VideoFormats[format].Width : 0;
        public int ImageHeight => DeviceValid ? VideoFormats[format].Height : 0;
        public bool LiveVideoRunning { get; private set; }

        // Loads the device named in the state file; without one, the device dialog's choice is the only camera present. Saves the state.
        public void LoadShowSaveDeviceState(string file)
        {
            string name = File.Exists(file) ? File.ReadAllText(file).Trim() : DeviceName;
            DeviceCurrent = name == DeviceName ? new Device { Name = name } : null;
            if (DeviceValid) File.WriteAllText(file, name);
        }

        // A host dialog: nothing to show here.
        public void ShowPropertyDialog() { }

        public void LiveStart()
        {
            if (!DeviceValid) throw new InvalidOperationException("No device.");
            if (LiveVideoRunning) return;
            LiveVideoRunning = true;
            live = new Thread(() => { while (LiveVideoRunning) (Sink as FrameNotificationSink)?.Listener.FrameReceived(Snap()); }) { IsBackground = true };
            live.Start();
        }

        public void LiveStop()
        {
            LiveVideoRunning = false;
            if (live != null && live != Thread.CurrentThread) live.Join();
            live = null;
        }

        DateTime next = DateTime.MinValue;
        // The next frame, at most 30 per second and never faster than the exposure; white balance scales the colour channels.
        internal IFrame Snap()
        {
            lock (Sensor)
            {
                TimeSpan wait = next - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                next = DateTime.UtcNow.AddMilliseconds(Math.Max(1000.0 / 30, Sensor.ExposureUs / 1000));
                int w = ImageWidth, h = ImageHeight;
                byte[] grey = Sensor.Expose(0, 0, w, h), bgr = new byte[w * h * 3];
                double[] wb = { VCDPropertyItems.WhiteBalance[2] / 64.0, VCDPropertyItems.WhiteBalance[1] / 64.0, VCDPropertyItems.WhiteBalance[0] / 64.0 };
                for (int i = 0; i < grey.Length; i++)
                    for (int c = 0; c < 3; c++)
                        bgr[i * 3 + c] = (byte)Math.Min(255, grey[i] * wb[c]);
                var frame = new Frame { Width = w, Height = h, Bgr = bgr };
                if (VCDPropertyItems.AutoWhiteBalance) VCDPropertyItems.Balance(frame);
                return frame;
            }
        }
    }
}
