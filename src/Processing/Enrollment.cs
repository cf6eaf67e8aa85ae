/*
 * Collects a fixed number of pre-registration feature sets and turns them into one enrollment
 * template, using the native matching library dpHMatch.dll and the extraction library
 * dpHFtrEx.dll. The constructor initializes both libraries and opens one context in each. It also
 * reads the template sizes, the feature set sizes and the number of sets required, and if a step
 * fails it undoes the completed steps in reverse before reporting. Callers then pass feature sets
 * to AddFeatures, which stores each one in the next free slot. When the remaining count reaches
 * zero, GenerateTemplate packs the sets into unmanaged memory and asks the native side for a
 * template. Clear restarts the count, and the finalizer closes both contexts and terminates both
 * libraries.
 */
using System;
using System.Runtime.InteropServices;

namespace DPFP.Processing
{
    /// <summary>
    /// Marshalled with sequential layout so its single field lines up with the native settings
    /// structure that MC_getSettings fills in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal class MC_SETTINGS
    {
        /// <summary>
        /// Number of pre-registration feature sets needed for one template; it sizes _Features and
        /// is the starting value of _FeaturesNeeded.
        /// </summary>
        public Int32 numPreRegFeatures;
    }

    public class Enrollment
    {
        #region Private data
        /// <summary>
        /// Template byte sizes reported by MC_getFeaturesLen; the recommended size is the native
        /// output buffer for the template and also the length of the array deserialized into
        /// _Template.
        /// </summary>
        Int32 _recommendedTemplateSize;
        Int32 _minimumTemplateSize;
        /// <summary>
        /// Feature set sizes for the pre-registration type, reported by FX_getFeaturesLen; the
        /// minimum is the smallest Size that GenerateTemplate accepts from any stored set.
        /// </summary>
        Int32 _recommendedFeatureSetSize;
        Int32 _minimumFeatureSetSize;
        /// <summary>
        /// Counts down from numPreRegFeatures as AddFeatures stores sets, and also selects the next
        /// slot in _Features.
        /// </summary>
        UInt32 _FeaturesNeeded;
        FeatureSet[] _Features;
        Template _Template;
        /// <summary>
        /// Unknown after Clear, Insufficient while sets are still needed, Ready once a template is
        /// made, and Failed if the native call rejects the sets.
        /// </summary>
        Status _TemplateStatus;

        /// <summary>
        /// Native context handles that stay IntPtr.Zero until created; CheckInit treats a zero
        /// handle as not initialized.
        /// </summary>
        System.IntPtr _mcContext;
        System.IntPtr _fxContext;
        MC_SETTINGS _mcSettings;
        #endregion

        #region Enumerations
        public enum Status
        {
            Unknown,
            Insufficient,
            Failed,
            Ready,
        }
        #endregion

        #region Public Constructor, Destructor
        /// <summary>
        /// Creates Enrollment object
        /// </summary>
        public Enrollment()
        {
            _mcContext = IntPtr.Zero;
            _fxContext = IntPtr.Zero;
            _mcSettings = new MC_SETTINGS();
            // The finalizer is registered again only once both contexts exist, so a failed
            // constructor leaves nothing for it to close or terminate a second time.
            GC.SuppressFinalize(this);

            // Each failure path below closes and terminates only what was already set up, in
            // reverse order of creation, before reporting the error.
            if (MC_init() != 0)
                Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedInit);

            if (MC_createContext(ref _mcContext) != 0)
            {
                MC_terminate();
                Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_NO_MEMORY, DPFPProcessingResources.DPFPErrorMessage_FailedContext);
            }

