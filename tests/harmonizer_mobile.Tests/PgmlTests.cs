/*
 * Unit tests of PgmlEngine and TxfCalcs without the phone. ZeroCovarianceEngine builds an engine
 * from one 1300 Hz mode, then replaces its prior with a truncated normal of zero covariance. A
 * prior with no spread makes the first run's shading a clean step. PgmlUpdateTests scores samples
 * against test results and checks that a chatter or stable result moves the shading at the tested
 * cell. LobeTests checks lobe calculations: the other FRF type, limits below the shallowest depth,
 * facing against half cuts, and two modes far apart.
 */
using harmonizer_mobile;
using Xunit;

namespace harmonizer_mobile.Tests;

public class PgmlTests
{
    internal static PgmlEngine ZeroCovarianceEngine(int samples = 3)
    {
        var engine = new PgmlEngine();
        engine.Settings.SampleCount = samples;
        engine.Settings.RpmMin = 5000;
        engine.Settings.RpmMax = 18000;
        // The speed range is 5000 to 18000 rpm and the depth reaches 0.01. The tests below use the
        // default grid of 200 speed steps and 100 depth steps, so one speed cell is 65 rpm and one
        // depth cell is 0.0001.
        engine.Settings.ApMax = 0.01;
        var material = new MaterialParams { Ks = 6e8, ForceAngle = 22 };
        var modes = new ModalParams();
        modes.XModes = new ModeShape[1];
        modes.XModes[0].Frequency = 1300;
        modes.XModes[0].Stiffness = 6.6e6;
        modes.XModes[0].Damping = 0.05;
        engine.Init(material, modes, 0.005);
        int n = engine.PriorDist.Mean.Length;
        // The mean is kept, the covariance is an n×n zero matrix, and each component is bounded
        // between 0 and double.MaxValue.
        engine.PriorDist = new PgmlEngine.Distribution_MVN_Truncated(engine.PriorDist.Mean, new double[n, n],
            new double[n], Enumerable.Repeat(double.MaxValue, n).ToArray());
        return engine;
    }

    [Fact]
    public void ZeroCovariancePriorGivesAStepLobeAndProposesATestBelowIt()
    {
        var engine = ZeroCovarianceEngine();
        var runs = new[] { new PgmlRunClass(), new PgmlRunClass() };

        engine.CuttingTestInit(0, runs, engine.Settings, null, null, null, null, null, null, null, null, null);
        engine.CalcShadedLobes(runs[0]);

        var lobes = runs[0].ShadedLobes;
        var limit = runs[0].Samples[0].StabMap;
        // With identical samples the weighted share of stable samples is exactly 1 below the limit
        // and 0 at or above it.
        for (int i = 0; i < lobes.GetLength(0); i++)
            for (int j = 0; j < lobes.GetLength(1); j++)
                Assert.Equal(j < limit[i] ? 1.0 : 0.0, lobes[i, j]);

        // The proposal is mapped back to cells. For example, 16700 rpm gives (16700 − 5000) / 65 =
        // 180, and an Ap of 0.003 gives depth cell 30.
        int rpmIndex = (int)Math.Round((runs[0].RPM - 5000) / (13000.0 / 200));
        int depthIndex = (int)Math.Round(runs[0].Ap / (0.01 / 100));
        Assert.True(runs[0].Ap > 0);
        // The proposed depth must lie below the limit at its speed, that is, in the stable region.
        Assert.True(depthIndex < limit[rpmIndex]);
    }

    [Fact]
    public void ShadedLobesWeighSamplesByTheirWeight()
    {
        var engine = new PgmlEngine();
        engine.Settings.ApSteps = 4;
        var run = new PgmlRunClass();
        // Weights 3 and 1, with limits at depth cells 4 and 2, over 4 depth steps.
        run.Samples.Add(new PgmlSampleClass(new double[8]) { Weight = 3, StabMap = new double[] { 4 } });
        run.Samples.Add(new PgmlSampleClass(new double[8]) { Weight = 1, StabMap = new double[] { 2 } });

        engine.CalcShadedLobes(run);

        // Cells 0 and 1 are below both limits, giving (3 + 1) / 4 = 1. Cells 2 and 3 are below
        // only the first limit, giving 3 / 4 = 0.75.
        Assert.Equal(new double[] { 1, 1, 0.75, 0.75 }, Enumerable.Range(0, 4).Select(j => run.ShadedLobes[0, j]));
    }
}

