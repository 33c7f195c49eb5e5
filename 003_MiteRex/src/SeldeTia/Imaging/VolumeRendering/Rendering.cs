/*
 * Builds a GPU ray-cast volume in a VTK render window from a folder of 2D image slices and exposes
 * display controls for it. NewRender or UpdateRender collects source images not yet handled, and a
 * BackgroundWorker enhances, resizes and writes them as numbered JPEGs into a temporary folder.
 * When that worker completes, ProcessImagestoStack reads every ImageSkip-th JPEG back, flips the
 * stack on X and Y, and attaches it with the current colour, scalar opacity and gradient opacity
 * functions to one shared vtkVolume, which UpdateGUI places in the first renderer. The remaining
 * public methods change that volume's property, the clipping-plane widget, lights, cube axes and
 * background, and most then call Render. init must run before any image work, since it attaches
 * the worker handlers and the plane widget's interactor.
 */
namespace SeldeTia.Imaging.VolumeRendering
{
    using SeldeTia.Properties;
    using static SeldeTia.Properties.VolumeRendering;
    using SeldeTia.Util;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using Emgu.CV;
    using Emgu.CV.CvEnum;
    using Kitware.VTK;
    using MiteRex.Properties;

    /// <summary>
    /// Keeps one vtkVolume, one mapper and one property object for its lifetime and re-points them
    /// at new image data on each rebuild, so property setters called between rebuilds act on the
    /// volume being shown; each rebuild also switches shading on and gradient opacity off again.
    /// </summary>
    public class Renderer
    {
        /// <summary>
        /// Progress text rewritten at each stage, including from the worker's DoWork, so a caller
        /// can poll it.
        /// </summary>
        public string Status = "-";
        private vtkRenderWindow RenderWindow;
        private vtkVolume tempVolume = vtkVolume.New();
        private vtkCubeAxesActor vtkCubeAxesAct = vtkCubeAxesActor.New();
        /// <summary>
        /// Camera-reset and scene-clear flags saved by UpdateRender and read by the worker's
        /// completion handler when it calls ProcessImagestoStack.
        /// </summary>
        private bool resetCam = false;
        private bool clearScene = false;
        /// <summary>
        /// Set by UpdateRender and cleared at the end of ProcessImagestoStack or when no new source
        /// images are found.
        /// </summary>
        public bool isBusy = false;
        private vtkImageData imageData = vtkImageData.New();
        private vtkLight light = vtkLight.New();
        /// <summary>
        /// Interactive plane used by ClipperToggle and alter to define the single clipping plane on
        /// the volume mapper.
        /// </summary>
        private vtkImplicitPlaneWidget planeWidget = vtkImplicitPlaneWidget.New();
        /// <summary>
        /// Bounds (xmin, xmax, ymin, ymax, zmin, zmax) of the flipped stack from the last rebuild;
        /// AddMeasuringTool places the cube axes with them.
        /// </summary>
        private double[] CurrentBounds = new double[6];
        private RenderingInformation renderingInformation = new RenderingInformation();
        /// <summary>
        /// Source paths already handed to the worker; ProcessImagesfromRaw compares the folder
        /// listing with it so each call dispatches only the difference. NewRender empties it.
        /// </summary>
        private List<string> FileList = new List<string>();
        private BackgroundWorker imgprocessorWorker = new BackgroundWorker();
        /// <summary>
        /// Number of source images dispatched so far; each batch numbers its output files from this
        /// value plus one, and AddMeasuringTool uses it for the derived Z extent.
        /// </summary>
        private int CurrentImageCount = 0;
        private vtkOpenGLGPUVolumeRayCastMapper volumeMapper = vtkOpenGLGPUVolumeRayCastMapper.New();
        private vtkJPEGReader Reader = vtkJPEGReader.New();
        /// <summary>
        /// imageFlip mirrors the stack about the origin on X and imageProcessOutput mirrors that
        /// result on Y; the second one feeds both the mapper and the plane widget.
        /// </summary>
        private vtkImageFlip imageFlip = vtkImageFlip.New();
        private vtkVolumeProperty volumeProperty = vtkVolumeProperty.New();
        private vtkImageFlip imageProcessOutput = vtkImageFlip.New();
        /// <summary>
        /// Transfer functions applied at each rebuild; the setters replace these objects rather
        /// than edit them, so a rebuild picks up whatever was assigned last.
        /// </summary>
        public vtkPiecewiseFunction volumeScalarOpacity = vtkPiecewiseFunction.New();
        public vtkColorTransferFunction volumeColour = vtkColorTransferFunction.New();
        public vtkColorTransferFunction volumeCustomColour = vtkColorTransferFunction.New();
        public vtkPiecewiseFunction volumeGradientOpacity = vtkPiecewiseFunction.New();
        /// <summary>
        /// Factor the worker applies to each image's width and height; also one factor of the Z
        /// spacing Scale.
        /// </summary>
        private decimal ScaleFactor = 1.0M;
        /// <summary>
        /// Z spacing of the last rebuild, ImageSkip × ScaleFactor × SliceSize.
        /// </summary>
        private decimal Scale = 1M;
        /// <summary>
        /// X, Y and Z axis extents last passed to or derived by AddMeasuringTool.
        /// </summary>
        private double[] VolumeDIMENSIONS = new double[3];
        /// <summary>
        /// Returns the field itself, not a copy, so a held reference sees later AddMeasuringTool
        /// updates.
        /// </summary>
        public double[] GetVolumeDimensions()
        {
            return VolumeDIMENSIONS;
        }

