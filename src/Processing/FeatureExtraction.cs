/*
 * Turns a raw fingerprint sample into a feature set through the native extraction library
 * dpHFtrEx.dll and reports how usable the capture was. The constructor initializes the library and
 * opens one context, held in _fxContext until the finalizer closes it and terminates the library.
 * CreateFeatureSet chooses the native feature type from the requested purpose and asks for that
 * type's buffer size. It then copies the sample into unmanaged memory, runs extraction, maps the
 * native quality codes to a CaptureFeedback value, and deserializes the result into the caller's
 * FeatureSet.
 */
using System;
using System.Runtime.InteropServices;

namespace DPFP.Processing
{
    /// <summary>
    /// Image quality codes written by FX_extractFeatures; the values must match the native codes
    /// because they are marshalled as plain ints.
    /// </summary>
    internal enum FT_IMG_QUALITY : int
    {
        FT_GOOD_IMG = 0,
        FT_IMG_TOO_LIGHT = 1,
        FT_IMG_TOO_DARK = 2,
        FT_IMG_TOO_NOISY = 3,
        FT_LOW_CONTRAST = 4,
        FT_UNKNOWN_IMG_QUALITY = 5,
    }

    /// <summary>
    /// Feature quality codes written by FX_extractFeatures, marshalled as ints in the same way as
    /// the image codes.
    /// </summary>
    internal enum FT_FTR_QUALITY : int
    {
        FT_GOOD_FTR = 0,
        FT_NOT_ENOUGH_FTR = 1,
        FT_NO_CENTRAL_REGION = 2,
        FT_UNKNOWN_FTR_QUALITY = 3,
        FT_AREA_TOO_SMALL = 4,
    }

    /// <summary>
    /// Feature types shared with Enrollment: pre-registration sets are what Enrollment collects,
    /// registration is its template type, and verification sets come from DataPurpose.Verification.
    /// </summary>
    internal enum FT_FTR_TYPE : int
    {
        FT_PRE_REG_FTR = 0,
        FT_REG_FTR = 1,
        FT_VER_FTR = 2
    }

    /// <summary>
    /// Caller-facing purpose: CreateFeatureSet maps Verification to FT_VER_FTR and Enrollment to
    /// FT_PRE_REG_FTR, and rejects Unknown.
    /// </summary>
    public enum DataPurpose : int
    {
        Unknown,
        Verification,
        Enrollment,
    }

    public class FeatureExtraction
    {
        /// <summary>
        /// Native context from FX_createContext, passed to each extraction call.
        /// </summary>
        private IntPtr _fxContext;

        #region Constructor, Destructor
        /// <summary>
        /// Initialize feature Extraction
        /// </summary>
        public FeatureExtraction()
        {
            _fxContext = IntPtr.Zero;
            // The finalizer is registered again only once the context exists, so a failed
            // constructor leaves nothing for it to close or terminate a second time.
            GC.SuppressFinalize(this);

            // If creating the context fails, the library is terminated before the error is
            // reported, so the failed object leaves nothing initialized.
            if (FX_init() != 0)
                Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedInit);

