// Stands in for Emgu.CV.Features2D: SIFT/AKAZE features and brute-force matching (OpenCvSharp), and Emgu's Features2DToolbox.
using System;
using System.Linq;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;
using Emgu.Util;
using OpenCvSharp;

namespace Emgu.CV.Features2D
{
    public abstract class Feature2D : UnmanagedObject
    {
        internal OpenCvSharp.Feature2D F;

        public void DetectAndCompute(IInputArray image, IInputArray mask, VectorOfKeyPoint keyPoints, IOutputArray descriptors, bool useProvidedKeyPoints)
        {
            using (var s = image.GetInputArray()) using (var k = mask?.GetInputArray())
            {
                KeyPoint[] found = keyPoints.Items;
                if (descriptors == null) { if (!useProvidedKeyPoints) found = F.Detect(s.M, k?.M); }
                else using (var d = descriptors.GetOutputArray())
                {
                    if (useProvidedKeyPoints) F.Compute(s.M, ref found, d.M);
                    else F.DetectAndCompute(s.M, k?.M, out found, d.M);
                }
                keyPoints.Items = found;
            }
        }
        protected override void DisposeObject() { F?.Dispose(); }
    }

    public class SIFT : Feature2D
    {
        public SIFT(int nFeatures = 0, int nOctaveLayers = 3, double contrastThreshold = 0.04, double edgeThreshold = 10, double sigma = 1.6)
        {
            F = OpenCvSharp.Features2D.SIFT.Create(nFeatures, nOctaveLayers, contrastThreshold, edgeThreshold, sigma);
        }
    }

    public class KAZE
    {
        public enum Diffusivity { PmG2 = 1 }
    }

    public class AKAZE : Feature2D
    {
        public enum DescriptorType { Mldb = 5 }
        public AKAZE(DescriptorType descriptorType = DescriptorType.Mldb, int descriptorSize = 0, int descriptorChannels = 3, float threshold = 0.001f, int nOctaves = 4, int nOctaveLayers = 4, KAZE.Diffusivity diffusivity = KAZE.Diffusivity.PmG2)
        {
            F = OpenCvSharp.AKAZE.Create((AKAZEDescriptorType)descriptorType, descriptorSize, descriptorChannels, threshold, nOctaves, nOctaveLayers, (KAZEDiffusivityType)diffusivity);
        }
    }

    public abstract class DescriptorMatcher : UnmanagedObject
    {
        internal OpenCvSharp.DescriptorMatcher D;

        public void Add(IInputArray modelDescriptors)
        {
            using (var m = modelDescriptors.GetInputArray()) D.Add(new[] { m.M.Clone() });
        }
        public void KnnMatch(IInputArray queryDescriptors, VectorOfVectorOfDMatch matches, int k, IInputArray mask = null, bool compactResult = false)
        {
            using (var q = queryDescriptors.GetInputArray()) using (var m = mask?.GetInputArray())
                matches.Items = D.KnnMatch(q.M, k, m == null ? null : new[] { m.M }, compactResult);
        }
        protected override void DisposeObject() { D?.Dispose(); }
    }

    public class BFMatcher : DescriptorMatcher
    {
        public BFMatcher(DistanceType distanceType, bool crossCheck = false) { D = new OpenCvSharp.BFMatcher((NormTypes)distanceType, crossCheck); }
    }

    public static class Features2DToolbox
    {
        public static int VoteForSizeAndOrientation(VectorOfKeyPoint modelKeyPoints, VectorOfKeyPoint observedKeyPoints, VectorOfVectorOfDMatch matches, Mat mask, double scaleIncrement, int rotationBins)
        {
            throw new NotImplementedException();
        }

        public static Mat GetHomographyMatrixFromMatchedFeatures(VectorOfKeyPoint model, VectorOfKeyPoint observed, VectorOfVectorOfDMatch matches, Mat mask, double ransacReprojThreshold)
        {
            throw new NotImplementedException();
        }
    }
}
