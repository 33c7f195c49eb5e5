// Stands in for how Emgu.CV loads its native OpenCV: beside Mono's own native libraries, each keeps its own symbols.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Emgu.CV
{
    /// <summary>
    /// Mono loads native libraries into the global symbol scope. OpenCV's holds its own libjpeg under the usual jpeg_*
    /// names, and GDI+ (System.Drawing) links the system's older libjpeg: whichever comes second calls the other's and
    /// crashes on the first JPEG; loading both first with RTLD_DEEPBIND binds each to its own. OpenCV's also links GTK 3,
    /// and Mono's Windows Forms starts GTK 2 (for the desktop's colours), which refuses to start once GTK 3 is in the
    /// global scope: GTK 2 is started here first, as Windows Forms would start it.
    /// </summary>
    static class NativeLibraries
    {
        [DllImport("libdl.so.2")]
        static extern IntPtr dlopen(string file, int flags);

        [DllImport("libgtk-x11-2.0.so.0")]
        static extern bool gtk_init_check(IntPtr argc, IntPtr argv);

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Load()
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix) return;
            const int RTLD_NOW = 2, RTLD_DEEPBIND = 8;
            dlopen("libgdiplus.so.0", RTLD_NOW | RTLD_DEEPBIND);
            try { gtk_init_check(IntPtr.Zero, IntPtr.Zero); } catch (DllNotFoundException) { }
            dlopen(Path.Combine(Path.GetDirectoryName(typeof(NativeLibraries).Assembly.Location), "libOpenCvSharpExtern.so"), RTLD_NOW | RTLD_DEEPBIND);
        }
    }
}