        /// <summary>
        /// Set only when ProcessImagesfromRaw starts a batch; the completion handler rebuilds the
        /// volume only when it is true.
        /// </summary>
        private bool ContinueProcess = false;
        public bool usingCustomColour = false;
        public ColourValues ColourProfile = new ColourValues();
        /// <summary>
        /// Last colour given to SetAxesColour; reapplied when AddMeasuringTool creates a new axes
        /// actor.
        /// </summary>
        private BackgroundColour AxesColour = BackgroundColour.White;

        /// <summary>
        /// Later methods work on this window's first renderer and, in init, on its interactor.
        /// </summary>
        public Renderer(vtkRenderWindow vtkRenderWindow)
        {
            RenderWindow = vtkRenderWindow;
        }

        public void SetSpecular(double SpecularValue, double SpecularPower)
        {
            tempVolume.GetProperty().SetSpecular(SpecularValue);
            tempVolume.GetProperty().SetSpecularPower(SpecularPower);
            RenderWindow.Render();
        }

        /// <summary>
        /// Auto mode returns -1, the value AddMeasuringTool takes as a request to derive the Z
        /// range from the stack; otherwise the given distance, so (false, 40) returns 40.
        /// </summary>
        public decimal GetZAxisDistance(bool isAuto, decimal ZDistance = 1)
        {
            decimal zAxisDistance = -1;
            if (isAuto == true)
            {
                zAxisDistance = -1;
            }

            else
            {
                zAxisDistance = ZDistance;
            }

            return zAxisDistance;
        }

        /// <summary>
        /// An exception thrown in DoWork arrives as e.Error and becomes the status text instead of
        /// a rebuild; otherwise, if a batch was started, the temp folder is turned into a volume
        /// with the camera and clear flags saved by UpdateRender.
        /// </summary>
        private void ImgprocessorWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                Status = "Error processing images: " + e.Error.Message;
            else if (ContinueProcess == true)
            {
                ProcessImagestoStack(resetCam, clearScene);
                Status = "Images processed";
            }

            else
            {
                Status = "No new images";
            }
        }

