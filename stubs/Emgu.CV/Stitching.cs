// Stands in for Emgu.CV.Stitching.Stitcher: OpenCV's panorama stitcher (OpenCvSharp).
using System;
using Emgu.CV.Util;
using Emgu.Util;

namespace Emgu.CV.Stitching
{
    public class Stitcher : UnmanagedObject
    {
        public enum Mode { Scans = 1 }
        public enum Status { Ok = 0, ErrNeedMoreImgs = 1, ErrHomographyEstFail = 2, ErrCameraParamsAdjustFail = 3 }

        readonly OpenCvSharp.Stitcher _s;
        public Stitcher(Mode mode) { _s = OpenCvSharp.Stitcher.Create((OpenCvSharp.Stitcher.Mode)mode); }

        public Status Stitch(IInputArray images, IOutputArray pano)
        {
            // This stub accepts only a VectorOfMat, whereas Emgu takes any array of arrays.
            var v = images as VectorOfMat ?? throw new ArgumentException("Stitch takes a VectorOfMat");
            using (var d = pano.GetOutputArray()) return (Status)_s.Stitch(v.Mats, d.M);
        }
        protected override void DisposeObject() { _s.Dispose(); }
    }
}
