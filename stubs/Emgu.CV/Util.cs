// Stands in for Emgu.CV.Util: the std::vector wrappers the code uses.
using System.Collections.Generic;
using System.Linq;
using Emgu.Util;
using OpenCvSharp;

namespace Emgu.CV.Util
{
    public class VectorOfMat : UnmanagedObject, IInputArrayOfArrays, IOutputArrayOfArrays
    {
        internal readonly List<Mat> Items = new List<Mat>();
        public int Size => Items.Count;
        public Mat this[int index] => Items[index];
        public void Push(Mat value) => Items.Add(value.Clone());
        public void Push<TDepth>(CvArray<TDepth> value) where TDepth : new()
        {
            using (var a = value.GetInputArray()) Items.Add(new Mat(a.M.Clone()));
        }
        internal OpenCvSharp.Mat[] Mats => Items.Select(m => m.M).ToArray();

        /// <summary>The calls that take a vector of Mats (Stitch, Generate, ComputePhaseMap) read its items; no single-Mat view.</summary>
        public InputArray GetInputArray() => throw new System.NotSupportedException("A vector of Mats has no single-Mat view");
        public OutputArray GetOutputArray() => throw new System.NotSupportedException("A vector of Mats has no single-Mat view");
    }

    public class VectorOfKeyPoint : UnmanagedObject, IInputArray
    {
        internal KeyPoint[] Items = new KeyPoint[0];
        public int Size => Items.Length;

        /// <summary>As an array OpenCV sees a vector of n KeyPoints as n rows of their 28 raw bytes.</summary>
        public InputArray GetInputArray()
        {
            if (Size == 0) return new InputArray(new OpenCvSharp.Mat(), true);
            using (var v = OpenCvSharp.Mat.FromPixelData(Size, 1, MatType.CV_8UC(28), Items)) return new InputArray(v.Clone(), true);
        }
    }

    public class VectorOfVectorOfDMatch : UnmanagedObject
    {
        internal DMatch[][] Items = new DMatch[0][];
        public int Size => Items.Length;
    }

    /// <summary>Only passed as null (SinusoidalPattern's marker locations).</summary>
    public class VectorOfPointF : UnmanagedObject { }
}
