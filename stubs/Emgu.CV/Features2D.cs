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

    /// <summary>Emgu's own helpers over matched features (written here as Emgu computes them).</summary>
    public static class Features2DToolbox
    {
        /// <summary>Votes the matches left in mask into a histogram of log scale ratio and rotation; masks those whose bin
        /// holds no more than half the fullest bin's votes. Returns how many stay.</summary>
        public static int VoteForSizeAndOrientation(VectorOfKeyPoint modelKeyPoints, VectorOfKeyPoint observedKeyPoints, VectorOfVectorOfDMatch matches, Mat mask, double scaleIncrement, int rotationBins)
        {
            var kept = Enumerable.Range(0, mask.Height).Where(i => mask.M.Get<byte>(i) != 0).ToArray();
            if (kept.Length == 0) return 0;
            var scale = new double[kept.Length];
            var rotation = new double[kept.Length];
            for (int n = 0; n < kept.Length; n++)
            {
                DMatch m = matches.Items[kept[n]][0];
                KeyPoint model = modelKeyPoints.Items[m.TrainIdx], observed = observedKeyPoints.Items[m.QueryIdx];
                scale[n] = Math.Log10(observed.Size / model.Size);
                double r = observed.Angle - model.Angle;
                rotation[n] = r < 0 ? r + 360 : r;
            }
            double minS = scale.Min(), step = Math.Log10(scaleIncrement);
            int scaleBins = Math.Max(2, (int)Math.Ceiling((scale.Max() - minS) / step));
            var bins = new int[kept.Length];
            var votes = new int[scaleBins * rotationBins];
            for (int n = 0; n < kept.Length; n++)
            {
                int si = (int)Math.Floor((scale[n] - minS) / step), ri = (int)Math.Floor(rotation[n] * rotationBins / 360);
                bins[n] = si >= 0 && si < scaleBins && ri >= 0 && ri < rotationBins ? si * rotationBins + ri : -1;
                if (bins[n] >= 0) votes[bins[n]]++;
            }
            double half = votes.Max() * 0.5;
            int count = 0;
            for (int n = 0; n < kept.Length; n++)
            {
                if (bins[n] >= 0 && votes[bins[n]] > half) count++;
                else mask.M.Set<byte>(kept[n], 0);
            }
            return count;
        }

        /// <summary>RANSAC homography from model to observed points of the matches left in mask (at least 4), or null;
        /// mask keeps only the RANSAC inliers.</summary>
        public static Mat GetHomographyMatrixFromMatchedFeatures(VectorOfKeyPoint model, VectorOfKeyPoint observed, VectorOfVectorOfDMatch matches, Mat mask, double ransacReprojThreshold)
        {
            var kept = Enumerable.Range(0, mask.Height).Where(i => mask.M.Get<byte>(i) != 0).ToArray();
            if (kept.Length < 4) return null;
            var src = kept.Select(i => model.Items[matches.Items[i][0].TrainIdx].Pt).ToArray();
            var dst = kept.Select(i => observed.Items[matches.Items[i][0].QueryIdx].Pt).ToArray();
            using (var s = OpenCvSharp.Mat.FromArray(src)) using (var d = OpenCvSharp.Mat.FromArray(dst)) using (var inliers = new OpenCvSharp.Mat())
            {
                var h = Cv2.FindHomography(s, d, HomographyMethods.Ransac, ransacReprojThreshold, inliers);
                if (h.Empty()) { h.Dispose(); return null; }
                for (int n = 0; n < kept.Length; n++) mask.M.Set<byte>(kept[n], inliers.Get<byte>(n));
                return new Mat(h);
            }
        }
    }
}
