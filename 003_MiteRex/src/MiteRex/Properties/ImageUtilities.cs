/*
 * Declares enums for image file formats, colour channels and image types.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System.Drawing.Imaging;
using CameraLib;
using System.Collections.Concurrent;
using BitMiracle.LibTiff.Classic;
using System.Security.Permissions;
using System.Windows;
using NLog;
using MiteRex.Properties;
using SeldeTia.Properties;

namespace MiteRex.Properties
{
    public enum FileFormat
    {
        jpeg,
        bmp, 
        tiff,
        png,
        /// <summary>
        /// tif and jpg are separate members from tiff and jpeg, so equality checks treat the two
        /// spellings as different values.
        /// </summary>
        tif,
        jpg
    }
    /// <summary>
    /// Blue 0, Green 1 and Red 2 follow the blue-green-red channel order of OpenCV images; Colour 3
    /// lies outside that index range.
    /// </summary>
    public enum Channel { Colour = 3, Red = 2, Green = 1, Blue = 0 }; //ENUMS WITH VALUES RELATING TO CHANNELS.

    public enum ImgType
    {
        jpg,
        tiff,
        bmp
    }
}
