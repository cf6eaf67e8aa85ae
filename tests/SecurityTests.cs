/*
 * Exercises feature extraction and enrollment through their public API, checking feedback values,
 * feature set sizes, template status, and the code and message of each SDKException. Samples are
 * built from generated pixel bytes: seeded noise extracts and enrolls, ramps extract but fail to
 * enroll together, and all-zero images fail extraction. Fails checks both the exception type and
 * its ErrorCode, then hands the exception back so a test can check its message.
 */
using System;
using DPFP;
using DPFP.Capture;
using DPFP.Error;
using DPFP.Processing;
using Xunit;

// Runs the library on the stand-in engines of stubs/, which the build puts beside it.
public class SecurityTests
{
    /// <summary>
    /// Default byte count of a generated sample, and the span over which Ramp climbs.
    /// </summary>
    const int Pixels = 65536;

    /// <summary>
    /// Calls pixel once per index, in order from 0 to count-1, and truncates each result to a byte,
    /// so Noise's Random is drawn in sequence; count 0 gives an empty but deserialized sample.
    /// </summary>
    static Sample Image(Func<int, int> pixel, int count = Pixels)
    {
        byte[] bytes = new byte[count];
        for (int i = 0; i < count; i++)
            bytes[i] = (byte)pixel(i);
        Sample sample = new Sample();
        sample.DeSerialize(bytes);
        return sample;
    }

    /// <summary>
    /// A fixed seed makes each image repeatable from run to run.
    /// </summary>
    static Sample Noise(int seed)
    {
        Random random = new Random(seed);
        return Image(i => random.Next(256));
    }

    // A grey ramp, rising or falling, over a range of 40 to 200.
    static Sample Ramp(bool rising)
    {
        // Integer division truncates, so the rising ramp runs from 40 at i=0 to 40+160*65535/65536
        // = 199 at the last pixel; multiplying before dividing keeps the fine steps.
        return Image(i => 40 + 160 * (rising ? i : Pixels - 1 - i) / Pixels);
    }

    /// <summary>
    /// Makes a fresh FeatureExtraction per call, and takes feedback by ref so the caller still sees
    /// it when CreateFeatureSet throws.
    /// </summary>
    static FeatureSet Extract(Sample sample, DataPurpose purpose, ref CaptureFeedback feedback)
    {
        FeatureSet features = new FeatureSet();
        new FeatureExtraction().CreateFeatureSet(sample, purpose, ref feedback, ref features);
        return features;
    }

    /// <summary>
    /// Enrollment purpose with the feedback discarded, for tests that only need the set.
    /// </summary>
    static FeatureSet Extract(Sample sample)
    {
        CaptureFeedback feedback = CaptureFeedback.Unknown;
        return Extract(sample, DataPurpose.Enrollment, ref feedback);
    }

    static SDKException Fails(ErrorCodes code, Action action)
    {
        // Assert.Throws demands exactly SDKException, not a derived type.
        SDKException e = Assert.Throws<SDKException>(action);
        Assert.Equal(code, e.ErrorCode);
        return e;
    }

    // The sizes are those that the stand-in extractor gives for each purpose.
    [Theory]
    [InlineData(DataPurpose.Enrollment, 400)]
    [InlineData(DataPurpose.Verification, 200)]
    public void ExtractionGivesFeatureSetOfPurposeSize(DataPurpose purpose, int size)
    {
        CaptureFeedback feedback = CaptureFeedback.Unknown;
        // The same good image is used for both rows, so only the purpose changes the size.
        FeatureSet features = Extract(Noise(1), purpose, ref feedback);

        Assert.Equal(CaptureFeedback.Good, feedback);
        Assert.Equal(size, features.Size);
    }

    // A dark image reports its image quality; a small one, dark too, reports the feature quality,
    // which comes second and wins.
    [Theory]
    [InlineData(Pixels, CaptureFeedback.TooDark)]
    [InlineData(100, CaptureFeedback.NotCentered)]
    public void PoorImageFailsWithFeedback(int count, CaptureFeedback expected)
    {
        CaptureFeedback feedback = CaptureFeedback.Unknown;
        // Both rows throw the same code; only the feedback written before the throw tells them
        // apart.
        SDKException e = Fails(ErrorCodes.DP_NOT_ENOUGH_FEATURES,
            () => Extract(Image(i => 0, count), DataPurpose.Enrollment, ref feedback));

        Assert.Equal("Failed to create feature set.", e.Message);
        Assert.Equal(expected, feedback);
    }

