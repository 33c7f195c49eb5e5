using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using Cryo_Data_Monitor;
using Devices;
using MiteRex.HighLevelDeviceControl;
using Xunit;

namespace MiteRex.Tests
{
    public class CryoSystemTests : IDisposable
    {
        // Held steady at these (set point = temperature), so every reading is known exactly.
        private readonly IndigoT device = new IndigoT(Path.GetTempFileName())
        {
            Temperatures = new[] { -120.5, -80.25, 3.75 },
            SetPoints = new[] { -120.5, -80.25, 3.75 },
        };
        private readonly CryoSystem cryo = new CryoSystem();

        public void Dispose()
        {
            cryo.Disconnect();
            device.Dispose();
            // One test sets a decimal-comma culture for new threads; clearing it keeps later tests
            // in the default.
            CultureInfo.DefaultThreadCurrentCulture = null;
        }

        // CryoSystem's Windows Forms timer ticks only while this thread pumps messages.
        private static bool PumpUntil(Func<bool> done, int ms = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < ms)
            {
                // Runs the timer's ticks on this thread between checks.
                Application.DoEvents();
                Thread.Sleep(5);
            }
            // Checked once more, so a condition met during the last sleep still counts.
            return done();
        }

        private int Connect()
        {
            string id = "";
            int error = cryo.Init(ref id, device.Link);
            Assert.Contains("INDIGO T", id);
            return error;
        }

        private void AssertRowsLoggedEvery(int ms)
        {
            // Five rows give three timer gaps between rows 1 and 4: at 200 ms, about 600 ms in
            // all.
            Assert.True(PumpUntil(() => cryo.sensorViewModel.OutputLogger.Count >= 5));
            var rows = cryo.sensorViewModel.OutputLogger.ToArray(); // the poller goes on adding
            // Row 0 is the reading asked for on connecting; the timer's own follow.
            double meanGap = (rows.Last().CurrentDateTime - rows[1].CurrentDateTime).TotalMilliseconds / (rows.Length - 2);
            // A wide range allows for timer jitter and pumping only every 5 ms.
            Assert.InRange(meanGap, ms * 0.75, ms * 2.5);
            Assert.All(rows, row => Assert.Equal(new[] { -120.5f, -80.25f, 3.75f }, new[] { row.Sensor1Temp, row.Sensor2Temp, row.Sensor3Temp }));
        }

        [Fact]
        public void ReadingsArriveAndAreLoggedAtTheIntervalSet()
        {
            // The port's reading thread in a decimal-comma culture (reset by Dispose): the device's decimal points still read as such.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            Assert.Equal(0, Connect());
            cryo.SetLogger(true);
            cryo.SetCallerTime(200);

            AssertRowsLoggedEvery(200);
            var values = cryo.sensorViewModel;
            Assert.Equal(new[] { -120.5f, -80.25f, 3.75f }, new[] { values.SensorValue1, values.SensorValue2, values.SensorValue3 });
        }

        [Fact]
        public void APortWithoutAnIndigoTIsRefusedAndClosed()
        {
            using (var other = new Echo(Path.GetTempFileName()))
            {
                string reason = "";
                // 1 means refused: the echoed command does not identify as an INDIGO T.
                Assert.Equal(1, cryo.Init(ref reason, other.Link));
                Assert.Contains("T stage not found on the selected port", reason);
                Assert.False(cryo.CryoPort.IsOpen);
                Assert.False(cryo.properties.isConnected);
            }
        }

        [Fact]
        public void DisconnectStopsThePollingAndClosesThePort()
        {
            Assert.Equal(0, Connect());
            cryo.SetCallerTime(100);
            // Three polls first, so the dropped answer falls in running polling.
            Assert.True(PumpUntil(() => device.Commands.Count(c => c == "#?TEMP") >= 3));
            device.Unanswered = 1; // a missed answer costs a tick, not the polling
            int before = device.Commands.Count(c => c == "#?TEMP");
            Assert.True(PumpUntil(() => device.Commands.Count(c => c == "#?TEMP") >= before + 3));

            string error = null;
            cryo.Error += (s, e) => error = e;
            cryo.Disconnect();
            // Lets any tick already queued at Disconnect run before the commands are counted;
            // nothing may follow in the next 400 ms.
            PumpUntil(() => false, 200);
            int asked = device.Commands.Length;
            PumpUntil(() => false, 400);

            Assert.Equal(asked, device.Commands.Length);
            Assert.Null(error);
            Assert.False(cryo.CryoPort.IsOpen);

            // Connected again (to a reader the last answer did not go to), one handler takes each answer: none is left
            // waiting past the port's read time-out (2 s).
            using (var again = new IndigoT(Path.GetTempFileName()))
            {
                string id = "";
                Assert.Equal(0, cryo.Init(ref id, again.Link));
                // A 5000 ms interval keeps the timer silent through the 2500 ms wait, so any error
                // there comes from answers to the connect.
                cryo.SetCallerTime(5000);
                PumpUntil(() => error != null, 2500);
                Assert.Null(error);
                Assert.True(cryo.properties.isConnected);
            }
        }

        [Fact]
        public void TheWindowsRefreshRateAndLoggingReachTheConnectedSystem()
        {
            var window = new MainViewModel();
            Assert.Equal(0, Connect());
            // The model is set after connecting; the window's settings below must reach the
            // connected system.
            window.SetModel(cryo);

            window.EnableLogging = true;
            window.ControllerRefreshRate = 250;

            Assert.Same(cryo.sensorViewModel, window.SensorViewModel);
            AssertRowsLoggedEvery(250);
        }

        [Fact]
        public void ANewPlotModelIsAnnouncedUnderItsOwnName()
        {
            var window = new MainViewModel();
            string changed = null;
            window.PropertyChanged += (s, e) => changed = e.PropertyName;
            window.Model = new OxyPlot.PlotModel();
            // Setting Model must raise PropertyChanged under its own name.
            Assert.Equal(nameof(MainViewModel.Model), changed);
        }

        [Fact]
        public void TheBuiltProgramHoldsItsMainWindowWhereItsStartupUriLeads()
        {
            // WPF resolves App.xaml's StartupUri="MainWindow.xaml" to this entry of the program's resources.
            using (var resources = new ResourceReader(typeof(MainViewModel).Assembly.GetManifestResourceStream("Cryo_Data_Monitor.g.resources")))
                Assert.Contains("mainwindow.baml", resources.Cast<DictionaryEntry>().Select(e => (string)e.Key));
        }

        // A device of another kind: it echoes each command.
        private class Echo : LineDevice
        {
            public Echo(string link) : base(link) { }
            protected override string Answer(string command) => command;
        }
    }
}
