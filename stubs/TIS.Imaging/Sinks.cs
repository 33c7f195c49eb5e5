// Stands in for The Imaging Source IC Imaging Control .NET (TIS.Imaging): frames and the sinks that receive them.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace TIS.Imaging
{
    public interface IFrame { }

    class Frame : IFrame
    {
        internal int Width, Height;
        internal byte[] Bgr;
    }

    public interface IFrameNotificationSinkListener
    {
        void FrameReceived(IFrame frame);
    }

    public abstract class BaseSink
    {
        internal ICImagingControl Control;
    }

    // Hands each live frame to its listener.
    public class FrameNotificationSink : BaseSink
    {
        internal readonly IFrameNotificationSinkListener Listener;
        public FrameNotificationSink(IFrameNotificationSinkListener listener) { Listener = listener; }
    }

    // Takes frames on request from the running live video.
    public class FrameSnapSink : BaseSink
    {
        public IFrame SnapSingle(TimeSpan timeout) => SnapSequence(1, timeout)[0];

        public IFrame[] SnapSequence(int count, TimeSpan timeout)
        {
            if (Control == null || !Control.LiveVideoRunning) throw new InvalidOperationException("Live video is not running.");
            // Each frame is a separate Control.Snap() call, and the timeout is not read, unlike
            // the library's sink, which waits up to the timeout.
            return Enumerable.Range(0, count).Select(i => Control.Snap()).ToArray();
        }
    }

    public static class FrameExtensions
    {
        public static Bitmap CreateBitmapCopy(this IFrame frame)
        {
            var f = (Frame)frame;
            var bmp = new Bitmap(f.Width, f.Height, PixelFormat.Format24bppRgb);
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, f.Width, f.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            for (int y = 0; y < f.Height; y++)
                Marshal.Copy(f.Bgr, y * f.Width * 3, data.Scan0 + y * data.Stride, f.Width * 3);
            bmp.UnlockBits(data);
            return bmp;
        }
    }
}