            if (FX_createContext(ref _fxContext) != 0)
            {
                FX_terminate();
                Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_NO_MEMORY, DPFPProcessingResources.DPFPErrorMessage_FailedContext);
            }
            GC.ReRegisterForFinalize(this);
            return;
        }

        /// <summary>
        /// Reached only when the constructor finished, because the finalizer is re-registered only
        /// after the context is created.
        /// </summary>
        ~FeatureExtraction()
        {
            FX_closeContext(_fxContext);

            FX_terminate();
            return;
        }

        #endregion

        #region P/Invoke functions
        [DllImport("dpHFtrEx.dll", CharSet = CharSet.Auto, EntryPoint = "FX_init")]
        internal static extern int FX_init();

        [DllImport("dpHFtrEx.dll", CharSet = CharSet.Auto, EntryPoint = "FX_terminate")]
        internal static extern int FX_terminate();

        [DllImport("dpHFtrEx.dll", CharSet = CharSet.Auto, EntryPoint = "FX_createContext")]
        static extern int FX_createContext(
            ref IntPtr fxContext);

        [DllImport("dpHFtrEx.dll", CharSet = CharSet.Auto, EntryPoint = "FX_closeContext")]
        static extern int FX_closeContext(
            IntPtr fxContext);

        /// <summary>
        /// Gets recommended and minimum feature set sizes.
        /// </summary>
        [DllImport("dpHFtrEx.dll", CharSet = CharSet.Auto)]
        static extern int FX_getFeaturesLen(
            FT_FTR_TYPE featureSetPurpose,
            ref int recommendedFeatureSetSize,
            ref int minimumFeatureSetSize);

        /// <summary>
        /// Extracts features on feature set.
        /// </summary>
        [DllImport("dpHFtrEx.dll", CharSet = CharSet.Auto)]
        static extern int FX_extractFeatures(
            IntPtr fxContext,
            Int32 imageSize,
            IntPtr pImage,
            FT_FTR_TYPE featureSetPurpose,
            Int32 featureSetSize,
            IntPtr featureSet,
            ref FT_IMG_QUALITY imageQualityPt,
            ref FT_FTR_QUALITY featuresQualityPt,
            ref int featureSetCreated);

        #endregion

        #region Public methods
        /// <summary>
        /// Feature quality is checked second and overrides the image result for the codes it
        /// handles. For example, a too-dark image with not enough features gives NotEnoughFeatures,
        /// and a too-dark image with good features gives Good. FT_UNKNOWN_FTR_QUALITY keeps the
        /// image result, so an unknown image quality combined with it stays Unknown.
        /// </summary>
        private void GetCaptureFeedback(ref DPFP.Capture.CaptureFeedback CaptureFeedback, FT_IMG_QUALITY ImageQuality, FT_FTR_QUALITY FeatureSetQuality)
        {
            CaptureFeedback = Capture.CaptureFeedback.Unknown;

            switch (ImageQuality)
            {
                case FT_IMG_QUALITY.FT_GOOD_IMG:
                    CaptureFeedback = Capture.CaptureFeedback.Good;
                    break;

                case FT_IMG_QUALITY.FT_IMG_TOO_LIGHT:
                    CaptureFeedback = Capture.CaptureFeedback.TooLight;
                    break;

                case FT_IMG_QUALITY.FT_IMG_TOO_DARK:
                    CaptureFeedback = Capture.CaptureFeedback.TooDark;
                    break;

                case FT_IMG_QUALITY.FT_IMG_TOO_NOISY:
                    CaptureFeedback = Capture.CaptureFeedback.TooNoisy;
                    break;

                case FT_IMG_QUALITY.FT_LOW_CONTRAST:
                    CaptureFeedback = Capture.CaptureFeedback.LowContrast;
                    break;
            }

            switch (FeatureSetQuality)
            {
                case FT_FTR_QUALITY.FT_AREA_TOO_SMALL:
                    CaptureFeedback = Capture.CaptureFeedback.NotCentered;
                    break;

                case FT_FTR_QUALITY.FT_GOOD_FTR:
                    CaptureFeedback = Capture.CaptureFeedback.Good;
                    break;

                case FT_FTR_QUALITY.FT_NO_CENTRAL_REGION:
                    CaptureFeedback = Capture.CaptureFeedback.NoCentralRegion;
                    break;

                case FT_FTR_QUALITY.FT_NOT_ENOUGH_FTR:
                    CaptureFeedback = Capture.CaptureFeedback.NotEnoughFeatures;
                    break;
            }

            return;
        }

        /// <summary>
        /// Sample must be non-null with bytes and a nonzero size, and FeatureSet must refer to an
        /// object, because the result is deserialized into it.
        /// </summary>
        public void CreateFeatureSet(Sample Sample, DataPurpose Purpose, ref DPFP.Capture.CaptureFeedback CaptureFeedback, ref FeatureSet FeatureSet)
        {
            if (Sample == null || Sample.Bytes == null || Sample.Size == 0)
                Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_INVALID_PARAMETER, Error.ErrorCodes.DP_INVALID_PARAMETER.ToString());

            // Determine type of features we're creating
            FT_FTR_TYPE ftrType = FT_FTR_TYPE.FT_VER_FTR;

            // Verification is the default, so a Purpose value outside the three named ones
            // extracts verification features.
            switch (Purpose)
            {
                case DataPurpose.Verification:
                    ftrType = FT_FTR_TYPE.FT_VER_FTR;
                    break;

                case DataPurpose.Enrollment:
                    ftrType = FT_FTR_TYPE.FT_PRE_REG_FTR;
                    break;

                case DataPurpose.Unknown:
                    Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_INVALID_PARAMETER, DPFPProcessingResources.DPFPErrorMessage_BadFeatureSetPurpose);
                    break;
            }

            // Get length for features we're creating
            int recommended = 0;
            int minimum = 0;
            // The recommended size for the chosen type sets both the native output buffer and the
            // byte array passed to DeSerialize.
            int ret = FX_getFeaturesLen(ftrType, ref recommended, ref minimum);
            if (ret != 0)
                Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_NO_MEMORY, DPFPProcessingResources.DPFPErrorMessage_FailedFeatureExtraction);

            IntPtr pImageMem = Marshal.AllocHGlobal(Sample.Size);
            IntPtr pFeaturesMem = Marshal.AllocHGlobal(recommended);

            try
            {
                Marshal.Copy(Sample.Bytes, 0, pImageMem, Sample.Size);
                // The output buffer is zeroed from a cleared array before extraction, because
                // AllocHGlobal does not clear the memory it returns.
                Byte[] tempFeatures = new byte[recommended];
                Array.Clear(tempFeatures, 0, recommended);
                Marshal.Copy(tempFeatures, 0, pFeaturesMem, recommended);

                FT_IMG_QUALITY imgQuality = FT_IMG_QUALITY.FT_GOOD_IMG;
                FT_FTR_QUALITY ftrQuality = FT_FTR_QUALITY.FT_GOOD_FTR;
                Int32 bFtrCreated = 0;

                try
                {
                    ret = FX_extractFeatures(_fxContext, Sample.Size, pImageMem, ftrType, recommended, pFeaturesMem,
                       ref imgQuality, ref ftrQuality, ref bFtrCreated);

                    // Feedback is set from the quality codes right after the call and before the
                    // result is checked, so the caller receives it even when extraction is
                    // reported as failed.
                    GetCaptureFeedback(ref CaptureFeedback, imgQuality, ftrQuality);
                }
                catch (Exception exp)
                {
                    Error.ExceptionFactory.Throw(exp, Error.ErrorCodes.DP_NO_MEMORY,
                        DPFPProcessingResources.DPFPErrorMessage_FailedFeatureExtraction);
                }

                // A nonzero return code or a zero created flag both mean no usable feature set was
                // produced.
                if (ret != 0 || bFtrCreated == 0)
                {
                    Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_NOT_ENOUGH_FEATURES, DPFPProcessingResources.DPFPErrorMessage_FailedFeatureExtraction);
                }

                try
                {
                    Byte[] serializedFeatures = new byte[recommended];
                    Array.Clear(serializedFeatures, 0, recommended);
                    Marshal.Copy(pFeaturesMem, serializedFeatures, 0, recommended);

                    FeatureSet.DeSerialize(serializedFeatures);
                }
                catch (Exception exp)
                {
                    Error.ExceptionFactory.Throw(exp, Error.ErrorCodes.DP_NO_MEMORY, DPFPProcessingResources.DPFPErrorMessage_FailedFeatureExtraction);
                }
            }
            finally
            {
                // Both unmanaged buffers are released on every path out of the try block.
                Marshal.FreeHGlobal(pImageMem);
                Marshal.FreeHGlobal(pFeaturesMem);
            }
        }
        #endregion
    }
}
