using BitMiracle.LibTiff.Classic;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.Util;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

namespace CameraLib
{
    /// <summary>
    /// Base for camera back ends. Subclasses supply every hardware operation; this class only
    /// converts images, saves them and keeps the resolution and mode lists.
    /// </summary>
    public abstract class Camera
    {
        /// <summary>
        /// Returns a new Bgr byte copy that the caller owns. Only Rgb byte, Gray byte and Gray
        /// ushort images are handled. Any other type, null Data or a thrown exception gives null.
        /// </summary>
        public Emgu.CV.Image<Emgu.CV.Structure.Bgr, byte> GetBGRByteFromIInput(Emgu.CV.IInputArray e)
        {



            // A null argument throws here, before the try block is reached.
            Type type = e.GetType();

            try
            {
                // This is an exact type match. A Mat or any other colour or depth matches no
                // branch and falls through to return null.
                if (type == new Emgu.CV.Image<Rgb, byte>(0, 0).GetType())
                {
                    var m = (Emgu.CV.Image<Rgb, byte>)e;
                    if (m.Data != null) return m.Convert<Emgu.CV.Structure.Bgr, byte>().Clone();
                }
                else if (type == new Emgu.CV.Image<Gray, byte>(0, 0).GetType())
                {
                    var m = (Emgu.CV.Image<Gray, byte>)e;
                    if (m.Data != null) return (m.Convert<Emgu.CV.Structure.Bgr, byte>().Clone());
                }
                else if (type == new Emgu.CV.Image<Gray, UInt16>(0, 0).GetType())
                {
                    var m = (Emgu.CV.Image<Gray, UInt16>)e;
                    if (m.Data != null) return (m.Convert<Emgu.CV.Structure.Bgr, byte>().Clone());


                }
            }
            catch (Exception E)
            {
                // The exception is only logged, and the caller sees null.
                Console.WriteLine(E.ToString());
            }
            return null;
        }
        public GenericCameraProperties GenericCameraProperties { get; internal set; }


        public string CurrentResolution = "";
        //the current image being shown
        public IInputArray CurrentImageArray = null;
        public ImageSaveCredentials ImageSaveCredentials = new ImageSaveCredentials();
        public Events Events = new Events();
        /// <summary>
        /// Both constructors must create the three dictionaries, because the Get methods enumerate
        /// them without a null check.
        /// </summary>
        public Camera()
        {
            Console.WriteLine("CAMERA VER 1.0.2");
            ShotResolutions = new Dictionary<uint, string>();
            LiveResolutions = new Dictionary<uint, string>();
            AvaliableModes = new Dictionary<int, string>();
        }

        /// <summary>
        /// AllowSimulation is set only through this constructor; the parameterless one leaves it
        /// false.
        /// </summary>
        public Camera( bool AllowSimulation = false)
        {

            Console.WriteLine("CAMERA VER 1.0.2");
            this.AllowSimulation = AllowSimulation;
            ShotResolutions = new Dictionary<uint, string>();
            LiveResolutions = new Dictionary<uint, string>();
            AvaliableModes = new Dictionary<int, string>();
        }
        /// <summary>
        /// Keys are uint and values are display strings. The Get methods return only the values, so
        /// an array position is not guaranteed to equal a key.
        /// </summary>
        public Dictionary<uint, string> ShotResolutions { get; internal set; }

        //List of LIVE resolutions avaliable
        public Dictionary<uint, string> LiveResolutions { get; internal set; }

        //List of avaliable modes avaliable
        public Dictionary<int, string> AvaliableModes { get; internal set; }

        /// <summary>
        /// Returns a list of avaliable modes
        /// </summary>
        /// <returns></returns>
        public string[] GetModes()
        {
            List<string> Modes = new List<string>();
            // Values come out in the dictionary's enumeration order and are not sorted here.
            foreach (string i in AvaliableModes.Values)
            {
                Modes.Add(i);
            }
            return Modes.ToArray();
        }

        /// <summary>
        /// Returns a list of Live resolutions
        /// </summary>
        /// <returns></returns>
        public string[] GetLiveResolutions()
        {
            List<string> Resolutions = new List<string>();


            foreach (string i in LiveResolutions.Values)
            {
                Resolutions.Add(i);
            }

            return Resolutions.ToArray();
        }

        /// <summary>
        /// Returns a list of shot resolutions
        /// </summary>
        /// <returns></returns>
        public string[] GetShotResolutions()
        {
            List<string> Resolutions = new List<string>();


            foreach (string i in ShotResolutions.Values)
            {
                Resolutions.Add(i);
            }
            return Resolutions.ToArray();
        }

