/*
 * Holds a fetch folder path, a profile name and a batch number, all set by the constructor; only
 * code in the same assembly can change them afterwards.
 */
using IndigoStitcher;
using System.Timers;
using Emgu.CV.Structure;
using Emgu.CV;
using SeldeTia.Util;
using System.Runtime.Serialization.Json;

namespace MiteRex.Stitcher
{
    public class StitcherSaveProperties
    {
        public string FetchPath { get; internal set; }
        public string ProfileName { get; internal set; }
        public int BatchNumber { get; internal set; }

        public StitcherSaveProperties(string FetchPath, string ProfileName, int BatchNumber)
        {
            this.FetchPath = FetchPath;
            this.ProfileName = ProfileName;
            this.BatchNumber = BatchNumber;
        }
    }


}
