/*
 * Drives the Options page and the other function keys, then checks the app's state and screen
 * text. Options changes are read from CP[0] after Close, and preferences after Start, which
 * restarts the app on the same data folder. Purchases go through CrossInAppBilling, whose static
 * TestPays flag decides whether the store takes payment. Each test that sets the flag resets it in
 * a finally block, so a failed test can't leave later ones paying. The remaining tests cover
 * Summary, Rotate, Help, Init and Reselect.
 */
using Plugin.InAppBilling;
using Xunit;

namespace harmonizer_mobile.Tests;

public class OptionsTests : PhoneTestBase
{
    [Fact]
    public void SettingsChangeTheRunAndArePreferencesKeptAfterARestart()
    {
        Fn("Options");
        Assert.Equal("1 Simple", Phone.Text("PkRegStrategy"));
        Phone.Type("TbMaxFreq", "4000");
        // "abc" is not a number. After Close the field reads 100 and ChatterMin is 100.
        Phone.Type("TbMinFreq", "abc");
        Phone.Pick("PkSensitivity", 2);
        Phone.Pick("PkFilterWidth", 2);
        Phone.Pick("PkAnalysisLength", 1);
        Phone.Pick("PkStepOver", 3);
        Phone.Pick("PkRegStrategy", 3);
        // Choosing regulation strategy 3 brings the TbMaxDoc field onto the page.
        Assert.Contains("TbMaxDoc:", Phone.Screen());
        Phone.Pick("PkFeedRate", 0);
        Phone.Check("CkMetricUnits", false);
        Phone.Type("TbFtpFolder", "shop");
        Phone.Pick("PkMicrophone", 1);
        Assert.Equal("1 Wired headset microphone", Phone.Text("PkMicrophone"));
        Phone.Tap("Close");

        Phone.Run(() =>
        {
            var cp = App.CP[0];
            // Each picker index maps to a stored value. Sensitivity index 2 gives AlarmCrosses 2,
            // filter width index 2 gives 10, analysis length index 1 gives FFTSize 16, and step
            // over index 3 gives 3.
            Assert.Equal((4000, 100, 2, 10, 16, 3, 3), (cp.ChatterMax, cp.ChatterMin, cp.AlarmCrosses, cp.SpindleFilterWidth, cp.FFTSize, cp.FFTStepOver, cp.RegulationStrategy));
        });
        Assert.Equal("100", Phone.Text("TbMinFreq"));

        Start();
        // Unchecking metric units stores 0, feed rate index 0 stores MyFeedrate 0, and the FTP
        // folder persists, all after the restart.
        Phone.Run(() => Assert.Equal((0, "shop", 0), (App.PreferencesParams.MetricUnits, App.PreferencesParams.FtpFolder, App.MyFeedrate)));
    }

    [Fact]
    public void SummaryShowsTheCurrentRun()
    {
        EnterCut();
        Fn("Summary");
        Assert.Equal("Run #1", Phone.Text("LbSumRun"));
        // The summary shows what EnterCut typed: current speed 10000, maximum 12000 and 4 flutes.
        Assert.Equal("10000 rpm", Phone.Text("LbSumSpeed"));
        Assert.Equal("12000 rpm", Phone.Text("LbSumMaxSpeed"));
        Assert.Equal("4", Phone.Text("LbSumFlutes"));
        Phone.Tap("Close");
        Assert.Contains("[Enter]", Phone.Screen());
    }

    [Fact]
    public void BuyingNeedsTheStoreToTakePaymentAndTheCountIsKept()
    {
        Fn("Options");
        Assert.Equal("Buy 10 for $10.00", Phone.Text("BnBuy10"));
        Phone.Answer("OK");
        Phone.Tap("BnBuy10");
        // Without TestPays the store refuses, the queued OK dismisses the alert, and the purchased
        // count stays 0.
        Assert.True(Phone.WaitFor(() => Phone.Log.Contains("alert: Unable to Purchase Item | Payment does not seem to be enabled/allowed, please try again. [OK]"), 5));
        Assert.Equal("0", Phone.Text("TbRegPurchased"));

        CrossInAppBilling.TestPays = true;
        try
        {
            Phone.Tap("BnBuy10");
            Assert.True(Phone.WaitFor(() => Phone.Text("TbRegPurchased") == "10", 5));
        }
        finally { CrossInAppBilling.TestPays = false; }

        Start();
        // After the restart the count of 10 comes from the saved preferences.
        Assert.Equal(10, Phone.Run(() => App.PreferencesParams.RegulationsPurchased));
    }

    [Fact]
    public void RotateTurnsTheScreenOverAndBack()
    {
        Fn("Rotate");
        // Each Rotate toggles the requested orientation: the first gives ReversePortrait, the
        // second gives Portrait again.
        Assert.Equal(Android.Content.PM.ScreenOrientation.ReversePortrait, StandIn.Phone.CurrentActivity.RequestedOrientation);
        Fn("Rotate");
        Assert.Equal(Android.Content.PM.ScreenOrientation.Portrait, StandIn.Phone.CurrentActivity.RequestedOrientation);
    }

    [Fact]
    public void HelpOpensTheManualAndCloseReturns()
    {
        Fn("Help");
        Assert.True(Phone.WaitFor(() => Phone.TopPage is PDFViewer, 5));
        // Reflection reads the page's private _webView field to get its source. The result is null
        // if the field is not a WebView.
        var source = (Microsoft.Maui.Controls.UrlWebViewSource)Phone.Run(() => Phone.TopPage.GetType()
            .GetField("_webView", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .GetValue(Phone.TopPage) is Microsoft.Maui.Controls.WebView w ? w.Source : null);
        // The manual's Url is relative to AppContext.BaseDirectory, and the file must exist there.
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, source.Url)));
        // The page grid's children must sit in rows 0, 1 and 2, in order.
        Assert.Equal(new[] { 0, 1, 2 }, Phone.Run(() => ((Microsoft.Maui.Controls.Grid)((Microsoft.Maui.Controls.ContentPage)Phone.TopPage).Content)
            .Children.Select(c => Microsoft.Maui.Controls.Grid.GetRow((Microsoft.Maui.Controls.BindableObject)c)).ToArray()));
        Phone.Tap("Close");
        Assert.True(Phone.WaitFor(() => Phone.TopPage is MainPage, 5));
    }

    [Fact]
    public void InitKeepsTheSuggestedSpeedForANewSeriesAndReselectOffersTheRecap()
    {
        EnterCut();
        // HarmonizerSpeed is set directly, so Init must offer it as the current speed, shown as
        // "11111.".
        Phone.Run(() => App.CP[0].HarmonizerSpeed = 11111);
        Fn("Init");
        Assert.Equal("Current Spindle Speed (rpm):", Screen(1));
        Assert.Equal("11111.", Screen(3));
        Phone.Tap("Enter");
        Assert.Equal("Run #1 Ready to record.", Screen(1));

        // The state is forced to ChatterNotFound so that Reselect offers its recap.
        Phone.Run(() => App.State = MainPage.States.ChatterNotFound);
        Fn("Reselect");
        Assert.Equal("Reselect new: (1=Max Speed,", Screen(1));
    }
}
