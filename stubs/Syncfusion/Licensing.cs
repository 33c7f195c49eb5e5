// Stands in for Syncfusion.Licensing (paid): no licence key is valid here, so nothing is unlocked.
using System.Diagnostics;

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
            Trace.WriteLine("Syncfusion licence key refused: the stand-in takes no key as valid.");
        }
    }
}