        /// <summary>
        /// Auto expose with settings
        /// </summary>
        /// <param name="Frames">Frames to use to average the exposure</param>
        /// <param name="Percentage">Auto expose precetnage</param>
        /// <param name="exposureLimit">Exposure limit micro seconds</param>
        /// <param name="GainLimit">A gain limit</param>
        /// <returns></returns>
        public abstract void AutoExposeWrap(int Frames, uint Percentage, uint exposureLimit, double GainLimit);


        /// <summary>
        /// Automatically expose using default values
        /// </summary>
        /// <param name="Frames">Frames to average</param>
        public abstract void AutoExposeWrap(int Frames);


        /// <summary>
        /// Set a paramter
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="Value"></param>
        public abstract void SetParamter(Enums.Parameters parameters, double Value);


        public abstract void SetParamter(Enums.Parameters parameters, bool Value);


        /// <summary>
        /// Turn auto exposure on and off
        /// </summary>
        /// <param name="on"></param>
        /// <param name="Percentage"></param>
        /// <param name="exposureLimit"></param>
        /// <param name="GainLimit"></param>
        public abstract void AutoExposureToggle(bool on, uint Percentage, uint exposureLimit, double GainLimit);

        /// <summary>
        /// Alter auto exposure without turing it off and on
        /// </summary>
        /// <param name="Percentage"></param>
        /// <param name="exposureLimit"></param>
        /// <param name="GainLimit"></param>
        public abstract void AutoExposureAlteration(uint Percentage, uint exposureLimit, double GainLimit);


        public abstract void ShotSaveWrap(ImageSaveCredentials ImageSaveCredentials);
        public abstract void ShotSaveWrap(string Path, Enums.SaveType SaveType = Enums.SaveType.jpeg);

        /// <summary>
        /// Select a mode
        /// </summary>
        /// <param name="Index"></param>
        public abstract void SelectMode(string Index);


        /// <summary>
        /// Select a mode
        /// </summary>
        /// <param name="Index"></param>
        public abstract void SelectMode(int Index);

        public abstract void SetChannel(int Channel);

        /// <summary>
        /// Open a connection to a camera
        /// </summary>
        /// <returns></returns>
        public abstract int Open();

        /// <summary>
        /// Open simulation
        /// </summary>
        /// <param name="Sim"></param>
        /// <returns></returns>
        public abstract int Open(bool Sim);

        /// <summary>
        /// Start a live video feed
        /// </summary>
        /// <returns></returns>
        public abstract int StartLiveFeed();

        /// <summary>
        /// Stop the live video feed and disable hardware trigger
        /// </summary>
        /// <returns></returns>
        public abstract int AbortLiveFeed();

        /// <summary>
        /// Get a silgle shot
        /// </summary>
        public abstract void GetShot();


        /// <summary>
        /// Set the live resolution
        /// </summary>
        /// <param name="Index"></param>
        public abstract void SelectLiveResolution(int Index);


        /// <summary>
        /// Set the shot resolution
        /// </summary>
        /// <param name="Index"></param>
        public abstract void SelectShotResolution(int Index);


        /// <summary>
        /// Set the live resolution
        /// </summary>
        /// <param name="Index"></param>
        public abstract void SelectLiveResolution(string Index);


        /// <summary>
        /// Set the shot resolution
        /// </summary>
        /// <param name="Index"></param>
        public abstract void SelectShotResolution(string Index);


        /// <summary>
        /// Turn trigger mode on (0) or off (1)
        /// </summary>
        /// <param name="T"></param>
        public abstract void SetTrigger(int T);


        /// <summary>
        /// Update camera actual values, run this method prior to reading actual values
        /// </summary>
        public abstract void UpdateCameraActualValues();


        /// <summary>
        /// Enable or Disable a channel filter removal
        /// </summary>
        /// <param name="HDRFilter"></param>
        public abstract void SetHDRFilter(bool HDRFilter);


        /// <summary>
        /// Toggle auto exposure off
        /// </summary>
        public abstract void AutoExposureToggleOff();


        /// <summary>
        /// Toggle auto white balance on
        /// </summary>
        public abstract void WhiteBalanceAuto();


        /// <summary>
        /// Automaticaly calculates a white balance using a Region of Interest on the camera
        /// </summary>
        /// <param name="ROI"></param>
        public abstract void WhiteBalance(double[] ROI);


