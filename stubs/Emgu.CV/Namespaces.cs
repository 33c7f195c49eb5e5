// Stands in for Emgu.CV.Cuda, .XImgproc and .XFeatures2D: the code only imports them; nothing in them is called.
namespace Emgu.CV.Cuda
{
    public static class CudaInvoke { }
}
namespace Emgu.CV.XImgproc
{
    public static class XImgprocInvoke { }
}
namespace Emgu.CV.XFeatures2D
{
    public static class XFeatures2DInvoke { }
}
