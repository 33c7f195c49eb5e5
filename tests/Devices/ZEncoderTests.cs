/*
 * Tests ZEncoder with the ND280 readout, the IndigoZ encoder and a simulation reached with an
 * empty port. Connect counts encoderUpdate events and requires Init to return 0. The tests take
 * readings with TryGetMeasurement, zero the encoder, and run the feed that raises encoderUpdate.
 * They also check how Init, ZeroEncoder and Disconnect behave when the device is gone or a
 * different one answers.
 */
using MiteRex.HighLevelDeviceControl;
using Xunit;

namespace MiteRex.Tests
{
    public class ZEncoderTests
    {
        /// <summary>
        /// Counts encoderUpdate events; the tests compare it with a count taken just before the
        /// action.
        /// </summary>
        private int updates;

        private ZEncoder Connect(ZEncoder.ZEncoderTypes type, string port)
        {
            var encoder = new ZEncoder();
            encoder.encoderUpdate += () => updates++;
            string id = "";
            Assert.Equal(0, encoder.Init(ref id, port, type));
            Assert.True(encoder.CheckIfConnected());
            return encoder;
        }

        [Fact]
        public void ND280ReadsTheDisplayZeroesItAndFeedsReadings()
        {
            using (var readout = new Devices.ND280(Wait.Link()))
            {
                double scale = 12.3456;
                // A lambda, so the value the readout reports can be changed later in the test.
                readout.ScaleMM = () => scale;
                var encoder = Connect(ZEncoder.ZEncoderTypes.ND280, readout.Link);
                // Init locks the readout's keys.
                Assert.True(readout.KeysLocked);

                var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE"); // a decimal comma
                // Under a culture with a decimal comma the reading must still parse as 12.3456.
                try { encoder.TryGetMeasurement(); }
                finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
                Assert.Equal(12.3456m, encoder.properties.PositionMM);
                // 12.3456 mm is 12345.6 µm, held as 12345.
                Assert.Equal(12345, encoder.properties.CurrentPositionUM);
                encoder.ZeroEncoder();
                Assert.True(Wait.For(() => readout.DisplayMM == 0));
                scale = 11.0;
                encoder.TryGetMeasurement();
                // Zeroing at 12.3456 makes later readings relative to that point: 11.0 − 12.3456 =
                // −1.3456.
                Assert.Equal(-1.3456m, encoder.properties.PositionMM);

                int before = updates;
                // The feed keeps raising encoderUpdate until StopEncoderFeed is called.
                encoder.StartEncoderFeed();
                Assert.True(Wait.For(() => updates > before));
                encoder.StopEncoderFeed();
                string error = "";
                encoder.Disconnect(ref error);
                Assert.False(encoder.EncoderPort.IsOpen);
            }
        }

        [Fact]
        public void ND280ZeroingAReadoutThatIsGoneIsAnError()
        {
            // No using block here, because the readout is disposed in the middle of the test.
            var readout = new Devices.ND280(Wait.Link());
            var encoder = Connect(ZEncoder.ZEncoderTypes.ND280, readout.Link);
            bool failed = false;
            encoder.encoderError += () => failed = true;
            readout.Dispose(); // unplugged
            // Zeroing with the readout gone raises encoderError and leaves the encoder
            // disconnected.
            encoder.ZeroEncoder();
            Assert.True(failed);
            Assert.False(encoder.CheckIfConnected());
        }

        [Fact]
        public void IndigoZEncoderReadsMicrometresAndZeroes()
        {
            using (var reader = new Devices.IndigoZEncoder(Wait.Link()))
            {
                reader.ScaleMM = () => 0.25;
                var encoder = Connect(ZEncoder.ZEncoderTypes.IndigoZEncoder, reader.Link);
                encoder.StopEncoderFeed();

                encoder.TryGetMeasurement();
                Assert.Equal(0.25m, encoder.properties.PositionMM);
                // 0.25 mm is 250 µm.
                Assert.Equal(250, encoder.properties.CurrentPositionUM);
                encoder.ZeroEncoder();
                encoder.TryGetMeasurement();
                Assert.Equal(0m, encoder.properties.PositionMM);
                string error = "";
                encoder.Disconnect(ref error);
                Assert.False(encoder.EncoderPort.IsOpen);

                // Connected again, its feed reads again.
                Assert.Equal(0, encoder.Init(ref error, reader.Link, ZEncoder.ZEncoderTypes.IndigoZEncoder));
                int before = updates;
                // No StartEncoderFeed call is made here; Init alone restarts the feed.
                Assert.True(Wait.For(() => updates > before));
                encoder.Disconnect(ref error);
            }
        }

        [Fact]
        public void IndigoZEncoderNotFoundOnAPortWhereAnotherDeviceAnswers()
        {
            using (var device = new Devices.IndigoT(Wait.Link()))
            {
                var encoder = new ZEncoder();
                string id = "";
                // IndigoT answers but is not the encoder: Init returns 1, puts "not found" in id
                // and leaves the port closed. The Disconnect after this must still succeed.
                Assert.Equal(1, encoder.Init(ref id, device.Link, ZEncoder.ZEncoderTypes.IndigoZEncoder));
                Assert.Contains("not found", id);
                Assert.False(encoder.CheckIfConnected());
                Assert.False(encoder.EncoderPort.IsOpen);
                encoder.Disconnect(ref id);
            }
        }

        [Fact]
        public void SimulationAddsTheExpectedDistanceToItsValue()
        {
            var encoder = Connect(ZEncoder.ZEncoderTypes.Simulation, "");
            // With no variance, the simulated readings are exact.
            encoder.ZEncoderVariance = 0;
            encoder.SetSimValue(1.0);
            Assert.Equal(1m, encoder.properties.PositionMM);

            int before = updates;
            // Adds 5 µm: 1.0 + 0.005 = 1.005 mm. The new value arrives through encoderUpdate.
            encoder.TryGetMeasurement(5);
            Assert.True(Wait.For(() => updates > before));
            Assert.Equal(1.005m, encoder.properties.PositionMM);
            encoder.ZeroEncoder();
            Assert.Equal(0, encoder.properties.CurrentPositionUM);
        }
    }
}
