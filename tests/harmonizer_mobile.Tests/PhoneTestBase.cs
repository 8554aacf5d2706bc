using PhoneHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace harmonizer_mobile.Tests;

/// <summary>Starts the app on the phone stand-in with a fresh data folder.</summary>
public abstract class PhoneTestBase : IDisposable
{
    protected readonly string DataFolder = Path.Combine(Path.GetTempPath(), "phone-test-" + Guid.NewGuid().ToString("N"));
    protected Phone Phone;

    protected PhoneTestBase() => Start();

    protected void Start()
    {
        Phone?.Dispose();
        Phone = new Phone(DataFolder);
        Assert.True(Phone.WaitFor(() => Phone.MainPage.Mike != null && Phone.Text("TextBox2") == "Press ENTER..."));
    }

    protected MainPage App => Phone.MainPage;

    protected string Screen(int line) => Phone.Text("TextBox" + line);

    /// <summary>Types a number on the keypad, then ENTER.</summary>
    protected void Enter(string keys)
    {
        foreach (char c in keys) Phone.Tap(c.ToString());
        Phone.Tap("Enter");
    }

    /// <summary>ENTER at the first screen, then a whole cut: speeds, flutes, feed, diameter,
    /// material, threshold method 1 and a threshold.</summary>
    protected void EnterCut(string threshold = "20000", string maxSpeed = "12000")
    {
        Phone.Tap("Enter");
        Enter(maxSpeed);
        Enter("10000");
        Enter("4");
        Enter("500");
        Enter("12.7");
        Enter("1");
        if (threshold == null) Enter("3");
        else
        {
            Enter("1");
            Enter(threshold);
        }
    }

    /// <summary>A 16-bit mono 44.1 kHz WAV of sine tones (Hz, amplitude) with a little noise.</summary>
    protected string Wav(params (double Hz, double Amplitude)[] tones)
    {
        var random = new Random(1);
        string path = Path.Combine(DataFolder, "mic-" + Guid.NewGuid().ToString("N") + ".wav");
        int n = 44100 * 8;
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(44100); w.Write(88200); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(n * 2);
        for (int i = 0; i < n; i++)
            w.Write((short)(tones.Sum(t => t.Amplitude * Math.Sin(2 * Math.PI * t.Hz * i / 44100)) + 50 * (random.NextDouble() - 0.5)));
        return path;
    }

    /// <summary>Taps a function key, with Shift first when its layer is hidden.</summary>
    protected void Fn(string key)
    {
        if (!Phone.Screen().Contains("[Options]")) Phone.Tap("Shift");
        Phone.Tap(key);
    }

    /// <summary>Buys 10 regulations in the settings, with the store set to pay by this call.</summary>
    protected void BuyTen()
    {
        Plugin.InAppBilling.CrossInAppBilling.TestPays = true;
        try
        {
            Fn("Options");
            Phone.Tap("BnBuy10");
            Assert.True(Phone.WaitFor(() => Phone.Text("TbRegPurchased") == "10"));
            Phone.Tap("Close");
        }
        finally { Plugin.InAppBilling.CrossInAppBilling.TestPays = false; }
    }

    /// <summary>Load, then the named file on the picker page.</summary>
    protected void PickToLoad(string name)
    {
        Fn("Load");
        Assert.True(Phone.WaitFor(() => Phone.TopPage is FilePickerPage, 5));
        string row = Phone.Screen().Split('\n').First(l => l.EndsWith(": " + name));
        Phone.Select(int.Parse(row.Split(':')[0]));
    }

    /// <summary>In the settings: a short record time, and whatever else the test sets.</summary>
    protected void Settings(Action more = null)
    {
        Fn("Options");
        Phone.Type("TbRecTime", "2");
        more?.Invoke();
        Phone.Tap("Close");
    }

    protected bool WaitForScreen(int line, string text, double seconds = 30) =>
        Phone.WaitFor(() => Phone.Text("TextBox" + line).Contains(text), seconds);

    public void Dispose()
    {
        Phone.Dispose();
        try { Directory.Delete(DataFolder, true); } catch { }
    }
}
