namespace DPFP.Capture
{
    /// <summary>
    /// The quality of a sample, as FeatureExtraction reports it to the caller.
    /// </summary>
    public enum CaptureFeedback
    {
        Unknown,
        Good,
        TooLight,
        TooDark,
        TooNoisy,
        LowContrast,
        NotCentered,
        NoCentralRegion,
        NotEnoughFeatures,
    }
}
