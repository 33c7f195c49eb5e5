/*
 * Checks ImageRegistration against views with a known rotation and shift. Views cuts a 300 x 300
 * window out of a generated scene and draws a copy of it turned about its centre and moved. The
 * first test calls CalculateRotationAndDistance directly. The second feeds a frame through the
 * camera's image event into ImageRegistrationViewModel, then checks that disposing the model stops
 * it reacting.
 */
using System;
using System.Drawing;
using CameraLib;
using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;

namespace MiteRex.Tests.Imaging
{
    public class ImageRegistrationTests
    {
        /// <summary>A 300 x 300 view of a scene, and the same view turned by angle degrees about its centre and shifted.</summary>
        static (Bitmap stationary, Bitmap moving) Views(float angle, int dx, int dy)
        {
            using (var scene = Pictures.Scene(500, 500, 1))
            {
                // The window is cloned as a bitmap of its own because the using block disposes the
                // scene before the method returns.
                var stationary = scene.Clone(new Rectangle(100, 100, 300, 300), scene.PixelFormat);
                var moving = new Bitmap(300, 300, scene.PixelFormat);
                using (var g = Graphics.FromImage(moving))
                {
                    g.Clear(Color.Gray);
                    // Transforms apply to points in reverse order: each point is moved so the
                    // centre sits at the origin, rotated, then moved to the centre plus (dx, dy).
                    // Corners left uncovered stay grey.
                    g.TranslateTransform(150 + dx, 150 + dy);
                    g.RotateTransform(angle);
                    g.TranslateTransform(-150, -150);
                    g.DrawImage(stationary, 0, 0, 300, 300);
                }
                return (stationary, moving);
            }
        }

        [Fact]
        public void TheRotationAndShiftOfOneImageAgainstAnotherAreComputed()
        {
            var (stationary, moving) = Views(5, 0, 0);
            ImageRegistration.CalculateRotationAndDistance(stationary.ToImage<Bgr, byte>().Mat, moving.ToImage<Bgr, byte>().Mat, out float angle, out PointF shift);
            // The angle must be found within 0.2 degrees of the 5 applied.
            Assert.InRange(angle, 4.8, 5.2);
            // Where the stationary image's top-left corner lands: (-150, -150) turned by 5 degrees, plus the centre.
            double c = Math.Cos(5 * Math.PI / 180), s = Math.Sin(5 * Math.PI / 180);
            // At 5 degrees, cos is about 0.9962 and sin about 0.0872, so X is about 150 - 149.43 +
            // 13.07 = 13.6 and Y about 150 - 13.07 - 149.43 = -12.5, each within one pixel.
            Assert.InRange(shift.X, 150 - 150 * c + 150 * s - 1, 150 - 150 * c + 150 * s + 1);
            Assert.InRange(shift.Y, 150 - 150 * s - 150 * c - 1, 150 - 150 * s - 150 * c + 1);
        }

        [Fact]
        public void TheViewModelRegistersEachCameraFrameAgainstTheStationaryImage()
        {
            var (stationary, moving) = Views(0, 12, -7);
            var camera = new BaslerCamera();
            var model = new ImageRegistrationViewModel(stationary.ToImage<Gray, byte>(), camera);
            int completed = 0;
            model.RegistrationCompleted += (s, e) => completed++;

            // Raising the camera's image event directly drives the model, and completed is already
            // 1 when the call returns, so registration happens within the event.
            camera.Events.CameraImageEventInvoke(moving.ToImage<Gray, byte>(), 0, false);
            Assert.Equal(1, completed);
            Assert.InRange(model.RotationAngle, -0.2, 0.2);
            // A pure shift of (12, -7) with no rotation must come back as the translation within
            // one pixel.
            Assert.InRange(model.Translation.X, 11, 13);
            Assert.InRange(model.Translation.Y, -8, -6);

            // After Dispose the same event no longer reaches the model, so the count stays at 1.
            model.Dispose();
            camera.Events.CameraImageEventInvoke(moving.ToImage<Gray, byte>(), 0, false);
            Assert.Equal(1, completed);
        }
    }
}
