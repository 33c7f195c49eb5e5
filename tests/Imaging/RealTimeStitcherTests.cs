/*
 * Builds a stitching profile once from montage tiles. Both RealTimeStitcher classes, the
 * HighLevelDeviceControl one and the MiteRex.Stitcher one, then apply it to a queued section
 * folder and write a JPEG under Montage and the prefix in the save folder. A second test queues an
 * empty section and expects a report of the shortfall and no montage file.
 */
using System.IO;
using IndigoStitcher;
using IndigoStitcher.Enums;
using Xunit;
using HighLevel = MiteRex.HighLevelDeviceControl.Stitcher;

namespace MiteRex.Tests.Imaging
{
    public class RealTimeStitcherTests
    {
        static StitcherIndigo Profile(TempFolder dir)
        {
            // Only the tiles written to the profile folder are needed, so the returned scene is
            // disposed at once.
            Pictures.Montage(dir["profile"], 1).Dispose();
            var indigo = new StitcherIndigo();
            // The profile uses seed 1 and the sections use seed 2: different content in the same
            // layout, so the transform found on one applies to the other.
            indigo.LoadImages(dir["profile"], 3, 100, false, false, false, true, true, true, new[] { 5, 5 }, FeatureFinders.Both, GrayColours.Off, BlendingType.Linear);
            indigo.RunFeatureMatcherOnLoadedImages();
            return indigo;
        }

        [Fact]
        public void BothStitchEachQueuedSectionIntoMontageProfile()
        {
            using (var dir = new TempFolder())
            using (var scene = Pictures.Montage(dir["section"], 2))
            using (var expected = Pictures.AsSavedJpeg(scene, dir["scene.jpg"]))
            {
                var indigo = Profile(dir);

                var fuller = new HighLevel.RealTimeStitcher();
                fuller.Init(dir["save"], indigo);
                fuller.AddFolder(new HighLevel.StitcherSaveProperties(dir["section"], "P", 7));
                // The name is the prefix, an underscore and the number padded to six digits: 7
                // gives P_000007.jpg.
                string montage = Path.Combine(dir["save"], "Montage", "P", "P_000007.jpg");
                // The wait also requires the worker to be idle, not only the file to exist, before
                // the file is read.
                Pictures.WaitFor(() => File.Exists(montage) && !fuller.stitchBW.IsBusy);
                using (var stitched = Pictures.Load(montage))
                    Assert.InRange(Pictures.Difference(stitched, expected), 0, 1);

                var older = new MiteRex.Stitcher.RealTimeStitcher();
                older.Init(dir["save"], indigo);
                // The same profile is reused, and number 8 keeps this montage apart from the first
                // one's file.
                older.AddFolder(new MiteRex.Stitcher.StitcherSaveProperties(dir["section"], "P", 8));
                montage = Path.Combine(dir["save"], "Montage", "P", "P_000008.jpg");
                Pictures.WaitFor(() => File.Exists(montage) && !older.stitchBW.IsBusy);
                using (var stitched = Pictures.Load(montage))
                    Assert.InRange(Pictures.Difference(stitched, expected), 0, 1);
            }
        }

        [Fact]
        public void AnEmptySectionFolderIsReportedAndNothingSaved()
        {
            using (var dir = new TempFolder())
            {
                var indigo = Profile(dir);
                Directory.CreateDirectory(dir["section"]);
                var rts = new HighLevel.RealTimeStitcher();
                string report = null, notSaved = null;
                // Only the "Found" report and the not-saved message are kept from the stitcher's
                // updates.
                rts.ExperimentInfoUpdate += (s, e) => { if (e.StartsWith("Found")) report = e; if (e.StartsWith("[STITCHER] Montage not saved")) notSaved = e; };
                rts.Init(dir["save"], indigo);
                rts.AddFolder(new HighLevel.StitcherSaveProperties(dir["section"], "P", 1));
                Pictures.WaitFor(() => report != null && notSaved != null);
                // The report compares the 0 images found with the 6 the profile's stitch needs.
                Assert.Equal("Found 0 images in " + dir["section"] + ", the stitch takes 6", report);
                // Passes if the montage folder is absent or empty.
                Assert.False(Directory.Exists(Path.Combine(dir["save"], "Montage", "P")) && Directory.GetFiles(Path.Combine(dir["save"], "Montage", "P")).Length > 0);
            }
        }
    }
}
