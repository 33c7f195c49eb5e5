/*
 * Drives one camera through a native SDK called over P/Invoke: it starts the SDK, finds and opens
 * a camera, pushes settings, and turns native frames into Emgu CV images that it raises through
 * the shared events object. Settings go in two steps: the setters only record values in
 * DesiredVals, and UpdateParamaterstoCamera writes them to the camera before frames are fetched.
 * Readings come back into CameraProperties.ActualVals and CameraProperties.Limits. Live capture
 * runs a BackgroundWorker loop that fetches a frame, copies it by output format, raises it and
 * releases the native image; a shot worker does this once. The camera must be opened first,
 * through DiscoverCameras or OpenCamera, because CameraProperties.CameraHandle feeds the parameter
 * and image calls; the worker threads and the caller share isLive, Connected and that handle.
 */
using CameraLib;
using DijLibCSharp;
using Emgu.CV;
using Emgu.CV.Structure;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using static CameraLib.Enums;

namespace DijLibCSharp
{
    /// <summary>
    /// An instance holds the state of one opened camera in CameraProperties, and most methods pass
    /// its CameraHandle to the native SDK. Nearly every method returns the raw SDK error code,
    /// where 0 means success; IS_EOK turns a code into a bool and logs it.
    /// </summary>
    public class DijClass
    {
        #region Dll imports
        /// <summary>
        /// Sequential layout with SizeConst 32 makes the key array an inline block of 32 ANSI
        /// characters inside the struct, so the SDK receives the characters themselves and not a
        /// pointer to them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Size = 32)]
        public struct DijSDK_CameraKey
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public char[] id;
        }

