using Emgu.CV;
using Emgu.CV.Structure;
using System;
using TIS.Imaging;

namespace CameraLib
{
    /// <summary>
    /// Frame-sink listener of an ICCamera's live video: hands each frame to the camera's CameraImageEvent
    /// </summary>
    public class Listener : IFrameNotificationSinkListener
    {
        public event EventHandler<bool> FrameRecieved;
        public ICCamera ICCamera { get; set; }

        /// <summary>
        /// The bitmap and the Bgr image are disposed when this method ends, so handlers get a
        /// separate Rgb conversion. FrameRecieved is raised even when no ICCamera is attached.
        /// </summary>
        public void FrameReceived(IFrame frame)
        {
            using (var bmp = FrameExtensions.CreateBitmapCopy(frame))
            using (var img = bmp.ToImage<Bgr, byte>())
            {
                ICCamera?.Events.CameraImageEventInvoke(img.Convert<Rgb, byte>(), 0, false);
            }
            FrameRecieved?.Invoke(this, true);
        }
    }
}
