// Stands in for Emgu.CV.Mat: an OpenCV matrix (held by OpenCvSharp).
using System;
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.Util;
using OpenCvSharp;
using Size = System.Drawing.Size;

namespace Emgu.CV
{
    public class Mat : UnmanagedObject, IOutputArray
    {
        OpenCvSharp.Mat _m;
        readonly object _keep; // the pinned pixels a view points at

        public Mat() { }
        internal Mat(OpenCvSharp.Mat m, object keep = null) { _m = m; _keep = keep; }
        public Mat(int rows, int cols, DepthType type, int channels) { _m = new OpenCvSharp.Mat(rows, cols, MatType.MakeType((int)type, channels)); }
        /// <summary>
        /// This stub copies the pixels at data, whereas Emgu's constructor wraps that memory
        /// without a copy, so later writes to the memory are not seen here.
        /// </summary>
        public Mat(Size size, DepthType type, int channels, IntPtr data, int step)
        {
            using (var w = OpenCvSharp.Mat.FromPixelData(size.Height, size.Width, MatType.MakeType((int)type, channels), data, step))
                _m = w.Clone();
        }

        internal OpenCvSharp.Mat M => _m ?? (_m = new OpenCvSharp.Mat());
        public int Width => _m?.Cols ?? 0;
        public int Height => _m?.Rows ?? 0;
        public DepthType Depth => (DepthType)(_m?.Depth() ?? 0);

        public Mat Clone() => new Mat(M.Clone());
        public void SetTo(MCvScalar value, IInputArray mask = null)
        {
            using (var k = mask?.GetInputArray()) M.SetTo(new Scalar(value.V0, value.V1, value.V2, value.V3), k?.M);
        }
        public Image<TColor, TDepth> ToImage<TColor, TDepth>() where TColor : struct, IColor where TDepth : new() => new Image<TColor, TDepth>(this);

        public InputArray GetInputArray() => new InputArray(M, false, null, _keep);
        public OutputArray GetOutputArray() => new OutputArray(M, false, null, _keep);
        protected override void DisposeObject() { _m?.Dispose(); }
    }
}
