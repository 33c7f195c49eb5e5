/*
 * Pairs image data with its pixel type, defaulting to RGB8 and null.
 */
namespace CameraLib
{
    public class Output
    {
        public Enums.ImgType ImgType = Enums.ImgType.RGB8;
        public Emgu.CV.IInputArray ImgData = null;
    }
}
