/*
 * Groups image file paths by profile name, keeping full paths and bare file names in parallel
 * nested lists that share one index per profile. AddImage assigns each new profile the next index,
 * and GetFullName reads a path back by that index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MiteRex.HighLevelDeviceControl
{
    public class CurrentImageInformation
    {
        public string BaseDirectory = "";
        public List<List<string>> ImageFiles = new List<List<string>>();
        public List<List<string>> ShortImageFiles = new List<List<string>>();

        public List<string> Profiles = new List<string>();

        public CurrentImageInformation(int NumberOfImageProfiles)
        {
            for (int i = 0; i < NumberOfImageProfiles; i++)
            {
                ImageFiles.Add(new List<string>());
                ShortImageFiles.Add(new List<string>());
            }
        }

        public void AddImage(string Path, string Profile)
        {
            int ProfileIndex = 0;
            if (!Profiles.Contains(Profile))
                Profiles.Add(Profile);
            // A profile's index is the order in which it was first seen, so adding profiles "A"
            // and then "B" stores "B" images at index 1.
            ProfileIndex = Profiles.IndexOf(Profile);

            ImageFiles[ProfileIndex].Add(Path);
            FileInfo F = new FileInfo(Path);
            ShortImageFiles[ProfileIndex].Add(F.Name);
        }

        public string GetFullName(int ImageIndex, int InnerImageIndex)
        {
            string Result = "";
            // If the profile index is past the outer list, the first image of the first profile is
            // returned. If only the inner index is out of range, the result stays "".
            if (ImageFiles.Count > ImageIndex)
            {
                if (ImageFiles[ImageIndex].Count > InnerImageIndex)
                    Result = ImageFiles[ImageIndex][InnerImageIndex];
            }
            else if (ImageFiles.Count > 0 && ImageFiles[0].Count > 0)
                Result = ImageFiles[0][0];
            return Result;
        }
    }
}
