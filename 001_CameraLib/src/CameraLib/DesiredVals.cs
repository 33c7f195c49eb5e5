/*
 * Plain mutable requested settings: exposure 100, invert off, all others zero by default.
 */
namespace CameraLib
{
    public class DesiredVals
    {
        public double ExposureTime = 100;
        public double Gain = 0;
        public double Contrast = 0;
        public int HDREffect = 0;
        public double Sharpness = 0;
        public bool Invert = false;
        public double NoiseReduction = 0;
    }
}
