using System;
using System.IO;
using DPFP;
using DPFP.Capture;
using DPFP.Error;
using DPFP.Processing;

// Each FILE holds a raw image of 8-bit grey pixels. Its enrollment feature set is added to one
// enrollment, and template.bin is written once the template is ready. With --verify, each FILE
// gives a verification feature set instead.
bool verify = args.Length > 0 && args[0] == "--verify";
FeatureExtraction extraction = new FeatureExtraction();
Enrollment enrollment = new Enrollment();

foreach (string file in verify ? args[1..] : args)
{
    CaptureFeedback feedback = CaptureFeedback.Unknown;
    try
    {
        Sample sample = new Sample();
        sample.DeSerialize(File.ReadAllBytes(file));
        FeatureSet features = new FeatureSet();
        extraction.CreateFeatureSet(sample, verify ? DataPurpose.Verification : DataPurpose.Enrollment, ref feedback, ref features);
        Console.WriteLine($"{file}: {feedback}");
        if (verify)
        {
            Console.WriteLine($"{file}: feature set of {features.Size} bytes");
            continue;
        }

        enrollment.AddFeatures(features);
        Console.WriteLine($"{file}: {enrollment.FeaturesNeeded} needed, {enrollment.TemplateStatus}");
        if (enrollment.TemplateStatus == Enrollment.Status.Ready)
        {
            File.WriteAllBytes("template.bin", enrollment.Template.Bytes);
            Console.WriteLine($"template.bin: {enrollment.Template.Size} bytes");
        }
    }
    catch (SDKException e)
    {
        // A reader program would ask for another touch: go on with the next file.
        Console.WriteLine($"{file}: {feedback}, {e.ErrorCode}: {e.Message}");
    }
}
