// Stands in for ActiViz .NET (Kitware.VTK): the image pipeline (JPEG reader, image data, flips) and the volume with its
// mapper and property; they keep what they are given, and the image data the extent and spacing of what was read.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Kitware.VTK
{
    public class vtkStringArray : vtkObject
    {
        readonly List<string> values = new List<string>();
        public static vtkStringArray New() { return new vtkStringArray(); }
        public void InsertNextValue(string value) { values.Add(value); }
        internal int GetNumberOfValues() { return values.Count; }
        internal string GetValue(int i) { return values[i]; }
    }

    /// <summary>An image volume: its size in voxels, spacing and origin give its bounds (none while empty).</summary>
    public class vtkImageData : vtkObject
    {
        internal int[] Dimensions = new int[3];
        internal double[] Spacing = { 1, 1, 1 }, Origin = new double[3];
        int components = 1;
        public static vtkImageData New() { return new vtkImageData(); }
        public void SetNumberOfScalarComponents(int value) { components = value; }
        public void SetSpacing(double x, double y, double z) { Spacing = new[] { x, y, z }; }
        public void Update() { }
        public double[] GetBounds()
        {
            if (Dimensions[0] * Dimensions[1] * Dimensions[2] == 0)
                return new double[] { 1, -1, 1, -1, 1, -1 };
            var b = new double[6];
            for (int i = 0; i < 3; i++)
            {
                double a = Origin[i], z = Origin[i] + (Dimensions[i] - 1) * Spacing[i];
                b[2 * i] = Math.Min(a, z);
                b[2 * i + 1] = Math.Max(a, z);
            }
            return b;
        }
        internal vtkImageData Copy()
        {
            return new vtkImageData { Dimensions = (int[])Dimensions.Clone(), Spacing = (double[])Spacing.Clone(), Origin = (double[])Origin.Clone(), components = components };
        }
    }

    /// <summary>What a filter hands on to the next (its output port).</summary>
    public class vtkAlgorithmOutput : vtkObject
    {
        internal Func<vtkImageData> Output;
    }

    /// <summary>Reads a stack of JPEG slices: one slice per file name, each the size of the first.</summary>
    public class vtkJPEGReader : vtkObject
    {
        vtkStringArray fileNames = new vtkStringArray();
        double[] spacing = { 1, 1, 1 };
        readonly vtkImageData output = new vtkImageData();
        public static vtkJPEGReader New() { return new vtkJPEGReader(); }
        public void SetFileNames(vtkStringArray value) { fileNames = value; }
        public void SetDataSpacing(double x, double y, double z) { spacing = new[] { x, y, z }; }
        /// <summary>
        /// Only the first file is opened, and only for its size. A stack of 5 files of 640 by 480
        /// gives dimensions 640, 480, 5 and no voxel values, while VTK's reader loads the pixels of
        /// every slice.
        /// </summary>
        public void Update()
        {
            int n = fileNames.GetNumberOfValues();
            Size size = Size.Empty;
            if (n > 0)
                using (var first = Image.FromFile(fileNames.GetValue(0)))
                    size = first.Size;
            output.Dimensions = new[] { size.Width, size.Height, n };
            output.Spacing = (double[])spacing.Clone();
        }
        public vtkImageData GetOutput() { return output; }
    }

    /// <summary>Flips an image along one axis; about the origin, the bounds along that axis change sign.</summary>
    public class vtkImageFlip : vtkObject
    {
        vtkImageData input;
        vtkImageData output = new vtkImageData();
        bool aboutOrigin;
        int axis;
        public static vtkImageFlip New() { return new vtkImageFlip(); }
        public void SetInput(vtkImageData value) { input = value; }
        public void FlipAboutOriginOn() { aboutOrigin = true; }
        public void SetFilteredAxis(int value) { axis = value; }
        /// <summary>
        /// Copies the input's geometry and moves no voxels, unlike VTK's flip of the image data.
        /// About the origin, 10 voxels of spacing 1 at origin 0 get origin -9, so the bounds go
        /// from 0..9 to -9..0.
        /// </summary>
        public void Update()
        {
            output = input?.Copy() ?? new vtkImageData();
            if (aboutOrigin)
                output.Origin[axis] = -(output.Origin[axis] + (output.Dimensions[axis] - 1) * output.Spacing[axis]);
        }
        public vtkImageData GetOutput() { return output; }
        public vtkAlgorithmOutput GetOutputPort() { return new vtkAlgorithmOutput { Output = () => output }; }
    }

    public class vtkPiecewiseFunction : vtkObject
    {
        readonly SortedDictionary<double, double> points = new SortedDictionary<double, double>();
        public static vtkPiecewiseFunction New() { return new vtkPiecewiseFunction(); }
        public void AddPoint(double x, double y) { points[x] = y; }
    }

    public class vtkColorTransferFunction : vtkObject
    {
        readonly SortedDictionary<double, double[]> points = new SortedDictionary<double, double[]>();
        public static vtkColorTransferFunction New() { return new vtkColorTransferFunction(); }
        public void AddRGBPoint(double x, double r, double g, double b) { points[x] = new[] { r, g, b }; }
    }

    public class vtkVolumeProperty : vtkObject
    {
        double specular, specularPower = 10, diffuse = 0.7;
        bool shade, independentComponents = true;
        int disableGradientOpacity;
        vtkPiecewiseFunction gradientOpacity, scalarOpacity;
        vtkColorTransferFunction color;
        public static vtkVolumeProperty New() { return new vtkVolumeProperty(); }
        public void SetSpecular(double value) { specular = value; }
        public void SetSpecularPower(double value) { specularPower = value; }
        public void SetDiffuse(double value) { diffuse = value; }
        public void ShadeOn() { shade = true; }
        public void ShadeOff() { shade = false; }
        public void SetGradientOpacity(vtkPiecewiseFunction value) { gradientOpacity = value; }
        public void SetDisableGradientOpacity(int value) { disableGradientOpacity = value; }
        public void DisableGradientOpacityOff() { disableGradientOpacity = 0; }
        public void DisableGradientOpacityOn() { disableGradientOpacity = 1; }
        public void IndependentComponentsOff() { independentComponents = false; }
        public void SetColor(vtkColorTransferFunction value) { color = value; }
        public void SetScalarOpacity(vtkPiecewiseFunction value) { scalarOpacity = value; }
    }

    /// <summary>Casts rays through its input on the GPU (here: holds its input, memory and clipping planes).</summary>
    public class vtkOpenGLGPUVolumeRayCastMapper : vtkObject
    {
        readonly List<vtkPlane> clippingPlanes = new List<vtkPlane>();
        vtkAlgorithmOutput input;
        long maxMemory;
        bool composite;
        public static vtkOpenGLGPUVolumeRayCastMapper New() { return new vtkOpenGLGPUVolumeRayCastMapper(); }
        public void SetMaxMemoryInBytes(long value) { maxMemory = value; }
        public void SetInputConnection(vtkAlgorithmOutput value) { input = value; }
        public void SetBlendModeToComposite() { composite = true; }
        /// <summary>
        /// Planes are only kept in a list here, while VTK's mapper clips the rendered volume with
        /// them.
        /// </summary>
        public void AddClippingPlane(vtkPlane plane) { clippingPlanes.Add(plane); }
        public void RemoveAllClippingPlanes() { clippingPlanes.Clear(); }
        internal double[] GetBounds() { return input?.Output().GetBounds() ?? new double[] { 1, -1, 1, -1, 1, -1 }; }
    }

    public class vtkVolume : vtkProp
    {
        vtkVolumeProperty property = new vtkVolumeProperty();
        vtkOpenGLGPUVolumeRayCastMapper mapper = new vtkOpenGLGPUVolumeRayCastMapper();
        public static vtkVolume New() { return new vtkVolume(); }
        public vtkVolumeProperty GetProperty() { return property; }
        public void SetProperty(vtkVolumeProperty value) { property = value; }
        public vtkOpenGLGPUVolumeRayCastMapper GetMapper() { return mapper; }
        public void SetMapper(vtkOpenGLGPUVolumeRayCastMapper value) { mapper = value; }
        public double[] GetPosition() { return new double[3]; }
        /// <summary>The centre of the mapper's input bounds (the origin while it has none).</summary>
        public double[] GetCenter()
        {
            double[] b = mapper.GetBounds();
            return b[0] > b[1] ? new double[3] : new[] { (b[0] + b[1]) / 2, (b[2] + b[3]) / 2, (b[4] + b[5]) / 2 };
        }
    }
}
