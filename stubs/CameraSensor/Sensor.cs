// Stands in for the camera hardware behind the Basler and The Imaging Source stand-ins: a lit scene seen through exposure and gain.
using System;

namespace CameraSensor
{
    public class Sensor
    {
        public readonly int Width, Height;
        readonly float[] scene;
        public double ExposureUs = 5000, GainDb = 0;
        public bool AutoExposure, AutoGain;
        public double Target = 0.5, ExposureMin = 20, ExposureMax = 1000000, GainMin = 0, GainMax = 24;

        public Sensor(int width, int height)
        {
            Width = width; Height = height;
            scene = new float[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    scene[y * width + x] = (float)(0.5 + 0.25 * Math.Sin(x / 23.0) * Math.Cos(y / 17.0) + 0.15 * Math.Sin((x + 2 * y) / 7.0));
        }

        // One 8-bit exposure of the region; the auto functions then steer exposure (first) and gain towards Target.
        public byte[] Expose(int x0, int y0, int w, int h)
        {
            byte[] pixels = new byte[w * h];
            double scale = 255 * ExposureUs / 10000 * Math.Pow(10, GainDb / 20);
            long sum = 0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    sum += pixels[y * w + x] = (byte)Math.Min(255, Math.Round(scene[(y0 + y) * Width + x0 + x] * scale));
            double ratio = Target * 255 / Math.Max(1.0, (double)sum / pixels.Length);
            if (AutoExposure)
            {
                double e = Math.Max(ExposureMin, Math.Min(ExposureMax, ExposureUs * ratio));
                ratio *= ExposureUs / e;
                ExposureUs = e;
            }
            if (AutoGain)
                GainDb = Math.Max(GainMin, Math.Min(GainMax, GainDb + 20 * Math.Log10(ratio)));
            return pixels;
        }
    }
}
