// Stands in for Basler pylon .NET (Basler.Pylon): the names of the camera parameters the code reads and writes.
namespace Basler.Pylon
{
    /// <summary>
    /// Only the camera parameters listed here exist in this stub, while pylon's PLCamera names far
    /// more; any other parameter must be added here before code can use it.
    /// </summary>
    public static class PLCamera
    {
        public static readonly Name<double> AcquisitionFrameRate = new Name<double>("AcquisitionFrameRate");
        public static readonly Name<double> AutoExposureTimeLowerLimit = new Name<double>("AutoExposureTimeLowerLimit");
        public static readonly Name<double> AutoExposureTimeUpperLimit = new Name<double>("AutoExposureTimeUpperLimit");
        public static readonly Name<double> AutoGainLowerLimit = new Name<double>("AutoGainLowerLimit");
        public static readonly Name<double> AutoGainUpperLimit = new Name<double>("AutoGainUpperLimit");
        public static readonly Name<double> AutoTargetBrightness = new Name<double>("AutoTargetBrightness");
        public static readonly Name<double> BslContrast = new Name<double>("BslContrast");
        public static readonly Name<double> ExposureTime = new Name<double>("ExposureTime");
        public static readonly Name<double> Gain = new Name<double>("Gain");
        public static readonly Name<double> NoiseReduction = new Name<double>("NoiseReduction");
        public static readonly Name<double> SharpnessEnhancement = new Name<double>("SharpnessEnhancement");

        public static readonly Name<long> AutoFunctionROIWidth = new Name<long>("AutoFunctionROIWidth");
        public static readonly Name<long> AutoFunctionROIHeight = new Name<long>("AutoFunctionROIHeight");
        public static readonly Name<long> AutoFunctionROIOffsetX = new Name<long>("AutoFunctionROIOffsetX");
        public static readonly Name<long> AutoFunctionROIOffsetY = new Name<long>("AutoFunctionROIOffsetY");
        public static readonly Name<long> BinningHorizontal = new Name<long>("BinningHorizontal");
        public static readonly Name<long> Width = new Name<long>("Width");
        public static readonly Name<long> Height = new Name<long>("Height");
        public static readonly Name<long> OffsetX = new Name<long>("OffsetX");
        public static readonly Name<long> OffsetY = new Name<long>("OffsetY");
        public static readonly Name<long> SensorWidth = new Name<long>("SensorWidth");
        public static readonly Name<long> SensorHeight = new Name<long>("SensorHeight");

        public static readonly Name<bool> AcquisitionFrameRateEnable = new Name<bool>("AcquisitionFrameRateEnable");
        public static readonly Name<bool> AutoFunctionROIUseBrightness = new Name<bool>("AutoFunctionROIUseBrightness");
        public static readonly Name<bool> CenterX = new Name<bool>("CenterX");
        public static readonly Name<bool> CenterY = new Name<bool>("CenterY");

        public static readonly Name<string> DeviceModelName = new Name<string>("DeviceModelName");

        public static readonly AutoFunctionProfileEnum AutoFunctionProfile = new AutoFunctionProfileEnum();
        public static readonly BinningHorizontalModeEnum BinningHorizontalMode = new BinningHorizontalModeEnum();
        public static readonly BinningSelectorEnum BinningSelector = new BinningSelectorEnum();
        public static readonly ExposureAutoEnum ExposureAuto = new ExposureAutoEnum();
        public static readonly GainAutoEnum GainAuto = new GainAutoEnum();
        public static readonly LightSourcePresetEnum LightSourcePreset = new LightSourcePresetEnum();
        public static readonly PgiModeEnum PgiMode = new PgiModeEnum();
        public static readonly ShutterModeEnum ShutterMode = new ShutterModeEnum();
        public static readonly PixelFormatEnum PixelFormat = new PixelFormatEnum();

        public class AutoFunctionProfileEnum : EnumName { public readonly string GainMinimum = "GainMinimum"; internal AutoFunctionProfileEnum() : base("AutoFunctionProfile") { } }
        public class BinningHorizontalModeEnum : EnumName { public readonly string Average = "Average"; internal BinningHorizontalModeEnum() : base("BinningHorizontalMode") { } }
        public class BinningSelectorEnum : EnumName { public readonly string Sensor = "Sensor"; internal BinningSelectorEnum() : base("BinningSelector") { } }
        /// <summary>
        /// Only Off and Continuous are defined here, while pylon's ExposureAuto and GainAuto
        /// enumerations also offer Once.
        /// </summary>
        public class ExposureAutoEnum : EnumName { public readonly string Off = "Off", Continuous = "Continuous"; internal ExposureAutoEnum() : base("ExposureAuto") { } }
        public class GainAutoEnum : EnumName { public readonly string Off = "Off", Continuous = "Continuous"; internal GainAutoEnum() : base("GainAuto") { } }
        public class LightSourcePresetEnum : EnumName { public readonly string Off = "Off"; internal LightSourcePresetEnum() : base("LightSourcePreset") { } }
        public class PgiModeEnum : EnumName { public readonly string On = "On"; internal PgiModeEnum() : base("PgiMode") { } }
        public class ShutterModeEnum : EnumName { public readonly string Rolling = "Rolling", GlobalResetRelease = "GlobalResetRelease"; internal ShutterModeEnum() : base("ShutterMode") { } }
        public class PixelFormatEnum : EnumName { public readonly string Mono8 = "Mono8"; internal PixelFormatEnum() : base("PixelFormat") { } }
    }

    public static class PLCameraInstance
    {
        public static readonly Name<long> MaxNumBuffer = new Name<long>("MaxNumBuffer");
    }
}
