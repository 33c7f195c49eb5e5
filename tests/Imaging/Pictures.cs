using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

namespace MiteRex.Tests.Imaging
{
    /// <summary>Generated pictures for the imaging tests, and a temporary folder.</summary>
    static class Pictures
    {
        /// <summary>A textured scene: many filled shapes of random colours on grey.</summary>
        public static Bitmap Scene(int width, int height, int seed)
        {
            // A fixed seed makes the same scene for the same arguments.
            var random = new Random(seed);
            var scene = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(scene))
            {
                g.Clear(Color.Gray);
                // There is one shape per 150 pixels, for example 1666 shapes on 500 x 500.
                for (int i = 0; i < width * height / 150; i++)
                    using (var brush = new SolidBrush(Color.FromArgb(random.Next(256), random.Next(256), random.Next(256))))
                    {
                        // Positions start at -10 so shapes also reach over the left and top edges.
                        // Sizes run from 4 to 29 px.
                        var r = new Rectangle(random.Next(-10, width), random.Next(-10, height), random.Next(4, 30), random.Next(4, 30));
                        if (i % 2 == 0) g.FillEllipse(brush, r); else g.FillRectangle(brush, r);
                    }
            }
            return scene;
        }

        /// <summary>Cuts the scene into cols x rows tiles of size, one every step, saved row by row as folder/tile_NN.ext.</summary>
        public static void Tiles(Bitmap scene, string folder, int cols, int rows, Size size, Size step, string ext = ".bmp")
        {
            Directory.CreateDirectory(folder);
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    using (var tile = scene.Clone(new Rectangle(c * step.Width, r * step.Height, size.Width, size.Height), PixelFormat.Format24bppRgb))
                        tile.Save(Path.Combine(folder, "tile_" + (r * cols + c).ToString("00") + ext), ext == ".bmp" ? ImageFormat.Bmp : ImageFormat.Jpeg);
        }

        /// <summary>A montage's tiles: a 260 x 180 scene cut into 3 x 2 tiles of 100 px, 80 px apart; returns the scene.</summary>
        public static Bitmap Montage(string folder, int seed)
        {
            var scene = Scene(260, 180, seed);
            // Columns start at x = 0, 80 and 160, and 160 + 100 = 260. Rows start at y = 0 and 80,
            // and 80 + 100 = 180. The six tiles cover the scene exactly.
            Tiles(scene, folder, 3, 2, new Size(100, 100), new Size(80, 80));
            return scene;
        }

        /// <summary>Mean absolute difference per channel between two pictures of the same size.</summary>
        public static double Difference(Bitmap a, Bitmap b)
        {
            Assert(a.Size == b.Size, "sizes differ: " + a.Size + " / " + b.Size);
            double sum = 0;
            for (int y = 0; y < a.Height; y++)
                for (int x = 0; x < a.Width; x++)
                {
                    Color p = a.GetPixel(x, y), q = b.GetPixel(x, y);
                    sum += Math.Abs(p.R - q.R) + Math.Abs(p.G - q.G) + Math.Abs(p.B - q.B);
                }
            // The result is 0 for identical pictures and at most 255.
            return sum / (3.0 * a.Width * a.Height);
        }

        /// <summary>The picture as OpenCV writes it to a JPEG file (what a stitched montage of it is saved as), read back.</summary>
        public static Bitmap AsSavedJpeg(Bitmap picture, string file)
        {
            // OpenCV re-encodes the picture through a BMP, so the JPEG comes from OpenCV's
            // encoder, not GDI+. The extension of file picks the format.
            picture.Save(file + ".bmp", ImageFormat.Bmp);
            Emgu.CV.CvInvoke.Imwrite(file, Emgu.CV.CvInvoke.Imread(file + ".bmp", Emgu.CV.CvEnum.ImreadModes.AnyColor));
            return Load(file);
        }

        public static Bitmap Load(string file)
        {
            // A Bitmap built from a file keeps that file open until disposed. The copy lets the
            // file be deleted.
            using (var b = new Bitmap(file)) return new Bitmap(b);
        }

        public static void WaitFor(Func<bool> done, int timeoutMs = 20000)
        {
            // This polls every 20 ms and fails the test with "timed out" once timeoutMs has
            // passed.
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!done())
            {
                Assert(DateTime.Now < until, "timed out");
                Thread.Sleep(20);
            }
        }

        static void Assert(bool ok, string message) { if (!ok) throw new Xunit.Sdk.XunitException(message); }
    }

    sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// Every instance gets its own folder under the temp path.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "miterex-" + Guid.NewGuid().ToString("N"));
        public TempFolder() { Directory.CreateDirectory(Path); }
        public string this[string name] => System.IO.Path.Combine(Path, name);
        /// <summary>
        /// A file still held open leaves the folder in place rather than failing the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
    }
}
