/*
 * Holds camera image settings as public fields with defaults: colour channel, resolution indices
 * for still shots and live view, exposure, contrast, sharpness, noise reduction, gain, auto
 * exposure, black and white balance, and a map of numeric values keyed by string. No behaviour
 * lives here; other code reads and writes the fields directly.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Xml.Serialization;


namespace MiteRex.Properties
{
    public class CameraImageProperties
    {
        public Channel CameraFilter = Channel.Colour;

        public int ResolutionIndexShot = 0;
        public int ResolutionIndexLive = 0;


        public double CameraExposureTime = .1;
        public double CameraContrast = 0;
        public double CameraSharpness = 0;
        public double NoiseReduction = 0;
        public int InvertImage = 0;
        public double CameraGain = 1;
        public bool AutoExposure = false;
        public double AutoExpBrightness = 100;
        public int ModeIndex = 0;
        public double BlackBalance = 0;
        /// <summary>
        /// Three per-channel values, all starting at 1.
        /// </summary>
        public double[] WhiteBalanceRGB = new double[3] { 1,1,1 };
        public string ShotResolution = "";
        public System.Collections.Generic.Dictionary<string, double> CalibratedResolutionIndex = new System.Collections.Generic.Dictionary<string, double>();

    }
}
