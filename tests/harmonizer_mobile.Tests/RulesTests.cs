/*
 * Tests the library's numeric and file behaviour. It checks FFT scaling on a cosine that sits
 * exactly on a bin, and number parsing under a culture that uses a decimal comma. It also
 * round-trips the parameter classes through XML built in memory, and checks the rules for copying,
 * comparing and reading parameters. The round-trip tests share the Write helper, which wraps
 * whatever a FileWrite method emits and reloads it as an XmlDocument for FileRead. Each test
 * builds its own objects, so the only shared state is the thread culture, which the parsing test
 * restores.
 */
using System.Text;
using System.Xml;
using harmonizer_mobile;
using Xunit;

namespace harmonizer_mobile.Tests;

public class SignalTests
{
    [Fact]
    public void FftOfCosineOnABinGivesItsAmplitudeThere()
    {
        // k is a whole number of cycles over n samples, so the cosine falls exactly on bin k and
        // does not leak into other bins.
        const int n = 1024, k = 37;
        const double amplitude = 2.5;
        var data = new double[n];
        for (int i = 0; i < n; i++) data[i] = amplitude * Math.Cos(2 * Math.PI * k * i / n);

        // With these arguments the test expects the transform to overwrite data in place, with
        // amplitude-scaled magnitudes indexed by bin.
        msp.FFT(data, 0, 0);

        Assert.Equal(amplitude, data[k], 6);
        // Bins three away from k must stay below 1e-9, which shows there is no spectral leakage
        // for an on-bin tone.
        Assert.True(data[k - 3] < 1e-9 && data[k + 3] < 1e-9);
    }

    [Fact]
    public void PowerOfALongFftIsTheSquaredAmplitude()
    {
        const int n = 131072, k = 1000;
        var data = new double[n];
        for (int i = 0; i < n; i++) data[i] = 2 * Math.Cos(2 * Math.PI * k * i / n);

        // With the last argument 1, the test expects power rather than amplitude: a cosine of
        // amplitude 2 gives 2 squared, 4, at bin 1000.
        msp.FFT(data, 0, 1);

        Assert.Equal(4, data[k], 6);
    }

    [Fact]
    public void NumbersInFilesReadTheSameUnderACommaCulture()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        // de-DE writes one and a half as 1,5, so a parse that follows the thread culture would
        // misread "1.5"; the finally block puts the original culture back for the other tests.
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try { Assert.Equal(1.5, ParseXML.GetDouble("1.5")); }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }
}

public class FileRoundTripTests
{
    /// <summary>
    /// Wraps the callback's output in a Run_1 element and parses the text back, so FileRead methods
    /// can be exercised on real XML without touching disk.
    /// </summary>
    internal static XmlDocument Write(Action<XmlTextWriter> write)
    {
        var text = new StringWriter();
        var w = new XmlTextWriter(text);
        w.WriteStartElement("Run_1");
        write(w);
        w.WriteEndElement();
        // Flush before reading the StringWriter, or buffered output could be missing from the text
        // passed to LoadXml.
        w.Flush();
        var doc = new XmlDocument();
        doc.LoadXml(text.ToString());
        return doc;
    }

    [Fact]
    public void ToolParamsReadBackWhatWasWritten()
    {
        var tool = new ToolParams { CutDiameter = 0.0127, HelixAngle = 35, VariablePitch = 1, VariableEdge = 1 };
        tool.SetFlutes(4);

        var doc = Write(tool.FileWrite);
        var read = new ToolParams();
        // FileRead returns 0 on success, which every round-trip test asserts.
        Assert.Equal(0, read.FileRead(doc.GetElementsByTagName("ToolParameters")[0]));

        // VariableHelix is never set on the source, so it is expected to read back as its default,
        // 0.
        Assert.Equal((0.0127, 4, 35.0, 1, 0, 1),
            (read.CutDiameter, read.Flutes, read.HelixAngle, read.VariablePitch, read.VariableHelix, read.VariableEdge));
    }

    [Fact]
    public void ChatterParamsReadBackWhatWasWritten()
    {
        var cp = new ChatterParams
        {
            RegulationStrategy = 4, FFTSize = 16, DynamicThreshold = 1, EstimationFactor = 7.5,
            ChatterMin = 250, ChatterMax = 4000, HarmonizerSpeed = 8123, ChatterStatus = 1,
            ThresholdValues = Enumerable.Range(1, 25).Select(i => i * 0.125).ToArray(),
            ResonanceFreq = 812.5, ChannelIntegrate = new[] { 2, 0 },
        };
        // ChatterFreq is written by index, so a new ChatterParams must already hold an array.
        cp.ChatterFreq[0] = 1400.25;

        var doc = Write(cp.FileWrite);
        var read = new ChatterParams();
        Assert.Equal(0, read.FileRead(doc, 0));

        Assert.Equal((4, 16, 1, 7.5, 250, 4000, 8123, 1, 812.5),
            (read.RegulationStrategy, read.FFTSize, read.DynamicThreshold, read.EstimationFactor, read.ChatterMin,
             read.ChatterMax, read.HarmonizerSpeed, read.ChatterStatus, read.ResonanceFreq));
        Assert.Equal(cp.ThresholdValues, read.ThresholdValues);
        Assert.Equal(cp.ChatterFreq, read.ChatterFreq);
        Assert.Equal(cp.ChannelIntegrate, read.ChannelIntegrate);
        // OldThreshold is not set on the source, yet the read-back is expected to hold -1.
        Assert.Equal(-1, read.OldThreshold);
    }