            int ret = 0;
            try
            {
                // Query info about template
                ret = MC_getFeaturesLen(DPFP.Processing.FT_FTR_TYPE.FT_REG_FTR,					// template type
                                                                0,										// Default algorithm
                                                                ref _recommendedTemplateSize,			// Recommended size
                                                                ref _minimumTemplateSize);				// Minimum size
                // The two return codes are ORed so that a nonzero code from either query reaches
                // the single check after the try block.
                ret |= MC_getSettings(_mcSettings);						// Query enrollment settings (number of enrollment features)
                _Template = new Template();
            }
            catch (Exception exp)
            {
                // An exception from the native queries or from the allocation is wrapped with the
                // same failure code after the matching library is shut down.
                MC_closeContext(_mcContext);
                MC_terminate();
                Error.ExceptionFactory.Throw(exp, Error.ErrorCodes.DP_NO_MEMORY, DPFPProcessingResources.DPFPErrorMessage_FailedInit);
            }

            // processing mismatch of parameters
            if (0 != ret)
            {
                MC_closeContext(_mcContext);
                MC_terminate();
                Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_NO_MEMORY, DPFPProcessingResources.DPFPErrorMessage_FailedInit);
            }

            if (FX_init() != 0)
            {
                MC_closeContext(_mcContext);
                MC_terminate();
                Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedInit);
            }

            if (FX_createContext(ref _fxContext) != 0)
            {
                FX_terminate();
                MC_closeContext(_mcContext);
                MC_terminate();
                Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_NO_MEMORY, DPFPProcessingResources.DPFPErrorMessage_FailedContext);
            }

            try
            {
                // Pre-registration sizes are requested because those are the sets AddFeatures
                // receives; FeatureExtraction produces the same type for DataPurpose.Enrollment.
                ret = FX_getFeaturesLen(DPFP.Processing.FT_FTR_TYPE.FT_PRE_REG_FTR,
                                                         ref _recommendedFeatureSetSize,
                                                         ref _minimumFeatureSetSize);

                // One slot per required set. If numPreRegFeatures is 0 the array is empty, Clear
                // sets the count to 0 and AddFeatures stores nothing.
                _Features = new FeatureSet[_mcSettings.numPreRegFeatures];
            }
            catch (Exception exp)
            {
                MC_closeContext(_mcContext);
                FX_closeContext(_fxContext);
                MC_terminate();
                FX_terminate();
                Error.ExceptionFactory.Throw(exp, Error.ErrorCodes.DP_NO_MEMORY, DPFPProcessingResources.DPFPErrorMessage_FailedInit);
            }

            // processing mismatch of parameters
            if (0 != ret)
            {
                MC_closeContext(_mcContext);
                FX_closeContext(_fxContext);
                MC_terminate();
                FX_terminate();
                Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_NO_MEMORY, DPFPProcessingResources.DPFPErrorMessage_FailedInit);
            }

            GC.ReRegisterForFinalize(this);

            // Clear sets the required count and the Unknown status, so a new object is ready for
            // its first AddFeatures call.
            Clear();
        }

        /// <summary>
        /// Runs only if the constructor reached ReRegisterForFinalize, so both contexts exist here;
        /// each library is terminated once per object, matching its single init call.
        /// </summary>
        ~Enrollment()
        {
            MC_closeContext(_mcContext);
            FX_closeContext(_fxContext);

            MC_terminate();
            FX_terminate();
        }

        #endregion

        #region Private CheckInit helper

        /// <summary>
        /// Guards the public properties: a zero handle in either context is reported as an
        /// initialization failure instead of being used.
        /// </summary>
        private void CheckInit()
        {
            if (_mcContext == IntPtr.Zero || _fxContext == IntPtr.Zero)
                Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedInit);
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

        [DllImport("dpHMatch.dll", CharSet = CharSet.Auto, EntryPoint = "MC_init")]
        internal static extern int MC_init();

        [DllImport("dpHMatch.dll", CharSet = CharSet.Auto, EntryPoint = "MC_terminate")]
        internal static extern int MC_terminate();

        [DllImport("dpHMatch.dll", CharSet = CharSet.Auto, EntryPoint = "MC_createContext")]
        static extern int MC_createContext(
            ref IntPtr mcContext);

        [DllImport("dpHMatch.dll", CharSet = CharSet.Auto, EntryPoint = "MC_closeContext")]
        static extern int MC_closeContext(
            IntPtr mcContext);

        /// <summary>
        /// Gets recommended and minimum template sizes.
        /// </summary>
        [DllImport("dpHMatch.dll", CharSet = CharSet.Auto)]
        static extern int MC_getFeaturesLen(
            FT_FTR_TYPE templateType,
            Int32 algorithm,
            ref int recommendedTemplateSize,
            ref int minimumTemplateSize);

        /// <summary>
        /// Generates template from number of 
        /// registrative features.
        /// </summary>
        [DllImport("dpHMatch.dll", CharSet = CharSet.Auto)]
        static extern int MC_generateRegFeatures(
            IntPtr mcContext,
            Int32 reserved0,
            Int32 numfeatureSets,
            Int32 featureSetSize,
            IntPtr featureSets,
            Int32 templateSize,
            IntPtr templatePt,
            Int32 reserved1,
            ref bool templateCreated);

        /// <summary>
        /// Query enrollment settings (number of enrollment features).
        /// </summary>
        [DllImport("dpHMatch.dll", CharSet = CharSet.Auto)]
        static extern int MC_getSettings(
                [param: In, Out, MarshalAs(UnmanagedType.LPStruct)]
            MC_SETTINGS mcSettingsPt);
        #endregion

        #region Public methods

        /// <summary>
        /// Checks every stored set against the minimum size and finds the largest size. It then
        /// builds one unmanaged block: a table of pointers followed by each set in a slot of that
        /// largest size. For example, with 4 sets, IntPtr.Size 8 and a largest size of 100, the
        /// block is (100 + 8) * 4 = 432 bytes, the table takes 32 bytes, and set 3 starts at offset
        /// 32 + 3 * 100 = 332. A set shorter than its slot leaves unwritten bytes at the end of
        /// that slot.
        /// </summary>
        private void GenerateTemplate()
        {
            Int32 maxFeatures = _minimumFeatureSetSize;

            // First, it should find out the maxFeatures 
            // parameter for generating of templates.
            // maxFeatures - will have the highest size of features
            for (int i = 0; i < _Features.Length; i++)
            {
                // If one of created features is of wrong size, raise error and exit
                if (_Features[i].Size < _minimumFeatureSetSize)
                {
                    Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_INVALID_FEATURESET, DPFPProcessingResources.DPFPErrorMessage_InvalidFeatureSetSize);
                }

                if (maxFeatures < _Features[i].Size)
                    maxFeatures = _Features[i].Size;
            }

            // Allocate memory both for keeping created template 
            // and for array of features pointers
            IntPtr pTemplateMem = Marshal.AllocHGlobal(_recommendedTemplateSize);
            IntPtr pPreRegFeaturesMem = Marshal.AllocHGlobal((maxFeatures + IntPtr.Size) * _Features.Length);

            try
            {
                // Copy to allocated memory space of array of pointers to features and 
                // features themselves
                for (int i = 0; i < _Features.Length; i++)
                {
                    // Calculate pointer to features data
                    IntPtr featurePt = new IntPtr((long)pPreRegFeaturesMem + (_Features.Length * IntPtr.Size) + (i * maxFeatures));

                    // Copy pointer to features data into pointer array
                    Marshal.WriteIntPtr(pPreRegFeaturesMem, IntPtr.Size * i, featurePt);

                    // Copy features data
                    Marshal.Copy(_Features[i].Bytes, 0, featurePt, _Features[i].Size);
                }

                bool successfull = false;
                int ret = 0;

                try
                {
                    // maxFeatures is passed as the per-set size, which is the size given to every
                    // slot in the block.
                    ret = MC_generateRegFeatures(_mcContext,
                                                                    0,
                                                                    _mcSettings.numPreRegFeatures,
                                                                    maxFeatures, pPreRegFeaturesMem,
                                                                    _recommendedTemplateSize,
                                                                    pTemplateMem,
                                                                    0,
                                                                    ref successfull);
                }
                catch (Exception exp)
                {
                    Error.ExceptionFactory.Throw(exp, Error.ErrorCodes.DP_NO_MEMORY, DPFPProcessingResources.DPFPErrorMessage_FailedEnrollment);
                }

                // A nonzero code or a false flag marks the attempt Failed before the error is
                // reported, so TemplateStatus still shows the outcome if the caller handles the
                // error.
                if (ret != 0 || successfull == false)
                {
                    _TemplateStatus = Status.Failed;
                    Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_NOT_ENOUGH_FEATURES, DPFPProcessingResources.DPFPErrorMessage_FailedEnrollment);
                }

                if (successfull == true)
                {
                    // Exactly the recommended size is copied back and deserialized into the
                    // existing Template object, which the Template property then returns.
                    Byte[] serializedTemplate = new Byte[_recommendedTemplateSize];
                    Marshal.Copy(pTemplateMem, serializedTemplate, 0, _recommendedTemplateSize);
                    _Template.DeSerialize(serializedTemplate);

                    _TemplateStatus = Status.Ready;
                }
            }
            finally
            {
                // Both blocks are freed on every path, including when an error is reported from
                // inside the try.
                Marshal.FreeHGlobal(pPreRegFeaturesMem);
                Marshal.FreeHGlobal(pTemplateMem);
            }

            return;
        }

        /// <summary>
        /// The slots are zeroed only when the array length equals the required count; this holds
        /// after construction, because the array was allocated from the same setting.
        /// </summary>
        public void Clear()
        {
            _FeaturesNeeded = (uint)_mcSettings.numPreRegFeatures;

            // Clear internal data if it's initialized
            if (_Features != null && _FeaturesNeeded == _Features.Length)
                Array.Clear(_Features, 0, (int)_FeaturesNeeded);

            _TemplateStatus = Status.Unknown;
        }

        /// <summary>
        /// A new FeatureSet is built from the input's bytes and stored in place of the caller's
        /// object. The slot index is the required count minus the remaining count: with 4 required,
        /// the first call fills slot 0, and the fourth fills slot 3 and triggers GenerateTemplate.
        /// Calls made after completion return without storing anything.
        /// </summary>
        public void AddFeatures(FeatureSet FeatureSet)
        {
            if (FeatureSet == null)
                Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_INVALID_PARAMETER, Error.ErrorCodes.DP_INVALID_PARAMETER.ToString());

            if (FeatureSet.Bytes == null)
                Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_INVALID_PARAMETER, Error.ErrorCodes.DP_INVALID_PARAMETER.ToString());

            if (FeaturesNeeded == 0)
                return; // Enrollment is already completed

            FeatureSet features = new FeatureSet();
            features.DeSerialize(FeatureSet.Bytes);
            _Features[_mcSettings.numPreRegFeatures - _FeaturesNeeded] = features;
            _FeaturesNeeded--;

            if (FeaturesNeeded == 0)
                // Generate template if enough features are extracted
                GenerateTemplate();
            else
                _TemplateStatus = Status.Insufficient;
        }

        public UInt32 FeaturesNeeded
        {
            get
            {
                CheckInit();
                return _FeaturesNeeded;
            }
        }

        public Template Template
        {
            get
            {
                CheckInit();
                // The template is handed out only after a successful generation; Unknown,
                // Insufficient and Failed all report an incomplete enrollment.
                if (_TemplateStatus != Status.Ready)
                {
                    Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_INVALID_PARAMETER, DPFPProcessingResources.DPFPErrorMessage_IncompleteEnrollment);
                }
                return _Template;
            }
        }

        public Status TemplateStatus
        {
            get
            {
                CheckInit();
                return _TemplateStatus;
            }
        }
        #endregion
    }

}
