/*
 * Main window that connects a CryoSystem on the saved COM port and shows its data. The constructor
 * copies each saved setting into the view model, binds it, then builds the XAML. On load, and on
 * each Connect click, a fresh CryoSystem is initialised, configured from settings and handed to
 * the view model. Its Error event is marshalled to the UI thread into Status. New log entries can
 * scroll the grid to the bottom, the grid exports to .xlsx, and settings are saved on close.
 */
using Microsoft.Win32;
using MiteRex.HighLevelDeviceControl;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Converter;
using Syncfusion.Windows.Shared;
using Syncfusion.XlsIO;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Cryo_Data_Monitor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : ChromelessWindow
    {
        private CryoSystem cryoSystem = new CryoSystem();
        private MainViewModel MainViewModel = new MainViewModel();
        public MainWindow()
        {


            // Each view model setter writes the value back into settings, so these lines leave the
            // stored values unchanged; ComPort and Opacity also save the store.
            MainViewModel.ComPort = Properties.Settings.Default.Comport;


            MainViewModel.Opacity = Properties.Settings.Default.Opacity;
            MainViewModel.TempSensor1String = Properties.Settings.Default.Sensor1Name;
            MainViewModel.TempSensor2String = Properties.Settings.Default.Sensor2Name;
            MainViewModel.TempSensor3String = Properties.Settings.Default.Sensor3Name;
            MainViewModel.EnableAutoScroll = Properties.Settings.Default.AutoScroll;
            MainViewModel.EnableLogging = Properties.Settings.Default.EnableLogging;
            // The view model has no CryoSystem yet, so this only updates the setting; the rate
            // reaches the device in Connect.
            MainViewModel.ControllerRefreshRate = Properties.Settings.Default.Iterationsms;

            MainViewModel.MinTemperature = Properties.Settings.Default.MinTemp;
            MainViewModel.MaxTemperature = Properties.Settings.Default.MaxTemp;
            MainViewModel.Sensor1Target = Properties.Settings.Default.Sensor1Target;
            MainViewModel.Sensor2Target = Properties.Settings.Default.Sensor2Target;
            MainViewModel.Sensor3Target = Properties.Settings.Default.Sensor3Target;



            // DataContext is assigned before InitializeComponent so bindings built while the XAML
            // loads find the filled view model straight away.
            DataContext = MainViewModel;
            InitializeComponent();
            MainViewModel.UpdateModel();

            
        }

        private void View_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {

        }

        private void ChromelessWindow_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Opacity = 1;
        }

        private void ChromelessWindow_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Opacity = Properties.Settings.Default.Opacity;
        }
        public void EnableConnected(bool Connected)
        {
            if (Connected)
            {
                btnConnect.IsEnabled = false;
                btnDisconnect.IsEnabled = true;
            }
            else
            {
                btnConnect.IsEnabled  = true;
                btnDisconnect.IsEnabled = false; 
            }
        }

        private void btnRetryConnection_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Connect();
        }
        public void Connect()
        {
            // Each call starts from a new CryoSystem, so the check below tests that fresh object's
            // connection flag and port state.
            cryoSystem = new CryoSystem();
            if (!cryoSystem.properties.isConnected && !cryoSystem.CryoPort.IsOpen)
                {
                    Console.WriteLine("Connecting...");
                    // Subscribed before Init, so any Error raised during initialisation is already
                    // routed to Status.
                    cryoSystem.Error += CryoSystem_Error;
                    string errStr = "";
                    // Zero from Init means success; errStr is filled by Init and shown after
                    // "Connected" or "ERROR" in the status line.
                    if (cryoSystem.Init(ref errStr, Cryo_Data_Monitor.Properties.Settings.Default.Comport) == 0)
                        {
                            MainViewModel.Status = $"Connected {errStr}";
                            cryoSystem.SetLogger(Properties.Settings.Default.EnableLogging);
                            // Logging and poll interval are read from settings, which the view
                            // model setters keep current, and are applied only after a successful
                            // Init.
                            cryoSystem.SetCallerTime(Properties.Settings.Default.Iterationsms);
                            EnableConnected(true);
                        }
                        else
                        {
                            MainViewModel.Status = ($"ERROR {errStr}");
                            EnableConnected(false);
                        }
                    // Runs after success and failure alike, so the view model always refers to the
                    // newest system and its sensor view model.
                    MainViewModel.SetModel(cryoSystem);
                    MainViewModel.SensorViewModel.OutputLogger.CollectionChanged += OutputLogger_CollectionChanged;
                }
        }
        /// <summary>
        /// Buttons switch to the disconnected state first; if the system's Disconnect throws, the
        /// exception is swallowed and Status keeps its previous text.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                EnableConnected(false);
                cryoSystem.Disconnect();
                MainViewModel.Status = "Disconnected";
            }
            catch { }
        }

        private void CryoSystem_Error(object sender, string e)
        {
            // Invoke runs the status update on the window's dispatcher and blocks the raising
            // thread until it finishes.
            Dispatcher.Invoke(() => ErrorInvoked(e));
        }
        private void ErrorInvoked(String e)
        {
            MainViewModel.Status = e;
        }

        private void ChromelessWindow_Loaded(object sender, RoutedEventArgs e)
        {
            
            Connect();
        }
        private void OutputLogger_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any exception while scrolling is discarded so it cannot escape into the logger's
            // collection update.
            try
            {
                if (Properties.Settings.Default.AutoScroll)
                {
                    autoScroll.AutoScrolling = AutoScrollOrientation.Vertical;
                    if (autoScroll != null)
                    {
                        if (autoScroll.AutoScrolling > 0)
                        {
                            if (autoScroll.VisualContainer != null)
                            {
                                if (autoScroll.VScrollBar != null)
                                {
                                    // Moving the vertical scroll bar to its maximum brings the
                                    // newest rows into view.
                                    autoScroll.VScrollBar.Value = autoScroll.VScrollBar.Maximum;
                                }
                            }
                        }

                    }
                }
            }
            catch { }
        }
        private void btnTempData_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = ".xlsx|*.xlsx";
            if (sfd.ShowDialog() == true)
            {
                //Exporting to Excel
                ExcelExportingOptions excelExport = new ExcelExportingOptions();
                excelExport.ExcelVersion = ExcelVersion.Excel2013;
                // Exports the rows of the grid's current view into a new workbook.
                ExcelEngine excelEngine = tbTable.ExportToExcel(tbTable.View, excelExport);
                //Save the file in the given path
                IWorkbook workBook = excelEngine.Excel.Workbooks[0];
                //Save the Data Grid to Excel at the selected file path
                workBook.SaveAs(sfd.FileName);
            }
        }
        /// <summary>
        /// Walks two levels down the visual tree and returns null when either level is empty or the
        /// result is not a ScrollViewer.
        /// </summary>
        private ScrollViewer GetScrollViewer()
        {
            if (VisualTreeHelper.GetChildrenCount(this) == 0) return null;

            var border = VisualTreeHelper.GetChild(this, 0);
            if (border == null) return null;
            if (VisualTreeHelper.GetChildrenCount(border) == 0) return null;
            return VisualTreeHelper.GetChild(border, 0) as ScrollViewer;
        }

        private void tbTable_AddNewRowInitiating(object sender, AddNewRowInitiatingEventArgs e)
        {

        }

        private void tbTable_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine("s");
        }

        private void tbTable_AddNewRowInitiating_1(object sender, AddNewRowInitiatingEventArgs e)
        {

        }

        private void tbTable_ItemsSourceChanged(object sender, GridItemsSourceChangedEventArgs e)
        {
            Console.WriteLine("s");

        }

        private void ChromelessWindow_Closing(object sender, CancelEventArgs e)
        {
            // Persists what the view model setters changed in memory; apart from ComPort and
            // Opacity, settings are written to disk only here.
            Cryo_Data_Monitor.Properties.Settings.Default.Save();
        }

        private void btnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            Disconnect();
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            Connect();
        }
    }
}
