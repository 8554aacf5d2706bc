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
        Enter("1");
        Enter(threshold);
    }

    public void Dispose()
    {
        Phone.Dispose();
        try { Directory.Delete(DataFolder, true); } catch { }
    }
}
