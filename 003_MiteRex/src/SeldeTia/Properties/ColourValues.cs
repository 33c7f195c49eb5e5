/*
 * Records the colour points added to a VTK colour transfer function, as four parallel lists
 * indexed alike.
 */
using Kitware.VTK;
using System.Collections.Generic;
using System.Security.AccessControl;


namespace SeldeTia.Properties
{
    public class ColourValues
    {

        public List<double> Red = new List<double>();
        public List<double> Blue = new List<double>();
        public List<double> Green = new List<double>();
        public List<double> Amplitude = new List<double>();


        public void ClearClass()
        {
            
            Red.Clear();
            Blue.Clear();
            Green.Clear();
            Amplitude.Clear();

        }

        /// <summary>
        /// Appends to all four lists, so index i describes the i-th point, then adds it to the
        /// transfer function with Gamma as the scalar position.
        /// </summary>
        public void PassRGBPoint(ref vtkColorTransferFunction ColorTransform, double Gamma, double red, double green, double blue)
        {
            Red.Add(red );
            Blue.Add(blue);
            Green.Add(green);
            Amplitude.Add(Gamma);

            ColorTransform.AddRGBPoint(Gamma, red, green, blue);
        }
    }
}