        /// <summary>
        /// Call once before NewRender or UpdateRender: without the DoWork handler RunWorkerAsync
        /// processes nothing, and without the completion handler no volume is built. Each further
        /// call attaches every handler again.
        /// </summary>
        public void init()
        {
            imgprocessorWorker.DoWork += new DoWorkEventHandler(ImgprocessorWorker_DoWork);
            imgprocessorWorker.WorkerReportsProgress = true;
            imgprocessorWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ImgprocessorWorker_RunWorkerCompleted);
            planeWidget.EndInteractionEvt += alter;
            planeWidget.SetInteractor(RenderWindow.GetInteractor());
            // The placed widget spans 1.25 times the input bounds, so the plane starts slightly
            // larger than the volume.
            planeWidget.SetPlaceFactor(1.25);
        }

        /// <summary>
        /// Runs on the worker thread for one batch: each listed file is read as 8-bit grayscale,
        /// optionally enhanced, resized and written as a JPEG into the temp folder under the next
        /// running number.
        /// </summary>
        private void ImgprocessorWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            ImgProcessorInputs RunningInformation = e.Argument as ImgProcessorInputs;
            foreach (var imgs in RunningInformation.ImgDifference)
            {
                using (Mat resultingImage = CvInvoke.Imread(imgs, ImreadModes.Grayscale))
                using (Mat hyst = new Mat())
                using (Mat finalimage = new Mat())
                using (Mat tempimage = new Mat())
                {
                    // Incremented before saving, so with 10 images already processed a batch of
                    // three writes numbers 11, 12 and 13.
                    RunningInformation.currentImageNumber++;
                    if (RunningInformation.AutoProcess)
                    {
                        if (RunningInformation.UseClahe)
                        {
                            // CLAHE with clip limit 2.0 over an 8×8 tile grid evens out local
                            // contrast, writing back into the same Mat.
                            CvInvoke.CLAHE(resultingImage, 2.0, new Size(8, 8), resultingImage);
                        }

                        // Adding the image to itself plus 1 gives 2×pixel + 1 saturated at 255
                        // (100 becomes 201, 130 becomes 255); BitwiseNot then inverts, so 201
                        // becomes 54 and dark structures end up bright.
                        CvInvoke.AddWeighted(resultingImage, 1, resultingImage, 1, 1, resultingImage);
                        CvInvoke.BitwiseNot(resultingImage, resultingImage);
                    }

                    // Each new side is the decimal product rounded by Convert.ToInt32, ties to
                    // even: width 640 at factor 0.5 gives 320, and 1001 gives 500.
                    CvInvoke.Resize(resultingImage, resultingImage, new Size(Convert.ToInt32(RunningInformation.ScaleFactor * resultingImage.Width), Convert.ToInt32(RunningInformation.ScaleFactor * resultingImage.Height)), 0, 0, Inter.Linear);
                    var p = DirectoryTools.ImageSavePathCreator(RunningInformation.imageSaveInfo.FolderPath, RunningInformation.imageSaveInfo.ImagePrefix, RunningInformation.currentImageNumber, ImgType.jpg);
                    Console.WriteLine(p);
                    // Updated per image so a poller of Status sees batch progress as current /
                    // batch size.
                    Status = "Processing image: " + RunningInformation.currentImageNumber.ToString() + " / " + RunningInformation.ImgDifference.Count().ToString();
                    CvInvoke.Imwrite(p, resultingImage);
                    GC.Collect();
                }
            }
        }

        /// <summary>
        /// Starts a fresh volume: resets gradient, colour and opacity to grey ramps, forgets which
        /// source files were seen so the whole folder is reprocessed, empties the temp folder, then
        /// runs UpdateRender with camera reset and scene clear. A failure while emptying the folder
        /// is only logged and processing continues.
        /// </summary>
        public void NewRender(RenderingInformation RenderingInformation, decimal scaleFactor)
        {
            SetGradient();
            setStandardColour();
            setStandardOpacity();
            renderingInformation = RenderingInformation;
            FileList = new List<string>();
            CurrentImageCount = 0;
            ScaleFactor = scaleFactor;
            // This switch is process-wide in VTK, not limited to this renderer.
            Kitware.VTK.vtkObject.GlobalWarningDisplayOff();
            if (Directory.Exists(renderingInformation.TempSaveFolder))
            {
                try
                {
                    SeldeTia.Util.DirectoryTools.ClearDirectory(renderingInformation.TempSaveFolder);
                }
                catch
                {
                    Console.WriteLine("Error removing files from directory: " + renderingInformation.TempSaveFolder);
                }
            }
            // The slice size passed here is the one already held in the new RenderingInformation.
            UpdateRender(renderingInformation.SliceSize, true, true);
        }

        /// <summary>
        /// Show without Crop places and shows the widget for positioning; Show with Crop re-clips
        /// on every drag end; Crop without Show fixes the current plane as the clip; neither
        /// removes clipping and stops re-clipping on drags.
        /// </summary>
        public void ClipperToggle(bool Show, bool Crop)
        {
            if (Show == true && Crop == false)
            {
                // PlaceWidget fits the plane to the input set by the last rebuild, scaled by the
                // place factor from init.
                planeWidget.PlaceWidget();
                planeWidget.On();
                RenderWindow.Render();
            }

            if (Show == true & Crop == true)
            {
                planeWidget.EndInteractionEvt -= this.alter; // once, however often cropping is turned on
                planeWidget.EndInteractionEvt += this.alter;
                planeWidget.On();
                RenderWindow.Render();
            }

            else if (Show == false & Crop == true)
            {
                planeWidget.Off();
                tempVolume.GetMapper().RemoveAllClippingPlanes();
                // Clipping planes are replaced rather than added, so one plane built from the
                // widget's current origin and normal cuts the volume.
                vtkPlane plane = vtkPlane.New();
                plane.SetOrigin(planeWidget.GetOrigin()[0], planeWidget.GetOrigin()[1], planeWidget.GetOrigin()[2]);
                plane.SetNormal(planeWidget.GetNormal()[0], planeWidget.GetNormal()[1], planeWidget.GetNormal()[2]);
                tempVolume.GetMapper().AddClippingPlane(plane);
                RenderWindow.Render();
            }

            else if (Show == false && Crop == false)
            {
                planeWidget.Off();
                tempVolume.GetMapper().RemoveAllClippingPlanes();
                RenderWindow.Render();
                // After this, drags no longer re-clip until cropping is turned on again.
                planeWidget.EndInteractionEvt -= this.alter;
            }
        }

        private void PlaneWidget_EndInteractionEvt(vtkObject sender, vtkObjectEventArgs e)
        {
            tempVolume.GetMapper().RemoveAllClippingPlanes();
            vtkPlane plane = vtkPlane.New();
            plane.SetOrigin(planeWidget.GetOrigin()[0], planeWidget.GetOrigin()[1], planeWidget.GetOrigin()[2]);
            plane.SetNormal(planeWidget.GetNormal()[0], planeWidget.GetNormal()[1], planeWidget.GetNormal()[2]);
            tempVolume.GetMapper().AddClippingPlane(plane);
            RenderWindow.Render();
        }

        /// <summary>
        /// End-of-interaction handler: after each widget drag it swaps the mapper's clipping plane
        /// for one matching the widget's new origin and normal, then redraws.
        /// </summary>
        private void alter(vtkObject sender, vtkObjectEventArgs e)
        {
            tempVolume.GetMapper().RemoveAllClippingPlanes();
            vtkPlane plane = vtkPlane.New();
            plane.SetOrigin(planeWidget.GetOrigin()[0], planeWidget.GetOrigin()[1], planeWidget.GetOrigin()[2]);
            plane.SetNormal(planeWidget.GetNormal()[0], planeWidget.GetNormal()[1], planeWidget.GetNormal()[2]);
            tempVolume.GetMapper().AddClippingPlane(plane);
            RenderWindow.Render();
        }

        /// <summary>
        /// Saves the camera and clear flags for the completion handler and asks
        /// ProcessImagesfromRaw to dispatch only source images not seen before; the volume is
        /// rebuilt later, when the worker completes, not before this returns.
        /// </summary>
        public void UpdateRender(decimal SliceSize, bool resetCamera = false, bool clearSet = false)
        {
            isBusy = true;
            resetCam = resetCamera;
            clearScene = clearSet;
            renderingInformation.SliceSize = SliceSize;
            ProcessImagesfromRaw();
        }

        /// <summary>
        /// Rebuilds the volume synchronously from JPEGs already in the temp folder, for example
        /// after a slice size change, without reprocessing source images.
        /// </summary>
        public void UpdateRenderFromSource(decimal SliceSize, bool resetCamera = false)
        {
            renderingInformation.SliceSize = SliceSize;
            ProcessImagestoStack(resetCamera, false);
        }

        /// <summary>
        /// Removes every prop from the first renderer; the volume object and transfer functions are
        /// kept for a later rebuild.
        /// </summary>
        public void ClearRender()
        {
            UpdateGUI(null, false, false, true);
        }

        /// <summary>
        /// On creates a new scene light 200 units along +X from the volume's position, aimed at
        /// that position at half intensity; Off removes the light the field holds, which is the one
        /// from the last On. Neither branch redraws.
        /// </summary>
        public void SetLight(bool On)
        {
            if (On == true)
            {
                light = vtkLight.New();
                var focalPoint = tempVolume.GetPosition();
                light.SetFocalPoint(focalPoint[0], focalPoint[1], focalPoint[2]);
                light.SetPosition(focalPoint[0] + 200, focalPoint[1], focalPoint[2]);
                light.SetLightTypeToSceneLight();
                light.SetIntensity(0.5);
                light.SwitchOn();
                RenderWindow.GetRenderers().GetFirstRenderer().AddLight(light);
            }

            else
            {
                RenderWindow.GetRenderers().GetFirstRenderer().RemoveLight(light);
            }
        }

        /// <summary>
        /// Linear ramp from transparent at 0 to opaque at 255, so 128 is about half opaque; only
        /// the field changes, and the shown volume picks it up at the next rebuild.
        /// </summary>
        public void setStandardOpacity()
        {
            volumeScalarOpacity = vtkPiecewiseFunction.New();
            volumeScalarOpacity.AddPoint(0, 0);
            volumeScalarOpacity.AddPoint(255, 1);
        }

        /// <summary>
        /// Grey ramp from black at 0 to white at 255; like the opacity default, it takes effect at
        /// the next rebuild.
        /// </summary>
        public void setStandardColour()
        {
            volumeColour = vtkColorTransferFunction.New();
            volumeColour.AddRGBPoint(0, 0, 0, 0);
            volumeColour.AddRGBPoint(255, 1, 1, 1);
        }

        public void SetDiffuse(double Diffuse)
        {
            tempVolume.GetProperty().SetDiffuse(Diffuse);
            RenderWindow.Render();
        }

        /// <summary>
        /// Turning shading on also attaches the stored gradient opacity function, so the latest one
        /// from setGradientOpacity or the default ramp is used.
        /// </summary>
        public void SetShade(bool Set)
        {
            if (Set == true)
            {
                tempVolume.GetProperty().ShadeOn();
                tempVolume.GetProperty().SetGradientOpacity(volumeGradientOpacity);
            }

            else
            {
                tempVolume.GetProperty().ShadeOff();
            }

            RenderWindow.Render();
        }

        /// <summary>
        /// Enabling builds a two-point function from 0 at gradient magnitude 0 to maxRange/100 at
        /// magnitude 10, so maxRange 50 gives 0.5; disabling only sets the disable flag and keeps
        /// the stored function.
        /// </summary>
        public void setGradientOpacity(bool set, double minRange = 0, double maxRange = 255)
        {
            if (set == true)
            {
                tempVolume.GetProperty().SetDisableGradientOpacity(0);
                volumeGradientOpacity = vtkPiecewiseFunction.New();
                volumeGradientOpacity.AddPoint(0, 0);
                volumeGradientOpacity.AddPoint(10, maxRange / 100);
                tempVolume.GetProperty().SetGradientOpacity(volumeGradientOpacity);
            }

            else
            {
                tempVolume.GetProperty().DisableGradientOpacityOn();
            }

            RenderWindow.Render();
        }

        public void ResetCamera()
        {
            UpdateGUI(tempVolume, true, false, false);
        }

        /// <summary>
        /// Passing true sets the disable flag, switching gradient opacity off; false switches it
        /// on.
        /// </summary>
        public void SetGradient(bool Set)
        {
            if (Set == true)
            {
                tempVolume.GetProperty().SetDisableGradientOpacity(1);
            }

            else
            {
                tempVolume.GetProperty().SetDisableGradientOpacity(0);
            }
            RenderWindow.Render();
        }

        /// <summary>
        /// DEFAULT VALUES FOR GRADIENT SETTING
        /// </summary>
        private void SetGradient()
        {
            // Resets the stored function to 0 at gradient 0 rising to 1 at 255; it reaches the
            // volume at the next rebuild or SetShade(true).
            volumeGradientOpacity = vtkPiecewiseFunction.New();
            volumeGradientOpacity.AddPoint(0, 0);
            volumeGradientOpacity.AddPoint(255, 1);
        }

        public void UpdateRenderingInformation(RenderingInformation RenderingInfo)
        {
            renderingInformation = RenderingInfo;
        }

        /// <summary>
        /// Builds the volume from the temp folder JPEGs and shows it: the reader feeds the two
        /// flips, whose output drives both the GPU mapper and the plane widget, and the shared
        /// property receives the stored colour and opacity functions.
        /// </summary>
        private void ProcessImagestoStack(bool camera, bool clear)
        {
            Status = "Making Volume";

            int FileNumber = DirectoryTools.GetImageFiles(renderingInformation.TempSaveFolder + Path.DirectorySeparatorChar).Count();

            // A skip larger than the JPEG count drops to one less than the count, at least 1: skip
            // 8 with 5 files becomes 4, and with 1 or 0 files becomes 1.
            if (renderingInformation.ImageSkip > FileNumber)
            {
                renderingInformation.ImageSkip = Math.Max(FileNumber - 1, 1);
            }
            // Z spacing grows with every factor that thins or shrinks the stack: skip 2, scale
            // factor 0.5 and slice size 3 give 3.
            Scale = (renderingInformation.ImageSkip * ScaleFactor * renderingInformation.SliceSize);
            Reader.SetFileNames(GetVtkStringArray(renderingInformation.TempSaveFolder + Path.DirectorySeparatorChar, renderingInformation.ImageSkip));
            Reader.SetDataSpacing(1,1, (double)Scale);
            Reader.Update();
            imageData = Reader.GetOutput();
            imageData.SetNumberOfScalarComponents(1);
            imageData.SetSpacing(1, 1, 1);
            imageData.Update();
            imageFlip.SetInput(imageData);
            imageFlip.FlipAboutOriginOn();
            imageFlip.SetFilteredAxis(0);
            imageFlip.Update();
            imageProcessOutput.SetInput(imageFlip.GetOutput());
            imageProcessOutput.FlipAboutOriginOn();
            imageProcessOutput.SetFilteredAxis(1);
            imageProcessOutput.Update();
            volumeProperty.SetDisableGradientOpacity(1);
            volumeProperty.ShadeOn();
            // Caps the GPU mapper's memory use at the configured allocation.
            volumeMapper.SetMaxMemoryInBytes(renderingInformation.MemoryAllocation);
            volumeMapper.SetInputConnection(imageProcessOutput.GetOutputPort());
            volumeProperty.IndependentComponentsOff();
            volumeMapper.SetBlendModeToComposite();
            volumeProperty.SetColor(volumeColour);
            volumeProperty.SetScalarOpacity(volumeScalarOpacity);
            volumeProperty.SetGradientOpacity(volumeGradientOpacity);
            tempVolume.SetProperty(volumeProperty);
            tempVolume.SetMapper(volumeMapper);
            // Bounds are taken after both flips, so the axes and the plane widget match what is
            // drawn.
            CurrentBounds = imageProcessOutput.GetOutput().GetBounds();
            planeWidget.SetInput(imageProcessOutput.GetOutput());
            GC.Collect();
            // UpdateGUI is called with clear set, which removes every other prop, cube axes
            // included, from the renderer.
            UpdateGUI(tempVolume, camera, true, false);
            isBusy = false;
        }

        /// <summary>
        /// Replaces any cube axes with a new actor whose gridlines follow XYZ, which needs at least
        /// three entries, and whose micron-labelled ranges come from the arguments, while its drawn
        /// position uses the stack bounds; the ranges are also stored for GetVolumeDimensions.
        /// </summary>
        public void AddMeasuringTool(bool[] XYZ, double XAXIS_MAX = 1, double YAXIS_MAX = 1, double ZAXIS_MAX = -1)
        {
            RemoveMeasuringTool();
            vtkCubeAxesAct = new vtkCubeAxesActor();
            if (XYZ[0])
            {
                vtkCubeAxesAct.DrawXGridlinesOn();
            }

            if (XYZ[1])
            {
                vtkCubeAxesAct.DrawYGridlinesOn();
            }

            if (XYZ[2])
            {
                vtkCubeAxesAct.DrawZGridlinesOn();
            }

            if (!XYZ[0])
            {
                vtkCubeAxesAct.DrawXGridlinesOff();
            }

            if (!XYZ[1])
            {
                vtkCubeAxesAct.DrawYGridlinesOff();
            }

            if (!XYZ[2])
            {
                vtkCubeAxesAct.DrawZGridlinesOff();
            }

            vtkCubeAxesAct.SetXAxisRange(0, XAXIS_MAX);
            VolumeDIMENSIONS[0] = XAXIS_MAX;
            // A Z max of -1 derives the range from the stack: Scale 3, 100 images and skip 2 give
            // 0 to 150.
            if (ZAXIS_MAX == -1)
            {
                vtkCubeAxesAct.SetZAxisRange(0, (double)Scale * CurrentImageCount / renderingInformation.ImageSkip);
                VolumeDIMENSIONS[2] = (double)Scale * CurrentImageCount / renderingInformation.ImageSkip;
            }
            else
            {
                vtkCubeAxesAct.SetZAxisRange(0, ZAXIS_MAX);
                VolumeDIMENSIONS[2] = ZAXIS_MAX;
            }

            vtkCubeAxesAct.SetYAxisRange(0, YAXIS_MAX);
            VolumeDIMENSIONS[1] = YAXIS_MAX;
            vtkCubeAxesAct.SetZUnits("Microns");
            vtkCubeAxesAct.SetXUnits("Microns");
            vtkCubeAxesAct.SetYUnits("Microns");
            // The actor needs the active camera to lay out its axes and labels for the current
            // view.
            vtkCubeAxesAct.SetCamera((RenderWindow.GetRenderers().GetFirstRenderer().GetActiveCamera()));
            vtkCubeAxesAct.SetBounds(CurrentBounds[0], CurrentBounds[1], CurrentBounds[2], CurrentBounds[3], CurrentBounds[4], CurrentBounds[5]);
            RenderWindow.GetRenderers().GetFirstRenderer().AddActor(vtkCubeAxesAct);
            // A new actor starts with default colours, so the saved axes colour is reapplied.
            SetAxesColour(AxesColour);
            RenderWindow.Render();
        }

        /// <summary>
        /// Builds a preset from the current ColourProfile and stores it in volumeColour, so it
        /// survives rebuilds until NewRender resets it.
        /// </summary>
        public void SetColour(VolumeColourPresets colourPresets)
        {
            usingCustomColour = false;
            volumeColour = VolumeRendering.GetColor(colourPresets, ColourProfile);
            tempVolume.GetProperty().SetColor(volumeColour);
            RenderWindow.Render();
        }

        public void RemoveMeasuringTool()
        {
            // Any exception from removal or redraw is swallowed.
            try
            {
                RenderWindow.GetRenderers().GetFirstRenderer().RemoveActor(vtkCubeAxesAct);
                RenderWindow.Render();
            }

            catch
            {
            }
        }

        /// <summary>
        /// Values outside the switch leave the actor's colour unchanged but are still stored and
        /// reapplied by AddMeasuringTool.
        /// </summary>
        public void SetAxesColour(BackgroundColour backgroundColour)
        {
            switch (backgroundColour)
            {
                case BackgroundColour.Black:
                    vtkCubeAxesAct.GetProperty().SetColor(0d, 0d, 0d);
                    break;

                case BackgroundColour.White:
                    vtkCubeAxesAct.GetProperty().SetColor(1d, 1d, 1d);
                    break;

                case BackgroundColour.Green:
                    vtkCubeAxesAct.GetProperty().SetColor(0d, 1d, 0d);
                    break;

                case BackgroundColour.Red:
                    vtkCubeAxesAct.GetProperty().SetColor(1, 0, 0);
                    break;

                case BackgroundColour.Purple:
                    vtkCubeAxesAct.GetProperty().SetColor(0.6, 0.16, 0.56);
                    break;

                case BackgroundColour.Grey:
                    vtkCubeAxesAct.GetProperty().SetColor(0.8, 0.8, 0.8);
                    break;
            }

            AxesColour = backgroundColour;
            RenderWindow.Render();
        }

        /// <summary>
        /// remove empties the renderer and shows nothing; otherwise the shared volume is swapped
        /// for the given one, after clearing all props when clear is set. camera repositions the
        /// view on the given volume's centre, so it needs a non-null volume.
        /// </summary>
        private void UpdateGUI(vtkVolume volume, bool camera, bool clear, bool remove)
        {
            if (remove)
            {
                RenderWindow.GetRenderers().GetFirstRenderer().RemoveAllViewProps();
            }

            else
            {
                if (clear)
                {
                    try
                    {
                        RenderWindow.GetRenderers().GetFirstRenderer().RemoveAllViewProps();
                    }

                    catch
                    {
                    }
                }

                // Removing tempVolume first keeps it from being added twice when it is also the
                // volume passed in, as in ResetCamera and ProcessImagestoStack.
                RenderWindow.GetRenderers().GetFirstRenderer().RemoveVolume(tempVolume);
                RenderWindow.GetRenderers().GetFirstRenderer().AddVolume(volume);
                Status = "Render Complete!";
            }


            if (camera == true)
            {
                var COP = volume.GetCenter();
                // The camera starts 2000 units along +Y from the centre looking back at it, with
                // -Z as up, then turns 30° in azimuth and elevation for an oblique view.
                RenderWindow.GetRenderers().GetFirstRenderer().GetActiveCamera().SetPosition(COP[0], COP[1] + 2000, COP[2]);
                RenderWindow.GetRenderers().GetFirstRenderer().GetActiveCamera().SetFocalPoint(COP[0], COP[1], COP[2]); //Focal point is Centre of Projection
                RenderWindow.GetRenderers().GetFirstRenderer().GetActiveCamera().SetViewUp(0, 0, -1);
                RenderWindow.GetRenderers().GetFirstRenderer().GetActiveCamera().Azimuth(30);
                RenderWindow.GetRenderers().GetFirstRenderer().GetActiveCamera().Elevation(30);
                // A thickness of 1e7 puts the far clipping plane that far beyond the near one, so
                // a large stack is not cut off.
                RenderWindow.GetRenderers().GetFirstRenderer().GetActiveCamera().SetThickness(1e7);
            }

            RenderWindow.Render();
            GC.Collect();
        }

        /// <summary>
        /// Collects source images not yet dispatched and hands them to the worker; while the worker
        /// is running the call does nothing, so a request made during a batch is dropped rather
        /// than queued.
        /// </summary>
        private void ProcessImagesfromRaw()
        {
            if (!imgprocessorWorker.IsBusy)
            {
                ContinueProcess = false;
                // Ordinal order follows exact character codes, so "img10" sorts before "img2", and
                // that order sets the output numbering.
                List<string> Sorted = DirectoryTools.GetImageFiles(renderingInformation.FilePath).OrderBy(f => f, StringComparer.Ordinal).ToList();
                List<string> Diff = DirectoryTools.CompareLists(Sorted, FileList);
                if (Diff.Count() != 0 && Sorted.Count() != 0)
                {
                    ContinueProcess = true;
                    ImgProcessorInputs RunningInformation = new ImgProcessorInputs();
                    RunningInformation.ImgDifference = Diff;
                    RunningInformation.UseClahe = true;
                    RunningInformation.AutoProcess = renderingInformation.AutoProcessImages;
                    RunningInformation.ScaleFactor = ScaleFactor;
                    ImageSavingInformation imageSaveInfo = new ImageSavingInformation();
                    imageSaveInfo.ImgType = ImgType.jpg;
                    imageSaveInfo.FolderPath = renderingInformation.TempSaveFolder;
                    imageSaveInfo.ImagePrefix = "Temp";
                    imageSaveInfo.ContatinerFolderName = renderingInformation.TempSaveFolder;
                    // The batch numbers from the current count, and the count advances right after
                    // the worker starts, so the next batch continues without overlap.
                    RunningInformation.currentImageNumber = CurrentImageCount;
                    RunningInformation.imageSaveInfo = imageSaveInfo;
                    imgprocessorWorker.RunWorkerAsync(RunningInformation);
                    CurrentImageCount += Diff.Count();
                    // Files are marked as seen when dispatched, not when their JPEG is written.
                    foreach (string file in Diff)
                    {
                        FileList.Add(file);
                    }
                }

                else
                {
                    isBusy = false;
                    Status = "Waiting for more images";
                }
            }
        }

        /// <summary>
        /// Linear ramp from transparent at Mininimum to opaque at Maximum: 50 and 200 give about
        /// 0.5 at 125.
        /// </summary>
        public vtkPiecewiseFunction GetOpacityFromMaxMin(double Mininimum, double Maximum)
        {
            vtkPiecewiseFunction opacity = new vtkPiecewiseFunction();
            opacity.AddPoint(Mininimum, 0);
            opacity.AddPoint(Maximum, 1);
            return opacity;
        }

        /// <summary>
        /// Stores the function so later rebuilds keep it, and applies it to the volume being shown.
        /// </summary>
        public void SetModelOpacityFunction(vtkPiecewiseFunction OpacityFunction)
        {
            volumeScalarOpacity = OpacityFunction;
            tempVolume.GetProperty().SetScalarOpacity(OpacityFunction);
            RenderWindow.Render();
        }

        /// <summary>
        /// Stored as both custom and active colour so rebuilds keep it; usingCustomColour tells
        /// callers that no preset is in use.
        /// </summary>
        public void SetColourFromDoubleLists(List<double> Red, List<double> Green, List<double> Blue, List<double> Amp)
        {
            usingCustomColour = true;
            vtkColorTransferFunction temp = VolumeRendering.GetColourFromData(Red, Green, Blue, Amp);
            volumeCustomColour = temp;
            volumeColour = temp;
            tempVolume.GetProperty().SetColor(temp);
            RenderWindow.Render();
        }

        /// <summary>
        /// Takes every skip-th JPEG in sorted order, counting from the first: skip 1 keeps all,
        /// skip 3 over 10 files keeps the 3rd, 6th and 9th. A skip of 0 or less, or one that is not
        /// a whole number, never equals the counter and yields an empty list.
        /// </summary>
        private vtkStringArray GetVtkStringArray(string path, double skip)
        {
            vtkStringArray fileNames = vtkStringArray.New();
            var Files = Directory.GetFiles(path, "*.jpg");
            // Array.Sort on strings uses the default culture-sensitive comparison, and slice order
            // along Z follows it.
            Array.Sort(Files);
            int counter = 0;
            foreach (var file in Files)
            {
                counter++;
                if (counter == skip)
                {
                    fileNames.InsertNextValue(file);
                    counter = 0;
                }
            }

            return fileNames;
        }

        /// <summary>
        /// Uses the same palette as SetAxesColour; values outside the switch leave the background
        /// as it was.
        /// </summary>
        public void SetBackgroundColour(BackgroundColour backgroundColour)
        {
            switch (backgroundColour)
            {
                case BackgroundColour.Black:
                    RenderWindow.GetRenderers().GetFirstRenderer().SetBackground( 0, 0, 0);
                    break;

                case BackgroundColour.White:
                    RenderWindow.GetRenderers().GetFirstRenderer().SetBackground(1, 1, 1);
                    break;

                case BackgroundColour.Green:
                    RenderWindow.GetRenderers().GetFirstRenderer().SetBackground(0, 1, 0);
                    break;

                case BackgroundColour.Red:
                    RenderWindow.GetRenderers().GetFirstRenderer().SetBackground(1, 0, 0);
                    break;

                case BackgroundColour.Purple:
                    RenderWindow.GetRenderers().GetFirstRenderer().SetBackground(0.6, 0.16, 0.56);
                    break;

                case BackgroundColour.Grey:
                    RenderWindow.GetRenderers().GetFirstRenderer().SetBackground(0.8, 0.8, 0.8);
                    break;
            }
            RenderWindow.Render();
        }

        /// <summary>
        /// Per-batch arguments passed through RunWorkerAsync; the worker advances
        /// currentImageNumber on this object only, not on the renderer's count.
        /// </summary>
        private class ImgProcessorInputs
        {
            public List<string> ImgDifference;
            public bool UseClahe = false;
            public int currentImageNumber = 0;
            public bool AutoProcess { get; internal set; }
            public ImageSavingInformation imageSaveInfo;
            public decimal ScaleFactor = 1.0M;
        }
    }
}
