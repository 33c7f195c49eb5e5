// Stands in for Emgu.CV.CvInvoke: the OpenCV calls the code makes, handed to OpenCvSharp; windows are host pieces (none here).
using System.Drawing;
using System.Linq;
using Emgu.CV.CvEnum;
using OpenCvSharp;
using Size = System.Drawing.Size;

namespace Emgu.CV
{
    public static class CvInvoke
    {
        /// <summary>No OpenCL device on this host: OpenCV runs on the CPU whatever is asked.</summary>
        public static bool UseOpenCL { get => false; set { } }

        public static Mat Imread(string filename, CvEnum.ImreadModes loadType) => new Mat(Cv2.ImRead(filename, (OpenCvSharp.ImreadModes)loadType));
        /// <summary>
        /// This stub takes no encoding flags, whereas Emgu's Imwrite also accepts ImwriteFlags and
        /// value pairs such as the JPEG quality.
        /// </summary>
        public static bool Imwrite(string filename, IInputArray image)
        {
            using (var s = image.GetInputArray()) return Cv2.ImWrite(filename, s.M);
        }

        public static void CvtColor(IInputArray src, IOutputArray dst, ColorConversion code, int dstCn = 0)
        {
            using (var s = src.GetInputArray()) using (var d = dst.GetOutputArray()) Cv2.CvtColor(s.M, d.M, (ColorConversionCodes)code, dstCn);
        }
        public static void BitwiseNot(IInputArray src, IOutputArray dst, IInputArray mask = null)
        {
            using (var s = src.GetInputArray()) using (var d = dst.GetOutputArray()) using (var k = mask?.GetInputArray()) Cv2.BitwiseNot(s.M, d.M, k?.M);
        }
        public static void AddWeighted(IInputArray src1, double alpha, IInputArray src2, double beta, double gamma, IOutputArray dst, DepthType dtype = DepthType.Default)
        {
            using (var a = src1.GetInputArray()) using (var b = src2.GetInputArray()) using (var d = dst.GetOutputArray())
                Cv2.AddWeighted(a.M, alpha, b.M, beta, gamma, d.M, (int)dtype);
        }
        /// <summary>
        /// This stub has no border type, whereas Emgu's GaussianBlur also takes one, with
        /// Reflect101 as the default.
        /// </summary>
        public static void GaussianBlur(IInputArray src, IOutputArray dst, Size ksize, double sigmaX, double sigmaY = 0)
        {
            using (var s = src.GetInputArray()) using (var d = dst.GetOutputArray()) Cv2.GaussianBlur(s.M, d.M, new OpenCvSharp.Size(ksize.Width, ksize.Height), sigmaX, sigmaY);
        }
        public static void Resize(IInputArray src, IOutputArray dst, Size dsize, double fx = 0, double fy = 0, Inter interpolation = Inter.Linear)
        {
            using (var s = src.GetInputArray()) using (var d = dst.GetOutputArray()) Cv2.Resize(s.M, d.M, new OpenCvSharp.Size(dsize.Width, dsize.Height), fx, fy, (InterpolationFlags)interpolation);
        }
        public static void CLAHE(IInputArray src, double clipLimit, Size tileGridSize, IOutputArray dst)
        {
            using (var c = Cv2.CreateCLAHE(clipLimit, new OpenCvSharp.Size(tileGridSize.Width, tileGridSize.Height)))
            using (var s = src.GetInputArray()) using (var d = dst.GetOutputArray()) c.Apply(s.M, d.M);
        }
        public static PointF[] PerspectiveTransform(PointF[] src, IInputArray mat)
        {
            using (var m = mat.GetInputArray())
                return Cv2.PerspectiveTransform(src.Select(p => new Point2f(p.X, p.Y)), m.M).Select(p => new PointF(p.X, p.Y)).ToArray();
        }

        /// <summary>Display is a host piece: no window here, so nothing is shown and no key is ever pressed.</summary>
        public static void Imshow(string name, IInputArray image) { }
        public static int WaitKey(int delay = 0) => -1;
        public static void DestroyAllWindows() { }
    }
}
