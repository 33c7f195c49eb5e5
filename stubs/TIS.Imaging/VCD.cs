// Stands in for The Imaging Source IC Imaging Control .NET (TIS.Imaging): the device's VCD properties (exposure, gain, contrast, brightness, white balance).
using System;
using System.Collections.Generic;

namespace TIS.Imaging
{
    public static class VCDGUIDs
    {
        /// <summary>
        /// These are new random GUIDs on each run, unlike the library's fixed identifiers, so they
        /// match only within this process.
        /// </summary>
        public static readonly Guid VCDID_Brightness = Guid.NewGuid(), VCDID_Contrast = Guid.NewGuid(), VCDID_Exposure = Guid.NewGuid(),
            VCDID_Gain = Guid.NewGuid(), VCDID_WhiteBalance = Guid.NewGuid();
        public static readonly Guid VCDElement_Value = Guid.NewGuid(), VCDElement_Auto = Guid.NewGuid(), VCDElement_AutoReference = Guid.NewGuid(),
            VCDElement_AutoMaxValue = Guid.NewGuid(), VCDElement_OnePush = Guid.NewGuid(), VCDElement_WhiteBalanceRed = Guid.NewGuid(),
            VCDElement_WhiteBalanceGreen = Guid.NewGuid(), VCDElement_WhiteBalanceBlue = Guid.NewGuid();
    }

    public class VCDRangeProperty
    {
        readonly Func<int> get;
        readonly Action<int> set;
        internal VCDRangeProperty(int min, int max, Func<int> get, Action<int> set) { RangeMin = min; RangeMax = max; this.get = get; this.set = set; }
        public int RangeMin { get; }
        public int RangeMax { get; }
        public int Value { get => get(); set => set(Math.Max(RangeMin, Math.Min(RangeMax, value))); }
    }

    public class VCDSwitchProperty
    {
        readonly Func<bool> get;
        readonly Action<bool> set;
        internal VCDSwitchProperty(Func<bool> get, Action<bool> set) { this.get = get; this.set = set; }
        public bool Switch { get => get(); set => set(value); }
    }

    public class VCDButtonProperty
    {
        readonly Action push;
        internal VCDButtonProperty(Action push) { this.push = push; }
        public void Push() => push();
    }

    public class VCDPropertyItems
    {
        readonly ICImagingControl control;
        readonly Dictionary<(Guid, Guid), object> items = new Dictionary<(Guid, Guid), object>();
        int contrast = 50, brightness = 0;
        internal readonly int[] WhiteBalance = { 64, 64, 64 };
        internal bool AutoWhiteBalance;

        internal VCDPropertyItems(ICImagingControl control)
        {
            this.control = control;
            var s = control.Sensor;
            Range(VCDGUIDs.VCDID_Exposure, VCDGUIDs.VCDElement_Value, 100, 1000000, () => (int)s.ExposureUs, v => s.ExposureUs = v);
            Range(VCDGUIDs.VCDID_Exposure, VCDGUIDs.VCDElement_AutoMaxValue, 100, 1000000, () => (int)s.ExposureMax, v => s.ExposureMax = v);
            Range(VCDGUIDs.VCDID_Exposure, VCDGUIDs.VCDElement_AutoReference, 0, 255, () => (int)Math.Round(s.Target * 255), v => s.Target = v / 255.0);
            items[(VCDGUIDs.VCDID_Exposure, VCDGUIDs.VCDElement_Auto)] = new VCDSwitchProperty(() => s.AutoExposure, v => s.AutoExposure = v);
            Range(VCDGUIDs.VCDID_Gain, VCDGUIDs.VCDElement_Value, 0, 24, () => (int)Math.Round(s.GainDb), v => s.GainDb = v);
            Range(VCDGUIDs.VCDID_Gain, VCDGUIDs.VCDElement_AutoMaxValue, 0, 24, () => (int)s.GainMax, v => s.GainMax = v);
            items[(VCDGUIDs.VCDID_Gain, VCDGUIDs.VCDElement_Auto)] = new VCDSwitchProperty(() => s.AutoGain, v => s.AutoGain = v);
            Range(VCDGUIDs.VCDID_Contrast, VCDGUIDs.VCDElement_Value, 0, 100, () => contrast, v => contrast = v);
            Range(VCDGUIDs.VCDID_Brightness, VCDGUIDs.VCDElement_Value, 0, 255, () => brightness, v => brightness = v);
            Guid[] wb = { VCDGUIDs.VCDElement_WhiteBalanceRed, VCDGUIDs.VCDElement_WhiteBalanceGreen, VCDGUIDs.VCDElement_WhiteBalanceBlue };
            for (int c = 0; c < 3; c++) { int i = c; Range(VCDGUIDs.VCDID_WhiteBalance, wb[c], 0, 255, () => WhiteBalance[i], v => WhiteBalance[i] = v); }
            items[(VCDGUIDs.VCDID_WhiteBalance, VCDGUIDs.VCDElement_OnePush)] = new VCDButtonProperty(() => Balance(control.Snap()));
            items[(VCDGUIDs.VCDID_WhiteBalance, VCDGUIDs.VCDElement_Auto)] = new VCDSwitchProperty(() => AutoWhiteBalance, v => AutoWhiteBalance = v);
        }

        void Range(Guid item, Guid element, int min, int max, Func<int> get, Action<int> set) => items[(item, element)] = new VCDRangeProperty(min, max, get, set);

        // White balance (one push, or each frame while auto): scales red and blue so that their means in the frame match green's.
        internal void Balance(IFrame frame)
        {
            var f = (Frame)frame;
            double[] mean = new double[3];
            for (int i = 0; i < f.Bgr.Length; i++) mean[i % 3] += f.Bgr[i];
            // The sums are taken in BGR order, so mean[2] is red and mean[0] is blue, and Max(1,
            // …) keeps an all-zero channel from dividing by zero. For example, with sums B 100, G
            // 120 and R 60, red becomes 64 × 120 / 60 = 128 and blue becomes 64 × 120 / 100 =
            // 76.8, which rounds to 77. Both results are capped at 255.
            WhiteBalance[0] = (int)Math.Round(Math.Min(255, WhiteBalance[0] * mean[1] / Math.Max(1, mean[2])));
            WhiteBalance[2] = (int)Math.Round(Math.Min(255, WhiteBalance[2] * mean[1] / Math.Max(1, mean[0])));
        }

        public T Find<T>(Guid item, Guid element) where T : class
            => control.DeviceValid && items.TryGetValue((item, element), out object p) ? p as T : null;
    }
}
