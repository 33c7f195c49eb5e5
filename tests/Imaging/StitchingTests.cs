/*
 * Drives the Stitching class on generated sections, each a folder holding a row of overlapping
 * tiles cut from one scene. StartReccuringStitcher works through the dataset's section_N
 * subfolders in turn, saving each as a numbered panorama and raising BackgroundStitchComplete with
 * the result text as sender. StitchIndividualFolder stitches one folder on request, and the second
 * test checks it leaves the recurring stitcher's count and completed list untouched. The work runs
 * in the background, so results, CurrentStatus and CurrentStitch are polled with WaitFor.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using MiteRex.Properties;
using SeldeTia.Imaging.StitchingOpenCV;
using Xunit;

namespace MiteRex.Tests.Imaging
{
    public class StitchingTests
    {
        // Three 280 x 400 tiles, 160 apart, of a 600 x 400 scene.
        static void Section(string folder, int seed, int tiles)
        {
            // With a step of 160, the third tile spans 320 to 600, reaching the scene's full
            // width. Fewer tiles cover only part of it.
            using (var scene = Pictures.Scene(600, 400, seed))
                Pictures.Tiles(scene, folder, tiles, 1, new Size(280, 400), new Size(160, 0));
        }

        static void AssertPanorama(string file)
        {
            using (var stitched = Pictures.Load(file))
            {
                // The panorama must come within 10 px of the 600 x 400 scene in each direction.
                Assert.InRange(stitched.Width, 590, 610);
                Assert.InRange(stitched.Height, 390, 410);
            }
        }

        [Fact]
        public void TheRecurringStitcherStitchesEachSectionOnceFullPausesResumesSkipsAndStops()
        {
            using (var dir = new TempFolder())
            {
                Section(Path.Combine(dir["dataset"], "section_0"), 3, 3);
                var stitching = new Stitching();
                var results = new List<string>();
                // The list is locked because the handler adds to it while the test thread reads
                // it.
                stitching.BackgroundStitchComplete += (s, e) => { lock (results) results.Add((string)s); };
                stitching.StartReccuringStitcher(dir["dataset"], new ImageSavingInformation { ContatinerFolderName = dir["stitched"], ImagePrefix = "S", ImgType = ImgType.jpg }, 3, false);
                Pictures.WaitFor(() => results.Count == 1);
                // The first section's three tiles stitch Ok and are saved under the prefix with a
                // six-digit number starting at 0.
                Assert.Equal("Ok", results[0]);
                AssertPanorama(Path.Combine(dir["stitched"], "S000000.jpg"));

                // section_1 gets a single tile, so the stitcher stops short of the 3 it was
                // started with and reports "Waiting ->1/3".
                Section(Path.Combine(dir["dataset"], "section_1"), 4, 1);
                Pictures.WaitFor(() => stitching.properties.CurrentStatus.StartsWith("Waiting ->1/3"));
                stitching.PauseStitcher();
                Assert.True(stitching.properties.isPaused);
                stitching.ResumeStitcher();
                // After Skip the short section is recorded with ErrNeedMoreImgs, and CurrentStitch
                // moves on to 2.
                stitching.Skip();
                Pictures.WaitFor(() => stitching.properties.CurrentStitch == 2);
                Assert.Equal("ErrNeedMoreImgs", results[1]);

                stitching.StopRecurringStitcher();
                // Stopping is observed through isAborted, so the test polls for it.
                Pictures.WaitFor(() => stitching.properties.isAborted);
            }
        }

        [Fact]
        public void AOneOffStitchLeavesTheRecurringStitchersFolderAndCountAlone()
        {
            using (var dir = new TempFolder())
            {
                Section(Path.Combine(dir["dataset"], "section_0"), 3, 3);
                Section(dir["other"], 5, 3);
                var stitching = new Stitching();
                stitching.StartReccuringStitcher(dir["dataset"], new ImageSavingInformation { ContatinerFolderName = dir["stitched"], ImagePrefix = "S", ImgType = ImgType.jpg }, 3, false);
                // CurrentStitch reaches 1 once section_0 is done, and section_1 then leaves the
                // recurring stitcher waiting.
                Pictures.WaitFor(() => stitching.properties.CurrentStitch == 1);
                Section(Path.Combine(dir["dataset"], "section_1"), 4, 1);
                Pictures.WaitFor(() => stitching.properties.CurrentStatus.StartsWith("Waiting ->1/3"));

                // The one-off stitch takes its output folder from FolderPath rather than
                // ContatinerFolderName, giving One000007.jpg in the folder named one.
                stitching.StitchIndividualFolder(dir["other"], new ImageSavingInformation { FolderPath = dir["one"], ImagePrefix = "One", ImgType = ImgType.jpg }, 7, false);
                Pictures.WaitFor(() => File.Exists(Path.Combine(dir["one"], "One000007.jpg")) && stitching.properties.CurrentStatus.StartsWith("Complete"));

                // The recurring count is still 1 and section_1 is not among the completed
                // stitches, so the one-off run advanced neither.
                Assert.Equal(1, stitching.properties.CurrentStitch);
                Assert.DoesNotContain(Path.Combine(dir["dataset"], "section_1"), stitching.properties.CompletedStitches);
                stitching.StopRecurringStitcher();
            }
        }

        [Fact]
        public void OneFolderIsStitchedOnDemandWithoutTheRecurringStitcher()
        {
            using (var dir = new TempFolder())
            {
                Section(dir["section"], 5, 3);
                var stitching = new Stitching();
                string result = null;
                // The result text arrives as the event's sender.
                stitching.BackgroundStitchComplete += (s, e) => result = (string)s;
                stitching.StitchIndividualFolder(dir["section"], new ImageSavingInformation { FolderPath = dir["stitched"], ImagePrefix = "One", ImgType = ImgType.jpg }, 7, false);
                Pictures.WaitFor(() => result != null);
                Assert.Equal("Ok", result);
                AssertPanorama(Path.Combine(dir["stitched"], "One000007.jpg"));

                result = null;
                // A folder that does not exist yields a result starting with "Stitch Error:".
                stitching.StitchIndividualFolder(dir["missing"], new ImageSavingInformation { FolderPath = dir["stitched"], ImagePrefix = "One", ImgType = ImgType.jpg }, 9, false);
                Pictures.WaitFor(() => result != null);
                Assert.StartsWith("Stitch Error:", result);

                // Files that are no images: the stitcher's error is the result, not the last one's Ok.
                Directory.CreateDirectory(dir["broken"]);
                File.WriteAllText(Path.Combine(dir["broken"], "a.jpg"), "not an image");
                File.WriteAllText(Path.Combine(dir["broken"], "b.jpg"), "not an image");
                result = null;
                stitching.StitchIndividualFolder(dir["broken"], new ImageSavingInformation { FolderPath = dir["stitched"], ImagePrefix = "One", ImgType = ImgType.jpg }, 8, false);
                Pictures.WaitFor(() => result != null);
                // With two unreadable files, the result must still be the stitcher's error.
                Assert.StartsWith("Stitch Error:", result);
            }
        }
    }
}
