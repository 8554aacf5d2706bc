/*
 * Checks start-up and the keypad wizard through PhoneTestBase helpers: the default file and
 * version text after the first start, the timer picking up a queued send, and the order of the
 * entry pages, including Back and Shift.
 */
using Xunit;

namespace harmonizer_mobile.Tests;

public class StartTests : PhoneTestBase
{
    [Fact]
    public void FirstStartCreatesTheDefaultFileAndTheTimerRuns()
    {
        string defaultFile = Path.Combine(DataFolder, "Download", "Harmonizer", "Default.hr4");
        Assert.True(File.Exists(defaultFile));
        Assert.Equal("Version 1.0.0", Screen(1));

        // The timer analyses a queued send only when it runs: it shows the waiting message.
        Phone.Run(() => App.SendFileFull = "/nowhere/file.hr4");
        Assert.True(Phone.WaitFor(() => Phone.Text("TextBox2") == "Sending File, Please Wait...", 5));
    }

    [Fact]
    public void KeypadWizardReachesRecordReadyWithTheValuesTyped()
    {
        EnterCut();

        Assert.Equal("Run #1 Ready to record.", Screen(1));
        Assert.Equal("NEXT CUT at 10000 RPM", Screen(2));
        // The app's state is read inside Phone.Run, the same way the other tests reach App fields.
        Phone.Run(() =>
        {
            Assert.Equal(12000, App.MP[0].MaxSpeed);
            Assert.Equal(4, App.Tool[0].Flutes);
            Assert.Equal(0.0127, App.Tool[0].CutDiameter, 9);
            Assert.Equal(new[] { 20000.0 }, App.CP[0].ThresholdValues);
        });
    }

    [Fact]
    public void ZeroFlutesStayOnTheFlutesPage()
    {
        Phone.Tap("Enter");
        Enter("12000");
        Enter("10000");
        // Zero flutes is not accepted, so the wizard must not advance past the flutes page.
        Enter("0");
        Assert.Equal("Effective Cutting Edges:", Screen(1));
    }

    [Fact]
    public void DiameterIsTypedInInchesWithMetricUnitsOff()
    {
        Fn("Options");
        Phone.Check("CkMetricUnits", false);
        Phone.Tap("Close");
        Phone.Tap("Enter");
        Enter("12000");
        Enter("10000");
        Enter("4");
        Enter("20");
        Assert.Equal("Tool Diameter (in):", Screen(1));
        // 0.5 in is 0.0127 m, so a diameter typed in inches is stored in metres.
        Enter("0.5");
        Assert.Equal(0.0127, Phone.Run(() => App.Tool[0].CutDiameter), 9);
    }

    [Fact]
    public void BackStepsBackOverThePagesAndShiftShowsTheFunctionKeys()
    {
        Phone.Tap("Enter");
        Enter("12000");
        Enter("10000");
        Phone.Tap("Back");
        Assert.Equal("Current Spindle Speed (rpm):", Screen(1));
        Phone.Tap("Back");
        Assert.Equal("Max. Spindle Speed (rpm):", Screen(1));

        Phone.Tap("Shift");
        Assert.Contains("[Options]", Phone.Screen());
        // Any key pressed after Shift leaves the function-key view.
        Phone.Tap("7");
        Assert.DoesNotContain("[Options]", Phone.Screen());
    }
}
