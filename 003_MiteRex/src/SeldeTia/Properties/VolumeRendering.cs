/*
 * Builds VTK colour transfer functions that map a scalar position on a 0–255 scale to an RGB
 * colour for volume rendering, either from lists the caller supplies or from a fixed set of named
 * presets. It also defines a holder of rendering defaults. Preset positions are written as
 * fractions scaled up by Multiply255, and 8-bit channel values are scaled down by Divide255,
 * because VTK takes channels in 0–1. The non-Lower presets add their points through a ColourValues
 * object that GetColor clears first, while the Lower presets call AddRGBPoint directly.
 */
using Kitware.VTK;
using NLog;
using System.Collections.Generic;
using System.Linq;
using System;
using MiteRex;

namespace SeldeTia.Properties
{
    // This class builds the colour transfer functions that set the
    // colouring of the volume, and holds the rendering information
    // such as slice size, memory allocation and file locations.

    public static class VolumeRendering
    {
        /// <summary>
        /// Example: 0.12 gives 30.6, so positions are not rounded to whole numbers; inputs above 1
        /// scale past 255 without any check.
        /// </summary>
        public static double Multiply255(double Val)
        {
            // To convert from 0-1 to 0-255
            return Val * 255;
         
        }
        /// <summary>
        /// Example: 18 gives about 0.0706. There is no clamping, so inputs over 255 give channels
        /// above 1.
        /// </summary>
        public static double Divide255(double val)
        {
            // Convert from 0-255 to 0-1
            return val / 255;
        }
        
        /// <summary>
        /// The lists are parallel: Amp[i] is the position and Red[i], Green[i], Blue[i] its colour.
        /// The loop runs Amp.Count times, so a colour list shorter than Amp throws
        /// ArgumentOutOfRangeException at the first missing index, and extra colour entries are
        /// ignored. An empty Amp gives a function with no points. Channels are passed unscaled, so
        /// they must already be in 0–1.
        /// </summary>
        public static vtkColorTransferFunction GetColourFromData(List<double> Red, List<double> Green, List<double> Blue, List<double> Amp)
        {
            // VTK Uses these functions to show colour at certain location
            // This reads into one. When you store a value, like 100. Its colour will be 
            // defined by the red green and blue of the passed list. This will make a gradient
            var ctf = vtkColorTransferFunction.New();
            for (int i = 0; i < Amp.Count();i++)
            {
                ctf.AddRGBPoint(Amp[i], Red[i], Green[i], Blue[i]);
            }
            return ctf;
        }

