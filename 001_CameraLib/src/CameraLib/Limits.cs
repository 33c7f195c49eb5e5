/*
 * Setting ranges: exposure, sharpness and noise reduction as two-element arrays; gain as separate
 * min and max.
 */
namespace CameraLib
{
    public class Limits
    {
        public double[] ExposureTime = new double[] { 0, 100 };
        public double GainMax = 0;
        public double Contrast = 0;
        public double GainMin = 0;
        public double[] Sharpness = new double[2];
        public double[] NoiseReduction = new double[2];
    }
}
