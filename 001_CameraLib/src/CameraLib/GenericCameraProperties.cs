/*
 * Per-camera state record: native handle, ID ("NULL" default), connection, live and shot flags,
 * selected modes, limits, live actual values, a two-element resolution, channel (−1 default),
 * black balance and an SDK camera GUID.
 */
using DijLibCSharp;
using System;
using System.Runtime.CompilerServices;

namespace CameraLib
{
    public class GenericCameraProperties
    {
        public IntPtr CameraHandle;
        public string ID = "NULL";
        public bool Connected = false;
        public bool isLive = false;
        public int SelectedShotMode = 0;
        public int SelectedLiveMode = 0;
        public int CurrentMode = 0;

        public Limits Limits = new Limits();
        public ActualVals ActualVals = new ActualVals();

        public int[] CurrentResolution = new int[2];

        public int Channel = -1;
        public double BlackBalance = 0.0f;
        public bool ShotInProgress = false;
        public bool isInit = false;
        public Enums.CameraType CameraType = Enums.CameraType.JENOPTIK;
        public DijClass.DijSDK_CamGuid CameraGUID;

    }
}
