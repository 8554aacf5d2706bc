// Stand-in for the Android phone's hardware and storage, shared by the Android SDK stand-in
// (AndroidSdk.cs) and the phone host (stubs/PhoneHost): what the host configures before the app
// starts (the phone's data folder, the WAV file heard by the microphone, the input devices).
namespace StandIn
{
    public static class Phone
    {
        /// <summary>The phone's storage; Downloads lies under it.</summary>
        public static string DataFolder = Path.Combine(Path.GetTempPath(), "phone");

        /// <summary>16-bit PCM WAV file the microphone hears; null or missing gives silence.</summary>
        public static string MicrophoneFile;

        /// <summary>The phone's audio inputs, in the order the system lists them.</summary>
        public static string[] InputDevices = { "Built-in microphone", "Wired headset microphone" };

        /// <summary>The activity in front, or null while none is.</summary>
        public static Android.App.Activity CurrentActivity = new Android.App.Activity();
    }
}
