/*
 * Static file-system helpers for stitching and image saving: they list and diff subfolders, count
 * image files by extension, build zero-padded numbered save paths, check and clear output folders,
 * and estimate disk and memory use. Several helpers create the folder they are given when it is
 * missing, so a query can create a directory.
 */
using System;


using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using Emgu.CV;
using System.Windows.Forms;
using Emgu.CV.Structure;
using MiteRex.Properties;

namespace SeldeTia.Util

{
    public static class DirectoryTools
    {

        /// <summary>
        /// Reads the process's private memory, prints it in GiB and returns the byte count times
        /// 10^-10 truncated, so 3,000,000,000 bytes gives 0 and 25,000,000,000 gives 2.
        /// </summary>
        public static long GetAvaliableMemory()
        {
            long memory = Process.GetCurrentProcess().PrivateMemorySize64;
            Console.WriteLine(memory/(1024.0*1024*1024));
          
            return (long)(memory * Math.Pow(10,-10));

        }
        /// <summary>
        /// Creates the folder if missing and returns 0 when it still does not exist.
        /// </summary>
        public static long GetHardDriveFreeSpace(string FilePath)
        {

           long output =0; 
            bool Folder = CheckIfFolderExists(FilePath, true);

            if (Folder)
            {
                DirectoryInfo di = new DirectoryInfo(FilePath);
                DriveInfo drinfo = new DriveInfo(di.Root.FullName);
                output = drinfo.TotalFreeSpace;

            }



            return output;
        }
        /// <summary>
        /// Assumes three channels and uses integer division: 4000×3000 at 8 bits is 36,000,000
        /// bytes, which comes out as 34 MB.
        /// </summary>
        public static long CalculateImageSize(int Width, int Height, int BitDepth)
        {
            return ((long)Width * Height * 3 * BitDepth / 8) / 1024 / 1024; //Size in MB

        }

    
        /// <summary>
        /// Fills both ref values in MB and returns true only when the images fit with a 300 MB
        /// margin; for example, 100 images of 34 MB need more than 3,700 MB free.
        /// </summary>
        public static bool CheckSpace(ref long HardDriveSpace, ref long CalculatedImageSpace, string Path, Image<Bgr, byte> ReferenceImage, int NumberofImages)
        {
            bool output = false;

            HardDriveSpace = GetHardDriveFreeSpace(Path) / (1024 * 1024);             //Gets the device space in MB
            CalculatedImageSpace = CalculateImageSize(ReferenceImage.Width, ReferenceImage.Height, 8); //Calculates the Image size in MB


            if (CalculatedImageSpace * NumberofImages < HardDriveSpace - 300)
            {
                output = true;
            }
            else { output = false; }


            return output;




        }




        /// <summary>
        /// Returns the entries of UpdatedList missing from LastList, in UpdatedList's order.
        /// </summary>
        public static List<string> CompareLists(List<string> UpdatedList, List<string> LastList)
        {

            List<string> output = new List<string>();
            foreach(string s in UpdatedList)
            {
                if (LastList.Contains(s) == false)
                {
                    output.Add(s);

                }


            }        

            return output;

        }







        /// <summary>
        /// Creates the folder if missing and counts image files in all subfolders too.
        /// </summary>
        public static int GetNumberofFiles(string Folder)
        {

            CheckIfFolderExists(Folder, true);


            var result = Directory.EnumerateFiles(Folder, "*.*", SearchOption.AllDirectories).
                Where(s => s.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".tif", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".tiff", StringComparison.OrdinalIgnoreCase)); return result.Count();

        }


        /// <summary>
        /// Top level only, and the folder is not created.
        /// </summary>
        public static List<string> GetImageFiles(string Folder)
        {
            var result = Directory.EnumerateFiles(Folder, "*.*", SearchOption.TopDirectoryOnly).
              Where(s => s.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".tif", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".tiff", StringComparison.OrdinalIgnoreCase)); return result.ToList();

        }

        /// <summary>
        /// The default string sort compares names as text, so "run10" comes before "run2"; this
        /// order decides which folder the stitcher takes next.
        /// </summary>
        public static List<string> GetFolders(string Folder)
        {
            CheckIfFolderExists(Folder, true);

            List <string> output = Directory.GetDirectories(Folder).ToList();
            output.Sort();

            return output;

        }

        public static bool ConditionalImageCount(string Folder, int NumberOfImages)
        {
            bool output = false;
            output = (GetNumberofFiles(Folder) >= NumberOfImages);

            return output;
        }

    
        /// <summary>
        /// Returns false on any failure, possibly after some entries were already deleted.
        /// </summary>
        public static bool ClearDirectory(string path)
        {
            bool output = false;

            try
            {
                var di = new DirectoryInfo(path);
                foreach (var file in di.GetFiles())
                {
                    file.Delete();
                }

                foreach (var dir in di.GetDirectories())
                {
                    dir.Delete(true);
                }

                output = true;
            }
            catch 
            {

            }
            


            return output;

        }


        /// <summary>
        /// True for an existing empty folder or a newly created one; otherwise it shows a message
        /// box and returns false.
        /// </summary>
        public static bool CheckSavingFolder(string path)
        {
            bool output = false;
            if (Directory.Exists(path))
            {
                var results = Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories);

                if (results.Count() != 0)
                {
                    MessageBox.Show("Folder contains files, please the contents of the folder or use another folder.", "Folder not empty");


                }
                else
                {
                    output = true;
                }



            }
            else
            {
                try
                {
                    Directory.CreateDirectory(path);
                    output = true;
                }
                catch
                {
                    System.Windows.Forms.MessageBox.Show("Failed to create path '" + path + "'", "Error");
                }
            }



            return output;

        }



        /// <summary>
        /// The extension is the enum member name, unless isJPEG forces ".jpeg". PadLeft never
        /// truncates, so numbers past 999999 just get longer.
        /// </summary>
        public static string ImageSavePathCreator(string BaseDirectory, string ImagePrefix, int ImageNumber, ImgType imgType, bool Create = false, bool isJPEG = false)
        {
            string output = Path.Combine(BaseDirectory, ImagePrefix + ImageNumber.ToString().PadLeft(6, '0') + "." + Enum.GetName(typeof(ImgType), imgType));


            if (isJPEG)
            { output = Path.Combine(BaseDirectory, ImagePrefix + ImageNumber.ToString().PadLeft(6, '0') + ".jpeg"); }

            if (!Directory.Exists(BaseDirectory + Path.DirectorySeparatorChar) & Create == true)
            {
                Directory.CreateDirectory(BaseDirectory + Path.DirectorySeparatorChar);
            }

            return output;
        }

        /// <summary>
        /// Blank or whitespace names give false; a failed creation is swallowed and the result
        /// re-read.
        /// </summary>
        public static bool CheckIfFolderExists(string Folder, bool Create)
        {
            bool result = Directory.Exists(Folder);

            if (Folder.Trim() != "")
            {
                if (!result && Create)
                {

                    try
                    {
                        Directory.CreateDirectory(Folder);
                        result = Directory.Exists(Folder);
                    }
                    catch
                    {
                        result = Directory.Exists(Folder);
                    }
                    


                    

                }
            }
            else
            {
                result = false;
            }

            return result;
        }


    }
}
