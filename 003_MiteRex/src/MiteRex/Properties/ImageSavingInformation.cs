/*
 * Holds where and how images are saved: folder, name prefix, container folder, multi-folder flag
 * and image format, jpg by default.
 */
using System.Xml.Serialization;


namespace MiteRex.Properties
{
    public class ImageSavingInformation
    {


        public string FolderPath;
        public string ImagePrefix;
        public string ContatinerFolderName;
        public bool MultiImageFolders = false;
        public ImgType ImgType = ImgType.jpg;

    }
}
