/*
 * Records generated sound through the full regulation flow. RegulateTests checks chatter
 * detection, the proposed spindle speed and feed, strategies 2 and 5, credit use, and refusal
 * without credits. AnalyseTests covers a calculated background threshold, stopping a recording
 * early, the threshold keys, the estimation factor prompt, and playback. The tones are set against
 * EnterCut's cut of 10000 rpm with 4 flutes. RecordToPayment brings each regulation test to the
 * results prompt, where ENTER spends a credit.
 */
using Xunit;

namespace harmonizer_mobile.Tests;

public class RegulateTests : PhoneTestBase
{
    /// <summary>
    /// 10000 / 60 ≈ 166.7 Hz is the spindle frequency, and four times that, ≈ 666.7 Hz, is the
    /// tooth passing frequency. The 1400 Hz tone is the chatter.
    /// </summary>
    static readonly (double, double) Spindle = (10000 / 60.0, 800), ToothPassing = (10000 * 4 / 60.0, 3000), Chatter = (1400, 3000);

    void RecordToPayment(string wav)
    {
        Phone.MicrophoneFile = wav;
        Phone.Tap("Enter");
        Assert.True(WaitForScreen(1, "RECORDING", 5));
        Assert.True(WaitForScreen(2, "Press ENTER for Results", 30));
    }

    [Fact]
    public void ChatterAt1400HzGivesANewSpindleSpeedAndFeed()
    {
        Settings();
        BuyTen();
        EnterCut();
        RecordToPayment(Wav(Spindle, ToothPassing, Chatter));

        Phone.Tap("Enter");
        Assert.True(Phone.WaitFor(() => App.State == MainPage.States.ChatterFound2, 30));
        Phone.Run(() =>
        {
            Assert.Equal(1, App.CP[0].ChatterStatus);
            Assert.InRange(App.CP[0].ChatterFreq[0], 1395, 1405);
            // Ten credits were bought and one was spent on this regulation, leaving 9.
            Assert.Equal(9, App.PreferencesParams.RegulationsPurchased);
            // The next run keeps the same depth of cut.
            Assert.Equal(App.MP[0].DepthOfCut, App.MP[1].DepthOfCut);
        });
        // The regex accepts any reported frequency from 1300 to 1499 Hz.
        Assert.Matches("CHATTERED AT 1[34]\\d\\d HZ!$", Screen(1));
        // 1400 Hz with 4 flutes lies on the second lobe at 21000 / 2 rpm, give or take 10 %,
        // outside the 5 % band around the tuned speed.
        int speed = Phone.Run(() => App.CP[1].HarmonizerSpeed);
        // The range is 10500 ± 10 %: 10500 × 0.9 = 9450 and 10500 × 1.1 = 11550.
        Assert.InRange(speed, 9450, 11550);
        Assert.False(speed >= 9750 && speed <= 10250);
        Assert.Contains($"New Spindle Speed: {speed} rpm", Phone.Screen());

        Phone.Tap("Enter");
        Assert.Contains("New Feed:", Phone.Screen());
        Assert.Matches("CHATTERED AT 1[34]\\d\\d HZ!$", Screen(1));
    }

    [Fact]
    public void WithoutChatterNoNewSpeedIsProposed()
    {
        Settings();
        BuyTen();
        EnterCut();
        RecordToPayment(Wav(Spindle, ToothPassing));
        Phone.Tap("Enter");
        // With no chatter tone the state becomes ChatterNotFound and ChatterStatus stays 0.
        Assert.True(Phone.WaitFor(() => App.State == MainPage.States.ChatterNotFound, 30));
        Assert.Equal(0, Phone.Run(() => App.CP[0].ChatterStatus));
        Assert.Equal("or ENTER to try a deeper cut.", Screen(3));
    }

    [Fact]
    public void AdvancedStrategyFindsEachChatterFrequency()
    {
        // Picker index 2 selects the advanced strategy.
        Settings(() => Phone.Pick("PkRegStrategy", 2));
        BuyTen();
        EnterCut();
        // The extra 2300 Hz tone is a second chatter frequency, and both must be reported.
        RecordToPayment(Wav(Spindle, ToothPassing, Chatter, (2300, 3000)));
        Phone.Tap("Enter");
        Assert.True(Phone.WaitFor(() => App.State == MainPage.States.ChatterFound2, 30));
        double[] found = Phone.Run(() => App.CP[0].ChatterFreq);
        Assert.InRange(found[0], 1395, 1405);
        Assert.InRange(found[1], 2295, 2305);
        Assert.EndsWith("CHATTERED AT 2 FREQS!", Screen(1));
    }

