// Stand-in for the parts of the Android SDK (and MAUI's Android-only ActivityStateManager) that
// the app calls: audio capture and playback, the audio device list, the Downloads folder and the
// current activity's orientation. Capture reads 16-bit PCM from the WAV file given to the phone
// (StandIn.Phone.MicrophoneFile) in real time; playback consumes samples in real time.
using System.Diagnostics;

namespace Java.IO
{
    public class File
    {
        public File(string path) => AbsolutePath = path;
        public string AbsolutePath { get; }
    }
}

namespace Android.OS
{
    public static class Environment
    {
        public static string DirectoryDownloads => "Download";

        /// <summary>
        /// Creates the folder under the phone's data folder, whereas Android's call returns the
        /// path without creating it.
        /// </summary>
        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            string path = System.IO.Path.Combine(StandIn.Phone.DataFolder, type);
            System.IO.Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }
    }
}

namespace Android.Content
{
    public class Context
    {
        public const string AudioService = "audio";

        /// <summary>
        /// Gives null for any service other than audio, where Android returns the named service.
        /// </summary>
        public object GetSystemService(string name) => name == AudioService ? new Android.Media.AudioManager() : null;
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1, ReverseLandscape = 8, ReversePortrait = 9 }
}

namespace Android.App
{
    public class Activity : Android.Content.Context
    {
        public Android.Content.PM.ScreenOrientation RequestedOrientation { get; set; } = Android.Content.PM.ScreenOrientation.Portrait;
    }

    public static class Application
    {
        public static Android.Content.Context Context { get; } = new Android.Content.Context();
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public class ActivityStateManager
    {
        public static ActivityStateManager Default { get; } = new ActivityStateManager();

        public Android.App.Activity GetCurrentActivity() => StandIn.Phone.CurrentActivity;
    }
}

namespace Android.Media
{
    public enum AudioSource { Default = 0, Mic = 1 }
    public enum ChannelIn { Mono = 16 }
    public enum ChannelOut { Mono = 4 }
    public enum Encoding { Pcm16bit = 2 }
    public enum Stream { Music = 3 }
    public enum AudioTrackMode { Stream = 1 }
    public enum GetDevicesTargets { Inputs = 1, Outputs = 2 }
    public enum AudioDeviceType { BuiltinMic = 15, WiredHeadset = 3 }

    public class AudioDeviceInfo
    {
        public int Id { get; init; }
        public string ProductName { get; init; }
        public AudioDeviceType Type { get; init; }
    }

    public class AudioManager
    {
        public AudioDeviceInfo[] GetDevices(GetDevicesTargets targets) =>
            targets == GetDevicesTargets.Inputs
                ? StandIn.Phone.InputDevices.Select((name, i) => new AudioDeviceInfo
                    { Id = i + 1, ProductName = name, Type = i == 0 ? AudioDeviceType.BuiltinMic : AudioDeviceType.WiredHeadset }).ToArray()
                : Array.Empty<AudioDeviceInfo>();
    }

    public class AudioRecord
    {
        readonly int sampleRate;
        short[] samples;
        long delivered;
        Stopwatch clock;

        public AudioRecord(AudioSource source, int sampleRate, ChannelIn channels, Encoding encoding, int bufferSize)
            => this.sampleRate = sampleRate;

        /// <summary>
        /// Fixed at a tenth of a second of 16-bit mono samples in bytes (for example, 8820 for
        /// 44100 Hz) whatever the channel and encoding; Android's value depends on the device and
        /// can be a negative error code.
        /// </summary>
        public static int GetMinBufferSize(int sampleRate, ChannelIn channels, Encoding encoding) => sampleRate / 10 * 2;

        public AudioDeviceInfo PreferredDevice { get; private set; }

        /// <summary>
        /// Always returns true and does not change what is captured, whereas Android returns false
        /// for a device that is not an input.
        /// </summary>
        public bool SetPreferredDevice(AudioDeviceInfo device) { PreferredDevice = device; return true; }

        public void StartRecording()
        {
            samples = ReadWav(StandIn.Phone.MicrophoneFile);
            delivered = 0;
            clock = Stopwatch.StartNew();
        }

        /// <summary>Blocks until the samples asked for have been heard, as a microphone does.</summary>
        public int Read(short[] audioData, int offsetInShorts, int sizeInShorts)
        {
            if (clock == null) return -3;
            long due = delivered + sizeInShorts;
            int wait = (int)(due * 1000 / sampleRate - clock.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
            for (int i = 0; i < sizeInShorts; i++)
            {
                long n = delivered + i;
                audioData[offsetInShorts + i] = n < samples.Length ? samples[n] : (short)0;
            }
            delivered = due;
            return sizeInShorts;
        }

        public void Stop() => clock = null;

        public void Release() => samples = null;

        /// <summary>First channel of a 16-bit PCM WAV file; no file gives silence.</summary>
        static short[] ReadWav(string path)
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return Array.Empty<short>();
            using var r = new BinaryReader(System.IO.File.OpenRead(path));
            r.ReadBytes(12);
            int channels = 1;
            while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
            {
                string id = new string(r.ReadChars(4));
                int size = r.ReadInt32();
                if (id == "fmt ")
                {
                    byte[] fmt = r.ReadBytes(size);
                    channels = BitConverter.ToInt16(fmt, 2);
                }
                else if (id == "data")
                {
                    byte[] data = r.ReadBytes(size);
                    var result = new short[data.Length / 2 / channels];
                    for (int i = 0; i < result.Length; i++) result[i] = BitConverter.ToInt16(data, i * 2 * channels);
                    return result;
                }
                else r.ReadBytes(size);
            }
            return Array.Empty<short>();
        }
    }

    public class AudioTrack
    {
        readonly int sampleRate;
        long written;
        Stopwatch clock;

        public AudioTrack(Stream stream, int sampleRate, ChannelOut channels, Encoding encoding, int bufferSize, AudioTrackMode mode)
            => this.sampleRate = sampleRate;

        public static int GetMinBufferSize(int sampleRate, ChannelOut channels, Encoding encoding) => sampleRate / 10 * 2;

        public void Play() => clock = Stopwatch.StartNew();

        /// <summary>Frames the speaker has played so far.</summary>
        public int PlaybackHeadPosition =>
            clock == null ? 0 : (int)Math.Min(written, clock.ElapsedMilliseconds * sampleRate / 1000);

        /// <summary>Blocks while the speaker is more than a tenth of a second behind.</summary>
        public int Write(short[] audioData, int offsetInShorts, int sizeInShorts)
        {
            if (clock == null) return -3;
            written += sizeInShorts;
            int wait = (int)((written - sampleRate / 10) * 1000 / sampleRate - clock.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
            return sizeInShorts;
        }

        public void Stop() => clock = null;

        /// <summary>
        /// Does nothing, whereas Android's Release frees the track's resources.
        /// </summary>
        public void Release() { }
    }
}
