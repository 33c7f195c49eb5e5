// Stands in for Emgu.CV.StructuredLight: phase-shifted sinusoidal patterns and their phase maps.
using System;
using System.Drawing;
using Emgu.CV.Util;
using Emgu.Util;

namespace Emgu.CV.StructuredLight
{
    public class SinusoidalPattern : UnmanagedObject
    {
        public enum Method { Faps = 2 }

        internal readonly int Width, Height, Periods;
        internal readonly float Shift;
        internal readonly bool Horizontal;

        public SinusoidalPattern(int width, int height, int nbrOfPeriods, float shiftValue, Method methodId, int nbrOfPixelsBetweenMarkers, bool horizontal, bool setMarkers, VectorOfPointF markersLocation)
        {
            Width = width; Height = height; Periods = nbrOfPeriods; Shift = shiftValue; Horizontal = horizontal;
        }

        public void ComputePhaseMap(IInputArrayOfArrays patternImages, IOutputArray wrappedPhaseMap, IOutputArray shadowMask = null)
        {
            throw new NotImplementedException();
        }

        public void UnwrapPhaseMap(IInputArray wrappedPhaseMap, IOutputArray unwrappedPhaseMap, Size camSize, IInputArray shadowMask = null)
        {
            throw new NotImplementedException();
        }
    }

    public static class StructuredLightInvoke
    {
        public static bool Generate(SinusoidalPattern structuredLightPattern, IOutputArrayOfArrays patternImages)
        {
            throw new NotImplementedException();
        }
    }
}
