// Stands in for Emgu.CV.CvEnum: the enum values the code uses (OpenCV's numbers).
namespace Emgu.CV.CvEnum
{
    public enum DepthType { Default = -1, Cv8U = 0 }
    public enum Inter { Nearest = 0, Linear = 1 }
    public enum ImreadModes { Grayscale = 0, AnyColor = 4 }
    public enum ColorConversion { Bgr2Gray = 6 }
    public enum DistanceType { L2 = 4 }
}
