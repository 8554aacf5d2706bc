using Xunit;

namespace harmonizer_mobile.Tests;

/// <summary>The rules that chatter detection and regulation rest on, run in the started app.</summary>
public class AnalysisRuleTests : PhoneTestBase
{
    [Fact]
    public void RunHarmonizerLocalPicksTheStableBandBelowTheChatterLobe()
    {
        int speed = Phone.Run(() =>
        {
            App.MP[0].TunedSpeed = 10000;
            App.CP[0].SpindleFilterWidth = 4;
            return App.RunHarmonizerLocal(1, new[] { 400.0 }, new double[0], 4, 1, 15000, 1000, 1.2, 0.8);
        });
        // The expected 6399 lies below the tuned speed of 10000 set above, as the test's name
        // describes; any change in how the speed is chosen shows up as a different exact value.
        Assert.Equal(6399, speed);
    }

    [Theory]
    [InlineData(0, 1, 10)]
    [InlineData(1, 1, 4)]
    [InlineData(2, 1, 2)]
    public void AlarmCountDependsOnTheSensitivity(int crosses, int hits, int expected)
    {
        // With one hit in the newest slot, raising the crosses setting from 0 to 1 to 2 lowers the
        // expected sum from 10 to 4 to 2.
        Assert.Equal(expected, Phone.Run(() =>
        {
            App.CP[0].FFTSize = 16;
            App.CP[0].AlarmCrosses = crosses;
            App.AlarmChatter = new int[10];
            // Fills from the end of the ten slots: with hits = 1 only index 9 is set to 1.
            for (int i = 0; i < hits; i++) App.AlarmChatter[9 - i] = 1;
            return App.SumChatter();
        }));
    }

    [Fact]
    public void FilterDataKeepsTheChatterBandAndNotchesBackgroundAndSpindleLines()
    {
        Phone.Run(() =>
        {
            App.CP[0].FFTSize = 14;
            App.CP[0].ChatterMin = 100;
            App.CP[0].ChatterMax = 5000;
            App.CP[0].SpindleFilterWidth = 4;
            App.CP[0].BackgroundFiltersEnable = 1;
            App.SP[0].SoundFreq = 44100;
            App.MP[0].TunedSpeed = 6000;
            App.BF.Type[0] = 0;
            App.BF.Frequency[0] = 3050;
            App.BF.Width[0] = 50;
            // Every bin starts at 1, so a bin the filter keeps reads 1 and a notched one reads 0.
            App.FFT_Raw = Enumerable.Repeat(1.0, 16384).ToArray();
            App.FilterData();
        });
        // Maps a frequency to its bin at 44100 Hz over 16384 points: 1050 Hz gives 1050 / 44100 ×
        // 16384 ≈ 390.1, truncated to bin 390, and 90 Hz gives bin 33.
        int Bin(double hz) => (int)(hz / 44100 * 16384);
        var resonance = Phone.Run(() => App.FFT_Resonance);
        var chatter = Phone.Run(() => App.FFT_Chatter);

        // 90 Hz and 5010 Hz lie outside the 100 to 5000 Hz chatter band, and 3050 Hz is the centre
        // of the background filter set at index 0, while 1050 Hz is expected to keep its 1.
        Assert.Equal(0, resonance[Bin(90)]);
        Assert.Equal(1, resonance[Bin(1050)]);
        Assert.Equal(0, resonance[Bin(3050)]);
        Assert.Equal(0, resonance[Bin(5010)]);
        // 6000 rpm is 100 Hz, so 1000 Hz is its tenth multiple and is expected notched as a
        // spindle line in the chatter array, while 1050 Hz, between lines, survives.
        Assert.Equal(0, chatter[Bin(1000)]);
        Assert.Equal(1, chatter[Bin(1050)]);
    }
}

public class AnalysisWithoutDataTests : PhoneTestBase
{
    [Fact]
    public void FilteringWithTheSpindleStoppedAndEstimatingBeforeAnySpectrumFinish()
    {
        // Wait(5000) returns false if the body hangs, so a routine that never finishes fails the
        // test instead of blocking the run.
        Assert.True(Task.Run(() => Phone.Run(() =>
        {
            App.CP[0].FFTSize = 14;
            App.SP[0].SoundFreq = 44100;
            App.CP[0].SpindleFilterWidth = 4;
            App.MP[0].TunedSpeed = 0;
            App.FFT_Raw = new double[16384];
            App.FilterData();
            // Clearing the filtered spectrum checks that the estimate also finishes before any
            // spectrum exists.
            App.FFT_Chatter = null;
            App.EstimateChatterThreshold();
        })).Wait(5000));
    }

    [Fact]
    public void AFilteredOutFirstToothPassingHarmonicRaisesNoResonanceRatioAlarm()
    {
        int alarm = Phone.Run(() =>
        {
            App.CP[0].FFTSize = 14;
            App.SP[0].SoundFreq = 44100;
            App.MP[0].TunedSpeed = 1200;
            App.Tool[0].SetFlutes(4);
            (App.CP[0].ResonanceHarmonics, App.CP[0].ResonanceLobeWidth, App.CP[0].ResonanceSOH, App.CP[0].ResonanceValue, App.CP[0].ResonanceRatio) = (5, 10, 1, 1e9, 2);
            App.FFT_Raw = new double[16384];
            App.FFT_Resonance = new double[8192];
            // 80 Hz tooth passing lies at bin 30; only its second harmonic, bin 59, is heard.
            for (int bin = 57; bin <= 62; bin++) App.FFT_Resonance[bin] = 1000;
            App.IncrementAlarms();
            return App.AlarmResonance[9];
        });
        Assert.Equal(0, alarm);
    }
}

public class TimerTests : PhoneTestBase
{
    [Fact]
    public void AThrowingTickDoesNotStopTheAppFromAnsweringKeys()
    {
        // Pre-analysis without any sound makes each tick throw.
        Phone.Run(() => { App.SP[0].SoundDataA = null; App.State = MainPage.States.PreAnalyzing; });
        // Gives the ticks time to run and throw before the UI thread is asked for more work.
        Phone.Wait(0.5);
        // Had a throwing tick stopped the UI loop, this Run would never return; UiThread's loop
        // logs each exception and takes the next callback, so the assignment completes within the
        // five seconds.
        Assert.True(Task.Run(() => Phone.Run(() => App.State = MainPage.States.Startup)).Wait(5000));
    }
}
