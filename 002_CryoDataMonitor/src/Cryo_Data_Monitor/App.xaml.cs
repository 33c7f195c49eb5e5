/*
 * Lets only one copy of the monitor run. The constructor registers the grid library's license,
 * then claims a named system mutex. If that mutex already existed, it shows a message and shuts
 * this instance down.
 */
using Syncfusion.Licensing;
using System.Threading;
using System.Windows;


namespace Cryo_Data_Monitor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static Mutex _mutex = null;

        bool createdNew = false;
        public App()
        {
            SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");
            _mutex = new Mutex(true, "Cryo_Monitor", out createdNew);

            if (!createdNew)
            {
                MessageBox.Show("Cryo monitor already running, this instance will now exit.", "Multi Instances");
                Application.Current.Shutdown();
            }

        }
    }
}