    [Fact]
    public void ResonanceStrategyMovesAwayFromAResonantToothPassingFrequency()
    {
        Settings(() => Phone.Pick("PkRegStrategy", 5));
        BuyTen();
        EnterCut();
        // The tooth passing tone is four times louder than the chatter tones, so it reads as a
        // resonance rather than chatter.
        RecordToPayment(Wav(Spindle, (10000 * 4 / 60.0, 12000)));
        Phone.Tap("Enter");
        Assert.True(Phone.WaitFor(() => App.State == MainPage.States.ChatterFound2, 30));
        Phone.Run(() =>
        {
            // ChatterStatus 2 marks a resonance, found near the 666.7 Hz tooth passing frequency.
            Assert.Equal(2, App.CP[0].ChatterStatus);
            Assert.InRange(App.CP[0].ResonanceFreq, 660, 675);
            // Within 5 % of the tuned speed, and off the resonance's own sub-harmonics.
            Assert.InRange(App.CP[1].HarmonizerSpeed, 9500, 10500);
            Assert.False(Math.Abs(App.CP[1].HarmonizerSpeed - 10000) <= 200);
        });
    }

    [Fact]
    public void WithoutCreditsPaymentIsRefused()
    {
        Settings();
        EnterCut();
        RecordToPayment(Wav(Spindle, ToothPassing, Chatter));
        Phone.Tap("Enter");
        // No credits were bought, so payment is refused with this dialog and the state stays
        // Payment.
        Assert.True(Phone.WaitFor(() => Phone.WaitingDialog?.Title == "Unable to Regulate Spindle Speed", 5));
        Assert.Equal(MainPage.States.Payment, Phone.Run(() => App.State));
    }
}

public class AnalyseTests : PhoneTestBase
{
    static readonly (double, double) Spindle = (10000 / 60.0, 800), ToothPassing = (10000 * 4 / 60.0, 3000);

    [Fact]
    public void BackgroundNoiseGivesACalculatedThreshold()
    {
        // A 1000 Hz tone at amplitude 300 is the background noise.
        Phone.MicrophoneFile = Wav((1000, 300));
        // A null threshold selects method 3 in EnterCut, which records the background instead of
        // taking a typed value.
        EnterCut(threshold: null);
        Assert.Equal("Ready to record background.", Screen(1));
        Phone.Tap("Enter");
        Assert.True(WaitForScreen(1, "Calculated Threshold.", 10));
        double[] threshold = Phone.Run(() => App.CP[0].ThresholdValues);
        // The calculated threshold has 25 values, at least one of them above zero.
        Assert.Equal(25, threshold.Length);
        Assert.Contains(threshold, t => t > 0);

        // Back returns to the background prompt, so the background can be recorded again.
        Phone.Tap("Back");
        Assert.Equal("Ready to record background.", Screen(1));
        Phone.Tap("Enter");
        Assert.True(WaitForScreen(1, "Calculated Threshold.", 10));
        Phone.Tap("Enter");
        Assert.Equal("Run #1 Ready to record.", Screen(1));
    }

    [Fact]
    public void EnterWhileRecordingStopsAndPreAnalysesTheRecording()
    {
        Phone.MicrophoneFile = Wav(Spindle, ToothPassing);
        EnterCut();
        Phone.Tap("Enter");
        // The WAV is 8 s long, so ENTER after 1 s stops the recording early. The results prompt
        // must follow.
        Phone.Wait(1);
        Phone.Tap("Enter");
        Assert.True(WaitForScreen(2, "Press ENTER for Results", 20));
    }

    [Fact]
    public void ThresholdKeysScaleTheThresholdByATenth()
    {
        EnterCut();
        // Threshold+ multiplies the threshold by 1.1: 20000 becomes 22000.
        Fn("Threshold+");
        Assert.Equal("Increased Threshold", Screen(1));
        Assert.Equal("Max. Threshold: 22000", Screen(2));
        Fn("Threshold-");
        // Threshold- divides by 1.1 each time: 22000 / 1.1 = 20000, then 20000 / 1.1 ≈ 18181.8,
        // shown as 18182.
        Fn("Threshold-");
        Assert.Equal("Max. Threshold: 18182", Screen(2));
        Fn("Threshold");
        Assert.StartsWith("Threshold Method", Screen(1));
    }

    [Fact]
    public void ConfirmingAFractionalEstimationFactorKeepsIt()
    {
        EnterCut();
        // The fractional factor is set directly, and the state is forced so that Reselect is
        // available.
        Phone.Run(() => { App.CP[0].EstimationFactor = 2.5; App.State = MainPage.States.ChatterNotFound; });
        Fn("Reselect");
        Enter("2");
        Enter("2");
        Assert.Equal("Threshold Estimation Factor:", Screen(1));
        // ENTER with nothing typed must keep 2.5 rather than round it or replace it.
        Phone.Tap("Enter");
        Assert.Equal(2.5, Phone.Run(() => App.CP[0].EstimationFactor));
    }

    [Fact]
    public void PlayPlaysTheRecordingThenPreAnalysesItAgain()
    {
        Settings();
        Phone.MicrophoneFile = Wav(Spindle, ToothPassing);
        EnterCut();
        Phone.Tap("Enter");
        Assert.True(WaitForScreen(2, "Press ENTER for Results", 30));
        Fn("Play");
        // Play shows PLAYING, then analyses the recording again and returns to the results prompt.
        Assert.True(WaitForScreen(1, "PLAYING 1.", 5));
        Assert.True(WaitForScreen(1, "ANALYZING", 10));
        Assert.True(WaitForScreen(2, "Press ENTER for Results", 30));
    }
}