        /// <summary>
        /// Toggle a manual white balance
        /// </summary>
        /// <param name="R"></param>
        /// <param name="G"></param>
        /// <param name="B"></param>
        public abstract void WhiteBalance(double R, double G, double B);


        /// <summary>
        /// Adjust Black shade
        /// </summary>
        /// <param name="Value"></param>
        public abstract void BlackShade(double Value);


        /// <summary>
        /// Disconnect the camera
        /// </summary>
        /// <returns></returns>
        public abstract int Disconnect();

        /// <summary>
        /// Start grabbing frames
        /// </summary>
        /// <param name="Frames"></param>
        /// <returns></returns>
        public abstract int StartLiveFeed(int Frames);


        /// <summary>
        /// Grabs a frame if hardware trigger is enbaled
        /// </summary>
        public abstract void GrabLiveFrame();


        /// <summary>
        /// Toggles auto white balance off
        /// </summary>
        public abstract void StopAutoWhiteBalance();


        /// <summary>
        /// Update the camera actual black balance value
        /// </summary>
        public abstract void UpdateBlackBalance();

        /// <summary>
        /// Abort the current acquisition
        /// </summary>
        public abstract void AbortAcquisition();

        /// <summary>
        /// Flag if this library should allow simulation
        /// </summary>
        public bool AllowSimulation { get; internal set; }

        /// <summary>
        /// Saves as a 8 bit signed TIF
        /// </summary>
        /// <param name="FilePath"></param>
        /// <param name="Image8"></param>
        public void Write8BitTif(string FilePath, Image<Gray, Byte> Image8)
        {
            // The image is written by Emgu first, because LibTiff can open in append mode only a
            // file that already exists. The resolution tags are then added to directory 0.
            Image8.Save(FilePath);





            using (Tiff image = Tiff.Open(FilePath, "a"))
            {
                double PixelsPerMicron = this.ImageSaveCredentials.PixelsPerMicron;

                image.SetDirectory(0);
                // The TIFF resolution is given in pixels per centimetre, and 1 cm is 10000 µm. For
                // example, 0.5 pixels/µm is stored as 5000 pixels/cm.
                image.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.CENTIMETER);
                image.SetField(TiffTag.XRESOLUTION, PixelsPerMicron * 10000.0);
                image.SetField(TiffTag.YRESOLUTION, PixelsPerMicron * 10000.0);
                // Writes the changed tags back; disposing the Tiff then closes the file.
                image.CheckpointDirectory();
            }

        }