public class PgmlUpdateTests
{
    static PgmlRunClass Test(int stable, double rpm, double ap) => new PgmlRunClass { Stable = stable, RPM = rpm, Ap = ap };

    /// <summary>
    /// A sample of 200 speed cells, all at limitElsewhere except cell 180, which holds limitAtTest.
    /// Its chatter frequencies are all zero.
    /// </summary>
    static PgmlSampleClass Sample(double limitAtTest, double limitElsewhere)
    {
        var s = new PgmlSampleClass(new double[5]) { Weight = 1, StabMap = Enumerable.Repeat(limitElsewhere, 200).ToArray(), ChatterFrequencies = new double[200] };
        s.StabMap[180] = limitAtTest;
        return s;
    }

    [Fact]
    public void ATestIsScoredInTheCellWhereItWasProposed()
    {
        var engine = new PgmlEngine();
        var run = Test(0, 0, 0);
        run.Samples.Add(Sample(50, 0));
        engine.SelectTestAtProb(run, engine.Settings);

        // Only speed cell 180 is stable, up to depth cell 49: the proposal is there. A sample
        // whose limit there is depth cell 10 disagrees with a stable result.
        var scored = Sample(10, 50);
        engine.MapProbabilityFormula(scored, new List<PgmlRunClass> { Test(0, run.RPM, run.Ap) }, null, engine.Settings);
        // Cell 180 maps to 5000 + 13000 × 180 / 200 = 16700 rpm.
        Assert.Equal(5000 + 13000 * 180 / 200.0, run.RPM);
        // A negative log probability means the sample is penalised for disagreeing with the stable
        // test.
        Assert.True(scored.LogProbability < 0);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(0)]
    public void AChatterResultLowersAndAStableOneRaisesTheStableProbabilityAtTheTest(int chattered)
    {
        var engine = new PgmlEngine();
        // 150 samples from the real prior, so the shading has intermediate values that can move
        // both ways.
        engine.Settings.SampleCount = 150;
        engine.Settings.FrfLength = 400;
        engine.Settings.ApMax = 0.01;
        var modes = new ModalParams();
        modes.XModes = new ModeShape[1];
        modes.XModes[0].Frequency = 1300;
        modes.XModes[0].Stiffness = 6.6e6;
        modes.XModes[0].Damping = 0.05;
        engine.Init(new MaterialParams { Ks = 6e8, ForceAngle = 22 }, modes, 0.005);
        var runs = new[] { new PgmlRunClass(), new PgmlRunClass() };
        engine.CuttingTestInit(0, runs, engine.Settings, null, null, null, null, null, null, null, null, null);
        engine.CalcShadedLobes(runs[0]);
        // The same cell mapping as above: 65 rpm per speed cell and 0.0001 per depth cell.
        int i = (int)Math.Round((runs[0].RPM - 5000) / 65.0), j = (int)Math.Round(runs[0].Ap / 0.0001);
        double before = runs[0].ShadedLobes[i, j];

        // Stable 1 means the test chattered, 0 means it was stable.
        runs[0].Stable = chattered;
        // The update must return 0, and run 1's samples are then shaded at the same cell for
        // comparison.
        Assert.Equal(0, engine.CuttingTestUpdate(0, runs, engine.Settings, null, null, null, null, null, null, null, null, null, new Progress<int>()));
        engine.CalcShadedLobes(runs[1]);

        if (chattered == 1) Assert.True(runs[1].ShadedLobes[i, j] < before);
        else Assert.True(runs[1].ShadedLobes[i, j] > before);
    }
}

public class LobeTests
{
    static PgmlSampleClass LobeOf(PgmlEngine engine)
    {
        var sample = new PgmlSampleClass(engine.PriorDist.Mean);
        engine.PgmlStabilityLobe(sample, engine.Settings);
        return sample;
    }

    [Fact]
    public void TheOtherFrfTypeStillGivesALobe()
    {
        var engine = PgmlTests.ZeroCovarianceEngine();
        // FrfType is switched to 1 and the depth range widened to 0.05, so a limit inside the grid
        // is possible.
        engine.Settings.FrfType = 1;
        engine.Settings.ApMax = 0.05;
        var sample = LobeOf(engine);
        Assert.Equal(engine.Settings.RpmSteps, sample.StabMap.Length);
        // At least one speed must have its limit below the top depth cell.
        Assert.Contains(sample.StabMap, row => row < engine.Settings.ApSteps - 1);
    }

