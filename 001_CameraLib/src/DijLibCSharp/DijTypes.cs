using System;

namespace DijLibCSharp
{
    // Which value of a parameter DijSDK_Get*Parameter returns (its query argument).
    public enum ParameterType
    {
        Current, Minimum, Maximum
    }

    // Values of ParameterIdExposureControlMode (0 is manual).
    public enum DijSDK_EExposureControlMode
    {
        DijSDK_EExposureControlModeManual, DijSDK_EExposureControlModeNormalAuto
    }

    // Values of ParameterIdImageCaptureTriggerOutputModeT1..T3 that SetTrigger(0..3) writes.
    public enum TriggerOutputMode
    {
        None, FallingRampLuma, RisingRampLuma, RisingEdgeLuma
    }

    public static class Util
    {
        // A C string from a fixed char buffer: up to the first NUL, less `trim` characters at the end; null gives "".
        public static string ConvertCharToString(char[] chars, int trim)
        {
            // Anything after the first NUL is dropped, so {'a','b','\0','x'} gives "ab".
            string s = chars == null ? "" : new string(chars).Split('\0')[0];
            // Math.Max stops a trim longer than the string from throwing; such a trim gives "".
            return s.Substring(0, Math.Max(0, s.Length - trim));
        }
    }
}
