// Stands in for Emgu.CV.Image<TColor,TDepth>: pixels in a managed [rows, cols, channels] array, worked on by OpenCvSharp.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.Util;
using OpenCvSharp;
using Size = System.Drawing.Size;

namespace Emgu.CV
{
    public abstract class CvArray<TDepth> : UnmanagedObject, IOutputArray where TDepth : new()
    {
        public abstract InputArray GetInputArray();
        public abstract OutputArray GetOutputArray();
    }

    public class Image<TColor, TDepth> : CvArray<TDepth> where TColor : struct, IColor where TDepth : new()
    {
        static readonly int Channels = new TColor().Dimension;
        static readonly MatType Type = MatType.MakeType(Cv.Depth(typeof(TDepth)), Channels);
        TDepth[,,] _array;
        Pin _pin;
        Rectangle _roi;

        public Image(int width, int height) { Data = new TDepth[height, width, Channels]; }
        public Image(Mat mat) : this(mat.M, Cv.ColourOf(mat.M)) { }
        internal Image(OpenCvSharp.Mat m, System.Type colour) : this(0, 0)
        {
            using (var c = Cv.Convert(m, colour, typeof(TColor), Cv.Depth(typeof(TDepth)))) Take(c);
        }

        public TDepth[,,] Data
        {
            get => _array;
            set { _array = value; _pin = new Pin(value); _ptr = _pin.Ptr; _roi = Rectangle.Empty; }
        }
        public Rectangle ROI
        {
            get => _roi.IsEmpty ? new Rectangle(0, 0, _array.GetLength(1), _array.GetLength(0)) : _roi;
            set => _roi = value.IsEmpty ? Rectangle.Empty : Rectangle.Intersect(value, new Rectangle(0, 0, _array.GetLength(1), _array.GetLength(0)));
        }
        public int Width => ROI.Width;
        public int Height => ROI.Height;
        public byte[] Bytes
        {
            get { var b = new byte[Buffer.ByteLength(_array)]; Buffer.BlockCopy(_array, 0, b, 0, b.Length); return b; }
            set => Buffer.BlockCopy(value, 0, _array, 0, value.Length);
        }
        public Mat Mat => new Mat(View(), _pin);

        public Image<Gray, TDepth> this[int channel]
        {
            get
            {
                var r = new Image<Gray, TDepth>(Width, Height);
                using (var s = GetInputArray()) using (var d = r.GetOutputArray()) Cv2.ExtractChannel(s.M, d.M, channel);
                return r;
            }
        }

        public Image<TOtherColor, TOtherDepth> Convert<TOtherColor, TOtherDepth>() where TOtherColor : struct, IColor where TOtherDepth : new()
        {
            using (var s = GetInputArray()) return new Image<TOtherColor, TOtherDepth>(s.M, typeof(TColor));
        }
        public Image<TColor, TDepth> Copy()
        {
            var r = new Image<TColor, TDepth>(Width, Height);
            using (var s = GetInputArray()) using (var d = r.GetOutputArray()) s.M.CopyTo(d.M);
            return r;
        }
        public Image<TColor, TDepth> Copy(Rectangle roi)
        {
            var old = _roi;
            ROI = roi;
            try { return Copy(); } finally { _roi = old; }
        }
        /// <summary>
        /// This stub copies only the ROI into a new image with no ROI, whereas Emgu's Clone copies
        /// all the image data and keeps the ROI.
        /// </summary>
        public Image<TColor, TDepth> Clone() => Copy();
        public void CopyTo(Image<TColor, TDepth> destImage)
        {
            using (var s = GetInputArray()) using (var d = destImage.GetOutputArray()) s.M.CopyTo(d.M);
        }
        public Image<TColor, TDepth> Resize(int width, int height, Inter interpolationType)
        {
            var r = new Image<TColor, TDepth>(width, height);
            using (var s = GetInputArray()) using (var d = r.GetOutputArray()) Cv2.Resize(s.M, d.M, new OpenCvSharp.Size(width, height), 0, 0, (InterpolationFlags)interpolationType);
            return r;
        }
        public void Save(string fileName)
        {
            using (var s = GetInputArray())
            using (var bgr = typeof(TColor) == typeof(Rgb) ? Cv.Convert(s.M, typeof(Rgb), typeof(Bgr), s.M.Depth()) : s.M.Clone())
                if (!Cv2.ImWrite(fileName, bgr)) throw new InvalidOperationException("Unable to save image to file \"" + fileName + "\".");
        }

