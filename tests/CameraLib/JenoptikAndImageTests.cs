/*
 * Checks two camera paths. A Jenoptik discovery must stop at the licence-key error and leave the
 * camera neither initialised nor connected. A 16-bit TIFF written by a Basler camera is read back
 * with LibTiff to check its bit depth, its resolution and one pixel value.
 */
using System;
using BitMiracle.LibTiff.Classic;
using CameraLib;
using DijLibCSharp;
using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;

namespace MiteRex.Tests.CameraLibTests
{
    public class JenoptikAndImageTests
    {
        [Fact]
        public void JenoptikStopsAtTheRefusedLicence()
        {
            var dij = new DijClass();
            int response = dij.DiscoverCameras(true);
            Assert.Equal("E_CAMERA_KEY_MGR_INVALID_KEY_CHAR_", Enums.DijError_t_toString(response));
            Assert.False(dij.CameraProperties.isInit);
            Assert.False(dij.CameraProperties.Connected);
        }

        [Fact]
        public void SixteenBitTifsKeepTheirValuesAndResolution()
        {
            Camera camera = new BaslerCamera();
            var grey16 = new Image<Gray, ushort>(3, 2);
            // The image is 3 wide and 2 high, and Data is indexed row, column, channel, so this
            // sets row 1, column 2.
            grey16.Data[1, 2, 0] = 60000;

            // 0.5 pixels per micron times 10,000 microns per centimetre gives the 5000 checked as
            // YRESOLUTION.
            camera.ImageSaveCredentials.PixelsPerMicron = 0.5;
            string path16 = Pixels.TempPath("sixteen") + ".tif";
            camera.Write16BitTif(path16, grey16);
            using (Tiff tif = Tiff.Open(path16, "r"))
            {
                Assert.Equal(16, tif.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt());
                Assert.Equal(5000, tif.GetField(TiffTag.YRESOLUTION)[0].ToDouble(), 3);
                byte[] row = new byte[tif.ScanlineSize()];
                // Row 0 is read first so that row 1 is reached in sequence, as LibTiff's scanline
                // reading expects.
                tif.ReadScanline(row, 0);
                tif.ReadScanline(row, 1);
                // Column 2 at two bytes per sample starts at byte 2 × 2 = 4 of the scanline.
                Assert.Equal(60000, BitConverter.ToUInt16(row, 4));
            }
        }
    }
}
