/*
 * Tests saving and loading .hr4 files through the app's function keys and file picker. One test
 * records a run, saves it, resets and loads it back, then compares sound, speed and chatter
 * frequency. Another writes a file, loads it and writes it again, then compares the two texts.
 * Others close the picker without a choice, load text that is not XML, and save defaults that must
 * survive both Reset and a restart through Start. Dialog answers are queued with Phone.Answer
 * before the key that raises the prompts.
 */
using Xunit;

namespace harmonizer_mobile.Tests;

public class FileTests : PhoneTestBase
{
    /// <summary>
    /// Files written directly here are later found by name in the picker, so the picker must list
    /// this folder.
    /// </summary>
    string Folder => Path.Combine(DataFolder, "Download", "Harmonizer");

    void SaveNew(string name)
    {
        // Answers are queued in the order the prompts come: "New", then the file name, then "OK"
        // for the confirmation.
        Phone.Answer("New");
        Phone.Answer(name);
        Phone.Answer("OK");
        Fn("Save");
        // Both conditions are needed: the OK answer in the log, and FileSaved set to 1, within 10
        // seconds.
        Assert.True(Phone.WaitFor(() => Phone.Log.Contains("answer: OK") && App.FileSaved == 1, 10));
    }

    void Load(string name)
    {
        PickToLoad(name);
        // FileName is checked only by its ending, so any folder in front of the name is ignored.
        Assert.True(Phone.WaitFor(() => Phone.TopPage is MainPage && App.FileName.EndsWith(name), 10));
    }

    [Fact]
    public void SavedRunsLoadBackWithTheirSound()
    {
        Settings();
        BuyTen();
        EnterCut();
        // A 166.7 Hz tone at amplitude 800 is the spindle turning at 10000 rpm, the speed EnterCut
        // types. The 1400 Hz tone at amplitude 3000 is the chatter to be found.
        Phone.MicrophoneFile = Wav((10000 / 60.0, 800), (1400, 3000));
        Phone.Tap("Enter");
        Assert.True(WaitForScreen(2, "Press ENTER for Results", 30));
        Phone.Tap("Enter");
        Assert.True(Phone.WaitFor(() => App.State == MainPage.States.ChatterFound2, 30));
        // These values are taken before saving so they can be compared after the load.
        short[] sound = Phone.Run(() => App.SP[0].SoundDataA);
        int speed = Phone.Run(() => App.CP[1].HarmonizerSpeed);

        SaveNew("cut#1");
        Fn("Reset");
        // Reset must clear Num and zero every sample. Otherwise the later equality could pass on
        // leftover data instead of loaded data.
        Assert.True(Phone.WaitFor(() => App.Num == 0 && App.SP[0].SoundDataA.All(s => s == 0), 10));

        Load("cut#1.hr4");
        Phone.Run(() =>
        {
            Assert.Equal(1, App.Num);
            Assert.Equal(sound, App.SP[0].SoundDataA);
            Assert.Equal(speed, App.CP[1].HarmonizerSpeed);
            // The loaded chatter frequency must lie within 5 Hz of the recorded 1400 Hz tone.
            Assert.InRange(App.CP[0].ChatterFreq[0], 1395, 1405);
        });
    }

    [Fact]
    public void AFileWrittenLoadedAndWrittenAgainIsTheSame()
    {
        string first = Path.Combine(Folder, "first.hr4"), second = Path.Combine(Folder, "second.hr4");
        Phone.Run(() =>
        {
            App.Num = 1;
            // The ampersand and angle brackets check that XML special characters survive the round
            // trip.
            App.HP.Description = "Face & <pocket>";
            // Slots 0 and 1 get values that differ by r, so a swap between slots would change the
            // output.
            for (int r = 0; r <= 1; r++)
            {
                App.MP[r].MaxDepthOfCut = 0.0025;
                App.MP[r].SpindleSpeed = App.MP[r].TunedSpeed = 9000 + r;
                App.CP[r].SpindleSpeedTune = 0;
                App.Tool[r].SetFlutes(2 + r);
                App.Material[r].Ks = 7e8 + r;
                App.Machine[r].Model = "Mill & " + r;
                App.Holder[r].Name = "Holder " + r;
                App.CP[r].ChatterFreq[0] = 1400 + r;
                App.SP[r].SoundDataA = new short[] { 1, -2, 3, (short)r };
                App.PgmlRuns[r].RPM = 8000 + r;
                // Each PGML run gets one sample with five values and weight 2, so the samples are
                // part of the round trip.
                App.PgmlRuns[r].Samples.Add(new PgmlSampleClass(new[] { 6e8, 68, 1300.0 + r, 6.6e6, 0.05 }) { Weight = 2 });
            }
            App.Save(first);
        });
        Load("first.hr4");
        Phone.Run(() => App.Save(second));
        // Equal texts show that loading then saving reproduces every written field.
        Assert.Equal(File.ReadAllText(first), File.ReadAllText(second));
        // The values are also read back in the app, because two identical files alone would not
        // show a field dropped from both.
        Assert.Equal(("Face & <pocket>", "Mill & 1", 0.0025), Phone.Run(() => (App.HP.Description, App.Machine[1].Model, App.MP[1].MaxDepthOfCut)));
    }

    [Fact]
    public void ClosingThePickerAnswersNoFile()
    {
        var picked = Phone.Run(() => CustomFilePicker.PickAsync(new CustomFilePicker.FilePickerOptions { Directory = DataFolder, Extension = ".hr4" }));
        Assert.True(Phone.WaitFor(() => Phone.TopPage is FilePickerPage, 5));
        Phone.Tap("Close");
        // Closing must finish the picker's task within 5000 ms, with a null result.
        Assert.True(picked.Wait(5000));
        Assert.Null(picked.Result);
    }

    [Fact]
    public void AFileThatIsNotXmlLeavesTheAppAsItWas()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "broken.hr4"), "not xml");
        // The queued "OK" dismisses the error alert.
        Phone.Answer("OK");
        PickToLoad("broken.hr4");
        Assert.True(Phone.WaitFor(() => Phone.Log.Any(l => l.StartsWith("alert: Error Opening File:")), 5));
        // FileName stays as it was after the fresh start, so the failed load left no file name
        // behind.
        Assert.Equal("", Phone.Run(() => App.FileName));
    }

    [Fact]
    public void SavedDefaultsAreUsedAfterResetAndAfterARestart()
    {
        // 15000 replaces the default 12000, so the saved defaults can be told apart.
        EnterCut(maxSpeed: "15000");
        Phone.Answer("Overwrite");
        Phone.Answer("OK");
        Fn("Save Default");
        Assert.True(Phone.WaitFor(() => Phone.Log.Contains("answer: OK"), 5));

        // MaxSpeed is set to 1 so that a 15000 after Reset can only come from the saved defaults.
        Phone.Run(() => App.MP[0].MaxSpeed = 1);
        Fn("Reset");
        Assert.True(Phone.WaitFor(() => App.MP[0].MaxSpeed == 15000, 5));
        Assert.Equal("Max. Spindle Speed (rpm):", Screen(1));

        // Start restarts the app on the same data folder, so the value has to be read back from
        // disk.
        Start();
        Assert.Equal(15000, Phone.Run(() => App.MP[0].MaxSpeed));
    }
}
