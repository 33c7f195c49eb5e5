using System;
using System.Linq;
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
        public void ImageHelpersConvertRemapAndWriteTifs()
        {
            Camera camera = new BaslerCamera();
            var grey16 = new Image<Gray, ushort>(3, 2);
            grey16.Data[1, 2, 0] = 60000;
            var grey8 = new Image<Gray, byte>(3, 2);
            grey8.Data[1, 2, 0] = 200;
            var rgb = new Image<Rgb, byte>(3, 2);
            rgb.Data[0, 0, 0] = 255;

            Assert.Equal(200, camera.GetBGRByteFromIInput(grey8).Data[1, 2, 1]);
            Assert.Equal(255, camera.GetBGRByteFromIInput(rgb).Data[0, 0, 2]);
            Assert.Equal(3, camera.GetBGRByteFromIInput(grey16).Width);
            Assert.Null(camera.GetBGRByteFromIInput(new Image<Bgr, byte>(3, 2)));
            Assert.Equal(50f, camera.Remap(5, 0, 10, 0, 100));

            camera.ImageSaveCredentials.PixelsPerMicron = 0.5;
            string path8 = Pixels.TempPath("eight") + ".tif", path16 = Pixels.TempPath("sixteen") + ".tif";
            camera.Write8BitTif(path8, grey8);
            camera.Write16BitTif(path16, grey16);
            foreach (var (path, bits, value) in new[] { (path8, 8, 200), (path16, 16, 60000) })
                using (Tiff tif = Tiff.Open(path, "r"))
                {
                    Assert.Equal(bits, tif.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt());
                    Assert.Equal(5000, tif.GetField(TiffTag.YRESOLUTION)[0].ToDouble(), 3);
                    byte[] row = new byte[tif.ScanlineSize()];
                    tif.ReadScanline(row, 0);
                    tif.ReadScanline(row, 1);
                    Assert.Equal(value, bits == 8 ? row[2] : BitConverter.ToUInt16(row, 4));
                }
        }
    }
}