        /// <summary>
        /// The SDK fills this 64-character block in DijSDK_FindCameras, and the same struct is
        /// passed back by value to DijSDK_OpenCamera. Util.ConvertCharToString turns it into the
        /// text that FindSuitableCamera and SortCameras compare and list.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Size = 64)]
        public struct DijSDK_CamGuid
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]

            public char[] id;
        };
        /// <summary>
        /// Takes the key struct by value along with the number of keys; Init passes exactly one.
        /// </summary>
        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_Init(DijSDK_CameraKey pKeyList, UInt32 numKeys);

        /// <summary>
        /// The GUID array is filled in place, and pNumGuids goes in as the array's capacity and
        /// comes back through ref. DiscoverCameras passes null as the mask.
        /// </summary>
        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_FindCameras([Out] DijSDK_CamGuid[] pCamGuid, ref UInt32 pNumGuids, string mask);

        /// <summary>
        /// On success the SDK writes the new camera handle through the ref argument; OpenCamera
        /// stores it only when the call returns 0.
        /// </summary>
        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_OpenCamera(DijSDK_CamGuid guid, ref IntPtr pCameraHandle);

        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_StartAcquisition(IntPtr dijSDK_Handle, UInt32 AcqMode);

        /// <summary>
        /// Returns an image handle and a pointer to its pixel data. Each capture path copies from
        /// that pointer with Marshal.Copy before it calls DijSDK_ReleaseImage on the handle.
        /// </summary>
        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_GetImage(IntPtr cameraHandle, ref IntPtr pImageHandle, ref IntPtr pImageData, int timeout);

        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_GetIntParameter(IntPtr Handle, IntPtr EParamId, ref int[] pValue, int num, int query);
        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_GetIntParameter(IntPtr Handle, IntPtr EParamId, [Out] int pValue, int num, int query);

        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_GetIntParameter(IntPtr Handle, IntPtr EParamId, [Out] int[] pValue, int num);

        /// <summary>
        /// The array overload with a count and a query; the capture loops use it to read the two
        /// frame dimensions from an image handle, and GetIntParameter uses it on the camera handle.
        /// </summary>
        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_GetIntParameter(IntPtr Handle, IntPtr EParamId, [Out] int[] pValue, UInt32 num, UInt32 query);

        /// <summary>
        /// Every out value comes back by ref; pValueAllocation goes in as the length of pValue and
        /// may come back changed.
        /// </summary>
        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_GetParameterSpec(IntPtr Handle, IntPtr EParamId, ref int DijSDK_EParamType, ref int DijSDK_EParamAccess, ref int ParamDimension, ref int DijSDK_EParamValueType, [Out] int[] pValue, ref int pValueAllocation);

        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_HasParameter(IntPtr Handle, IntPtr EParamId);

        /// <summary>
        /// Writes at most len characters into the caller's buffer; GetStringParameter passes a
        /// 100-character array.
        /// </summary>
        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_GetStringParameter(IntPtr Handle, IntPtr EParamId, [Out] char[] pString, UInt32 len);

        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_ReleaseImage(IntPtr imageHandle);

        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_SetIntParameter(IntPtr Handle, IntPtr EParamId, UInt32 value);

        /// <summary>
        /// Single-value overload with the count and the query as int; GetSingleIntParameter and the
        /// capture loops use it to read one integer.
        /// </summary>
        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_GetIntParameter(IntPtr Handle, IntPtr EParamId, ref int pValue, int num, int query);

        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_CloseCamera(IntPtr cameraHandle);

        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_AbortAcquisition(IntPtr cameraHandle);

        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_Exit();

        /// <summary>
        /// Reads a single double; GetDoubleParameter and UpdateActualValues pass a count of 1 with
        /// the query.
        /// </summary>
        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_GetDoubleParameter(IntPtr Handle, IntPtr EParamId, ref double pValue, UInt32 num, UInt32 query);

        /// <summary>
        /// Array form used by GetWhiteBalanceValues, which passes a 3-element array and a count of
        /// 3 for the R, G and B components.
        /// </summary>
        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_GetDoubleParameter(IntPtr Handle, IntPtr EParamId, [Out] double[] pValue, UInt32 num, UInt32 query);
        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_GetDoubleParameter(IntPtr Handle, IntPtr EParamId, [Out] double[] pValue, UInt32 num);
        //DLL_EXPORT DijSDK_Error_t DIJSDK_API DijSDK_SetDoubleParameter(DijSDK_Handle_t Handle,int Id,double val);
        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_SetDoubleParameter(IntPtr Handle, IntPtr EParamId, double value);

        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_SetDoubleParameter(IntPtr Handle, IntPtr EParamId, double[] pValue);

        //DLL_EXPORT DijSDK_Error_t DIJSDK_API DijSDK_SetDoubleParameterArray(DijSDK_Handle_t Handle,int Id,double *val,int num);
        [DllImport("DijSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DijSDK_SetDoubleParameterArray(IntPtr Handle, IntPtr EParamId, double[] pValue, UInt32 num);
        #endregion

        /// <summary>
        /// Shared by every method and by the worker threads: it holds the camera handle, the
        /// Connected, isInit and isLive flags, the selected modes, the read-back ActualVals and the
        /// Limits.
        /// </summary>
        public GenericCameraProperties CameraProperties = new GenericCameraProperties();
        /// <summary>
        /// Values held until UpdateParamaterstoCamera sends them; the setters write only here.
        /// </summary>
        public DesiredVals DesiredVals = new DesiredVals();
        /// <summary>
        /// Outgoing channel for frames, status changes, errors, actual values and completion
        /// notices.
        /// </summary>
        public Events events = new Events();

        /// <summary>
        /// Replaced by a new worker on each successful StartLiveFeed, so this first instance is
        /// only ever touched by the IsBusy check and by StopLiveFeed.
        /// </summary>
        private BackgroundWorker liveImageSampler = new BackgroundWorker();
        /// <summary>
        /// Replaced by a new worker on each shot request, so a DoWork handler is only ever attached
        /// to a fresh instance.
        /// </summary>
        private BackgroundWorker shotImageSampler = new BackgroundWorker();

        /// <summary>
        /// Starts the SDK with one key and sets CameraProperties.isInit from the result: true only
        /// when the call returns 0. The raw code is returned so callers such as DiscoverCameras can
        /// stop on failure.
        /// </summary>
        public int Init()
        {
            int response;

            DijSDK_CameraKey key = new DijSDK_CameraKey();

            key.id = "<CAMERA-LICENSE-KEY-PLACEHOLDER>".ToCharArray();
            // The count of 1 matches the single key struct passed by value.
            response = DijSDK_Init(key, 1);

            if (response == 0)
            {
                CameraProperties.isInit = true;
            }
            else
            {
                CameraProperties.isInit = false;
            }

            return response;
        }

        /// <summary>
        /// Stores the chosen live mode index and applies it at once only while live; otherwise
        /// StartLiveFeed writes SelectedLiveMode to the camera when the next feed begins.
        /// </summary>
        public void SetLiveResolution(uint resNeeded)
        {
            CameraProperties.SelectedLiveMode = (int)resNeeded;
            if (CameraProperties.isLive)
            {
                setResolution(CameraProperties.SelectedLiveMode);
            }
        }

        /// <summary>
        /// Writes the mode index straight to the camera with no check; the SDK's result code is
        /// dropped.
        /// </summary>
        public void setResolution(int Index)
        {
            SetIntParameter(DijSDK_EParamID.ParameterIdImageModeIndex, (uint)Index);
        }

        /// <summary>
        /// Only recorded; ShotImageSampler_DoWork writes SelectedShotMode to the camera at the
        /// start of each shot.
        /// </summary>
        public void SetShotResolution(uint resNeeded)
        {
            CameraProperties.SelectedShotMode = (int)resNeeded;
        }

        /// <summary>
        /// Reads the camera's current gain, exposure, contrast, white balance, sharpness and noise
        /// filter level into ActualVals, then raises the actual values event. Each field changes
        /// only when its own read returns 0, so a failed read leaves the earlier value. The live
        /// loop calls this after every frame and the shot worker once per shot, so it runs on
        /// worker threads.
        /// </summary>
        public void UpdateActualValues() //This is used to populate a structure about camera with actual values, this works when reading in live and still mode
        {
            int response = 0;

            //GAIN
            double currentGain = 0;
            // The Current query asks for the value in effect, as opposed to the Minimum and
            // Maximum queries that GetLimits uses.
            response = GetDoubleParameter(ref currentGain, DijSDK_EParamID.ParameterIdImageCaptureGain, (uint)ParameterType.Current);
            if (IS_EOK(response, "Get current gain"))
            {
                CameraProperties.ActualVals.Gain = currentGain;

            }

            //EXPOSURE
            int currentExposure = 0;
            // Exposure is read as an integer count of microseconds, as the parameter ID names it,
            // and stored as an int.
            response = GetSingleIntParameter(ref currentExposure, DijSDK_EParamID.ParameterIdImageCaptureExposureTimeUsec, 1, (uint)ParameterType.Current);
            if (IS_EOK(response, "Get current exposure"))
            {
                CameraProperties.ActualVals.ExposureTime = currentExposure;
            }

            //CONTRAST
            double curreContrast = 0;
            response = DijSDK_GetDoubleParameter(CameraProperties.CameraHandle, (IntPtr)DijSDK_EParamID.ParameterIdImageProcessingContrast, ref curreContrast, 1, (uint)ParameterType.Current);
            if (IS_EOK(response, "Get current contrast"))
            {
                CameraProperties.ActualVals.Contrast = curreContrast;
            }

            //White Balance
            response = GetWhiteBalanceValues();
            if (IS_EOK(response, "Getting white balance values"))
            {
            }

            //Sharpness
            double currentSharpness = 0;
            response = DijSDK_GetDoubleParameter(CameraProperties.CameraHandle, (IntPtr)DijSDK_EParamID.ParameterIdImageProcessingSharpness, ref currentSharpness, 1, (uint)ParameterType.Current);
            if (IS_EOK(response, "Get sharpness values"))
            {
                CameraProperties.ActualVals.Sharpness = currentSharpness;
            }

            //Noise level
            int noiseLevel = 0;
            // The noise filter level is read as an integer, although Limits.NoiseReduction holds
            // doubles.
            response = DijSDK_GetIntParameter(CameraProperties.CameraHandle, (IntPtr)DijSDK_EParamID.ParameterIdImageProcessingContNoiseFilterLevel, ref noiseLevel, 1, (int)ParameterType.Current);
            if (IS_EOK(response, "Get noise level values"))
            {
                CameraProperties.ActualVals.NoiseReduction = noiseLevel;
            }

            // Raised on every call, even when some reads failed, with the same ActualVals object
            // that was just filled.
            events.CameraActualValuesInvoke(CameraProperties.ActualVals);
        }

        /// <summary>
        /// Reads the camera's ranges into Limits and refreshes the matching current values: minimum
        /// and maximum exposure, maximum gain only, and minimum and maximum sharpness. The noise
        /// range is fixed here rather than read. SetAutoExposure relies on Limits.ExposureTime, so
        /// this should run after the camera is opened and before auto exposure is enabled.
        /// </summary>
        public void GetLimits()
        {
            int response = 0;
            int[] val = new int[2];

            #region exposure
            response = GetSingleIntParameter(ref val[0], DijSDK_EParamID.ParameterIdImageCaptureExposureTimeUsec, 1, (uint)ParameterType.Minimum);
            Console.WriteLine("[DijC#]:Min Exposure=" + val[0].ToString());

            response = GetSingleIntParameter(ref val[1], DijSDK_EParamID.ParameterIdImageCaptureExposureTimeUsec, 1, (uint)ParameterType.Maximum);

            if (response != 0)
            {
                Console.WriteLine("[DijC#]: Error getting exposure limits -> " + response);
            }
            else
            {
                Console.WriteLine("[DijC#]: Exposure limits -> {" + val[0].ToString() + "," + val[1].ToString() + "}");
                // The integer microsecond limits are widened to doubles; a minimum of 100 and a
                // maximum of 1000000 become {100.0, 1000000.0}.
                double[] limits = { val[0], val[1] };
                CameraProperties.Limits.ExposureTime = limits;

                int currentExposure = 0;
                response = GetSingleIntParameter(ref currentExposure, DijSDK_EParamID.ParameterIdImageCaptureExposureTimeUsec, 1, (uint)ParameterType.Current);
                CameraProperties.ActualVals.ExposureTime = currentExposure;
            }
            #endregion

            #region Gain
            // Gain has only a maximum read; Limits.GainMax holds it, and the starting value of 1
            // stays if the read leaves it untouched.
            double dVal = 1;
            response = GetDoubleParameter(ref dVal, DijSDK_EParamID.ParameterIdImageCaptureGain, (uint)ParameterType.Maximum);
            if (response != 0)
            {
                Console.WriteLine("[DijC#]: Error getting exposure limits -> " + response);
            }
            else
            {
                Console.WriteLine("[DijC#]: Gain limit -> {" + dVal.ToString() + "}");
                CameraProperties.Limits.GainMax = dVal;

                double currentGain = 0;
                response = GetDoubleParameter(ref currentGain, DijSDK_EParamID.ParameterIdImageCaptureGain, (uint)ParameterType.Current);
                CameraProperties.ActualVals.Gain = currentGain;
            }
            #endregion

            #region Sharpness
            double[] sharpnessLimits = new double[2];

            response = GetDoubleParameter(ref sharpnessLimits[0], DijSDK_EParamID.ParameterIdImageProcessingSharpness, (uint)ParameterType.Minimum);
            response = GetDoubleParameter(ref sharpnessLimits[1], DijSDK_EParamID.ParameterIdImageProcessingSharpness, (uint)ParameterType.Maximum);

            // The limits and the current sharpness are stored only when the maximum read returned
            // 0.
            if (response == 0)
            {
                double currentSharpness = 0;
                response = GetDoubleParameter(ref currentSharpness, DijSDK_EParamID.ParameterIdImageProcessingSharpness, (uint)ParameterType.Current);
                CameraProperties.ActualVals.Sharpness = currentSharpness;
                CameraProperties.Limits.Sharpness = sharpnessLimits;
            }
            #endregion

            #region Noise reduction
            // A fixed range of 0 to 2 is used for noise reduction instead of a value read from the
            // camera.
            CameraProperties.Limits.NoiseReduction = new double[2] { 0, 2 };
            #endregion
        }
        public void InvertLUT(bool Invert)
        {
            DesiredVals.Invert = Invert;
        }
        /// <summary>
        /// This setter and the three below only record values in DesiredVals; none reaches the
        /// camera until UpdateParamaterstoCamera runs, which each live loop pass and GetShotImage
        /// do, and which writes nothing while auto exposure is on.
        /// </summary>
        public void SetSharpness(double Sharpness)
        {
            DesiredVals.Sharpness = Sharpness;
        }
        public void SetExposure(int Exposure)
        {
            DesiredVals.ExposureTime = Exposure;
        }

        public void SetContrast(double Contrast)
        {
            DesiredVals.Contrast = Contrast;
        }

        public void SetGain(double Gain)
        {
            DesiredVals.Gain = Gain;
        }

        /// <summary>
        /// Returns true only for code 0. For any other code with Fatal false it logs a non-fatal
        /// line; with Fatal true it logs and raises the camera error event, except for four listed
        /// codes, which are passed over without logging or an event. It returns false for every
        /// non-zero code, so callers can chain steps on it. For example, IS_EOK(0, ...) is true,
        /// while a Fatal call with E_CAMERA_IMAGE_FIFO_ABORTED_ returns false and stays silent.
        /// </summary>
        public bool IS_EOK(int error_t, string Process, bool Fatal = false) //Checks errors against a function call
        {
            bool success = false;
            if (error_t == 0)
            {
                success = true;
                return success;
            }
            else
            {
                if (Fatal)
                {
                    // Only these four codes are exempt from the fatal path; any other non-zero
                    // code reaches both the console and CameraErrorInvoke.
                    if (error_t != (int)EErrorCodeList.E_PROCESSING_WARNING_SECONDARY_ERROR_ && error_t != (int)EErrorCodeList.E_SYNTHCAM_ACQUISITION_ABORTED_ && error_t != (int)EErrorCodeList.E_CAMERA_IMAGE_FIFO_ALREADY_WAITING_ && error_t != (int)EErrorCodeList.E_CAMERA_IMAGE_FIFO_ABORTED_) //non fatal errors for cam connection are skipped
                    {
                        System.Console.WriteLine("[DIJSDK]E_OK FATAL ERROR at " + Process + " :" + Enums.DijError_t_toString(error_t) + "{" + error_t.ToString() + "}");
                        events.CameraErrorInvoke(Enums.DijError_t_toString(error_t) + "{ERR CODE:" + error_t.ToString() + "}");
                    }
                }
                else
                {
                    System.Console.WriteLine("[DIJSDK]E_OK NON FATAL ERROR at " + Process + " :" + Enums.DijError_t_toString(error_t) + "{" + error_t.ToString() + "}");
                }
            }
            return success;
        }
        /// <summary>
        /// OutputInt is written by the native call through ref, and paramSize is passed as the
        /// value count. The raw code is returned unchecked; the starting -1 is always overwritten
        /// by the call's result.
        /// </summary>
        public int GetSingleIntParameter(ref int OutputInt, Enums.DijSDK_EParamID param, UInt32 paramSize, UInt32 query)
        {
            int res = -1;
            IntPtr Id = (IntPtr)param;
            res = DijSDK_GetIntParameter(CameraProperties.CameraHandle, Id, ref OutputInt, (int)paramSize, (int)query);
            return res;
        }

        /// <summary>
        /// Switches the exposure mode to manual and logs a failure. AutoExposureOn is cleared
        /// whatever the result, and that flag makes UpdateParamaterstoCamera write exposure, gain
        /// and the other values again.
        /// </summary>
        public void SetAutoExposureOff()
        {
            int res = SetIntParameter(DijSDK_EParamID.ParameterIdExposureControlMode, (uint)DijSDK_EExposureControlMode.DijSDK_EExposureControlModeManual);
            IS_EOK(res, "Auto exposure off");
            CameraProperties.ActualVals.AutoExposureOn = false;
        }

        /// <summary>
        /// Turning on sets normal auto mode, brightness percentage, exposure limit and gain limits
        /// {1.0, GainLimit}, then sets AutoExposureOn; turning off sets manual mode. None of the
        /// set results are checked, so the flag follows the request and not the camera.
        /// Limits.ExposureTime must already hold the range read by GetLimits.
        /// </summary>
        public void SetAutoExposure(bool On, uint ExposurePercentage, uint ExposureLimits = 1, double GainLimit = 1)
        {
            if (On)
            {
                // An exposure limit below three times the camera's minimum is raised to four times
                // that minimum. With a minimum of 100 µs and the default ExposureLimits of 1: 1 <
                // 300, so 400 is sent.
                if (ExposureLimits < ((CameraProperties.Limits.ExposureTime[0]) * 3))
                {
                    // The cast applies before the multiply, so a minimum of 100.7 becomes 100 and
                    // then 400.
                    ExposureLimits = (uint)(CameraProperties.Limits.ExposureTime[0]) * 4;
                }
                SetIntParameter(DijSDK_EParamID.ParameterIdExposureControlMode, (uint)DijSDK_EExposureControlMode.DijSDK_EExposureControlModeNormalAuto);
                SetIntParameter(DijSDK_EParamID.ParameterIdExposureControlBrightnessPercentage, ExposurePercentage);
                SetIntParameter(DijSDK_EParamID.ParameterIdExposureControlExposureLimits, ExposureLimits);
                // The gain limits go as a pair whose lower bound is fixed at 1.0 and whose upper
                // bound is GainLimit.
                SetDoubleArray(DijSDK_EParamID.ParameterIdExposureControlGainLimits, new double[] { 1.0, GainLimit });
                CameraProperties.ActualVals.AutoExposureOn = true;
            }
            else
            {
                SetIntParameter(DijSDK_EParamID.ParameterIdExposureControlMode, (uint)DijSDK_EExposureControlMode.DijSDK_EExposureControlModeManual);
                CameraProperties.ActualVals.AutoExposureOn = false;
            }
        }

        /// <summary>
        /// Sends the whole array, with its length as the count, and logs a failure before returning
        /// the raw code.
        /// </summary>
        public int SetDoubleArray(DijSDK_EParamID dijSDK_EParamID, double[] Param)
        {
            int response = DijSDK_SetDoubleParameterArray(CameraProperties.CameraHandle, new IntPtr((int)dijSDK_EParamID), Param, (uint)Param.Count());
            IS_EOK(response, "Setting double array");
            return response;
        }

        /// <summary>
        /// Changes the auto exposure targets without touching the exposure mode. Unlike
        /// SetAutoExposure, it sends ExposureLimits as given, without raising a small value to four
        /// times the minimum.
        /// </summary>
        public void AutoExposureUpdate(uint ExposureControlPercentage = 50, uint ExposureLimits = 1, double GainLimit = 1)
        {
            SetIntParameter(DijSDK_EParamID.ParameterIdExposureControlBrightnessPercentage, ExposureControlPercentage);
            SetIntParameter(DijSDK_EParamID.ParameterIdExposureControlExposureLimits, ExposureLimits);
            SetDoubleArray(DijSDK_EParamID.ParameterIdExposureControlGainLimits, (new double[] { 1.0, GainLimit }));
        }

        /// <summary>
        /// With Auto, it sets the update mode to Always, then the mode to Auto, then reads the
        /// values back, each step only after the one before returned 0; the last code is returned.
        /// Without Auto, it re-sends the stored ActualVals RGB through the three-value overload,
        /// whose result is dropped, so 0 is returned.
        /// </summary>
        public int WhiteBalance(bool Auto)
        {
            int response = 0;
            if (Auto)
            {
                response = SetIntParameter(DijSDK_EParamID.ParameterIdImageProcessingWhiteBalanceUpdateMode, (uint)DijSDK_EWhiteBalanceUpdateMode.DijSDK_WhiteBalanceUpdateModeAlways);
                if (IS_EOK(response, "Setting white balance update mode"))
                {
                    response = SetIntParameter(DijSDK_EParamID.ParameterIdImageProcessingWhiteBalanceMode, (uint)DijSDK_EWhiteBalanceMode.DijSDK_WhiteBalanceModeAuto);
                    if (IS_EOK(response, "Setting white balance mode"))
                    {
                        GetWhiteBalanceValues();
                    }
                }
            }
            else
            {
                WhiteBalance(CameraProperties.ActualVals.WhiteBalanceR, CameraProperties.ActualVals.WhiteBalanceG, CameraProperties.ActualVals.WhiteBalanceB);
            }
            return response;
        }

        /// <summary>
        /// Sends exposure, gain, contrast, sharpness and noise filter level from DesiredVals,
        /// logging each failure. While AutoExposureOn is set all five are skipped, not only
        /// exposure, and 0 is returned. Otherwise only the noise filter's code is returned, so an
        /// earlier failure shows only in the log.
        /// </summary>
        public int UpdateParamaterstoCamera()
        {
            int response = 0;

            if (!CameraProperties.ActualVals.AutoExposureOn)//don't want to switch exposure mode if auto exposure on
            {
                // The int exposure is cast to uint unchecked, so a negative value such as -1
                // arrives as 4294967295.
                response = SetIntParameter(DijSDK_EParamID.ParameterIdImageCaptureExposureTimeUsec, (uint)DesiredVals.ExposureTime);
                IS_EOK(response, "Set exposure");

                response = SetDoubleParameter(DijSDK_EParamID.ParameterIdImageCaptureGain, (DesiredVals.Gain));
                IS_EOK(response, "Set gain");

                response = SetDoubleParameter(DijSDK_EParamID.ParameterIdImageProcessingContrast, (DesiredVals.Contrast));
                IS_EOK(response, "Set contrast");

                response = SetDoubleParameter(DijSDK_EParamID.ParameterIdImageProcessingSharpness, (DesiredVals.Sharpness));
                IS_EOK(response, "Set Sharpness");

                // The int noise level is cast to uint the same way; GetLimits gives its range as 0
                // to 2.
                response = SetIntParameter(DijSDK_EParamID.ParameterIdImageProcessingContNoiseFilterLevel, (uint)DesiredVals.NoiseReduction);
                IS_EOK(response, "Set Noise Filter");
            }
            return response;
        }

        /// <summary>
        /// Applies a fixed RGB white balance in five chained steps: update mode Always, mode User,
        /// write the three gains, update mode Once, then read the values back. Each step runs only
        /// when the previous returned 0, and the first failing code is returned. The read-back
        /// refreshes ActualVals with what the camera holds after the write.
        /// </summary>
        public int WhiteBalance(double R, double G, double B)
        {
            int response = 0;
            // Index 0, 1 and 2 hold R, G and B, the same order GetWhiteBalanceValues reads them
            // back into ActualVals.
            double[] RGBvalues = { R, G, B };
            response = SetIntParameter(DijSDK_EParamID.ParameterIdImageProcessingWhiteBalanceUpdateMode, (uint)DijSDK_EWhiteBalanceUpdateMode.DijSDK_WhiteBalanceUpdateModeAlways); //manual mode
            if (IS_EOK(response, "set white balance update mode"))
            {
                response = SetIntParameter(DijSDK_EParamID.ParameterIdImageProcessingWhiteBalanceMode, (uint)DijSDK_EWhiteBalanceMode.DijSDK_WhiteBalanceModeUser);

                if (IS_EOK(response, "set white balance mode"))
                {
                    // Sets the gain components
                    response = DijSDK_SetDoubleParameterArray(CameraProperties.CameraHandle, (IntPtr)DijSDK_EParamID.ParameterIdImageProcessingWhiteBalance, RGBvalues, 3);

                    // Set back in auto once
                    if (IS_EOK(response, "set white balance value"))
                    {
                        response = SetIntParameter(DijSDK_EParamID.ParameterIdImageProcessingWhiteBalanceUpdateMode, (uint)DijSDK_EWhiteBalanceUpdateMode.DijSDK_WhiteBalanceUpdateModeOnce);
                        if (IS_EOK(response, "set update mode"))
                        {
                            GetWhiteBalanceValues();
                        }
                    }
                }
            }
            return response;
        }
        /// <summary>
        /// Reads the three white balance components into a new array and copies them to
        /// ActualVals.WhiteBalanceR, G and B in that order. The assignments run whatever the
        /// response is; the failure is logged and the code is returned.
        /// </summary>
        public int GetWhiteBalanceValues()
        {
            int response = 0;
            double[] WBRGB = new double[3];
            response = DijSDK_GetDoubleParameter(CameraProperties.CameraHandle, (IntPtr)DijSDK_EParamID.ParameterIdImageProcessingWhiteBalance, WBRGB, 3, (uint)ParameterType.Current);
            IS_EOK(response, "Get white balance values");
            CameraProperties.ActualVals.WhiteBalanceR = WBRGB[0];
            CameraProperties.ActualVals.WhiteBalanceG = WBRGB[1];
            CameraProperties.ActualVals.WhiteBalanceB = WBRGB[2];
            return response;
        }
        /// <summary>
        /// Reads one black balance value into CameraProperties.BlackBalance; the value is stored
        /// and the code returned with no logging.
        /// </summary>
        public int GetBlackBalanceValues()
        {
            int response = 0;
            double blackbalance = 0;

            response = DijSDK_GetDoubleParameter(CameraProperties.CameraHandle, (IntPtr)DijSDK_EParamID.ParameterIdImageProcessingBlackBalance, ref blackbalance, 1, (uint)ParameterType.Current);

            CameraProperties.BlackBalance = blackbalance;
            return response;
        }
        /// <summary>
        /// Pipette white balance: it writes a region with a fixed count of four values, so ROI must
        /// hold at least four doubles. It then sets mode Pipette and update mode Once, and takes an
        /// unprocessed shot so the camera can measure that region. Each step runs only when the
        /// previous returned 0.
        /// </summary>
        public int WhiteBalance(double[] ROI)
        {
            int response = 0;
            response = DijSDK_SetDoubleParameterArray(CameraProperties.CameraHandle, (IntPtr)DijSDK_EParamID.ParameterIdImageProcessingWhiteBalanceRoi, ROI, 4);

            if (IS_EOK(response, "Set white balance double parameter"))
            {
                response = SetIntParameter(DijSDK_EParamID.ParameterIdImageProcessingWhiteBalanceMode, (uint)DijSDK_EWhiteBalanceMode.DijSDK_WhiteBalanceModePipette);

                if (IS_EOK(response, "Set white balance double parameter"))
                {
                    response = SetIntParameter(DijSDK_EParamID.ParameterIdImageProcessingWhiteBalanceUpdateMode, (uint)DijSDK_EWhiteBalanceUpdateMode.DijSDK_WhiteBalanceUpdateModeOnce); //go back to auto
                    if (IS_EOK(response, "Set  white balance update mode"))
                    {
                        //to complete this we need to capture the image then read it in the event then clear the event (adding event after acquire)
                        events.CameraImageEvent += Events_CameraImageEvent;
                        // The shot runs on a worker and this returns before the frame exists, so
                        // the white balance is read back later in Events_CameraImageEvent, which
                        // was subscribed just before.
                        GetShotImageNoProcessing();
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// Detaches itself first, so only the first image event after the subscription, from
        /// whichever capture path raises it, triggers one read of the white balance.
        /// </summary>
        private void Events_CameraImageEvent(object sender, IInputArray e)
        {
            events.CameraImageEvent -= Events_CameraImageEvent;
            GetWhiteBalanceValues();
        }

        /// <summary>
        /// Stops any live feed and closes the camera when Connected, clearing Connected only if the
        /// close returns 0. DijSDK_Exit is then called whether or not a camera was open, and isInit
        /// is cleared only if it was set and the exit returned 0. The Disconnected status is raised
        /// every time, and the exit's code is returned, replacing the close result.
        /// </summary>
        public int Disconnect()
        {
            int response = 0;
            System.Console.WriteLine("Disconnecting Camera...");
            if (CameraProperties.Connected)
            {
                if (CameraProperties.isLive)
                {
                    StopLiveFeed();
                }

                response = DijSDK_CloseCamera(CameraProperties.CameraHandle);
                if (response == 0)
                {
                    CameraProperties.Connected = false;
                    System.Console.WriteLine("Camera Disconnected");
                }
            }

            System.Console.WriteLine("Disconnecting SDK...");
            response = DijSDK_Exit();
            if (CameraProperties.isInit)
            {
                if (response == 0)
                {
                    CameraProperties.isInit = false;
                    System.Console.WriteLine("SDK Disconnected");
                }

            }
            events.CameraStatusChangeInvoke(CameraStatus.Disconnected);
            return response;
        }

        /// <summary>
        /// Starts the SDK if needed, lists up to five cameras, picks one through FindSuitableCamera
        /// and opens it. When none matches but at least one was listed and AllowSimulation is true,
        /// it opens the first listed camera instead. It does nothing once Connected is set and
        /// returns 0, or the Init result if Init failed.
        /// </summary>
        public int DiscoverCameras(bool AllowSimulation)
        {
            string[] CamerasFound = new string[5];   //Used to count and populate the camera industry codes
            DijSDK_CamGuid[] CamGuid = new DijSDK_CamGuid[5];

            // Passed in as the capacity of the five-slot arrays; after the call it holds whatever
            // the SDK wrote back, and the simulation branch reads it.
            UInt32 NumGuids = 5;
            int response = 0;

            if (!CameraProperties.isInit)
            {
                response = Init();
            }
            if (response == 0 && !CameraProperties.Connected)
            {
                response = DijSDK_FindCameras(CamGuid, ref NumGuids, null);

                // Builds one string for every slot, empty slots included, so CamerasFound[i] lines
                // up with CamGuid[i].
                CamerasFound = SortCameras(CamGuid).ToArray();

                if (response == 0)
                {
                    // Writes the chosen name and GUID straight into CameraProperties.ID and
                    // CameraGUID; it returns 1 when no listed name matches.
                    response = FindSuitableCamera(CamerasFound, CamGuid, ref CameraProperties.ID, ref CameraProperties.CameraGUID);
                    if (response == 0)
                    {
                        response = OpenCamera(CameraProperties.CameraGUID);//this will set the camera handle in the object structure // open previously found camera
                        // Fatal is the inverse of AllowSimulation, so an open failure raises the
                        // error event only when simulation is not allowed; otherwise it is just
                        // logged.
                        if (IS_EOK(response, "Opening camera", !AllowSimulation))
                        {
                            CameraProperties.Connected = true;
                            response = SetIntParameter(DijSDK_EParamID.ParameterIdImageProcessingOutputFifoSize, 1);//Guarentee latest frame for live capture.
                            IS_EOK(response, "Opening camera", false);

                        }
                        else
                        {
                            CameraProperties.Connected = false;
                        }
                    }
                    else if (response != 0 & NumGuids > 0 & AllowSimulation && !CameraProperties.Connected)
                    {
                        //Simulator Mode
                        response = OpenCamera(CamGuid[0]);//this will set the camera handle in the object structure // open previously found camera.
                        // In simulation the ID comes from the first listed name with surrounding
                        // white space trimmed; the handle was stored by OpenCamera.
                        CameraProperties.ID = CamerasFound[0].Trim();
                        CameraProperties.Connected = response == 0;
                    }
                    else
                    {
                        System.Console.WriteLine("No cameras found");
                        CameraProperties.Connected = false;
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Sets all three trigger outputs to the same mode: 0 none, 1 falling ramp, 2 rising ramp,
        /// 3 rising edge. Any other value changes nothing. Failures are only logged, and the
        /// returned value is always 0.
        /// </summary>
        public int SetTrigger(int t)
        {
            int res = 0;
            switch (t)
            {
                case 0:
                    IS_EOK(SetIntParameter(DijSDK_EParamID.ParameterIdImageCaptureTriggerOutputModeT1, (uint)TriggerOutputMode.None), "Setting Mode");
                    IS_EOK(SetIntParameter(DijSDK_EParamID.ParameterIdImageCaptureTriggerOutputModeT2, (uint)TriggerOutputMode.None), "Setting Mode");
                    IS_EOK(SetIntParameter(DijSDK_EParamID.ParameterIdImageCaptureTriggerOutputModeT3, (uint)TriggerOutputMode.None), "Setting Mode");
                    break;

                case 1:
                    IS_EOK(SetIntParameter(DijSDK_EParamID.ParameterIdImageCaptureTriggerOutputModeT1, (uint)TriggerOutputMode.FallingRampLuma), "Setting Mode");
                    IS_EOK(SetIntParameter(DijSDK_EParamID.ParameterIdImageCaptureTriggerOutputModeT2, (uint)TriggerOutputMode.FallingRampLuma), "Setting Mode");
                    IS_EOK(SetIntParameter(DijSDK_EParamID.ParameterIdImageCaptureTriggerOutputModeT3, (uint)TriggerOutputMode.FallingRampLuma), "Setting Mode");
                    break;

                case 2:
                    IS_EOK(SetIntParameter(DijSDK_EParamID.ParameterIdImageCaptureTriggerOutputModeT1, (uint)TriggerOutputMode.RisingRampLuma), "Setting Mode");
                    IS_EOK(SetIntParameter(DijSDK_EParamID.ParameterIdImageCaptureTriggerOutputModeT2, (uint)TriggerOutputMode.RisingRampLuma), "Setting Mode");
                    IS_EOK(SetIntParameter(DijSDK_EParamID.ParameterIdImageCaptureTriggerOutputModeT3, (uint)TriggerOutputMode.RisingRampLuma), "Setting Mode");
                    break;

                case 3:
                    IS_EOK(SetIntParameter(DijSDK_EParamID.ParameterIdImageCaptureTriggerOutputModeT1, (uint)TriggerOutputMode.RisingEdgeLuma), "Setting Mode");
                    IS_EOK(SetIntParameter(DijSDK_EParamID.ParameterIdImageCaptureTriggerOutputModeT2, (uint)TriggerOutputMode.RisingEdgeLuma), "Setting Mode");
                    IS_EOK(SetIntParameter(DijSDK_EParamID.ParameterIdImageCaptureTriggerOutputModeT3, (uint)TriggerOutputMode.RisingEdgeLuma), "Setting Mode");
                    break;
            }

            return res;
        }

        /// <summary>
        /// The enum value is cast to IntPtr as the parameter ID. Nothing is logged here, so callers
        /// wrap the result in IS_EOK when they want a report.
        /// </summary>
        public int SetIntParameter(DijSDK_EParamID param, UInt32 Value)
        {
            int Response = 0;
            IntPtr Id = (IntPtr)param;
            Response = DijSDK_SetIntParameter(CameraProperties.CameraHandle, Id, Value);
            return Response;
        }

        /// <summary>
        /// Reads one double with the given query (Current, Minimum or Maximum) into OutGetParam and
        /// returns the raw code.
        /// </summary>
        public int GetDoubleParameter(ref double OutGetParam, DijSDK_EParamID param, UInt32 Query)
        {
            int Response = 0;
            Response = DijSDK_GetDoubleParameter(CameraProperties.CameraHandle, (IntPtr)param, ref OutGetParam, 1, Query);
            return Response;
        }

        /// <summary>
        /// Reads up to 100 characters into a scratch buffer and converts them with
        /// Util.ConvertCharToString, passing trim through. String is assigned even when the call
        /// fails.
        /// </summary>
        public int GetStringParameter(ref string String, DijSDK_EParamID param, int trim = 0)
        {
            int Response = -1;
            IntPtr id = (IntPtr)param;
            char[] Out = new char[100];
            Response = DijSDK_GetStringParameter(CameraProperties.CameraHandle, id, Out, 100);
            String = Util.ConvertCharToString(Out, trim);
            return Response;
        }      

        /// <summary>
        /// Resets every output, then asks the SDK for the parameter's type, access, dimension,
        /// value type and list of allowed values. PValues is replaced by a new 32-element array and
        /// PNumValues goes in as 32, so the caller's array and count are overwritten. Logging
        /// prints the array's type name, not its contents.
        /// </summary>
        public int GetParameterSpec(ref int ParamType, ref int ParamAccess, ref int PnumDim, ref int PValueType, ref int[] PValues, ref int PNumValues, DijSDK_EParamID Param)
        {
            IntPtr EParam = (IntPtr)Param;

            //Variables to be passed through the damn thing:
            ParamType = 0;
            ParamAccess = 0;
            PnumDim = 0;
            PValueType = 0;
            PNumValues = 32;
            PValues = new int[PNumValues]; //idea to keep track we keep intsize the same as enum size (an int)
            int Response = DijSDK_GetParameterSpec(CameraProperties.CameraHandle, EParam, ref ParamType, ref ParamAccess, ref PnumDim, ref PValueType, PValues, ref PNumValues);//PValueAllocation - the "size" of the int array

            Console.WriteLine("DijC#: " + ParamType + "," + ParamAccess + "," + PnumDim + "," + PValueType + "," + PValues + "," + PNumValues);
            if (Response != 0)
            {
                Console.WriteLine("DijC#: Error getting image parameter -> " + Response);
            }
            else
            {
                Console.WriteLine("DijC#: " + ParamType + "," + ParamAccess + "," + PnumDim + "," + PValueType + "," + PValues + "," + PNumValues);
            }
            return Response;
        }

        /// <summary>
        /// Writes the output pixel format, not the mode index; the capture loops read this
        /// parameter back to choose how to copy each frame.
        /// </summary>
        public int SetImageMode(DijSDK_EImageFormat index)
        {
            int response = 0;
            response = DijSDK_SetIntParameter(CameraProperties.CameraHandle, (IntPtr)DijSDK_EParamID.ParameterIdImageProcessingOutputFormat, (UInt32)index);
            return response;
        }

        /// <summary>
        /// Casts the int straight to DijSDK_EImageFormat and applies it; an int with no matching
        /// member is passed to the SDK as is.
        /// </summary>
        public int ChangeAvalibleModeCamProperties(int PropMode)
        {
            return SetImageMode((DijSDK_EImageFormat)PropMode);
        }

        /// <summary>
        /// Acts only when isLive is set: it aborts acquisition, clears isLive and requests
        /// cancellation, and the live loop sees either one at its next check and ends. It does not
        /// wait for the worker to finish. The Still status is raised, and the abort's code is
        /// returned.
        /// </summary>
        public int StopLiveFeed()
        {
            int response = 0;
            if (CameraProperties.isLive)
            {

                response = DijSDK_AbortAcquisition(CameraProperties.CameraHandle);
                IS_EOK(response, "Aborting live feed at abort acquisition");
                // CancelAsync throws InvalidOperationException on a worker that does not support
                // cancellation, and the first worker from the field initializer is not set up for
                // it.
                liveImageSampler.WorkerSupportsCancellation = true;
                CameraProperties.isLive = false;
                liveImageSampler.CancelAsync();
                events.CameraStatusChangeInvoke(CameraStatus.Still);
            }
            return response;
        }

        /// <summary>
        /// Stops any running feed, writes SelectedLiveMode to the camera, starts live acquisition
        /// and, on success, starts a new worker running LiveImageSampler_DoWork, which fetches
        /// frames until stopped. On failure it raises an error event with the code's text. The
        /// start acquisition code is returned.
        /// </summary>
        public int StartLiveFeed()
        {
            //if we have an active live feed stop it
            if (CameraProperties.isLive || liveImageSampler.IsBusy)
            {
                StopLiveFeed();
            }

            while (CameraProperties.isLive)
            {
                //wait until the camera stops live
            }
            int res = 0;

            res = SetIntParameter(DijSDK_EParamID.ParameterIdImageModeIndex, (uint)CameraProperties.SelectedLiveMode);

            res = DijSDK_StartAcquisition(CameraProperties.CameraHandle, (int)DijSDK_EAcqMode.DijSDK_EAcqModeLive);
            //For now we let it go throu until aborted

            //i.e Start the live feed on a seperate thread!
            if (IS_EOK(res, "Starting live feed"))
            {
                // isLive has to be set before the worker starts, because the loop in
                // LiveImageSampler_DoWork ends as soon as it reads false.
                CameraProperties.isLive = true;
                events.CameraStatusChangeInvoke(CameraStatus.Live);

                // Each feed gets a new worker, so the previous worker, which may still be ending
                // its last pass, keeps its own cancellation flag.
                liveImageSampler = new BackgroundWorker();
                liveImageSampler.WorkerSupportsCancellation = true;
                liveImageSampler.DoWork += LiveImageSampler_DoWork;
                liveImageSampler.WorkerReportsProgress = true;
                liveImageSampler.RunWorkerAsync();
            }
            else
            {
                events.CameraErrorInvoke("An error occured while starting live feed :" + Enums.DijError_t_toString(res));
            }

            return res;
        }

        //Temp Solution to get HDR!
        public int Temp_Frames = 0;
        /// <summary>
        /// Set by the frame-limited StartLiveFeed; when the limited worker ends, a true value makes
        /// it turn auto exposure off and raise the AE complete event.
        /// </summary>
        public bool AE = false;
        /// <summary>
        /// Like StartLiveFeed without arguments, but it first pushes DesiredVals to the camera and
        /// runs LiveFeedSample_DoWork, which stops after Frames passes. Temp_Frames is set before
        /// the start, but AE only after a successful start, so a failed start leaves the earlier AE
        /// value.
        /// </summary>
        public int StartLiveFeed(int Frames, bool AE)
        {
            Temp_Frames = Frames;
            //if we have an active live feed stop it
            if (CameraProperties.isLive || liveImageSampler.IsBusy)
            {
                StopLiveFeed();
            }

            while (CameraProperties.isLive)
            {
                //wait until the camera stops live
            }
            int res = 0;

            UpdateParamaterstoCamera();

            res = SetIntParameter(DijSDK_EParamID.ParameterIdImageModeIndex, (uint)CameraProperties.SelectedLiveMode);

            res = DijSDK_StartAcquisition(CameraProperties.CameraHandle, (int)DijSDK_EAcqMode.DijSDK_EAcqModeLive);
            //For now we let it go throu until aborted

            //i.e Start the live feed on a seperate thread!
            if (IS_EOK(res, "Starting live feeed"))
            {
                this.AE = AE;
                CameraProperties.isLive = true;
                events.CameraStatusChangeInvoke(CameraStatus.Live);

                liveImageSampler = new BackgroundWorker();
                liveImageSampler.WorkerSupportsCancellation = true;
                liveImageSampler.DoWork += LiveFeedSample_DoWork;
                liveImageSampler.WorkerReportsProgress = true;
                liveImageSampler.RunWorkerAsync();
            }
            else
            {
                events.CameraErrorInvoke("An error occured while starting live feed :" + Enums.DijError_t_toString(res));
            }

            return res;
        }

        /// <summary>
        /// Bounded live loop: each pass pushes DesiredVals, fetches a frame, copies it by format
        /// and raises it, until Frames passes have run or the feed is stopped, cancelled or
        /// disconnected. It then stops the feed when not cancelled, signals that the frames are
        /// complete, and if AE was requested turns auto exposure off.
        /// </summary>
        private void LiveFeedSample_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            liveImageSampler.DoWork -= LiveFeedSample_DoWork;//prevent multiple subs

            int passes = 0;
            while (CameraProperties.isLive && passes < Temp_Frames && CameraProperties.Connected && !((BackgroundWorker)sender).CancellationPending)
            {
                UpdateParamaterstoCamera();
                // The pass is counted before the fetch, so a failed GetImage still uses one up;
                // with Frames = 3 there are at most three fetch attempts, not three frames.
                passes++;
                int response = 0;
                IntPtr imageHandle = new IntPtr();
                IntPtr imageData = new IntPtr();
                // A timeout of 0 is passed to the fetch.
                response = DijSDK_GetImage(CameraProperties.CameraHandle, ref imageHandle, ref imageData, 0);

                if (IS_EOK(response, "Getting image live feed"))
                {
                    int[] dims = new int[2];
                    IntPtr imageSizeId = (IntPtr)DijSDK_EParamID.ParameterIdImageModeSize;
                    // The size comes from the image handle, not the camera: dims[0] is the width
                    // and dims[1] the height.
                    response = DijSDK_GetIntParameter(imageHandle, imageSizeId, dims, 2, (uint)ParameterType.Current);
                    int outputFormat = 0;
                    IntPtr outputFormatId = (IntPtr)DijSDK_EParamID.ParameterIdImageProcessingOutputFormat;
                    response = DijSDK_GetIntParameter(CameraProperties.CameraHandle, outputFormatId, ref outputFormat, 1, (int)ParameterType.Current);

                    // Only the output format read's code is checked here; the size read's code is
                    // overwritten before this test.
                    if (response == 0)
                    {
                        CameraProperties.ActualVals.ImageHeight = dims[1];
                        CameraProperties.ActualVals.ImageWidth = dims[0];

                        // This first buffer is replaced in every case below; when the format
                        // matches no case, nothing is raised and the frame is just released.
                        byte[] Buffer = new byte[dims[0] * dims[1] * 3];
                        if (CameraProperties.isLive)
                        {
                            try
                            {
                                switch (outputFormat)
                                {

                                    // One byte per pixel: a 640 x 480 frame copies 307200 bytes
                                    // into an Image<Gray, byte> built from width and height.
                                    case (int)DijSDK_EImageFormat.DijSDK_EImageFormatGrey8:
                                        CameraProperties.CurrentResolution = dims;
                                        Buffer = new byte[dims[0] * dims[1]];
                                        System.Runtime.InteropServices.Marshal.Copy(imageData, Buffer, 0, dims[0] * dims[1]);
                                        Emgu.CV.Image<Gray, byte> Img8 = new Emgu.CV.Image<Gray, byte>(dims[0], dims[1]);
                                        Img8.Bytes = Buffer;

                                        // The subscribers receive a copy of the image.
                                        ImgCaptured(Img8.Copy());
                                        break;

                                    // Two bytes per pixel: a 640 x 480 frame copies 614400 bytes.
                                    // If the copy throws, the exception is written to the console
                                    // and the image is raised anyway, without the frame's data.
                                    case (int)DijSDK_EImageFormat.DijSDK_EImageFormatGrey16:
                                        CameraProperties.CurrentResolution = dims;
                                        Buffer = new byte[dims[0] * dims[1]];
                                        Emgu.CV.Image<Gray, UInt16> Img16 = new Emgu.CV.Image<Gray, UInt16>(dims[0], dims[1]);
                                        try
                                        {
                                            Buffer = new byte[dims[0] * dims[1] * 2]; //Each pixel is 2 bytes
                                            System.Runtime.InteropServices.Marshal.Copy(imageData, Buffer, 0, dims[0] * dims[1] * 2);
                                            Img16.Bytes = Buffer;
                                        }
                                        catch (Exception ex) { Console.WriteLine(ex); }

                                        ImgCaptured(Img16.Copy());
                                        break;

                                    // Three bytes per pixel: a 640 x 480 frame copies 921600
                                    // bytes, and SetChannel may then reduce the image to one
                                    // colour plane before it is raised.
                                    case (int)DijSDK_EImageFormat.DijSDK_EImageFormatRGB888:
                                        CameraProperties.CurrentResolution = dims;
                                        Buffer = new byte[dims[0] * dims[1] * 3];
                                        Marshal.Copy(imageData, Buffer, 0, dims[0] * dims[1] * 3);
                                        Emgu.CV.Image<Rgb, Byte> Imgrgb = new Emgu.CV.Image<Rgb, byte>(dims[0], dims[1]);
                                        Imgrgb.Bytes = Buffer;

                                        ImgCaptured(SetChannel(Imgrgb.Copy()));

                                        break;

                                }

                                // The native image is released after the copy on the normal path,
                                // and again inside the catch, so each fetched frame is released
                                // once whether or not the copy threw.
                                response = DijSDK_ReleaseImage(imageHandle);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex.ToString());
                                response = DijSDK_ReleaseImage(imageHandle);
                                // An exception whose text contains ArgumentOutOf, such as an
                                // ArgumentOutOfRangeException from a size mismatch during the
                                // copy, stops the feed and reports it; any other exception is only
                                // logged and the loop goes on.
                                if (ex.ToString().Contains("ArgumentOutOf"))
                                {
                                    StopLiveFeed();
                                    events.CameraErrorInvoke("Frame does not fit image, reset camera.");
                                }
                            }
                        }
                    }
                }

            }

            // When the loop ended by reaching Temp_Frames or by a flag going false, the feed is
            // stopped here; when it was cancelled, StopLiveFeed has already run.
            if (!((BackgroundWorker)sender).CancellationPending) //stopped already when cancelled, maybe for a new live feed
                StopLiveFeed();
            // Raised whichever way the loop ended, cancellation included.
            events.LiveFramesCompleteInvoke(true); //tell program worker has completed

            if (AE) //auto exposure required for hdr
            {
                // AE is cleared before auto exposure is switched off, so the next limited run does
                // not repeat the step unless it asks again.
                AE = false;
                SetAutoExposureOff();
                events.AECompleteInvoke(true);
            }
        }

        /// <summary>
        /// A Channel of 0, 1 or 2 keeps only that plane: the indexer yields the single-channel
        /// image, and converting it back to Rgb copies it into all three channels, so Channel = 1
        /// shows the green plane as grey. -1 or any value above 2 returns the image unchanged.
        /// </summary>
        public Image<Rgb, byte> SetChannel(Image<Rgb, byte> image)
        {
            if (CameraProperties.Channel != -1 && CameraProperties.Channel <= 2) //channel set
            {
                return image[CameraProperties.Channel].Convert<Rgb, byte>();
            }
            else return image;
        }

        /// <summary>
        /// Unbounded live loop: each pass pushes DesiredVals, fetches a frame, copies it by output
        /// format, raises it, refreshes the actual values and releases the frame. It runs until
        /// isLive or Connected is cleared or cancellation is requested. Unlike
        /// LiveFeedSample_DoWork, it raises no completion event and leaves AE alone.
        /// </summary>
        private void LiveImageSampler_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {

            while (CameraProperties.isLive && CameraProperties.Connected && !((BackgroundWorker)sender).CancellationPending)
            {
                // Sending DesiredVals on every pass is what applies the setter calls while the
                // feed runs.
                UpdateParamaterstoCamera();

                int response = 0;
                IntPtr imageHandle = new IntPtr();
                IntPtr imageData = new IntPtr();
                // Same zero timeout as the bounded loop; a failed fetch is logged and the loop
                // moves on to the next pass.
                response = DijSDK_GetImage(CameraProperties.CameraHandle, ref imageHandle, ref imageData, 0);

                if (IS_EOK(response, "Getting image live feed"))
                {
                    int[] dims = new int[2];
                    IntPtr imageSizeId = (IntPtr)DijSDK_EParamID.ParameterIdImageModeSize;
                    response = DijSDK_GetIntParameter(imageHandle, imageSizeId, dims, 2, (uint)ParameterType.Current);
                    int outputFormat = 0;
                    IntPtr outputFormatId = (IntPtr)DijSDK_EParamID.ParameterIdImageProcessingOutputFormat;
                    response = DijSDK_GetIntParameter(CameraProperties.CameraHandle, outputFormatId, ref outputFormat, 1, (int)ParameterType.Current);

                    if (response == 0)
                    {
                        CameraProperties.ActualVals.ImageHeight = dims[1];
                        CameraProperties.ActualVals.ImageWidth = dims[0];

                        byte[] Buffer = new byte[dims[0] * dims[1] * 3];
                        if (CameraProperties.isLive)
                        {
                            try
                            {
                                switch (outputFormat)
                                {

                                    case (int)DijSDK_EImageFormat.DijSDK_EImageFormatGrey8:
                                        CameraProperties.CurrentResolution = dims;
                                        Buffer = new byte[dims[0] * dims[1]];
                                        System.Runtime.InteropServices.Marshal.Copy(imageData, Buffer, 0, dims[0] * dims[1]);
                                        Emgu.CV.Image<Gray, byte> Img8 = new Emgu.CV.Image<Gray, byte>(dims[0], dims[1]);
                                        Img8.Bytes = Buffer;

                                        ImgCaptured(Img8.Copy());
                                        break;

                                    case (int)DijSDK_EImageFormat.DijSDK_EImageFormatGrey16:
                                        CameraProperties.CurrentResolution = dims;
                                        // Replaced a line later by the two-bytes-per-pixel buffer;
                                        // if the copy throws, the empty catch hides it and the
                                        // image is raised without the frame's data.
                                        Buffer = new byte[dims[0] * dims[1] * 3];
                                        Emgu.CV.Image<Gray, UInt16> Img16 = new Emgu.CV.Image<Gray, UInt16>(dims[0], dims[1]);
                                        try
                                        {
                                            Buffer = new byte[dims[0] * dims[1] * 2]; //Each pixel is 2 bytes
                                            System.Runtime.InteropServices.Marshal.Copy(imageData, Buffer, 0, dims[0] * dims[1] * 2);
                                            Img16.Bytes = Buffer;
                                        }
                                        catch { }

                                        ImgCaptured(Img16.Copy());
                                        break;

                                    case (int)DijSDK_EImageFormat.DijSDK_EImageFormatRGB888:
                                        CameraProperties.CurrentResolution = dims;
                                        Buffer = new byte[dims[0] * dims[1] * 3];
                                        Marshal.Copy(imageData, Buffer, 0, dims[0] * dims[1] * 3);
                                        Emgu.CV.Image<Rgb, Byte> Imgrgb = new Emgu.CV.Image<Rgb, byte>(dims[0], dims[1]);
                                        Imgrgb.Bytes = Buffer;

                                        ImgCaptured(SetChannel(Imgrgb.Copy()));
                                        break;

                                }

                                // Runs after the frame is raised and before it is released, so the
                                // actual values event follows each live image. It is skipped when
                                // an earlier step throws.
                                UpdateActualValues();

                                response = DijSDK_ReleaseImage(imageHandle);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex.ToString());
                                response = DijSDK_ReleaseImage(imageHandle);
                                if (ex.ToString().Contains("ArgumentOutOf"))
                                {
                                    StopLiveFeed();
                                    events.CameraErrorInvoke("Frame does not fit image, reset camera.");
                                }
                            }
                        }

                    }
                }
            }

            // Stops the feed only when the loop ended without cancellation, for example after
            // Connected was cleared.
            if (!((BackgroundWorker)sender).CancellationPending) //stopped already when cancelled, maybe for a new live feed
                StopLiveFeed();
        }

        /// <summary>
        /// Sends the value straight through the double setter with a numeric parameter ID instead
        /// of a DijSDK_EParamID member. The code is returned without logging, and
        /// CameraProperties.BlackBalance is not updated.
        /// </summary>
        public int BlackBalance(double value)
        {
            int res = 0;

            res = DijSDK_SetDoubleParameter(CameraProperties.CameraHandle, (IntPtr)0x30000214, value);

            return res;
        }

        /// <summary>
        /// Every capture path raises its frames through this method, passing 0 and false along with
        /// the image.
        /// </summary>
        public void ImgCaptured(IInputArray img)
        {
            events.CameraImageEventInvoke(img, 0, false);
        }

        /// <summary>
        /// Asks the parameter spec for the allowed output formats and keeps the nonzero ones that
        /// are Grey8, Grey16 or RGB888. Each is keyed by its enum value, and its text is the enum
        /// name without its first 19 characters: DijSDK_EImageFormatGrey8 becomes Grey8. A value
        /// listed twice would make Dictionary.Add throw. CameraProperties.CurrentMode is reset to 0
        /// as a side effect.
        /// </summary>
        public Dictionary<Int32, string> GetImageModes()
        {
            Dictionary<Int32, string> ImageModeDescription = new Dictionary<Int32, string>();
            string[] pVal = new string[10];
            int[] i = new int[1];
            CameraProperties.CurrentMode = 0;

            ImageModeDescription.Clear();

            int PType = 0;
            int PAccess = 0;
            int PnumDim = 0;
            int PValueType = 0;
            int PNumValues = 32; //Will contain the number of values pointed to by the values array (if no values pointed to value = 0)
            int[] Values = new int[PNumValues];
            IntPtr Param = (IntPtr)DijSDK_EParamID.ParameterIdImageProcessingOutputFormat;
            // GetParameterSpec replaces Values with a new 32-element array; the loop below visits
            // all 32 slots and skips the zeros, whatever PNumValues says.
            int response = GetParameterSpec(ref PType, ref PAccess, ref PnumDim, ref PValueType, ref Values, ref PNumValues, DijSDK_EParamID.ParameterIdImageProcessingOutputFormat);

            List<string> Descr = new List<string>();
            foreach (int v in Values)
            {
                if (v != 0)
                {
                    string desc = Enum.GetName(typeof(DijSDK_EImageFormat), v);
                    switch ((DijSDK_EImageFormat)v)
                    {
                        case DijSDK_EImageFormat.DijSDK_EImageFormatRGB888:
                        case DijSDK_EImageFormat.DijSDK_EImageFormatGrey8:
                        case DijSDK_EImageFormat.DijSDK_EImageFormatGrey16:
                            ImageModeDescription.Add(v, desc.Remove(0, 19));
                            Console.WriteLine("DijC#: Image mode found -> " + v + " " + Enum.GetName(typeof(DijSDK_EImageFormat), v));
                            break;
                    }

                }
            }
            return ImageModeDescription;
        }

        /// <summary>
        /// Writes one double for the parameter and returns the raw code without logging.
        /// </summary>
        public int SetDoubleParameter(DijSDK_EParamID param, double Val)
        {
            int Response = 0;
            Response = DijSDK_SetDoubleParameter(CameraProperties.CameraHandle, (IntPtr)param, Val);
            return Response;
        }

        /// <summary>
        /// Modes is filled in place; paramSize must not be larger than its length, since the SDK is
        /// told to write that many values.
        /// </summary>
        public int GetIntParameter(ref int[] Modes, DijSDK_EParamID param, UInt32 paramSize, UInt32 query)
        {
            int response = 0;
            IntPtr Param = (IntPtr)param;
            response = DijSDK_GetIntParameter(CameraProperties.CameraHandle, Param, Modes, paramSize, query);
            return response;
        }

        /// <summary>
        /// Reads the highest virtual mode index and, for each i from 0 up to one below it, selects
        /// index i, reads its preferred acquisition mode and name, and files it under live, shot or
        /// both. A maximum of 3 visits indices 0, 1 and 2. Both dictionaries are cleared only after
        /// that first read succeeds, and the camera keeps the last index visited. The last step's
        /// code is returned.
        /// </summary>
        public int GetImageFormats(Dictionary<uint, string> LiveResolutions, Dictionary<uint, string> ShotResolutions)
        {
            Console.WriteLine("Getting Formats...");
            int response = 0;
            int[] NumModes = new int[1];
            response = GetIntParameter(ref NumModes, DijSDK_EParamID.ParameterIdImageModeVirtualIndex, 1, (uint)ParameterType.Maximum);
            Console.WriteLine("DijC#: Found image modes ->" + NumModes[0]);
            if (response == 0)
            {
                LiveResolutions.Clear();
                ShotResolutions.Clear();
                // One slot more than the count of modes; the loop uses only indices below the
                // count.
                string[] value = new string[NumModes[0] + 1];
                for (uint i = 0; i < NumModes[0]; i++)
                {
                    response = SetIntParameter(DijSDK_EParamID.ParameterIdImageModeVirtualIndex, i);
                    int[] prefmodes = new int[NumModes[0]];
                    response = GetIntParameter(ref prefmodes, DijSDK_EParamID.ParameterIdImageModePreferredAcqMode, 1, (uint)ParameterType.Current);
                    if (response == 0)
                    {
                        response = GetStringParameter(ref value[i], DijSDK_EParamID.ParameterIdImageModeName);

                        // A live-preferred mode goes only to LiveResolutions, shot-only and
                        // shot-preferred modes only to ShotResolutions, and both-preferred modes
                        // to each; any other preference is left out.
                        if (prefmodes[0] == (int)DijSDK_EPreferredAcqMode.DijSDK_EPreferredLive)
                        {
                            LiveResolutions.Add(i, value[i] + " (Live)");
                            Console.WriteLine("Live Added [" + i + "]" + value[i] + " " + "(Live)");
                        }
                        else if (prefmodes[0] == (int)DijSDK_EPreferredAcqMode.DijSDK_EPreferredShotOnly || prefmodes[0] == (int)DijSDK_EPreferredAcqMode.DijSDK_EPreferredShot)
                        {
                            ShotResolutions.Add(i, value[i] + " (Shot)");
                            Console.WriteLine("Shot Added [" + i + "]" + value[i] + " " + "(Shot)");
                        }
                        else if (prefmodes[0] == (int)DijSDK_EPreferredAcqMode.DijSDK_EPreferredBoth)
                        {
                            LiveResolutions.Add(i, value[i] + " (Live/Shot)");
                            ShotResolutions.Add(i, value[i] + " (Live/Shot)");
                            Console.WriteLine("Both Added [" + i + "]" + value[i] + " " + "(Live/Shot)");
                        }

                    }
                }
            }
            return response;
        }

        /// <summary>
        /// Opens the camera for the given GUID and, only on success, stores the handle in
        /// CameraProperties and sets Connected. A failure is logged as non-fatal, Connected is
        /// cleared, and the raw code is returned.
        /// </summary>
        public int OpenCamera(DijSDK_CamGuid guid)//stored in class goes straight to object
        {
            int Response = 0;
            IntPtr CamHandle = new IntPtr();
            Response = DijSDK_OpenCamera(guid, ref CamHandle); //CameraHandle goes straight to object

            if (IS_EOK(Response, "Opening camera"))
            {
                CameraProperties.Connected = true;
                CameraProperties.CameraHandle = CamHandle;
            }
            else
            {
                CameraProperties.Connected = false;
            }

            return Response;
        }

        /// <summary>
        /// Set to true by both shot methods and set to false nowhere here, so once a shot has
        /// started, every later shot call aborts the running acquisition before starting its
        /// worker.
        /// </summary>
        public bool ShotInProgress = false;
        /// <summary>
        /// Starts a shot without re-sending the white balance or DesiredVals, so the camera's
        /// current settings are used; WhiteBalance(double[]) relies on this. It aborts a previous
        /// shot, stops a live feed, raises TakingShot and runs the shot worker; any exception is
        /// swallowed.
        /// </summary>
        public void GetShotImageNoProcessing()
        {
            try
            {
                if (ShotInProgress) //if we are in shoit mode abort acqusition to restart
                {
                    DijSDK_AbortAcquisition(CameraProperties.CameraHandle);
                }
                if (CameraProperties.isLive)
                {
                    StopLiveFeed();
                }
                events.CameraStatusChangeInvoke(CameraStatus.TakingShot); //we are now taking a shot

                ShotInProgress = true;
                shotImageSampler = new BackgroundWorker();
                shotImageSampler.DoWork += ShotImageSampler_DoWork;
                shotImageSampler.RunWorkerCompleted += ShotImageSampler_RunWorkerCompleted;
                shotImageSampler.RunWorkerAsync();
            }
            catch { }

        }

        /// <summary>
        /// Like GetShotImageNoProcessing, but first re-applies the stored RGB white balance and,
        /// once live has stopped, sends DesiredVals so the shot uses the requested settings.
        /// </summary>
        public void GetShotImage()
        {
            try
            {
                WhiteBalance(CameraProperties.ActualVals.WhiteBalanceR, CameraProperties.ActualVals.WhiteBalanceG, CameraProperties.ActualVals.WhiteBalanceB);
                if (ShotInProgress) //if we are in shoit mode abort acqusition to restart
                {
                    DijSDK_AbortAcquisition(CameraProperties.CameraHandle);
                }
                if (CameraProperties.isLive)
                {
                    StopLiveFeed();
                }
                UpdateParamaterstoCamera(); //update paramaters
                events.CameraStatusChangeInvoke(CameraStatus.TakingShot); //we are now taking a shot

                ShotInProgress = true;
                shotImageSampler = new BackgroundWorker();
                shotImageSampler.DoWork += ShotImageSampler_DoWork;
                shotImageSampler.RunWorkerCompleted += ShotImageSampler_RunWorkerCompleted;
                shotImageSampler.RunWorkerAsync();
            }
            catch { }

        }
        private void ShotImageSampler_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Single-shot pipeline run on the shot worker: set SelectedShotMode, start shot
        /// acquisition, fetch one frame, read its size and output format, refresh the actual
        /// values, then copy, raise and release the frame. Each step runs only when the last
        /// succeeded and is checked as fatal, so a failure raises the error event. The Still status
        /// is raised at the end either way.
        /// </summary>
        private void ShotImageSampler_DoWork(object sender, DoWorkEventArgs e)
        {
            int response = 0;
            // The mode index has to be set before the shot acquisition starts.
            response = SetIntParameter(DijSDK_EParamID.ParameterIdImageModeIndex, (uint)CameraProperties.SelectedShotMode); //Set the mode before beginin the acquisition

            if (IS_EOK(response, "Setting shot resolution", true))
            {
                if (IS_EOK(response, "Setting shot mode", true))
                {
                    response = DijSDK_StartAcquisition(CameraProperties.CameraHandle, (int)DijSDK_EAcqMode.DijSDK_EAcqModeShot);
                    if (IS_EOK(response, "Image shot recovery", true))
                    {

                        IntPtr shotImageHandle = new IntPtr();
                        IntPtr shotImageData = new IntPtr();
                        response = DijSDK_GetImage(CameraProperties.CameraHandle, ref shotImageHandle, ref shotImageData, 0);
                        if (IS_EOK(response, "Get image", true))
                        {
                            int[] dims = new int[2];
                            IntPtr imageSizeId = (IntPtr)DijSDK_EParamID.ParameterIdImageModeSize;
                            response = DijSDK_GetIntParameter(shotImageHandle, imageSizeId, dims, 2, (uint)ParameterType.Current);

                            if (IS_EOK(response, "Get image size", true))
                            {
                                int outputFormat = 0;
                                IntPtr outputFormatId = (IntPtr)DijSDK_EParamID.ParameterIdImageProcessingOutputFormat;
                                response = DijSDK_GetIntParameter(CameraProperties.CameraHandle, outputFormatId, ref outputFormat, 1, (int)ParameterType.Current);

                                // Runs before the format read's result is checked, so the actual
                                // values are refreshed even when the frame will not be raised.
                                UpdateActualValues();
                                if (IS_EOK(response, "Getting image frame", true))
                                {
                                    CameraProperties.ActualVals.ImageHeight = dims[1];
                                    CameraProperties.ActualVals.ImageWidth = dims[0];

                                    // Replaced in every case below; a format with no case raises
                                    // nothing and only releases the frame.
                                    byte[] Buffer = new byte[dims[0] * dims[1] * 3];

                                    try
                                    {
                                        switch (outputFormat)
                                        {

                                            case (int)DijSDK_EImageFormat.DijSDK_EImageFormatGrey8:
                                                CameraProperties.CurrentResolution = dims;
                                                Buffer = new byte[dims[0] * dims[1]];
                                                System.Runtime.InteropServices.Marshal.Copy(shotImageData, Buffer, 0, dims[0] * dims[1]);
                                                Emgu.CV.Image<Gray, byte> Img8 = new Emgu.CV.Image<Gray, byte>(dims[0], dims[1]);
                                                Img8.Bytes = Buffer;

                                                ImgCaptured(Img8.Copy());
                                                break;

                                            case (int)DijSDK_EImageFormat.DijSDK_EImageFormatGrey16:
                                                CameraProperties.CurrentResolution = dims;

                                                Buffer = new byte[dims[0] * dims[1] * 3];
                                                Emgu.CV.Image<Gray, UInt16> Img16 = new Emgu.CV.Image<Gray, UInt16>(dims[0], dims[1]);
                                                try
                                                {
                                                    Buffer = new byte[dims[0] * dims[1] * 2]; //Each pixel is 2 bytes
                                                    System.Runtime.InteropServices.Marshal.Copy(shotImageData, Buffer, 0, dims[0] * dims[1] * 2);
                                                    Img16.Bytes = Buffer;
                                                }
                                                catch { }

                                                ImgCaptured(Img16.Copy());
                                                break;

                                            case (int)DijSDK_EImageFormat.DijSDK_EImageFormatRGB888:
                                                CameraProperties.CurrentResolution = dims;
                                                Buffer = new byte[dims[0] * dims[1] * 3];
                                                Marshal.Copy(shotImageData, Buffer, 0, dims[0] * dims[1] * 3);
                                                Emgu.CV.Image<Rgb, Byte> Imgrgb = new Emgu.CV.Image<Rgb, byte>(dims[0], dims[1]);
                                                Imgrgb.Bytes = Buffer;

                                                ImgCaptured(SetChannel(Imgrgb.Copy()));
                                                break;

                                        }

                                        response = DijSDK_ReleaseImage(shotImageHandle); //if we take another shot we need to abort first before restarting acquisition
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine(ex.ToString());
                                        response = DijSDK_ReleaseImage(shotImageHandle);
                                        if (ex.ToString().Contains("ArgumentOutOf"))
                                        {
                                            StopLiveFeed();
                                            events.CameraErrorInvoke("Frame does not fit image, reset camera.");
                                        }
                                    }
                                }
                            }

                        }

                    }
                }
            }

            // Raised on every path out of the worker, failed steps included, so listeners move
            // back to Still after each shot attempt.
            events.CameraStatusChangeInvoke(CameraStatus.Still); //we successfully acquired
        }

        /// <summary>
        /// Aborts whatever acquisition is running and raises Still. It clears
        /// CameraProperties.ShotInProgress, a different member from the class field ShotInProgress,
        /// which this method leaves as it is.
        /// </summary>
        public int AbortAcquisition()
        {
            int response = 0;
            response = DijSDK_AbortAcquisition(CameraProperties.CameraHandle);
            CameraProperties.ShotInProgress = false;
            events.CameraStatusChangeInvoke(CameraStatus.Still);
            return response;
        }

        /// <summary>
        /// Starts acquisition in the given mode and sets isLive for live mode on success. No worker
        /// is started here, so no frames are pulled or raised by this call alone.
        /// </summary>
        public int StartAcquisition(DijSDK_EAcqMode AcquisitionMode)
        {
            int response = 0;
            response = DijSDK_StartAcquisition(CameraProperties.CameraHandle, (uint)AcquisitionMode);
            if (response == 0 && AcquisitionMode == DijSDK_EAcqMode.DijSDK_EAcqModeLive)
            {
                CameraProperties.isLive = true;
            }
            return response;
        }
        /// <summary>
        /// Looks at every GUID and takes the one whose text before the first ':' equals the fixed
        /// tag; when several match, the last one wins. It returns 0 and sets both ref outputs when
        /// a match is found, and returns 1 leaving them unchanged when none is found.
        /// </summary>
        public int FindSuitableCamera(string[] Cameras, DijSDK_CamGuid[] dijSDK_CamGuid, ref string SuitableCam, ref DijSDK_CamGuid SuitableGuid)
        {
            int nocam = 1;

            foreach (DijSDK_CamGuid guid in dijSDK_CamGuid)
            {
                string c = Util.ConvertCharToString(guid.id, 0);
                Console.WriteLine("Camera Found:" + c);
                if (c != "")
                {
                    if (c.Split(':')[0] == "GRYPHAX")
                    {
                        nocam = 0;
                        SuitableCam = c;
                        SuitableGuid = guid;
                    }
                }
            }
            return nocam;
        }
        /// <summary>
        /// Converts each GUID's characters to a string in array order, keeping empty entries, so
        /// index i still matches CamGuid[i]; the order is not changed.
        /// </summary>
        static List<string> SortCameras(DijSDK_CamGuid[] cameralist)
        {
            List<string> Cameras = new List<string>();
            foreach (DijSDK_CamGuid guid in cameralist)
            {
                string c = Util.ConvertCharToString(guid.id, 0);
                Cameras.Add(c);
            }
            return Cameras;
        }

        /// <summary>
        /// Only recorded; SetChannel(Image) applies it to each RGB888 frame as it is captured.
        /// </summary>
        internal void SetChannel(int channel)
        {
            CameraProperties.Channel = channel;
        }

        /// <summary>
        /// Written to the camera at once as 1 or 0, with the result code ignored.
        /// </summary>
        internal void SetHDRFilter(bool HDRFilter)
        {
            if (HDRFilter)
            {
                SetIntParameter(DijSDK_EParamID.ParameterIdImageProcessingHighDynamicRange, 1);
            }
            else
            {
                SetIntParameter(DijSDK_EParamID.ParameterIdImageProcessingHighDynamicRange, 0);
            }
        }

        /// <summary>
        /// Only recorded; UpdateParamaterstoCamera sends it cast to uint while auto exposure is
        /// off.
        /// </summary>
        internal void SetNoiseReduction(int value)
        {
            DesiredVals.NoiseReduction = value;
        }
    }
}
