/*
 * Holds XY imaging settings: current positions, per-axis step sizes, image counts along X and Y, a
 * start position, and whether the step size is locked (true by default).
 */
using System.Xml.Serialization;

namespace MiteRex.Properties
{
    public class XYStageImageProperties
    {

        public decimal[] Positions = new decimal[2] { 0, 0 };
        // X/Y
        public decimal StepSizeX = 1;
        public decimal StepSizeY = 1;

        public decimal XImages = 1;
        public decimal YImages = 1;

        public decimal[] StartPostion = new decimal[2] { 0, 0 };

        public bool isStepSizeLocked = true;
    }
}