    [Fact]
    public void ChatterParamsCopyIsDeepAndSafeOntoItself()
    {
        var cp = new ChatterParams();
        cp.ChatterFreq[0] = 900;
        var copy = new ChatterParams();
        // Zeroing the copy's entry afterwards must leave the source's 900 untouched, proving that
        // Copy duplicates the array instead of sharing it.
        copy.Copy(cp);
        copy.ChatterFreq[0] = 0;
        // Copying an object onto itself must leave its arrays intact, so 900 has to survive.
        cp.Copy(cp);
        Assert.Equal(900, cp.ChatterFreq[0]);
    }

    [Fact]
    public void PgmlRunReadsBackWhatWasWritten()
    {
        var run = new PgmlRunClass { Stable = 1, RPM = 9876.5, Ap = 0.0021, Ae = 0.006, Fz = 0.0001, MRR = 3.5, ChatterFrequency = new[] { 1400.0 } };
        // A 2-by-2 lobe table checks that both dimensions survive the round trip.
        run.ShadedLobes = new double[,] { { 1, 0.75 }, { 0.5, 0 } };
        run.Samples.Add(new PgmlSampleClass(new[] { 6e8, 68, 1300, 6.6e6, 0.05 }) { Weight = 3 });

        var doc = Write(run.FileWrite);
        var read = new PgmlRunClass();
        Assert.Equal(0, read.FileRead(doc.GetElementsByTagName("PgmlRunParameters")[0]));

        Assert.Equal((1, 9876.5, 0.0021, 0.006, 0.0001, 3.5), (read.Stable, read.RPM, read.Ap, read.Ae, read.Fz, read.MRR));
        Assert.Equal(run.ChatterFrequency, read.ChatterFrequency);
        Assert.Equal(run.ShadedLobes, read.ShadedLobes);
        Assert.Equal(run.Samples[0].Values, read.Samples[0].Values);
        Assert.Equal(3, read.Samples[0].Weight);
    }
}

public class ParamsRuleTests
{
    [Fact]
    public void SoundReadWithoutChannelsCAndDDropsTheOldOnes()
    {
        var doc = FileRoundTripTests.Write(new SoundParams { SoundDataA = new short[] { 1, 2 } }.FileWrite);
        // C and D start filled, and the file holds only channel A, so reading it must clear C and
        // D rather than keep the old data.
        var read = new SoundParams { SoundDataC = new short[] { 5 }, SoundDataD = new short[] { 6 } };
        read.FileRead(doc, 0);
        Assert.Equal(new short[] { 1, 2 }, read.SoundDataA);
        Assert.Null(read.SoundDataC);
        Assert.Null(read.SoundDataD);
    }

    [Fact]
    public void MillingParamsCopyKeepsTheTunedSpeed()
    {
        var copy = new MillingParams();
        // TunedSpeed 10120 differs from SpindleSpeed 10000, so the copy has to carry it over as
        // its own value.
        copy.Copy(new MillingParams { SpindleSpeed = 10000, TunedSpeed = 10120 });
        Assert.Equal(10120, copy.TunedSpeed);
    }

    [Fact]
    public void ASensorWithNegativeValuesMatchesItsCopy()
    {
        var sensor = new SensorParams { CalFactor = -2.5, Offset = -0.1, Delay = 0.002 };
        var copy = new SensorParams();
        copy.Copy(sensor);
        Assert.True(sensor.Equals(copy));
        // Compare of two matching sensors is expected to return 3.
        Assert.Equal(3, sensor.Compare(copy));
        copy.Offset = -0.2;
        Assert.False(sensor.Equals(copy));
    }

    [Fact]
    public void OnlyAUnitOverMillivoltsIsScaledToVolts()
    {
        // With UnitDen 0, CalFactor 2 is scaled by 1000 to 2000; with UnitDen 1 it stays 2.
        Assert.Equal(2000, new SensorParams { CalFactor = 2, UnitNum = 2, UnitDen = 0 }.GetUnitsPerVolt());
        Assert.Equal(2, new SensorParams { CalFactor = 2, UnitNum = 2, UnitDen = 1 }.GetUnitsPerVolt());
    }

    [Fact]
    public void FitErrorOfANullModeListComesFromTheResidualsAlone()
    {
        var real = new double[64];
        var imag = new double[64];
        // With a null mode list and all-zero measured data, the fit error is expected to be 0.
        Assert.Equal(0, ModalParams.ErrorValue(null, new ModeShape(), new ModeShape(), 1, real, imag, 10, 0, 640, 100));
    }
}