    [Fact]
    public void EmptySampleAndNullSetAreInvalidParameters()
    {
        // A never-deserialized Sample has null bytes and a zero-length one has Size 0; both fail
        // with the same code as a null feature set.
        Fails(ErrorCodes.DP_INVALID_PARAMETER, () => Extract(new Sample()));
        Fails(ErrorCodes.DP_INVALID_PARAMETER, () => Extract(Image(i => 0, 0)));
        Fails(ErrorCodes.DP_INVALID_PARAMETER, () => new Enrollment().AddFeatures(null));
    }

    [Fact]
    public void FourAlikeSetsEnrollIntoReadyTemplate()
    {
        Enrollment enrollment = new Enrollment();
        // Each accepted set lowers this count by one.
        Assert.Equal(4u, enrollment.FeaturesNeeded);

        for (int i = 1; i <= 4; i++)
        {
            enrollment.AddFeatures(Extract(Noise(i)));
            Assert.Equal((uint)(4 - i), enrollment.FeaturesNeeded);
            Assert.Equal(i < 4 ? Enrollment.Status.Insufficient : Enrollment.Status.Ready, enrollment.TemplateStatus);
        }
        // Kept to compare contents after the extra set below.
        byte[] template = enrollment.Template.Bytes;
        Assert.NotEmpty(template);

        // A set added after completion is ignored.
        enrollment.AddFeatures(Extract(Ramp(true)));
        Assert.Equal(0u, enrollment.FeaturesNeeded);
        Assert.Equal(Enrollment.Status.Ready, enrollment.TemplateStatus);
        Assert.Equal(template, enrollment.Template.Bytes);
    }

    [Fact]
    public void ClearStartsOverAfterFailedEnrollment()
    {
        Enrollment enrollment = new Enrollment();
        // Alternating rising and falling ramps do not combine, so the fourth add throws instead of
        // completing a template.
        enrollment.AddFeatures(Extract(Ramp(true)));
        enrollment.AddFeatures(Extract(Ramp(false)));
        enrollment.AddFeatures(Extract(Ramp(true)));
        SDKException e = Fails(ErrorCodes.DP_NOT_ENOUGH_FEATURES, () => enrollment.AddFeatures(Extract(Ramp(false))));
        Assert.Equal("Failed to complete enrollment.", e.Message);
        Assert.Equal(Enrollment.Status.Failed, enrollment.TemplateStatus);

        // Resets the count and status so the same object can enroll afresh.
        enrollment.Clear();
        Assert.Equal(4u, enrollment.FeaturesNeeded);
        Assert.Equal(Enrollment.Status.Unknown, enrollment.TemplateStatus);
        for (int i = 1; i <= 4; i++)
            enrollment.AddFeatures(Extract(Noise(i)));
        Assert.Equal(Enrollment.Status.Ready, enrollment.TemplateStatus);
    }

    // The messages come from DPFPProcessingResources.resx.
    [Fact]
    public void ErrorsCarryCodeAndResourceMessage()
    {
        SDKException e = Fails(ErrorCodes.DP_INVALID_PARAMETER, () =>
        {
            CaptureFeedback feedback = CaptureFeedback.Unknown;
            // Noise(1) extracts for a real purpose, so the failure comes from the purpose alone.
            Extract(Noise(1), DataPurpose.Unknown, ref feedback);
        });
        Assert.Equal("Bad feature set purpose", e.Message);

        Enrollment enrollment = new Enrollment();
        // Reading Template before the enrollment is ready throws; ToString only forces the read.
        e = Fails(ErrorCodes.DP_INVALID_PARAMETER, () => enrollment.Template.ToString());
        Assert.Equal("Not enough feature sets to create template from", e.Message);

        for (int i = 1; i <= 3; i++)
            enrollment.AddFeatures(Extract(Noise(i)));
        FeatureSet shortSet = new FeatureSet();
        shortSet.DeSerialize(new byte[10]);
        // With three good sets already added, a 10-byte set fails on its size instead of
        // completing the template.
        e = Fails(ErrorCodes.DP_INVALID_FEATURESET, () => enrollment.AddFeatures(shortSet));
        Assert.Equal("Invalid feature set size.", e.Message);
    }
}
