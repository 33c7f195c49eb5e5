// Stands in for Emgu.CV.VideoCapture (a webcam): a host piece; no camera is attached here, so it opens none and grabs nothing.
using System;
using Emgu.Util;

namespace Emgu.CV
{
    public class VideoCapture : UnmanagedObject
    {
        public event EventHandler ImageGrabbed;
        public VideoCapture() { }
        public int Width => 0;
        public int Height => 0;
        public string BackendName => "";
        /// <summary>No frame to grab: returns false and ImageGrabbed is not raised.</summary>
        public bool Grab() => false;
        public bool Retrieve(IOutputArray image, int flag = 0) => false;
    }
}
