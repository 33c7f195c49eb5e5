/*
 * Exercises DirectoryTools on a throwaway folder. It covers building an image save path, counting
 * image files by extension, and listing and comparing folders. It also checks the
 * CurrentImageInformation index of saved images, and tests the free-space check against the size
 * of a synthetic image.
 */
using System.Collections.Generic;
using System.IO;
using Emgu.CV;
using Emgu.CV.Structure;
using MiteRex.HighLevelDeviceControl;
using MiteRex.Properties;
using SeldeTia.Util;
using Xunit;

namespace MiteRex.Tests.Imaging
{
    public class DirectoryToolsTests
    {
        [Fact]
        public void PathsCountsFolderComparisonAndTheSavedImageIndex()
        {
            using (var dir = new TempFolder())
            {
                string section = dir["section"];
                // The number is zero-padded to six digits after the prefix, so prefix "S" and 12
                // give S000012.tiff. The test expects the section folder to exist once the call
                // returns.
                Assert.Equal(Path.Combine(section, "S000012.tiff"), DirectoryTools.ImageSavePathCreator(section, "S", 12, ImgType.tiff, true));
                Assert.True(Directory.Exists(section));
                foreach (string f in new[] { "a.jpg", "b.BMP", "c.txt", "sub/d.tif" }) // extensions in any case
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(section, f)));
                    File.WriteAllText(Path.Combine(section, f), "");
                }
                // Three of the four files have image extensions in mixed case, one of them in a
                // subfolder. GetNumberofFiles counts 3 and GetImageFiles yields 2.
                Assert.Equal(3, DirectoryTools.GetNumberofFiles(section));
                Assert.Equal(2, DirectoryTools.GetImageFiles(section).Count);
                // Against the 3 files counted above, a threshold of 3 gives true and 4 gives
                // false.
                Assert.True(DirectoryTools.ConditionalImageCount(section, 3));
                Assert.False(DirectoryTools.ConditionalImageCount(section, 4));

                Directory.CreateDirectory(dir["another"]);
                List<string> folders = DirectoryTools.GetFolders(dir.Path);
                // The folders come back with "another" first, although "section" was created
                // earlier.
                Assert.Equal(new[] { dir["another"], section }, folders);
                // CompareLists keeps the entries of the first list that are absent from the
                // second.
                Assert.Equal(new[] { section }, DirectoryTools.CompareLists(folders, new List<string> { dir["another"] }));

                var index = new CurrentImageInformation(2);
                index.AddImage(Path.Combine(section, "a.jpg"), "Red");
                index.AddImage(Path.Combine(section, "b.bmp"), "Blue");
                // The second image added sits at first index 1, and ShortImageFiles holds just the
                // file name.
                Assert.Equal(Path.Combine(section, "b.bmp"), index.GetFullName(1, 0));
                Assert.Equal("a.jpg", index.ShortImageFiles[0][0]);
                // An index past the end (2 for a size of 2), or any index into an index of size 0,
                // gives an empty string rather than throwing.
                Assert.Equal("", new CurrentImageInformation(2).GetFullName(2, 0));
                Assert.Equal("", new CurrentImageInformation(0).GetFullName(0, 0));
            }
        }

        [Fact]
        public void FreeSpaceIsCheckedAgainstTheSizeOfTheImagesToCome()
        {
            using (var dir = new TempFolder())
            {
                long free = 0, size = 0;
                // 2000 x 1500 x 3 bytes is 9 000 000 bytes, which divided by 1024 x 1024 truncates
                // to 8, the size asserted below.
                var image = new Image<Bgr, byte>(2000, 1500);  // 9 000 000 bytes: 8 MB
                Assert.True(DirectoryTools.CheckSpace(ref free, ref size, dir.Path, image, 1));
                // Free space is reported in MB for the drive holding the folder. The tolerance of
                // 10 allows for other writes between the two readings.
                long drive = new DriveInfo(dir.Path).TotalFreeSpace / (1024 * 1024);
                Assert.InRange(free, drive - 10, drive + 10);
                Assert.Equal(8, size);
                // The image count is chosen so that count x 8 MB exceeds the free space less 300.
                // With 1000 MB free, (700 / 8) + 2 = 89 images need 712 MB, more than 700, so the
                // check must fail.
                Assert.False(DirectoryTools.CheckSpace(ref free, ref size, dir.Path, image, (int)((free - 300) / 8) + 2));
            }
        }
    }
}
