// Stand-in for an Android phone running the app: starts it as the platform does and lets a
// person (Program.cs) or a test use it through the screen, the keys and the dialogs.
using System.Collections;
using System.Reflection;
using System.Text;
using harmonizer_mobile;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace PhoneHost;

public sealed class Phone : IDisposable
{
    public static Phone Current { get; private set; }

    readonly UiThread ui = new();
    readonly Queue<string> answers = new();
    readonly List<string> log = new();
    Window window;

    /// <summary>Writes what the phone shows besides its screen (dialogs, permissions).</summary>
    public Action<string> Output = _ => { };

    public Dialog WaitingDialog { get; private set; }

    public string DataFolder { get; }

    public Phone(string dataFolder, string microphoneFile = null)
    {
        Current = this;
        DataFolder = Path.GetFullPath(dataFolder);
        Directory.CreateDirectory(DataFolder);
        StandIn.Phone.DataFolder = DataFolder;
        StandIn.Phone.MicrophoneFile = microphoneFile;
        StandIn.Phone.CurrentActivity = new Android.App.Activity();
        DispatcherProvider.SetCurrent(ui);
        SetInternal(typeof(AppInfo), "SetCurrent", new PhoneAppInfo());
        SetInternal(typeof(DeviceDisplay), "SetCurrent", new PhoneDisplay());
        SetInternal(typeof(Preferences), "SetDefault", new PhonePreferences(Path.Combine(DataFolder, "preferences.json")));
        Hooks.Install();
#pragma warning disable CS0612, CS0618
        DependencyService.RegisterSingleton<Microsoft.Maui.Controls.Internals.IFontNamedSizeService>(new PhoneFontSizes());
#pragma warning restore CS0612, CS0618
        ui.Invoke(() =>
        {
            var mauiApp = MauiProgram.CreateMauiApp();
            var app = (IApplication)mauiApp.Services.GetRequiredService<IApplication>();
            window = (Window)app.CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
        });
    }

