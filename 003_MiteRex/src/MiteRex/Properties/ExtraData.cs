/*
 * Holds the imaging and experiment settings and saves and loads them as one XML document.
 * ImagePropertiesArray owns a list of ImageProperties plus one Setup made of Prepare and
 * Experiment settings. CreateJSON wraps both in an imgProps object and writes it with
 * DataContractSerializer, and CollectJSON reads that shape back and replaces both together. Its
 * other methods edit the list by index and keep each entry's PixelsPerum calibration across the
 * camera's resolutions. CryoProperties and MotorProperties keep their own state with their own
 * defaults and are not part of the saved document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CameraLib;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace MiteRex.Properties
{
    public class ImageProperties
    {
        public CameraImageProperties camProperties;
        public LightImageProperties lightProperties;
        public XYStageImageProperties XYStageImageProperties;


        public int filterIndex = 0;
        public int filterIndex2 = 0;

        public string imgName = "NULL";
        public int FocusValue = -1;
        public bool AutoFocus = false;
        /// <summary>
        /// The array is created for each instance with the pair -4000 and 4000, so instances do not
        /// share it.
        /// </summary>
        public int[] AutoFocusRange = new int[] { -4000, 4000};
        public int Step = 10;
        public ImageProperties()
        {

        }
    }

    public class Prepare
    {
        public double PrepareStepSize = 1.0;
        public double PrepareSections = 100;
        public Prepare()
        {

        }
    }
    public class Experiment
    {
        public ExperimentProperties.Experiment.XYMode XYMode = ExperimentProperties.Experiment.XYMode.Still;
        public string Path = "";
        public string ExperimentName = "";
        public FileFormat FileFormat = FileFormat.jpg;
        public double ExperimentStepSize = 1;
        public double ExperimentSections = 1000;
        public double SampleHeight = -20;
        public string ImageNotes = "Notes";
        public bool isMultiImage = true;
        public bool displayGraticule = false;
        public double XYSettleTime = 0;
        public bool UseAE = false;
        public int SectionsPerAE = 1;
        public int FramesPerAE = 5;
        public double MaxAEExposure = 3;
        public double MaxAEGainExposure = 5;
        public double MaxZVariance = 30;

        public bool UseAutoPause = false;
        public double AutoPauseValue = 50;
        public int UseAutoPause_Once = 0;
        public int AutoPauseValue_Once = 50;

        public bool UseSingleAutoExposure = false;
        public int SingleAutoExposureSection = 10;
        public int SingleAutoExposureFrames = 100;

        public bool UseMaxVariance = false;

        /// <summary>
        /// Created empty for each instance; entries are kept in the order they are added.
        /// </summary>
        public List<StitchingParameters> StitchingParameters = new List<StitchingParameters>();

        public bool CheckFilterDuringRun = false;
    }


    public class StitchingParameters
    {
        public double ExposureCompensation = 0.0;
        public double GainCompensation = 0.0;
        public int FocusCompensation = 0;
    }

    public class Setup
    {
        public Prepare Prepare;
        public Experiment Experiment;
    }

    /// <summary>
    /// Gives the saved document a single root that carries the image list and the setup.
    /// </summary>
    public class imgProps
    {
        public imgProps Clone()
        {
            // MemberwiseClone copies only the two references, so the clone shares the same Setup
            // object and the same list.
            return (imgProps)this.MemberwiseClone();
        }
        public Setup AppSetup { get; set; }
        public List<ImageProperties> ImageProperties { get; set; }
    }
    public class ImagePropertiesArray
    {
        public List<ImageProperties> ImageProps = new List<ImageProperties>();
        public Setup ApplicationSetup = new Setup();
        public ImagePropertiesArray CreateCopy()
        {
            // The list is new, so adding or removing entries on the copy leaves this one
            // unchanged. Its ImageProperties objects and ApplicationSetup are the same instances,
            // though, so edits to them show in both copies.
            ImagePropertiesArray copy = (ImagePropertiesArray)this.MemberwiseClone();
            copy.ImageProps = new List<ImageProperties>(ImageProps);
            return copy;
        }

        public void CreateJSON(string SavePath)
        {
            if (File.Exists(SavePath))
            {
                File.Delete(SavePath);
            }

            var wrapper = new imgProps();
            wrapper.ImageProperties = this.ImageProps;
            wrapper.AppSetup = this.ApplicationSetup;

            // The types shown here carry no contract attributes, so DataContractSerializer writes
            // them by their public fields and properties. Renaming a member changes its element
            // name, and files written earlier will no longer map onto it.
            var serializer = new DataContractSerializer(typeof(imgProps));
            using (var xmlWriter = new XmlTextWriter(SavePath, System.Text.Encoding.UTF8))
            {
                xmlWriter.Formatting = Formatting.Indented;
                serializer.WriteObject(xmlWriter, wrapper);
                xmlWriter.Flush();
            }
        }

        /// <summary>
        /// Returns 0 when the file was read and both ImageProps and ApplicationSetup were replaced.
        /// Returns 1 when any step throws, for example a missing file, malformed XML or a document
        /// with no image list. On 1 the current settings are left as they were, because both
        /// assignments come after every call that can throw.
        /// </summary>
        public int CollectJSON(string ReadPath)
        {
            int Success = 0;

            var wrapper = new imgProps();
            var ser = new DataContractSerializer(typeof(imgProps));

            bool isXml = false;
            try
            {
                string jsonText = File.ReadAllText(ReadPath);
                using (XmlTextReader _ = new XmlTextReader(ReadPath))
                {
                    isXml = true;
                }

                if (isXml)
                {
                    using (FileStream fs = new FileStream(ReadPath, FileMode.Open, FileAccess.Read))
                    {
                        wrapper = (imgProps)ser.ReadObject(fs);
                    }
                    // ToList gives this object its own list rather than the one held by the
                    // wrapper.
                    this.ImageProps = wrapper.ImageProperties.ToList();
                    this.ApplicationSetup = wrapper.AppSetup;
                }
                else
                {
                    Success = 1;
                }
            }
            catch
            {
                Success = 1;
            }

            return Success;
        }

        /// <summary>
        /// Scales a calibration by the ratio of the two sums. For example, Original {1920,1080}
        /// sums to 3000 and Desired {960,540} sums to 1500, so the factor is 0.5 and 2.0 becomes
        /// 1.0. If Original sums to zero, the double division gives infinity or NaN instead of
        /// throwing.
        /// </summary>
        public double RemapPixelValue(int[] Original, int[] Desired, double OriginalPixelsPerUM)
        {

            double OriginalSum = Original.Sum();
            double DesiredSum = Desired.Sum();
            double ScaleFactor = DesiredSum / OriginalSum;

            return ScaleFactor * OriginalPixelsPerUM;
        }

        /// <summary>
        /// Writes PixelsPerum into the entry's calibration map for every shot and live resolution
        /// the camera reports, and finally for the trimmed Resolution itself. Every listed
        /// resolution therefore ends up with the same value.
        /// </summary>
        public void AddChangeImageDistancePerPixel(int ImagePropsIndex, string Resolution, double PixelsPerum, CameraLib.Camera Camera)
        {
            ImageProperties properties = GetIndex(ImagePropsIndex);

            Resolution = Resolution.Trim();

            //Go through all shot resolutions and give same distance per pixel.

            foreach (string item in Camera.GetShotResolutions())
            {
                // Each key is written inside its own try, so a failure on one resolution is
                // printed to the console and the loop goes on to the next.
                try
                {
                    if (item != null)
                    {
                        if (item != Resolution)
                        {

                            if (properties.camProperties.CalibratedResolutionIndex.ContainsKey(item))
                            {
                                properties.camProperties.CalibratedResolutionIndex[item] = PixelsPerum;
                            }
                            else
                            {
                                properties.camProperties.CalibratedResolutionIndex.Add(item, PixelsPerum);
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }

            }


            //Go through all live resolutions and give same distance per pixel.
            foreach (string item in Camera.GetLiveResolutions())
            {
                try
                {
                    if (item != null)
                    {
                        if (item != Resolution)
                        {

                            if (properties.camProperties.CalibratedResolutionIndex.ContainsKey(item))
                            {
                                properties.camProperties.CalibratedResolutionIndex[item] = PixelsPerum;
                            }
                            else
                            {
                                properties.camProperties.CalibratedResolutionIndex.Add(item, PixelsPerum);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }


            // The requested resolution is written last and outside any try. An error here reaches
            // the caller, and the entry is then not passed to AlterImageSetup.
            if (properties.camProperties.CalibratedResolutionIndex.ContainsKey(Resolution))
            {
                properties.camProperties.CalibratedResolutionIndex[Resolution] = PixelsPerum;
            }
            else
            {
                properties.camProperties.CalibratedResolutionIndex.Add(Resolution, PixelsPerum);
            }

            // properties is the same object held in the list, so the map changes already show
            // there. This stores it back at the same index, subject to AlterImageSetup's range
            // check.
            AlterImageSetup(ImagePropsIndex, properties);
            //VAlue of pixels per um
        }

        /// <summary>
        /// Exists is set only when ImagePropsIndex is not -1. With -1 it keeps whatever value the
        /// caller passed in.
        /// </summary>
        public double GetImageDistancePerPixel(int ImagePropsIndex, string Resolution, ref bool Exists)
        {
            // This default is returned whenever no calibrated value is found: for index -1, for a
            // missing key, or when the lookup throws.
            double Value = 0.0002;

            // An index other than -1 is looked up before the try, so an out-of-range index throws
            // to the caller instead of giving the default.
            ImageProperties properties = ImagePropsIndex != -1 ? GetIndex(ImagePropsIndex) : null;

            if (ImagePropsIndex != -1)
            {
                try
                {
                    if (properties.camProperties.CalibratedResolutionIndex.ContainsKey(Resolution))
                    {
                        Value = properties.camProperties.CalibratedResolutionIndex[Resolution];
                        Exists = true;
                    }
                    else
                    {
                        Exists = false;
                    }
                }
                catch
                {
                    Exists = false;
                }
            }
            else
            {

            }
            return Value;
        }

        public ImageProperties GetIndex(int Index)
        {
            // Uses the list indexer directly, so an index outside 0 to Count-1 throws
            // ArgumentOutOfRangeException.
            return ImageProps[Index];
        }

        public void AddImageSetup(ImageProperties imageProperties)
        {

            ImageProps.Add(imageProperties);
        }

        public void UpdateApplicationSettings(Experiment experiment, Prepare prepare)
        {
            // A fresh Setup holds the given objects by reference, so later edits to those objects
            // change the stored settings.
            ApplicationSetup = new Setup();
            ApplicationSetup.Prepare = prepare;
            ApplicationSetup.Experiment = experiment;
        }
        public void AlterImageSetup(int Index, ImageProperties imageProperties)
        {
            // -1 and indexes at or past Count are ignored silently. Other negative values reach
            // the list indexer, which throws.
            if (Index != -1 && Index < ImageProps.Count)
                ImageProps[Index] = imageProperties;
        }

        public void RemoveImageSetup(int Index)
        {
            // The list always keeps at least one entry, so removing the last one does nothing.
            if (ImageProps.Count > 1)
            {
                try
                {
                    // An invalid index is swallowed here, so the caller gets no sign that nothing
                    // was removed.
                    ImageProps.RemoveAt(Index);
                }
                catch
                {

                }
            }
        }
    }
    public class CryoProperties
    {
        public bool isConnected = false;

    }
    public class MotorProperties
    {
        /// <summary>
        /// Cast from the constructor's int without a range check, and fixed once the object is
        /// built.
        /// </summary>
        public readonly MotorTypes MotorType;
        public readonly string ComPort;
        public bool SequenceRunning = false;
        /// <summary>
        /// The sequence arrays hold four values each, while MaxPositions and Position hold two.
        /// </summary>
        public decimal[] SequencePositions = new decimal[4] { 0, 0, 0, 0 };
        public decimal[] SequenceSpeeds = new decimal[4] { 0, 0, 0, 0 };
        public decimal SequenceAcceleration = 20;
        public decimal StepSize = 0;
        public decimal[] MaxPositions = new decimal[2] { 10000, 10000 };
        public decimal OperationSpeed = 10;
        public decimal OperationAcceleration = 30;
        public decimal OperationTorque = 20;
        public bool Moving = false;
        public bool isConnected = false;
        public decimal[] Position = new decimal[2] { 0, 0 };
        public int MotorStatus = 0;
        public MotorProperties(int type, string COMPORT)
        {
            MotorType = (MotorTypes)type;
            ComPort = COMPORT;
        }
    }
}
