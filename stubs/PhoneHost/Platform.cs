// Stand-ins for what MAUI's platform layer gives an app on a phone and leaves unimplemented on
// plain .NET: app info, the display, preferences (kept in a JSON file in the phone's data folder),
// permission requests (granted) and the dialogs (answered by the user of the phone stand-in).
// The hooks into MAUI are made with Harmony here, and only here.
using System.Reflection;
using System.Text.Json;
using HarmonyLib;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace PhoneHost;

/// <summary>
/// Supplies fixed app info, a fixed 1080×2340 portrait display whose change event never fires, and
/// preferences saved as invariant-culture strings to the JSON file after every change; Clear
/// ignores sharedName and empties all keys, unlike MAUI, which empties only the named container.
/// Hooks.Install patches Page's alert, action-sheet and prompt methods and the platform permission
/// check and request with Harmony prefixes that return false, so MAUI's own code is skipped.
/// Dialogs go to Phone.Current.ShowDialog. A confirm yields true only for its accept text, and a
/// prompt yields null for its cancel text. Every permission reads as granted, where Android would
/// ask the user.
/// </summary>
sealed class PhoneAppInfo : IAppInfo
{
    public string PackageName => "com.example.harmonizer";
    public string Name => "Harmonizer";
    public string VersionString => "1.0.0";
    public Version Version => new Version(1, 0, 0);
    public string BuildString => "1";
    public void ShowSettingsUI() { }
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

sealed class PhoneDisplay : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo => new DisplayInfo(1080, 2340, 2.75, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60);
    public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }
}

/// <summary>Preferences kept as strings in one JSON file.</summary>
sealed class PhonePreferences : IPreferences
{
    readonly string file;
    readonly Dictionary<string, string> values;

    public PhonePreferences(string file)
    {
        this.file = file;
        values = File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))
            : new Dictionary<string, string>();
    }

    static string Key(string key, string sharedName) => sharedName == null ? key : sharedName + "/" + key;

    public bool ContainsKey(string key, string sharedName = null) => values.ContainsKey(Key(key, sharedName));

    public void Remove(string key, string sharedName = null) { values.Remove(Key(key, sharedName)); Save(); }

    public void Clear(string sharedName = null) { values.Clear(); Save(); }

    public void Set<T>(string key, T value, string sharedName = null)
    {
        values[Key(key, sharedName)] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        Save();
    }

    public T Get<T>(string key, T defaultValue, string sharedName = null) =>
        values.TryGetValue(Key(key, sharedName), out var text)
            ? (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture)
            : defaultValue;

    void Save() => File.WriteAllText(file, JsonSerializer.Serialize(values));
}

/// <summary>A dialog the app shows, waiting for the user's answer.</summary>
public sealed class Dialog
{
    public string Kind, Title, Message;
    public string[] Buttons;
    readonly TaskCompletionSource<string> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task<string> Answer => answer.Task;

    public void Reply(string text) => answer.TrySetResult(text);

    public override string ToString() =>
        $"{Kind}: {Title} | {Message} [{string.Join("] [", Buttons.Where(b => b != null))}]";
}

static class Hooks
{
    static bool installed;

    public static void Install()
    {
        if (installed) return;
        installed = true;
        var harmony = new Harmony("phonehost");
        foreach (var m in typeof(Page).GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            string prefix = m.Name switch
            {
                "DisplayAlert" or "DisplayAlertAsync" => m.ReturnType == typeof(Task) ? nameof(Alert) : nameof(Confirm),
                "DisplayActionSheet" or "DisplayActionSheetAsync" => nameof(ActionSheet),
                "DisplayPromptAsync" => nameof(Prompt),
                _ => null,
            };
            if (prefix != null)
                harmony.Patch(m, new HarmonyMethod(typeof(Hooks).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static)));
        }
        var permission = typeof(Permissions.BasePlatformPermission);
        harmony.Patch(permission.GetMethod("CheckStatusAsync"), new HarmonyMethod(typeof(Hooks).GetMethod(nameof(Granted), BindingFlags.NonPublic | BindingFlags.Static)));
        harmony.Patch(permission.GetMethod("RequestAsync"), new HarmonyMethod(typeof(Hooks).GetMethod(nameof(Granted), BindingFlags.NonPublic | BindingFlags.Static)));
    }

    static Task<string> Show(string kind, string title, string message, params string[] buttons) =>
        Phone.Current.ShowDialog(new Dialog { Kind = kind, Title = title, Message = message, Buttons = buttons }).Answer;

    static bool Alert(object[] __args, ref Task __result)
    {
        __result = Show("alert", (string)__args[0], (string)__args[1], (string)__args[2]);
        return false;
    }

    static bool Confirm(object[] __args, ref Task<bool> __result)
    {
        string accept = (string)__args[2];
        __result = Show("alert", (string)__args[0], (string)__args[1], accept, (string)__args[3])
            .ContinueWith(t => t.Result == accept, TaskScheduler.Default);
        return false;
    }

    static bool ActionSheet(object[] __args, ref Task<string> __result)
    {
        var buttons = new List<string> { (string)__args[1], (string)__args[2] };
        buttons.AddRange((string[])__args[__args.Length - 1]);
        __result = Show("sheet", (string)__args[0], "", buttons.ToArray());
        return false;
    }

    static bool Prompt(object[] __args, ref Task<string> __result)
    {
        string cancel = (string)__args[3];
        __result = Show("prompt", (string)__args[0], (string)__args[1], (string)__args[2], cancel)
            .ContinueWith(t => t.Result == cancel ? null : t.Result, TaskScheduler.Default);
        return false;
    }

    static bool Granted(object __instance, ref Task<PermissionStatus> __result)
    {
        Phone.Current.Print("permission granted: " + __instance.GetType().Name);
        __result = Task.FromResult(PermissionStatus.Granted);
        return false;
    }
}

#pragma warning disable CS0612, CS0618
/// <summary>Android's named font sizes, in device-independent units.</summary>
sealed class PhoneFontSizes : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Small => 14,
        NamedSize.Medium => 17,
        NamedSize.Large => 22,
        NamedSize.Body => 16,
        NamedSize.Caption => 12,
        NamedSize.Header => 96,
        NamedSize.Subtitle => 16,
        NamedSize.Title => 24,
        _ => 14,
    };
}
#pragma warning restore CS0612, CS0618