    static void SetInternal(Type type, string method, object value) =>
        type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { value });

    /// <summary>The microphone hears this WAV file from the next recording on.</summary>
    public string MicrophoneFile { set => StandIn.Phone.MicrophoneFile = value; }

    public IReadOnlyList<string> Log { get { lock (log) return log.ToList(); } }

    public void Print(string line)
    {
        lock (log) log.Add(line);
        Output(line);
    }

    /// <summary>Queues the answer to the next dialog that the app shows.</summary>
    public void Answer(string text)
    {
        if (WaitingDialog != null) { var d = WaitingDialog; WaitingDialog = null; Print("answer: " + text); d.Reply(text); }
        else lock (answers) answers.Enqueue(text);
    }

    internal Dialog ShowDialog(Dialog dialog)
    {
        Print(dialog.ToString());
        lock (answers)
        {
            if (answers.Count > 0) { string a = answers.Dequeue(); Print("answer: " + a); dialog.Reply(a); return dialog; }
        }
        WaitingDialog = dialog;
        return dialog;
    }

    public Page TopPage => ui.Invoke(() => window.Navigation.ModalStack.LastOrDefault() ?? window.Page);

    public MainPage MainPage => ui.Invoke(() => (MainPage)window.Page);

    /// <summary>Runs f on the UI thread, as the app's own code runs.</summary>
    public T Run<T>(Func<T> f) => ui.Invoke(f);

    public void Run(Action a) => ui.Invoke(a);

    /// <summary>Lets the app run for a while, as a person waits.</summary>
    public void Wait(double seconds) => Thread.Sleep(TimeSpan.FromSeconds(seconds));

    /// <summary>Waits until the condition holds on the UI thread, or the time is up.</summary>
    public bool WaitFor(Func<bool> condition, double seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < end)
        {
            if (ui.Invoke(condition)) return true;
            Thread.Sleep(50);
        }
        return false;
    }

    public string Text(string name) => ui.Invoke(() => Describe(Find(name)));

    public void Tap(string nameOrText)
    {
        Button Button() => Find(nameOrText) as Button ?? Visible(TopPage).OfType<Button>().FirstOrDefault(b => b.Text == nameOrText);
        if (!WaitFor(() => Button() != null, 5)) throw new ArgumentException("no button " + nameOrText);
        ui.Invoke(() => ((IButtonController)Button()).SendClicked());
    }

    public void Type(string name, string text) => Edit(name, e => ((InputView)e).Text = text);

    public void Pick(string name, int index) => Edit(name, e => ((Picker)e).SelectedIndex = index);

    public void Check(string name, bool on) => Edit(name, e => ((CheckBox)e).IsChecked = on);

    /// <summary>Selects row INDEX of the list on the top page.</summary>
    public void Select(int index)
    {
        if (!WaitFor(() => Visible(TopPage).OfType<ListView>().Any(), 5)) throw new ArgumentException("no list");
        ui.Invoke(() =>
        {
            var list = Visible(TopPage).OfType<ListView>().First();
            list.SelectedItem = list.ItemsSource.Cast<object>().ElementAt(index);
        });
    }

    static readonly BindablePropertyKey IsFocusedKey = (BindablePropertyKey)typeof(VisualElement)
        .GetField("IsFocusedPropertyKey", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).GetValue(null);

    /// <summary>A tap into the control, the change, and a tap out of it.</summary>
    void Edit(string name, Action<VisualElement> change) => ui.Invoke(() =>
    {
        var element = Find(name) as VisualElement ?? throw new ArgumentException("no control " + name);
        element.SetValue(IsFocusedKey, true);
        change(element);
        element.SetValue(IsFocusedKey, false);
    });

    Element Find(string name)
    {
        var page = TopPage;
        return Names(page).FirstOrDefault(p => p.Value == name).Key;
    }

    static Dictionary<Element, string> Names(Page page)
    {
        var names = new Dictionary<Element, string>();
        foreach (var f in page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            if (f.GetValue(page) is Element e && !names.ContainsKey(e)) names[e] = f.Name;
        return names;
    }

    static IEnumerable<Element> Visible(Element root)
    {
        if (root is VisualElement v && !v.IsVisible) yield break;
        yield return root;
        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>())
            foreach (var e in Visible(child)) yield return e;
    }

    static string Describe(Element e) => e switch
    {
        Label l => l.Text,
        InputView i => i.Text,
        Picker p => p.SelectedIndex < 0 ? "(none)" : p.SelectedIndex + " " + p.Items[p.SelectedIndex],
        CheckBox c => c.IsChecked ? "on" : "off",
        Button b => b.Text,
        _ => null,
    };

    /// <summary>What the screen shows: named controls, buttons, lists, a waiting dialog.</summary>
    public string Screen() => ui.Invoke(() =>
    {
        var page = TopPage;
        var names = Names(page);
        var sb = new StringBuilder();
        sb.AppendLine("--- " + page.GetType().Name + " (" + StandIn.Phone.CurrentActivity.RequestedOrientation + ")");
        foreach (var e in Visible(page))
        {
            if (e is Button b) sb.AppendLine("[" + b.Text + "]");
            else if (e is ListView list)
            {
                int i = 0;
                foreach (var item in list.ItemsSource ?? Array.Empty<object>()) sb.AppendLine($"  {i++}: {item}");
            }
            else if (names.TryGetValue(e, out var name) && Describe(e) is string text) sb.AppendLine(name + ": " + text);
            else if (e is Label l && !string.IsNullOrEmpty(l.Text) && page is not harmonizer_mobile.MainPage) sb.AppendLine(l.Text);
        }
        if (WaitingDialog != null) sb.AppendLine("dialog " + WaitingDialog);
        return sb.ToString();
    });

    public void Dispose()
    {
        ui.Stop();
        if (Current == this) Current = null;
    }
}