    [Fact]
    public void ALimitBelowTheShallowestDepthChattersAtEveryDepth()
    {
        var engine = PgmlTests.ZeroCovarianceEngine();
        // The shallowest depth is raised to 0.006, so some limits fall below it.
        engine.Settings.ApMin = 0.006;
        engine.Settings.ApMax = 0.05;
        var run = new PgmlRunClass();
        run.Samples.Add(LobeOf(engine));
        run.Samples[0].Weight = 1;
        engine.CalcShadedLobes(run);
        for (int i = 0; i < engine.Settings.RpmSteps; i++)
            Assert.Contains(Enumerable.Range(0, engine.Settings.ApSteps), j => run.ShadedLobes[i, j] == 0);
        // A limit of −1 marks a speed whose limit lies below ApMin. Every speed row must still
        // have at least one cell shaded 0.
        Assert.Contains(run.Samples[0].StabMap, row => row == -1);
    }

    /// <summary>
    /// A synthetic FRF of 600 points, 200 to 3195 Hz in 5 Hz steps, summed over single-mode
    /// responses with stiffness 5e6 and damping ratio 0.05. At resonance (r = 1), d = 0.01, so the
    /// real part is 0 and the imaginary part is −0.1 / 0.01 / 5e6 = −2e-6.
    /// </summary>
    static (double[] Freqs, double[] Real, double[] Imag) Frf(params double[] modeHz)
    {
        var f = Enumerable.Range(0, 600).Select(i => 200.0 + 5 * i).ToArray();
        var re = new double[f.Length];
        var im = new double[f.Length];
        foreach (double hz in modeHz)
            for (int i = 0; i < f.Length; i++)
            {
                double r = f[i] / hz, d = Math.Pow(1 - r * r, 2) + Math.Pow(0.1 * r, 2);
                re[i] += (1 - r * r) / d / 5e6;
                im[i] -= 0.1 * r / d / 5e6;
            }
        return (f, re, im);
    }

    [Fact]
    public void AFacingCutWithoutOffsetIsTheHalfCutOnTheSameSide()
    {
        var (f, re, im) = Frf(1300);
        var tool = new ToolParams { CutDiameter = 0.02 };
        tool.SetFlutes(3);
        double[] Lobe(int cutType)
        {
            var cut = new CutParams { CutType = cutType, WidthOfCut = 0.01, FacingOffset = 0 };
            TxfCalcs.StabilityLobesAvgForce(f, 5000, 18000, 10, re, im, re, im, cut, new MaterialParams { Ks = 6e8, ForceAngle = 22 },
                tool, 10, out _, out _, out double[] lobe, out _);
            return lobe;
        }
        // With zero facing offset, cut type 3 must give exactly the lobe of cut type 2.
        Assert.Equal(Lobe(2), Lobe(3));
    }

    [Fact]
    public void LobesOfTwoSeparateModesAreNotJoinedAcrossTheGap()
    {
        var tool = new ToolParams { CutDiameter = 0.02 };
        tool.SetFlutes(3);
        var material = new MaterialParams { Ks = 6e8, ForceAngle = 22 };
        double[] Lobe(double[] f, double[] re, double[] im)
        {
            PgmlEngine.StabilityLobesTlusty(f, 5000, 40000, 10, re, im, re, im, material, new CutParams(), tool, 3, out _, out _, out double[] lobe, out _);
            return lobe;
        }
        var (f, re, im) = Frf(500, 2500);
        // Low keeps the real response up to 1500 Hz and high keeps it above 1500 Hz. The other
        // band's values are replaced by 1.
        var low = (double[])re.Clone();
        var high = (double[])re.Clone();
        for (int i = 0; i < f.Length; i++)
            if (f[i] > 1500) low[i] = 1; else high[i] = 1;

        double[] both = Lobe(f, re, im), lowOnly = Lobe(f, low, im), highOnly = Lobe(f, high, im);
        // Speeds that neither band's lobes reach keep no limit.
        Assert.Equal(lowOnly.Zip(highOnly, Math.Min).Count(double.IsFinite), both.Count(double.IsFinite));
        // The gap between the 500 Hz and 2500 Hz modes leaves at least one speed without a finite
        // limit.
        Assert.Contains(both, limit => !double.IsFinite(limit));
    }
}