        public void Write8BitTif(string FilePath, Image<Rgb, Byte> Image8)
        {

            Image8.Save(FilePath);


            using (Tiff image = Tiff.Open(FilePath, "a"))
            {
                double PixelsPerMicron = this.ImageSaveCredentials.PixelsPerMicron;

                image.SetDirectory(0);
                image.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.CENTIMETER);
                image.SetField(TiffTag.XRESOLUTION, PixelsPerMicron * 10000.0);
                image.SetField(TiffTag.YRESOLUTION, PixelsPerMicron * 10000.0);
                image.CheckpointDirectory();
            }

        }


        /// <summary>
        /// Saves a single image per subscription. The handler unsubscribes first, so it is removed
        /// even if saving throws.
        /// </summary>
        protected void SaveShot(object sender, Emgu.CV.IInputArray e)
        {
            Events.CameraImageEvent -= SaveShot;

            Type dataType = e.GetType();


            Enums.SaveType SaveType = this.ImageSaveCredentials.FileFormat;
            string Extension = Enums.GetStringFromSaveType(SaveType);
            // SavePath carries no extension; the one for FileFormat is appended here.
            string FullPath = this.ImageSaveCredentials.SavePath + Extension;
            System.Console.WriteLine("Saving Image... " + FullPath);

            try
            {
                if (dataType == new Emgu.CV.Image<Emgu.CV.Structure.Rgb, byte>(0, 0).GetType())
                {

                    // The using disposes the incoming image. Any handler that runs after this one
                    // on the same event gets a disposed image.
                    using (Emgu.CV.Image<Emgu.CV.Structure.Rgb, byte> Img = (Emgu.CV.Image<Emgu.CV.Structure.Rgb, byte>)e)
                    {
                        if (SaveType == Enums.SaveType.tiff || SaveType == Enums.SaveType.tif)
                        {
                            Write8BitTif(FullPath, Img);
                        }
                        else
                        {
                            Img.Save(FullPath);
                        }

                    }


                }
                else if (dataType == new Emgu.CV.Image<Emgu.CV.Structure.Gray, byte>(0, 0).GetType())
                {

                    using (Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> Img = (Emgu.CV.Image<Emgu.CV.Structure.Gray, byte>)e)
                    {
                        if (SaveType == Enums.SaveType.tiff || SaveType == Enums.SaveType.tif)
                        {
                            Write8BitTif(FullPath, Img);

                        }
                        else
                        {
                            Img.Save(FullPath);
                        }

                    }

                }
                else if (dataType == new Emgu.CV.Image<Emgu.CV.Structure.Gray, ushort>(0, 0).GetType())
                {

                    using (Emgu.CV.Image<Emgu.CV.Structure.Gray, ushort> Img = (Emgu.CV.Image<Emgu.CV.Structure.Gray, ushort>)e)
                    {
                        if (SaveType == Enums.SaveType.tiff || SaveType == Enums.SaveType.tif)
                        {
                            // Only TIFF keeps full 16-bit depth. Every other format is converted
                            // to 8-bit before saving.
                            Write16BitTif(FullPath, Img);
                        }
                        else
                        {
                            using (Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> ConvertedImg = Img.Convert<Emgu.CV.Structure.Gray, byte>())
                            {
                                ConvertedImg.Save(FullPath);
                            }



                        }

                    }
                }

                // Success is judged only by whether a file exists at the path, so a file already
                // there from before also reports OK.
                if (System.IO.File.Exists(FullPath))
                {

                    // The OK result is raised before the path event.
                    Events.ImageSavedResultInvoke(Enums.ImageCaptureResult.OK);
                    Events.ImageSavedEventInvoke(FullPath);
                }
                else
                {

                    Events.ImageSavedResultInvoke(Enums.ImageCaptureResult.ERROR_SAVING_IMAGE);
                }
            }
            catch (Exception ex)
            {

                // Errors are reported through the event and logged, never rethrown.
                Events.ImageSavedResultInvoke(Enums.ImageCaptureResult.ERROR_SAVING_IMAGE);
                System.Console.WriteLine(ex.ToString());
            }
        }


        /// <summary>
        /// Maps Value linearly from one range onto another. For example, Remap(5, 0, 10, 0, 100)
        /// gives 50. If start1 equals stop1, float division yields Infinity or NaN rather than
        /// throwing.
        /// </summary>
        public float Remap(float Value, float start1, float stop1, float start2, float stop2)
        {
            return start2 + (stop2 - start2) * ((Value - start1) / (stop1 - start1));
        }


        /// <summary>
        /// Write 16 bit tif
        /// </summary>
        /// <param name="FilePath"></param>
        /// <param name="Image16"></param>
        public void Write16BitTif(string FilePath, Image<Gray, UInt16> Image16)
        {

            int width = Image16.Width;
            int height = Image16.Height;

            using (Tiff image = Tiff.Open(FilePath, "w"))
            {
                image.SetField(TiffTag.IMAGEWIDTH, width);
                image.SetField(TiffTag.IMAGELENGTH, height);
                image.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                image.SetField(TiffTag.BITSPERSAMPLE, 16);
                image.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
                // The whole image is written as a single strip.
                image.SetField(TiffTag.ROWSPERSTRIP, height);
                image.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                image.SetField(TiffTag.COMPRESSION, Compression.NONE);
                image.SetField(TiffTag.FILLORDER, FillOrder.MSB2LSB);
                image.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.CENTIMETER);
                image.SetField(TiffTag.XRESOLUTION, this.ImageSaveCredentials.PixelsPerMicron * 10000.0);
                image.SetField(TiffTag.YRESOLUTION, this.ImageSaveCredentials.PixelsPerMicron * 10000.0);


                for (int i = 0; i < height; i++)
                {
                    // Casting ushort to short keeps the same 16 bits; for example, 40000 becomes
                    // -25536 but with an identical bit pattern. BlockCopy therefore emits the
                    // original sample bytes.
                    short[] row = new short[width];

                    for (int j = 0; j < width; j++)
                        row[j] = (short)Image16.Data[i, j, 0];

                    // Each sample takes two bytes, so a row 640 pixels wide needs a 1280-byte
                    // buffer.
                    byte[] buffer = new byte[row.Length * 2];
                    Buffer.BlockCopy(row, 0, buffer, 0, buffer.Length);

                    image.WriteScanline(buffer, i);
                }
            }
        }

    }
}
