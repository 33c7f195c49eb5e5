/*
 * Estimates how a moving image is rotated and shifted relative to a stationary one. Both images
 * are converted to grayscale, and their SIFT descriptors are matched. The matches are filtered by
 * a size and orientation vote, and a homography is fitted to those that survive. The stationary
 * image's corners are mapped through that homography to give an angle in degrees and the new
 * position of the top-left corner.
 */
using System;
using System.Linq;
using Emgu.CV.Features2D;
using Emgu.CV.Structure;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;
using Emgu.CV.XImgproc;
using System.Windows.Shapes;
using System.Drawing;
using System.Windows;
using Emgu.CV.XFeatures2D;


public class ImageRegistration
{
    public static void CalculateRotationAndDistance(Mat stationaryImage, Mat movingImage, out float rotationAngle, out System.Drawing.PointF translation)
    {
        // The caller gets a zero angle and an empty translation when no homography is produced.
        rotationAngle = 0.0f;
        translation = System.Drawing.PointF.Empty;

        // Convert images to grayscale
        using Mat grayStationaryImage = new Mat();
        using Mat grayMovingImage = new Mat();

        // Bgr2Gray expects three-channel input, so callers must pass colour images.
        CvInvoke.CvtColor(stationaryImage, grayStationaryImage, ColorConversion.Bgr2Gray);
        CvInvoke.CvtColor(movingImage, grayMovingImage, ColorConversion.Bgr2Gray);

        // Detect keypoints using the SIFT detector
        using SIFT detector = new SIFT(nFeatures: 500, nOctaveLayers: 4, contrastThreshold: 0.04, edgeThreshold: 10.0, sigma: 1.6);
        using VectorOfKeyPoint keypointModel = new VectorOfKeyPoint();
        using VectorOfKeyPoint keypointObserved = new VectorOfKeyPoint();
        using Mat descriptorsModel = new Mat(), descriptorsObserved = new Mat();
        detector.DetectAndCompute(grayStationaryImage, null, keypointModel, descriptorsModel, false);
        detector.DetectAndCompute(grayMovingImage, null, keypointObserved, descriptorsObserved, false);

        // Match using the BFMatcher
        using BFMatcher matcher = new BFMatcher(DistanceType.L2, false);
        using VectorOfVectorOfDMatch matches = new VectorOfVectorOfDMatch();
        matcher.Add(descriptorsModel);
        // The moving image's descriptors are the query set, so each entry pairs a moving keypoint
        // with its two nearest stationary keypoints.
        matcher.KnnMatch(descriptorsObserved, matches, 2, null, false);

        // Compute homography from the voted matches
        using Mat mask = new Mat(matches.Size, 1, DepthType.Cv8U, 1);
        mask.SetTo(new MCvScalar(255));
        Features2DToolbox.VoteForSizeAndOrientation(keypointModel, keypointObserved, matches, mask, 1.5, 20);
        using Mat homography = Features2DToolbox.GetHomographyMatrixFromMatchedFeatures(keypointModel, keypointObserved, matches, mask, 2);

        if (homography != null)
        {
            // Initialize the region to draw
            using InputArray stationaryArray = stationaryImage.GetInputArray();
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(System.Drawing.Point.Empty, stationaryArray.GetSize());
            System.Drawing.PointF[] points = new System.Drawing.PointF[]
            {
                    new System.Drawing.PointF(rect.Left, rect.Bottom),
                    new System.Drawing.PointF(rect.Right, rect.Bottom),
                    new System.Drawing.PointF(rect.Right, rect.Top),
                    new System.Drawing.PointF(rect.Left, rect.Top)
            };



            // Transform the region to draw
            points = CvInvoke.PerspectiveTransform(points, homography);
            // This is the angle of the mapped bottom edge. If bottom-left lands at (0,100) and
            // bottom-right at (100,200), atan2(100,100) gives 45 degrees.
            rotationAngle = (float)(Math.Atan2(points[1].Y - points[0].Y, points[1].X - points[0].X) * 180 / Math.PI);
            // The rectangle starts at (0,0), so the translation equals where the stationary
            // top-left corner lands in the moving image.
            translation = new System.Drawing.PointF(points[3].X - rect.Left, points[3].Y - rect.Top);
        }

    }
}
