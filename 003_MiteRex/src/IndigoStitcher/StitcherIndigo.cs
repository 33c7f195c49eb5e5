// The in-house IndigoStitcher library: stitches a montage's grid of tiles by
// placing each tile at the offsets between neighbours (found by matching, loaded from a file or given), blending overlaps.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using IndigoStitcher.Enums;
using Newtonsoft.Json;
using SeldeTia.Util;

namespace IndigoStitcher.Enums
{
    /// <summary>Which neighbour offsets are found by matching: along a row (column to column), down a column (row to row)
    /// or both; offsets not matched place the tiles edge to edge.</summary>
    public enum FeatureFinders { Row, Col, Both }

    /// <summary>How an overlap is joined: the later tile covers the earlier, or both are mixed on a linear ramp over the blend width.</summary>
    public enum BlendingType { None, Linear }

    /// <summary>On: the tiles are stitched in grey.</summary>
    public enum GrayColours { Off, On }
}

namespace IndigoStitcher
{
    /// <summary>
    /// A stitch profile (the transform) and the stitching it does. Tiles are a folder's images in name order, laid out
    /// imagesPerRow to a row (row by row; a reversed path fills each row from the right, serpentine every other row
    /// backwards, reversed vertical from the bottom). The transform holds, in pixels of tiles resized to resize %, the
    /// offset of each column's tile from the one before it (row) and of each row's tile from the one above it (col).
    /// Every method runs to its end before it returns and then raises MethodComplete with what it did or what failed.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class StitcherIndigo
    {
        public event EventHandler<string> MethodComplete;
        public event EventHandler<Image<Bgr, byte>> UIUpdate;
        public event EventHandler<string> NotificationUpdate;

        /// <summary>The last stitched image (null while none, or when the last stitch failed).</summary>
        public Image<Bgr, byte> CurrentImage;

        /// <summary>The file name the found transform is saved under, beside the tiles.</summary>
        public const string TransformFileName = "IndigoStitch.json";

        [JsonProperty] public double resize = 100;
        [JsonProperty] int imageWidth, imageHeight, imageCount, imagesPerRow = 1;
        [JsonProperty] bool reversedVertical, reversedPath, serpentine, colBlending, rowBlending;
        [JsonProperty] int[] blend = { 0, 0 };
        [JsonProperty] GrayColours colour;
        [JsonProperty] BlendingType blending;
        [JsonProperty] Point[] row = new Point[0], col = new Point[0];

        string folder = "";
        bool saveTransform;
        FeatureFinders finders;
        List<Image<Bgr, byte>> tiles = new List<Image<Bgr, byte>>();

        /// <summary>Reads a folder's tiles for RunFeatureMatcherOnLoadedImages; blend = {between columns, between rows} in pixels.</summary>
        public void LoadImages(string folder, int imagesPerRow, double resize, bool reversedVertical, bool reversedPath, bool serpentine, bool colBlending, bool rowBlending, bool saveTransform, int[] blend, FeatureFinders finders, GrayColours colour, BlendingType blending)
        {
            // The transform is reset first, so offsets from an earlier file are cleared. The count
            // and tile size are filled from the tiles below.
            CreateFromCustom(0, 0, 0, imagesPerRow, resize, reversedVertical, reversedPath, serpentine, colBlending, rowBlending, blend, colour, new Point[0], new Point[0], (int)blending);
            this.folder = folder;
            this.saveTransform = saveTransform;
            this.finders = finders;
            // This must follow the reset, because ReadTiles resizes and greys by the settings just
            // stored. The size it gives is that of the last file before resizing.
            tiles = ReadTiles(folder, out Size size);
            imageCount = tiles.Count;
            imageWidth = size.Width;
            imageHeight = size.Height;
            NotificationUpdate?.Invoke(this, "Loaded " + tiles.Count + " images from " + folder);
        }

        /// <summary>Finds the offsets between neighbouring loaded tiles (each offset from the best matching pair), stitches them and saves the transform.</summary>
        public void RunFeatureMatcherOnLoadedImages()
        {
            // CurrentImage is cleared first so that any early return leaves it null.
            CurrentImage = null;
            if (tiles.Count == 0)
            {
                MethodComplete?.Invoke(this, "No images to stitch in " + folder);
                return;
            }
            // Each tile is greyed once, because it may sit in up to four pairs.
            var grey = tiles.Select(Grey).ToList();
            var at = Cells(tiles.Count);
            // An empty cell in a short last row gives -1, and Best skips pairs holding it.
            Func<int, int, int> index = (r, c) => Array.FindIndex(at, p => p == new Point(c, r));
            int rows = Rows();
            // There is one offset per column gap, chosen from its pairs in every row. For example,
            // 3 per row and 2 rows give 2 offsets, each the best of 2 pairs.
            row = finders == FeatureFinders.Col ? new Point[0] : Enumerable.Range(0, imagesPerRow - 1)
                .Select(k => Best(Enumerable.Range(0, rows).Select(r => new[] { index(r, k), index(r, k + 1) }), grey, true)).ToArray();
            // A single row gives an empty range, so col stays empty.
            col = finders == FeatureFinders.Row ? new Point[0] : Enumerable.Range(0, rows - 1)
                .Select(k => Best(Enumerable.Range(0, imagesPerRow).Select(c => new[] { index(k, c), index(k + 1, c) }), grey, false)).ToArray();
            NotificationUpdate?.Invoke(this, "Offsets along a row: " + string.Join(" ", row) + "; down a column: " + string.Join(" ", col));
            Stitch(tiles);
            string file = Path.Combine(folder, TransformFileName);
            if (saveTransform)
                File.WriteAllText(file, JsonConvert.SerializeObject(this, Formatting.Indented));
            MethodComplete?.Invoke(this, "Stitched " + tiles.Count + " images" + (saveTransform ? ", stitch saved to " + file : ""));
        }

        /// <summary>Stitches a folder's tiles with the transform as it is; saves the result to outFile when one is given.</summary>
        public void ApplyStichAsIs(string folder, string outFile = null)
        {
            CurrentImage = null;
            var found = ReadTiles(folder, out Size size);
            // The cells and offsets are laid out for imageCount tiles, so a folder with any other
            // count is not stitched.
            if (found.Count == 0 || found.Count != imageCount)
            {
                MethodComplete?.Invoke(this, "Found " + found.Count + " images in " + folder + ", the stitch takes " + imageCount);
                return;
            }
            Stitch(found);
            if (outFile != null)
                CurrentImage.Save(outFile);
            MethodComplete?.Invoke(this, "Stitched " + folder + (outFile != null ? " to " + outFile : ""));
        }

        /// <summary>A transform from given offsets: row[k] places column k+1 from column k, col[k] row k+1 from row k.</summary>
        public void CreateFromCustom(int imageWidth, int imageHeight, int imageCount, int imagesPerRow, double resize, bool reversedVertical, bool reversedPath, bool serpentine, bool colBlending, bool rowBlending, int[] blend, GrayColours colour, Point[] row, Point[] col, int blendingType)
        {
            this.imageWidth = imageWidth;
            this.imageHeight = imageHeight;
            this.imageCount = imageCount;
            // The floor of 1 keeps Rows and Cells from dividing by zero.
            this.imagesPerRow = Math.Max(1, imagesPerRow);
            this.resize = resize;
            this.reversedVertical = reversedVertical;
            this.reversedPath = reversedPath;
            this.serpentine = serpentine;
            this.colBlending = colBlending;
            this.rowBlending = rowBlending;
            // The array is kept, not copied. blend[0] and blend[1] are read only when blending is
            // not None and the matching flag is set.
            this.blend = blend;
            this.colour = colour;
            this.row = row;
            this.col = col;
            // Stitch ramps for any value other than None, including values outside the enum.
            blending = (BlendingType)blendingType;
        }

        public void LoadTransformFromFile(string path)
        {
            // Fields absent from the file keep their current values.
            JsonConvert.PopulateObject(File.ReadAllText(path), this);
        }

        /// <summary>{columns (images per row), rows}.</summary>
        public int[] GetRowsAndColsCount()
        {
            return new[] { imagesPerRow, Rows() };
        }

        /// <summary>
        /// This is a ceiling division: 10 tiles at 4 per row give 3 rows.
        /// </summary>
        int Rows() => (imageCount + imagesPerRow - 1) / imagesPerRow;

        /// <summary>The grid cell (X column, Y row) of each tile, by its place in name order.</summary>
        Point[] Cells(int count)
        {
            int rows = (count + imagesPerRow - 1) / imagesPerRow;
            return Enumerable.Range(0, count).Select(i =>
            {
                int r = i / imagesPerRow, c = i % imagesPerRow;
                // The serpentine flip comes before the reversed-path flip. With both at 3 per row,
                // tile 0 lands in column 2 and tile 3 in column 0.
                if (serpentine && r % 2 == 1) c = imagesPerRow - 1 - c;
                if (reversedPath) c = imagesPerRow - 1 - c;
                // With reversedVertical, the first tile lands in the last row.
                return new Point(c, reversedVertical ? rows - 1 - r : r);
            }).ToArray();
        }

        List<Image<Bgr, byte>> ReadTiles(string folder, out Size size)
        {
            size = Size.Empty;
            var read = new List<Image<Bgr, byte>>();
            // Ordinal order puts "img10" before "img2", so tiles must be named to sort in path
            // order.
            foreach (string file in DirectoryTools.GetImageFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
            {
                using (Mat m = CvInvoke.Imread(file, ImreadModes.AnyColor))
                {
                    Image<Bgr, byte> tile = m.ToImage<Bgr, byte>();
                    size = new Size(tile.Width, tile.Height);
                    if (resize != 100)
                        tile = tile.Resize(Math.Max(1, (int)Math.Round(tile.Width * resize / 100)), Math.Max(1, (int)Math.Round(tile.Height * resize / 100)), Inter.Linear);
                    if (colour == GrayColours.On)
                        tile = tile.Convert<Gray, byte>().Convert<Bgr, byte>();
                    read.Add(tile);
                }
            }
            return read;
        }

        /// <summary>Places the tiles by the transform (an offset not held places tiles edge to edge) and blends them into CurrentImage.</summary>
        void Stitch(List<Image<Bgr, byte>> images)
        {
            // The first tile's size stands in for any offset not held. Callers pass at least one
            // image.
            int w = images[0].Width, h = images[0].Height;
            // A tile sits at the sum of the row offsets for the columns before it plus the col
            // offsets for the rows above it. With row = {(90,2)} and col = {(3,70)}, cell (1,1)
            // sits at (93,72).
            var at = Cells(images.Count).Select(p => new Point(
                Enumerable.Range(0, p.X).Sum(k => k < row.Length ? row[k].X : w) + Enumerable.Range(0, p.Y).Sum(k => k < col.Length ? col[k].X : 0),
                Enumerable.Range(0, p.X).Sum(k => k < row.Length ? row[k].Y : 0) + Enumerable.Range(0, p.Y).Sum(k => k < col.Length ? col[k].Y : h))).ToArray();
            // Offsets may be negative, so everything is shifted to make the smallest position 0.
            int x0 = at.Min(p => p.X), y0 = at.Min(p => p.Y);
            int width = images.Select((t, i) => at[i].X - x0 + t.Width).Max(), height = images.Select((t, i) => at[i].Y - y0 + t.Height).Max();
            var sum = new float[height, width, 3];
            var weight = new float[height, width];
            for (int i = 0; i < images.Count; i++)
            {
                byte[,,] d = images[i].Data;
                int th = d.GetLength(0), tw = d.GetLength(1);
                for (int y = 0; y < th; y++)
                    for (int x = 0; x < tw; x++)
                    {
                        int my = at[i].Y - y0 + y, mx = at[i].X - x0 + x;
                        // The horizontal ramp blends between columns and the vertical ramp between
                        // rows; their product is the pixel's weight.
                        float f = blending == BlendingType.None ? 1 : Ramp(x, tw, colBlending ? blend[0] : 0) * Ramp(y, th, rowBlending ? blend[1] : 0);
                        // Without blending, each pixel is reset so that the later tile wholly
                        // covers the earlier one.
                        if (blending == BlendingType.None)
                            sum[my, mx, 0] = sum[my, mx, 1] = sum[my, mx, 2] = weight[my, mx] = 0;
                        for (int ch = 0; ch < 3; ch++)
                            sum[my, mx, ch] += f * d[y, x, ch];
                        weight[my, mx] += f;
                    }
            }
            var result = new Image<Bgr, byte>(width, height);
            byte[,,] o = result.Data;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    for (int ch = 0; ch < 3; ch++)
                        o[y, x, ch] = weight[y, x] > 0 ? (byte)Math.Round(sum[y, x, ch] / weight[y, x]) : (byte)0;
            CurrentImage = result;
            UIUpdate?.Invoke(this, CurrentImage);
        }

        /// <summary>A pixel's share at d from a tile's edge (n long): rises linearly over the blend width from both edges.</summary>
        static float Ramp(int d, int n, int width) => width <= 0 ? 1 : Math.Min(1f, (Math.Min(d, n - 1 - d) + 1f) / (width + 1));

        /// <summary>The offset of the pair of tiles (first, next) that agree best; with no pair, edge to edge.</summary>
        Point Best(IEnumerable<int[]> pairs, List<float[,]> grey, bool alongRow)
        {
            // The pair with the highest correlation wins.
            var found = pairs.Where(p => p[0] >= 0 && p[1] >= 0).Select(p => Match(grey[p[0]], grey[p[1]], alongRow)).OrderByDescending(m => m.Item2).ToList();
            return found.Count > 0 ? found[0].Item1 : alongRow ? new Point(grey[0].GetLength(1), 0) : new Point(0, grey[0].GetLength(0));
        }

        static float[,] Grey(Image<Bgr, byte> tile)
        {
            byte[,,] d = tile.Data;
            var g = new float[d.GetLength(0), d.GetLength(1)];
            for (int y = 0; y < g.GetLength(0); y++)
                for (int x = 0; x < g.GetLength(1); x++)
                    g[y, x] = 0.114f * d[y, x, 0] + 0.587f * d[y, x, 1] + 0.299f * d[y, x, 2];
            return g;
        }

        /// <summary>Where b's top-left lies in a's frame, next along a row or below in a column, overlapping by 10 to 90%:
        /// the best normalised cross-correlation of the overlap, searched on copies about 100 pixels wide, refined at full size.</summary>
        static Tuple<Point, double> Match(float[,] a, float[,] b, bool alongRow)
        {
            // s brings the shorter side to about 100: 1000x800 gives s = 8, a 125x100 copy. A
            // short side under 200 gives s = 1.
            int s = Math.Max(1, Math.Min(a.GetLength(0), a.GetLength(1)) / 100);
            float[,] ca = Shrink(a, s), cb = Shrink(b, s);
            int h = ca.GetLength(0), w = ca.GetLength(1);
            // Along a row, b starts 10 to 90% of the width to the right and up to a quarter of the
            // height up or down. Down a column, the roles of width and height swap.
            Point p = alongRow ? Search(ca, cb, w / 10, w * 9 / 10, -h / 4, h / 4).Item1 : Search(ca, cb, -w / 4, w / 4, h / 10, h * 9 / 10).Item1;
            // The full-size search covers plus or minus s around the coarse point: (60,2) with s =
            // 8 searches x 472..488 and y 8..24.
            return Search(a, b, p.X * s - s, p.X * s + s, p.Y * s - s, p.Y * s + s);
        }

        static Tuple<Point, double> Search(float[,] a, float[,] b, int x0, int x1, int y0, int y1)
        {
            // If every offset overlaps by fewer than 2 pixels, Point.Empty is returned with a
            // MinValue score.
            var best = Tuple.Create(Point.Empty, double.MinValue);
            for (int dy = y0; dy <= y1; dy++)
                for (int dx = x0; dx <= x1; dx++)
                {
                    double score = Correlation(a, b, dx, dy);
                    if (score > best.Item2)
                        best = Tuple.Create(new Point(dx, dy), score);
                }
            return best;
        }

        static double Correlation(float[,] a, float[,] b, int dx, int dy)
        {
            int xa = Math.Max(0, dx), xb = Math.Min(a.GetLength(1), dx + b.GetLength(1)), ya = Math.Max(0, dy), yb = Math.Min(a.GetLength(0), dy + b.GetLength(0));
            // An overlap under 2 pixels either way scores MinValue, so it never beats a real
            // overlap.
            if (xb - xa < 2 || yb - ya < 2)
                return double.MinValue;
            double sa = 0, sb = 0, saa = 0, sbb = 0, sab = 0;
            int n = (xb - xa) * (yb - ya);
            for (int y = ya; y < yb; y++)
                for (int x = xa; x < xb; x++)
                {
                    double va = a[y, x], vb = b[y - dy, x - dx];
                    sa += va; sb += vb; saa += va * va; sbb += vb * vb; sab += va * vb;
                }
            // This is Pearson correlation, from -1 to 1. A flat overlap has zero variance and
            // scores 0.
            double cov = sab - sa * sb / n, var = (saa - sa * sa / n) * (sbb - sb * sb / n);
            return var > 0 ? cov / Math.Sqrt(var) : 0;
        }

        /// <summary>The mean of each s by s block.</summary>
        static float[,] Shrink(float[,] a, int s)
        {
            // With s = 1 the same array is returned, not a copy.
            if (s == 1)
                return a;
            // Rows and columns left over past a multiple of s are dropped: 205 with s = 2 gives
            // 102.
            var r = new float[a.GetLength(0) / s, a.GetLength(1) / s];
            for (int y = 0; y < r.GetLength(0) * s; y++)
                for (int x = 0; x < r.GetLength(1) * s; x++)
                    r[y / s, x / s] += a[y, x] / (s * s);
            return r;
        }
    }
}
