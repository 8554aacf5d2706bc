#if ANDROID
using Android.App;
using Android.Media.Audiofx;
using harmonizer_mobile.Platforms.Android;
using Java.Lang;
using System.Runtime.CompilerServices;
using Color = Android.Graphics.Color;
using Paint = Android.Graphics.Paint;
using Path = Android.Graphics.Path;
using View = Android.Views.View;
using static harmonizer_mobile.HPS;
using static harmonizer_mobile.harmonica_base_functions;
using static harmonizer_mobile.MainPage;
using static harmonizer_mobile.GlobalDefinitions;
#endif

namespace harmonizer_mobile
{
    /// <summary>
    /// Platform contract for recording, playback, microphone selection and default files; each
    /// Start call precedes repeated Continue calls, which report progress through their out point
    /// counts.
    /// </summary>
    public interface IRecordingService
    {
        string GetDownloadsFolder();
        string RecordingStart(HarmonizerParams HP, SoundParams SP);
        /// <summary>
        /// RecordedPoints reports how many samples this call captured.
        /// </summary>
        string RecordingContinue(SoundParams SP, out int RecordedPoints);
        int RecordingStop();
        int PlayStart(SoundParams SP, int Freq);
        string PlayContinue(out int PlayedPoints);
        string CreateDefaultFiles(string Filename);
        string[] GetConnectedMics();
        void SelectMic(string name);
    }
}