        /// <summary>
        /// A preset value with no matching case falls through the switch and returns the function
        /// created below with no points.
        /// </summary>
        public static vtkColorTransferFunction GetColor(VolumeColourPresets Colour, ColourValues colourValues)
        {
            vtkColorTransferFunction ctf = vtkColorTransferFunction.New();
            // Runs on every call and for every preset, so colourValues carries nothing over from a
            // previous call; for the Lower presets nothing is added back to it.
            colourValues.ClearClass();

                // Syntax is:
                // ctf.AddRGBPoint("Number a point will appear for", "Red Colour %", "Green Colour %", "Blue Colour %")

                // Multiply255 converts from % to actual values
                // 100% = 255
                // 0% = 0
                // 90% = 230 etc
            switch (Colour)
            {
                
                
                // Grey is written directly in output units: position 255 is the top of the range,
                // and 1,1,1 is full white, the same as Divide255(255).
                case VolumeColourPresets.Grey:
                    colourValues.PassRGBPoint(ref ctf, 0, 0, 0, 0);
                    colourValues.PassRGBPoint(ref ctf, 255, 1, 1, 1);
                    break;

                // Trace of one point: Multiply255(0.12) = 30.6, and Divide255 of 18, 5 and 11
                // gives about 0.071, 0.020 and 0.043, so values near 30.6 get that colour, with
                // VTK interpolating between neighbouring points.
                case VolumeColourPresets.Extended_Kindlmann:
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0), Divide255(0), Divide255(0), Divide255(0));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.12), Divide255(18), Divide255(5), Divide255(11));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.25), Divide255(3), Divide255(67), Divide255(67));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.38), Divide255(10), Divide255(103), Divide255(5));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.50), Divide255(124), Divide255(123), Divide255(6));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.75), Divide255(250), Divide255(148), Divide255(244));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.88), Divide255(229), Divide255(212), Divide255(253));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(1), Divide255(255), Divide255(255), Divide255(255));
                    break;

                // Shares both end colours with Bent_Cool_Warm; only the middle point at
                // Multiply255(0.5) = 127.5 differs.
                case VolumeColourPresets.Smooth_Cool_Warm:
                    colourValues.PassRGBPoint(ref ctf, 0, Divide255(59), Divide255(76), Divide255(192));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.5), Divide255(221), Divide255(221), Divide255(221));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(1), Divide255(180), Divide255(4), Divide255(38));
                    break;

                case VolumeColourPresets.Bent_Cool_Warm:
                    colourValues.PassRGBPoint(ref ctf, 0, Divide255(59), Divide255(76), Divide255(192));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.5), Divide255(242), Divide255(242), Divide255(242));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(1), Divide255(180), Divide255(4), Divide255(38));
                    break;

                // Positions step by about one seventh (0.14 → 35.7, 0.29 → 73.95, up to 1 → 255).
                // The literal 01 is simply the integer 1 in C#.
                case VolumeColourPresets.Viridis:
                    colourValues.PassRGBPoint(ref ctf, 0, Divide255(68), Divide255(01), Divide255(84));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.14), Divide255(70), Divide255(50), Divide255(127));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.29), Divide255(54), Divide255(92), Divide255(141));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.43), Divide255(39), Divide255(127), Divide255(142));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.57), Divide255(31), Divide255(161), Divide255(135));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.71), Divide255(74), Divide255(194), Divide255(109));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.86), Divide255(159), Divide255(218), Divide255(58));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(1), Divide255(253), Divide255(231), Divide255(37));
                    break;

                // Uses the same eight positions as Viridis, so the two presets differ only in
                // colour.
                case VolumeColourPresets.Plasma:
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0), Divide255(13), Divide255(8), Divide255(135));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.14), Divide255(84), Divide255(2), Divide255(163));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.29), Divide255(139), Divide255(10), Divide255(165));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.43), Divide255(185), Divide255(50), Divide255(137));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.57), Divide255(219), Divide255(92), Divide255(104));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.71), Divide255(244), Divide255(136), Divide255(73));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.86), Divide255(254), Divide255(188), Divide255(43));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(1), Divide255(240), Divide255(249), Divide255(33));
                    break;

                // Points are unevenly spaced at 0, 99.45, 147.9, 226.95 and 255.
                case VolumeColourPresets.Black_Body:
                    colourValues.PassRGBPoint(ref ctf, 0, 0, 0, 0);
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.39), Divide255(178), Divide255(34), Divide255(34));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.58), Divide255(227), Divide255(105), Divide255(5));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.89), Divide255(230), Divide255(230), Divide255(53));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(1), Divide255(255), Divide255(255), Divide255(255));
                    break;

                // The first point is not pure black; its blue channel is Divide255(4) ≈ 0.016.
                case VolumeColourPresets.Inferno:
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0), Divide255(0), Divide255(0), Divide255(4));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.14), Divide255(40), Divide255(11), Divide255(84));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.29), Divide255(101), Divide255(21), Divide255(110));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.43), Divide255(159), Divide255(42), Divide255(99));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.57), Divide255(212), Divide255(72), Divide255(66));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.71), Divide255(245), Divide255(125), Divide255(21));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.86), Divide255(250), Divide255(193), Divide255(39));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(1), Divide255(252), Divide255(255), Divide255(164));
                    break;

                // Eleven evenly spaced points, one every 25.5 units from 0 to 255.
                case VolumeColourPresets.Kindlmann:
                    colourValues.PassRGBPoint(ref ctf, 0, 0, 0, 0);
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.10), Divide255(39), Divide255(4), Divide255(82));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.20), Divide255(24), Divide255(8), Divide255(163));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.30), Divide255(7), Divide255(69), Divide255(142));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.40), Divide255(5), Divide255(105), Divide255(105));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.50), Divide255(7), Divide255(137), Divide255(66));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.60), Divide255(15), Divide255(168), Divide255(8));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.70), Divide255(97), Divide255(193), Divide255(9));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.80), Divide255(205), Divide255(205), Divide255(10));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(0.90), Divide255(252), Divide255(220), Divide255(200));
                    colourValues.PassRGBPoint(ref ctf, Multiply255(1), Divide255(255), Divide255(255), Divide255(255));
                    break;

                // Replaces the function created at the top of the method with a new instance
                // before adding points, so the points go to this second instance, and that
                // instance is returned.
                case VolumeColourPresets.Red:
                    ctf = vtkColorTransferFunction.New();
                    colourValues.PassRGBPoint(ref ctf, 0, 0, 0, 0);
                    colourValues.PassRGBPoint(ref ctf, Multiply255(1), Divide255(255), Divide255(0), Divide255(0));
                    break;

                // Unlike Grey, this tops out at 0.8 per channel, so the highest values render
                // light grey rather than white; the points go straight into ctf.
                case VolumeColourPresets.LowerGrey:
                    ctf.AddRGBPoint(0, 0, 0, 0);
                    ctf.AddRGBPoint(255, 0.8, 0.8, 0.8);
                    break;

                // Matches Extended_Kindlmann plus one extra point at Multiply255(0.62) = 158.1,
                // which the non-Lower version lacks.
                case VolumeColourPresets.LowerExtended_Kindlmann:
                    ctf.AddRGBPoint(0, 0, 0, 0);
                    ctf.AddRGBPoint(Multiply255(0.12), Divide255(18), Divide255(5), Divide255(11));
                    ctf.AddRGBPoint(Multiply255(0.25), Divide255(3), Divide255(67), Divide255(67));
                    ctf.AddRGBPoint(Multiply255(0.38), Divide255(10), Divide255(103), Divide255(5));
                    ctf.AddRGBPoint(Multiply255(0.50), Divide255(124), Divide255(123), Divide255(6));
                    ctf.AddRGBPoint(Multiply255(0.62), Divide255(247), Divide255(110), Divide255(80));
                    ctf.AddRGBPoint(Multiply255(0.75), Divide255(250), Divide255(148), Divide255(244));
                    ctf.AddRGBPoint(Multiply255(0.88), Divide255(229), Divide255(212), Divide255(253));
                    ctf.AddRGBPoint(Multiply255(1), Divide255(255), Divide255(255), Divide255(255));
                    break;

                // From here through LowerKindlmann, each Lower preset repeats the points of its
                // non-Lower namesake exactly; only the route differs, straight into ctf instead of
                // through colourValues.
                case VolumeColourPresets.LowerSmooth_Cool_Warm:
                    ctf.AddRGBPoint(0, Divide255(59), Divide255(76), Divide255(192));
                    ctf.AddRGBPoint(Multiply255(0.5), Divide255(221), Divide255(221), Divide255(221));
                    ctf.AddRGBPoint(Multiply255(1), Divide255(180), Divide255(4), Divide255(38));
                    break;

                case VolumeColourPresets.LowerBent_Cool_Warm:
                    ctf.AddRGBPoint(0, Divide255(59), Divide255(76), Divide255(192));
                    ctf.AddRGBPoint(Multiply255(0.5), Divide255(242), Divide255(242), Divide255(242));
                    ctf.AddRGBPoint(Multiply255(1), Divide255(180), Divide255(4), Divide255(38));
                    break;

                case VolumeColourPresets.LowerViridis:
                    ctf.AddRGBPoint(0, Divide255(68), Divide255(01), Divide255(84));
                    ctf.AddRGBPoint(Multiply255(0.14), Divide255(70), Divide255(50), Divide255(127));
                    ctf.AddRGBPoint(Multiply255(0.29), Divide255(54), Divide255(92), Divide255(141));
                    ctf.AddRGBPoint(Multiply255(0.43), Divide255(39), Divide255(127), Divide255(142));
                    ctf.AddRGBPoint(Multiply255(0.57), Divide255(31), Divide255(161), Divide255(135));
                    ctf.AddRGBPoint(Multiply255(0.71), Divide255(74), Divide255(194), Divide255(109));
                    ctf.AddRGBPoint(Multiply255(0.86), Divide255(159), Divide255(218), Divide255(58));
                    ctf.AddRGBPoint(Multiply255(1), Divide255(253), Divide255(231), Divide255(37));
                    break;

                case VolumeColourPresets.LowerPlasma:
                    ctf.AddRGBPoint(Multiply255(0), Divide255(13), Divide255(8), Divide255(135));
                    ctf.AddRGBPoint(Multiply255(0.14), Divide255(84), Divide255(2), Divide255(163));
                    ctf.AddRGBPoint(Multiply255(0.29), Divide255(139), Divide255(10), Divide255(165));
                    ctf.AddRGBPoint(Multiply255(0.43), Divide255(185), Divide255(50), Divide255(137));
                    ctf.AddRGBPoint(Multiply255(0.57), Divide255(219), Divide255(92), Divide255(104));
                    ctf.AddRGBPoint(Multiply255(0.71), Divide255(244), Divide255(136), Divide255(73));
                    ctf.AddRGBPoint(Multiply255(0.86), Divide255(254), Divide255(188), Divide255(43));
                    ctf.AddRGBPoint(Multiply255(1), Divide255(240), Divide255(249), Divide255(33));
                    break;

                case VolumeColourPresets.LowerBlack_Body:
                    ctf.AddRGBPoint(0, 0, 0, 0);
                    ctf.AddRGBPoint(Multiply255(0.39), Divide255(178), Divide255(34), Divide255(34));
                    ctf.AddRGBPoint(Multiply255(0.58), Divide255(227), Divide255(105), Divide255(5));
                    ctf.AddRGBPoint(Multiply255(0.89), Divide255(230), Divide255(230), Divide255(53));
                    ctf.AddRGBPoint(Multiply255(1), Divide255(255), Divide255(255), Divide255(255));
                    break;

                case VolumeColourPresets.LowerInferno:
                    ctf.AddRGBPoint(Multiply255(0), Divide255(0), Divide255(0), Divide255(4));
                    ctf.AddRGBPoint(Multiply255(0.14), Divide255(40), Divide255(11), Divide255(84));
                    ctf.AddRGBPoint(Multiply255(0.29), Divide255(101), Divide255(21), Divide255(110));
                    ctf.AddRGBPoint(Multiply255(0.43), Divide255(159), Divide255(42), Divide255(99));
                    ctf.AddRGBPoint(Multiply255(0.57), Divide255(212), Divide255(72), Divide255(66));
                    ctf.AddRGBPoint(Multiply255(0.71), Divide255(245), Divide255(125), Divide255(21));
                    ctf.AddRGBPoint(Multiply255(0.86), Divide255(250), Divide255(193), Divide255(39));
                    ctf.AddRGBPoint(Multiply255(1), Divide255(252), Divide255(255), Divide255(164));
                    break;

                case VolumeColourPresets.LowerKindlmann:
                    ctf.AddRGBPoint(0, 0, 0, 0);
                    ctf.AddRGBPoint(Multiply255(0.10), Divide255(39), Divide255(4), Divide255(82));
                    ctf.AddRGBPoint(Multiply255(0.20), Divide255(24), Divide255(8), Divide255(163));
                    ctf.AddRGBPoint(Multiply255(0.30), Divide255(7), Divide255(69), Divide255(142));
                    ctf.AddRGBPoint(Multiply255(0.40), Divide255(5), Divide255(105), Divide255(105));
                    ctf.AddRGBPoint(Multiply255(0.50), Divide255(7), Divide255(137), Divide255(66));
                    ctf.AddRGBPoint(Multiply255(0.60), Divide255(15), Divide255(168), Divide255(8));
                    ctf.AddRGBPoint(Multiply255(0.70), Divide255(97), Divide255(193), Divide255(9));
                    ctf.AddRGBPoint(Multiply255(0.80), Divide255(205), Divide255(205), Divide255(10));
                    ctf.AddRGBPoint(Multiply255(0.90), Divide255(252), Divide255(220), Divide255(200));
                    ctf.AddRGBPoint(Multiply255(1), Divide255(255), Divide255(255), Divide255(255));
                    break;

                // Like Red, swaps in a new transfer function before adding points.
                case VolumeColourPresets.LowerRed:
                    ctf = vtkColorTransferFunction.New();
                    ctf.AddRGBPoint(0, 0, 0, 0);
                    ctf.AddRGBPoint(Multiply255(1), Divide255(255), Divide255(0), Divide255(0));
                    break;
            }

            return ctf;

        }

        /// <summary>
        /// Public fields with initial defaults; each new instance starts from these values, and
        /// callers may overwrite any field.
        /// </summary>
        public class RenderingInformation
        {
            public int ImageSkip = 0;

            /// <summary>
            /// A decimal rather than a double, so a value such as 0.1 is held exactly.
            /// </summary>
            public decimal SliceSize = 1;

            /// <summary>
            /// The default 2,000,000,000 is stored as written, with no unit applied here.
            /// </summary>
            public long MemoryAllocation = 2000000000;

            /// <summary>
            /// Fixed absolute Windows paths as defaults; nothing here checks that they exist.
            /// </summary>
            public string FilePath = @"C:\Desktop";

            public MiteRex.Properties.ImgType imgType = MiteRex.Properties.ImgType.bmp;
            public string TempSaveFolder = @"C:\Temp";

            public bool AutoProcessImages = false;
        }
    }
}
