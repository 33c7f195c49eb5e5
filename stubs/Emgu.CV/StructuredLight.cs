// Stands in for Emgu.CV.StructuredLight: phase-shifted sinusoidal fringe patterns and the phase maps computed from their captures.
using System;
using System.Drawing;
using Emgu.CV.Util;
using Emgu.Util;
using OpenCvSharp;
using Size = System.Drawing.Size;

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
            // OpenCV draws marker points into the patterns when setMarkers is true, whereas this
            // stub throws.
            if (setMarkers) throw new NotSupportedException("Markers are not drawn by this stand-in");
            Width = width; Height = height; Periods = nbrOfPeriods; Shift = shiftValue; Horizontal = horizontal;
        }

        /// <summary>Wrapped phase from the first three captures I_k = A + B sin(phi + k*shift): solved per pixel for
        /// A, B cos(phi), B sin(phi); phi = atan2 (32-bit float, -pi..pi). Shadow (0) where B is under one grey level.</summary>
        public void ComputePhaseMap(IInputArrayOfArrays patternImages, IOutputArray wrappedPhaseMap, IOutputArray shadowMask = null)
        {
            // OpenCV's FAPS method finds the phase by Fourier-assisted analysis of the captures,
            // whereas here the first three are solved directly per pixel, so phase maps and shadow
            // masks can differ from OpenCV's.
            var v = patternImages as VectorOfMat ?? throw new ArgumentException("ComputePhaseMap takes a VectorOfMat");
            if (v.Size < 3) throw new ArgumentException("Three phase-shifted captures are needed");
            var I = new float[3][];
            for (int k = 0; k < 3; k++)
                using (var f = new OpenCvSharp.Mat()) { v[k].M.ConvertTo(f, MatType.CV_32F); f.GetArray(out I[k]); }
            // Rows of the inverse of [1, sin(k*shift), cos(k*shift)], k = 0..2.
            var a = new double[3, 3];
            for (int k = 0; k < 3; k++) { a[k, 0] = 1; a[k, 1] = Math.Sin(k * Shift); a[k, 2] = Math.Cos(k * Shift); }
            var inv = Invert3(a);
            int rows = v[0].Height, cols = v[0].Width;
            var phase = new float[rows * cols];
            var shadow = new byte[rows * cols];
            for (int p = 0; p < phase.Length; p++)
            {
                double c = 0, s = 0;
                for (int k = 0; k < 3; k++) { c += inv[1, k] * I[k][p]; s += inv[2, k] * I[k][p]; }
                phase[p] = (float)Math.Atan2(s, c);
                shadow[p] = (byte)(Math.Sqrt(c * c + s * s) >= 1 ? 255 : 0);
            }
            Put(wrappedPhaseMap, rows, cols, MatType.CV_32F, phase);
            if (shadowMask != null) Put(shadowMask, rows, cols, MatType.CV_8U, shadow);
        }

        /// <summary>Plain unwrapping along each row: steps over pi are taken as 2*pi wraps; shadowed pixels are 0 and skipped.</summary>
        public void UnwrapPhaseMap(IInputArray wrappedPhaseMap, IOutputArray unwrappedPhaseMap, Size camSize, IInputArray shadowMask = null)
        {
            // OpenCV unwraps with a histogram-based, reliability-guided method over the whole map,
            // whereas this stub walks each row on its own, so results can differ, most where
            // shadow splits a row.
            float[] w; byte[] m = null;
            int rows, cols;
            using (var s = wrappedPhaseMap.GetInputArray()) { s.M.GetArray(out w); rows = s.M.Rows; cols = s.M.Cols; }
            if (shadowMask != null) using (var k = shadowMask.GetInputArray()) k.M.GetArray(out m);
            var u = new float[w.Length];
            for (int y = 0; y < rows; y++)
            {
                double offset = 0, last = double.NaN;
                for (int x = 0; x < cols; x++)
                {
                    int p = y * cols + x;
                    if (m != null && m[p] == 0) continue;
                    if (!double.IsNaN(last)) offset -= 2 * Math.PI * Math.Round((w[p] - last) / (2 * Math.PI));
                    last = w[p];
                    u[p] = (float)(w[p] + offset);
                }
            }
            Put(unwrappedPhaseMap, rows, cols, MatType.CV_32F, u);
        }

        internal static void Put<T>(IOutputArray dst, int rows, int cols, MatType type, T[] pixels) where T : unmanaged
        {
            using (var m = new OpenCvSharp.Mat(rows, cols, type)) using (var d = dst.GetOutputArray()) { m.SetArray(pixels); m.CopyTo(d.M); }
        }

        static double[,] Invert3(double[,] a)
        {
            var r = new double[3, 3];
            double det = 0;
            for (int i = 0; i < 3; i++) det += a[0, i] * (a[1, (i + 1) % 3] * a[2, (i + 2) % 3] - a[1, (i + 2) % 3] * a[2, (i + 1) % 3]);
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[j, i] = (a[(i + 1) % 3, (j + 1) % 3] * a[(i + 2) % 3, (j + 2) % 3] - a[(i + 1) % 3, (j + 2) % 3] * a[(i + 2) % 3, (j + 1) % 3]) / det;
            return r;
        }
    }

    public static class StructuredLightInvoke
    {
        /// <summary>Three 8-bit fringe patterns, 127.5 + 127.5 sin(2*pi*x/period + k*shift), period = size / periods,
        /// varying along x (or y when horizontal).</summary>
        public static bool Generate(SinusoidalPattern structuredLightPattern, IOutputArrayOfArrays patternImages)
        {
            var p = structuredLightPattern;
            var v = patternImages as VectorOfMat ?? throw new ArgumentException("Generate takes a VectorOfMat");
            int period = (p.Horizontal ? p.Height : p.Width) / p.Periods;
            if (period <= 0) return false;
            v.Items.Clear();
            for (int k = 0; k < 3; k++)
            {
                var px = new byte[p.Width * p.Height];
                for (int y = 0; y < p.Height; y++)
                    for (int x = 0; x < p.Width; x++)
                        px[y * p.Width + x] = (byte)Math.Round(127.5 + 127.5 * Math.Sin(2 * Math.PI * (p.Horizontal ? y : x) / period + k * p.Shift));
                var m = new Mat();
                SinusoidalPattern.Put(m, p.Height, p.Width, MatType.CV_8U, px);
                v.Items.Add(m);
            }
            return true;
        }
    }
}