        public override InputArray GetInputArray() => new InputArray(View(), true, null, _pin);
        public override OutputArray GetOutputArray() => new OutputArray(View(), true, Take, _pin);

        /// <summary>An OpenCV header on the pixels of the ROI (no copy).</summary>
        OpenCvSharp.Mat View()
        {
            int rows = _array.GetLength(0), cols = _array.GetLength(1);
            if (rows == 0 || cols == 0) return new OpenCvSharp.Mat(rows, cols, Type);
            var all = OpenCvSharp.Mat.FromPixelData(rows, cols, Type, _pin.Ptr);
            if (_roi.IsEmpty) return all;
            using (all) return all.SubMat(_roi.Y, _roi.Bottom, _roi.X, _roi.Right);
        }

        /// <summary>Stores a result into the ROI, or into new storage of its size when no ROI is set.</summary>
        void Take(OpenCvSharp.Mat m)
        {
            if (m.Empty() && _roi.IsEmpty) { Data = new TDepth[0, 0, Channels]; return; }
            if (m.Type() != Type) throw new ArgumentException("Result of type " + m.Type() + " does not fit " + GetType().Name);
            if (_roi.IsEmpty && (m.Rows != _array.GetLength(0) || m.Cols != _array.GetLength(1))) Data = new TDepth[m.Rows, m.Cols, Channels];
            using (var d = new InputArray(View(), true, null, _pin))
            {
                if (d.M.Rows != m.Rows || d.M.Cols != m.Cols) throw new ArgumentException("Result size does not fit the image's ROI");
                m.CopyTo(d.M);
            }
        }
    }

    /// <summary>Keeps a managed array pinned while anything (image, view, Mat) points at it.</summary>
    sealed class Pin
    {
        GCHandle _h;
        internal readonly IntPtr Ptr;
        internal Pin(Array a) { _h = GCHandle.Alloc(a, GCHandleType.Pinned); Ptr = _h.AddrOfPinnedObject(); }
        ~Pin() { _h.Free(); }
    }

    /// <summary>Colour and depth conversion shared by Image, Mat and Bitmap.</summary>
    static class Cv
    {
        internal static int Depth(System.Type t) =>
            t == typeof(byte) ? MatType.CV_8U : t == typeof(sbyte) ? MatType.CV_8S : t == typeof(ushort) ? MatType.CV_16U :
            t == typeof(short) ? MatType.CV_16S : t == typeof(int) ? MatType.CV_32S : t == typeof(float) ? MatType.CV_32F :
            t == typeof(double) ? MatType.CV_64F : throw new NotSupportedException("Depth " + t.Name);

        /// <summary>A Mat's colour as Emgu reads it: 1 channel grey, 3 channels BGR.</summary>
        internal static System.Type ColourOf(OpenCvSharp.Mat m) =>
            m.Channels() == 1 ? typeof(Gray) : m.Channels() == 3 ? typeof(Bgr) : throw new NotSupportedException(m.Channels() + " channels");

        internal static OpenCvSharp.Mat Convert(OpenCvSharp.Mat src, System.Type from, System.Type to, int depth)
        {
            var r = new OpenCvSharp.Mat();
            if (src.Empty()) return r;
            ColorConversionCodes? code =
                from == to ? (ColorConversionCodes?)null :
                from == typeof(Gray) ? (to == typeof(Bgr) ? ColorConversionCodes.GRAY2BGR : ColorConversionCodes.GRAY2RGB) :
                to == typeof(Gray) ? (from == typeof(Bgr) ? ColorConversionCodes.BGR2GRAY : ColorConversionCodes.RGB2GRAY) :
                ColorConversionCodes.BGR2RGB;
            if (code == null) src.ConvertTo(r, depth);
            else using (var c = new OpenCvSharp.Mat()) { Cv2.CvtColor(src, c, code.Value); c.ConvertTo(r, depth); }
            return r;
        }
    }
}
