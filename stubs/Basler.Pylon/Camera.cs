// Stands in for Basler pylon .NET (Basler.Pylon): one monochrome USB camera whose frames come from the stand-in sensor.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Basler.Pylon
{
    public enum TimeoutHandling { ThrowException, Return }

    public class GrabStopEventArgs : EventArgs { }

    public interface IGrabResult : IDisposable
    {
        int Width { get; }
        int Height { get; }
        IntPtr PixelDataPointer { get; }
        bool GrabSucceeded { get; }
        string ErrorDescription { get; }
    }

    class GrabResult : IGrabResult
    {
        public int Width { get; }
        public int Height { get; }
        public IntPtr PixelDataPointer { get; private set; }
        public bool GrabSucceeded => true;
        public string ErrorDescription => "";
        public GrabResult(byte[] pixels, int width, int height)
        {
            Width = width; Height = height;
            PixelDataPointer = Marshal.AllocHGlobal(pixels.Length);
            Marshal.Copy(pixels, 0, PixelDataPointer, pixels.Length);
        }
        public void Dispose() { Marshal.FreeHGlobal(PixelDataPointer); PixelDataPointer = IntPtr.Zero; }
    }

    public class Camera : IDisposable
    {
        readonly CameraSensor.Sensor sensor = new CameraSensor.Sensor(800, 600);
        public ParameterCollection Parameters { get; } = new ParameterCollection();
        public StreamGrabber StreamGrabber { get; }
        public bool IsOpen { get; private set; }
        public bool IsConnected => IsOpen;

        public Camera()
        {
            StreamGrabber = new StreamGrabber(this);
            var p = Parameters;
            p.Add(PLCamera.DeviceModelName, "acA800-standin");
            p.Add(PLCamera.SensorWidth, sensor.Width, sensor.Width, sensor.Width);
            p.Add(PLCamera.SensorHeight, sensor.Height, sensor.Height, sensor.Height);
            p.Add(PLCamera.Width, sensor.Width, 16, sensor.Width);
            p.Add(PLCamera.Height, sensor.Height, 16, sensor.Height);
            p.Add(PLCamera.OffsetX, 0, 0, sensor.Width - 16);
            p.Add(PLCamera.OffsetY, 0, 0, sensor.Height - 16);
            p.Add(PLCamera.AutoFunctionROIWidth, sensor.Width, 1, sensor.Width);
            p.Add(PLCamera.AutoFunctionROIHeight, sensor.Height, 1, sensor.Height);
            p.Add(PLCamera.AutoFunctionROIOffsetX, 0, 0, sensor.Width - 1);
            p.Add(PLCamera.AutoFunctionROIOffsetY, 0, 0, sensor.Height - 1);
            p.Add(PLCamera.BinningHorizontal, 1, 1, 4);
            p.Add(PLCameraInstance.MaxNumBuffer, 10, 1, 1000);
            p.Add(PLCamera.ExposureTime, 0, 20, 1000000).Link(() => sensor.ExposureUs, v => sensor.ExposureUs = v);
            p.Add(PLCamera.Gain, 0, 0, 24).Link(() => sensor.GainDb, v => sensor.GainDb = v);
            p.Add(PLCamera.AutoExposureTimeLowerLimit, 0, 20, 1000000).Link(() => sensor.ExposureMin, v => sensor.ExposureMin = v);
            p.Add(PLCamera.AutoExposureTimeUpperLimit, 0, 20, 1000000).Link(() => sensor.ExposureMax, v => sensor.ExposureMax = v);
            p.Add(PLCamera.AutoGainLowerLimit, 0, 0, 24).Link(() => sensor.GainMin, v => sensor.GainMin = v);
            p.Add(PLCamera.AutoGainUpperLimit, 0, 0, 24).Link(() => sensor.GainMax, v => sensor.GainMax = v);
            p.Add(PLCamera.AutoTargetBrightness, 0, 0, 1).Link(() => sensor.Target, v => sensor.Target = v);
            p.Add(PLCamera.ExposureAuto, "Off").Link(() => sensor.AutoExposure ? "Continuous" : "Off", v => sensor.AutoExposure = v == "Continuous");
            p.Add(PLCamera.GainAuto, "Off").Link(() => sensor.AutoGain ? "Continuous" : "Off", v => sensor.AutoGain = v == "Continuous");
            p.Add(PLCamera.AcquisitionFrameRate, 100, 1, 200);
            p.Add(PLCamera.BslContrast, 0, -1, 1);
            p.Add(PLCamera.SharpnessEnhancement, 0, 0, 8);
            p.Add(PLCamera.NoiseReduction, 0, 0, 2);
        }

        /// <summary>
        /// Open only sets a flag: no device is found or configured, unlike pylon, and IsConnected
        /// just mirrors this flag.
        /// </summary>
        public void Open() { IsOpen = true; }
        public void Close() { StreamGrabber.Stop(); IsOpen = false; }
        public void Dispose() { Close(); }

        // Waits for the next frame time (frame rate when enabled, never shorter than the exposure), then exposes.
        internal IGrabResult Grab(ref DateTime next)
        {
            lock (sensor) return GrabLocked(ref next);
        }

        IGrabResult GrabLocked(ref DateTime next)
        {
            if (!IsOpen) throw new InvalidOperationException("The camera is not open.");
            double periodMs = Math.Max(sensor.ExposureUs / 1000, Parameters[PLCamera.AcquisitionFrameRateEnable].GetValue() ? 1000 / Parameters[PLCamera.AcquisitionFrameRate].GetValue() : 0);
            TimeSpan wait = next - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            next = DateTime.UtcNow.AddMilliseconds(periodMs);
            int x = (int)Parameters[PLCamera.OffsetX].GetValue(), y = (int)Parameters[PLCamera.OffsetY].GetValue();
            // Width and Height are cut to fit past the offset rather than refused, so an offset
            // plus width beyond the sensor still gives a smaller frame. A real camera limits these
            // parameters instead.
            int w = (int)Math.Min(Parameters[PLCamera.Width].GetValue(), sensor.Width - x), h = (int)Math.Min(Parameters[PLCamera.Height].GetValue(), sensor.Height - y);
            return new GrabResult(sensor.Expose(x, y, w, h), w, h);
        }
    }

    public class StreamGrabber
    {
        readonly Camera camera;
        DateTime next = DateTime.MinValue;
        internal StreamGrabber(Camera camera) { this.camera = camera; }
        volatile bool grabbing;
        int grabs;
        public bool IsGrabbing { get => grabbing; private set => grabbing = value; }
        public event EventHandler<GrabStopEventArgs> GrabStopped;

        public void Stop()
        {
            if (IsGrabbing) { IsGrabbing = false; GrabStopped?.Invoke(this, new GrabStopEventArgs()); }
        }

        // Grabs one frame: starts grabbing, takes the next frame and stops (a stand-in frame always comes before any timeout).
        // A grab that is stopped, or that another grab replaces, before its frame comes gives none: null, or an exception.
        public IGrabResult GrabOne(int timeoutMs, TimeoutHandling timeoutHandling)
        {
            int grab = Interlocked.Increment(ref grabs);
            IsGrabbing = true;
            IGrabResult result;
            try { result = camera.Grab(ref next); }
            catch { if (grab == grabs) Stop(); throw; }
            if (IsGrabbing && grab == grabs) { Stop(); return result; }
            result.Dispose();
            if (timeoutHandling == TimeoutHandling.Return) return null;
            throw new TimeoutException("The grab was stopped before its frame came.");
        }
    }
}
