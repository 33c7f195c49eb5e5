namespace CameraLib
{
    using Emgu.CV;
    using Emgu.CV.Structure;
    using TIS.Imaging;

    public partial class ICCamera
    {
        #region Private Vars
       
        
        private TIS.Imaging.VCDRangeProperty _whitebalanceBlueRange;
        private TIS.Imaging.VCDRangeProperty _whitebalanceRedRange;
        private TIS.Imaging.VCDRangeProperty _whitebalanceGreenRange;
        private TIS.Imaging.VCDRangeProperty _exposure;
        private TIS.Imaging.VCDRangeProperty _gain;
        private TIS.Imaging.VCDRangeProperty _contrast;
        #endregion

        System.Drawing.Bitmap bitmap = null;

        ImageSaveCredentials imageSaveCredentials = new ImageSaveCredentials();

        public override void SetTrigger(int T)
        {
            
        }

        public override void UpdateCameraActualValues()
        {
            
        }

        public void OpenSettings()
        {
            icImagingControl1.ShowPropertyDialog();
        }

     
        #region Set Parameters

        public override void SetParamter(Enums.Parameters parameters, bool Value)
        {
            
        }

        public override void SetHDRFilter(bool HDRFilter)
        {
            
        }

        #endregion Set Parameters
    }
}
