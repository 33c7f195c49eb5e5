/*
 * Settings for saving a shot: capture parameters, a save path to which the extension is appended,
 * the file format (jpeg by default), and pixels per micron (default 1), which is scaled by 10000
 * to give the TIFF resolution per centimetre.
 */
namespace CameraLib
{
    public class ImageSaveCredentials
    {
        public int InvertImage = 0;
        public double Sharpness = 0;
        public double Exposure = 0;
        public double Gain = 0;
        public double Contrast = 0;
        public uint Mode = 0;
        public int Resolution = 0;
        public double WBRed = 0;
        public double WBGreen = 0;
        public double WBBlue = 0;
        public double NoiseReduction = 0;
        public string SavePath = "";
        public Enums.SaveType FileFormat = Enums.SaveType.jpeg;
        public double PixelsPerMicron = 1;
        public bool PathOnly = true;
        public Enums.Channel Channel = Enums.Channel.NOFILTER;
        public double BlackPoint = 0;
        public string Note = "";
    }
}
