// Stands in for ActiViz .NET (Kitware.VTK): the render window, renderer, camera, lights, actors and widgets; they keep
// the state they are given and draw nothing.
using System;
using System.Collections.Generic;

namespace Kitware.VTK
{
    public delegate void vtkObjectEventHandler(vtkObject sender, vtkObjectEventArgs e);

    public class vtkObjectEventArgs : EventArgs { }

    public class vtkObject
    {
        static bool globalWarningDisplay = true;
        public static void GlobalWarningDisplayOff() { globalWarningDisplay = false; }
    }

    /// <summary>What a renderer shows: volumes and actors.</summary>
    public class vtkProp : vtkObject { }

    /// <summary>The window a host control (RenderWindowControl) owns, with its one renderer.</summary>
    public class vtkRenderWindow : vtkObject
    {
        readonly vtkRendererCollection renderers = new vtkRendererCollection();
        readonly vtkRenderWindowInteractor interactor = new vtkRenderWindowInteractor();
        int renders;
        public static vtkRenderWindow New() { return new vtkRenderWindow(); }
        public vtkRendererCollection GetRenderers() { return renderers; }
        public vtkRenderWindowInteractor GetInteractor() { return interactor; }
        /// <summary>
        /// Only counts calls in this stub, while VTK's Render draws the scene.
        /// </summary>
        public void Render() { renders++; }
    }

    public class vtkRenderWindowInteractor : vtkObject { }

    public class vtkRendererCollection : vtkObject
    {
        readonly vtkRenderer first = new vtkRenderer();
        public vtkRenderer GetFirstRenderer() { return first; }
    }

    public class vtkRenderer : vtkObject
    {
        readonly List<vtkProp> props = new List<vtkProp>();
        readonly List<vtkLight> lights = new List<vtkLight>();
        readonly vtkCamera camera = new vtkCamera();
        double[] background = { 0, 0, 0 };

        public void AddVolume(vtkVolume volume) { if (volume != null && !props.Contains(volume)) props.Add(volume); }
        public void RemoveVolume(vtkVolume volume) { props.Remove(volume); }
        public void AddActor(vtkProp actor) { if (!props.Contains(actor)) props.Add(actor); }
        public void RemoveActor(vtkProp actor) { props.Remove(actor); }
        public void RemoveAllViewProps() { props.Clear(); }
        public void AddLight(vtkLight light) { lights.Add(light); }
        public void RemoveLight(vtkLight light) { lights.Remove(light); }
        public vtkCamera GetActiveCamera() { return camera; }
        public void SetBackground(double r, double g, double b) { background = new[] { r, g, b }; }
    }

    public class vtkCamera : vtkObject
    {
        double[] position = { 0, 0, 1 }, focalPoint = { 0, 0, 0 }, viewUp = { 0, 1, 0 };
        double azimuth, elevation, thickness = 1000;
        public void SetPosition(double x, double y, double z) { position = new[] { x, y, z }; }
        public void SetFocalPoint(double x, double y, double z) { focalPoint = new[] { x, y, z }; }
        public void SetViewUp(double x, double y, double z) { viewUp = new[] { x, y, z }; }
        /// <summary>
        /// Azimuth and Elevation only add up angles here and leave the position unchanged, while
        /// VTK's rotate the camera position about the focal point.
        /// </summary>
        public void Azimuth(double angle) { azimuth += angle; }
        public void Elevation(double angle) { elevation += angle; }
        public void SetThickness(double value) { thickness = value; }
    }

    public class vtkLight : vtkObject
    {
        double[] focalPoint = new double[3], position = { 0, 0, 1 };
        double intensity = 1;
        bool sceneLight, on;
        public static vtkLight New() { return new vtkLight(); }
        public void SetFocalPoint(double x, double y, double z) { focalPoint = new[] { x, y, z }; }
        public void SetPosition(double x, double y, double z) { position = new[] { x, y, z }; }
        public void SetLightTypeToSceneLight() { sceneLight = true; }
        public void SetIntensity(double value) { intensity = value; }
        public void SwitchOn() { on = true; }
    }

    public class vtkProperty : vtkObject
    {
        double[] color = { 1, 1, 1 };
        public void SetColor(double r, double g, double b) { color = new[] { r, g, b }; }
    }

    public class vtkCubeAxesActor : vtkProp
    {
        readonly bool[] gridlines = new bool[3];
        readonly double[][] ranges = { new double[2], new double[2], new double[2] };
        readonly string[] units = new string[3];
        readonly vtkProperty property = new vtkProperty();
        double[] bounds = new double[6];
        vtkCamera camera;
        public static vtkCubeAxesActor New() { return new vtkCubeAxesActor(); }
        public void DrawXGridlinesOn() { gridlines[0] = true; }
        public void DrawYGridlinesOn() { gridlines[1] = true; }
        public void DrawZGridlinesOn() { gridlines[2] = true; }
        public void DrawXGridlinesOff() { gridlines[0] = false; }
        public void DrawYGridlinesOff() { gridlines[1] = false; }
        public void DrawZGridlinesOff() { gridlines[2] = false; }
        public void SetXAxisRange(double min, double max) { ranges[0] = new[] { min, max }; }
        public void SetYAxisRange(double min, double max) { ranges[1] = new[] { min, max }; }
        public void SetZAxisRange(double min, double max) { ranges[2] = new[] { min, max }; }
        public void SetXUnits(string value) { units[0] = value; }
        public void SetYUnits(string value) { units[1] = value; }
        public void SetZUnits(string value) { units[2] = value; }
        public void SetCamera(vtkCamera value) { camera = value; }
        public void SetBounds(double x0, double x1, double y0, double y1, double z0, double z1) { bounds = new[] { x0, x1, y0, y1, z0, z1 }; }
        public vtkProperty GetProperty() { return property; }
    }

    public class vtkPlane : vtkObject
    {
        double[] origin = new double[3], normal = { 0, 0, 1 };
        public static vtkPlane New() { return new vtkPlane(); }
        public void SetOrigin(double x, double y, double z) { origin = new[] { x, y, z }; }
        public void SetNormal(double x, double y, double z) { normal = new[] { x, y, z }; }
    }

    /// <summary>A plane the user drags through the volume; placed through the centre of its input, facing along x.</summary>
    public class vtkImplicitPlaneWidget : vtkObject
    {
        /// <summary>
        /// This stub never raises the event, as no user drags the plane; VTK raises it when an
        /// interaction with the widget ends.
        /// </summary>
        public event vtkObjectEventHandler EndInteractionEvt;
        vtkRenderWindowInteractor interactor;
        vtkImageData input;
        double placeFactor = 0.5;
        double[] origin = new double[3], normal = { 1, 0, 0 };
        bool on;
        public static vtkImplicitPlaneWidget New() { return new vtkImplicitPlaneWidget(); }
        public void SetInteractor(vtkRenderWindowInteractor value) { interactor = value; }
        public void SetPlaceFactor(double value) { placeFactor = value; }
        public void SetInput(vtkImageData value) { input = value; }
        /// <summary>
        /// The place factor is stored but not read here, and only the origin moves, to the centre
        /// of the input's bounds. With no input the bounds are all zero, so the origin becomes 0,
        /// 0, 0.
        /// </summary>
        public void PlaceWidget()
        {
            double[] b = input?.GetBounds() ?? new double[6];
            origin = new[] { (b[0] + b[1]) / 2, (b[2] + b[3]) / 2, (b[4] + b[5]) / 2 };
        }
        public void On() { on = true; }
        public void Off() { on = false; }
        public double[] GetOrigin() { return origin; }
        public double[] GetNormal() { return normal; }
    }
}
