/*
 * Implements the recording interface on Android. RecordingStart opens an AudioRecord and hands it
 * to a background thread that fills SP.SoundDataA from SP.SoundIndex onward in chunks of a
 * twentieth of a second. RecordingContinue reads the counters that thread updates, and
 * RecordingStop raises a flag the thread checks between chunks. PlayStart feeds the same buffer to
 * an AudioTrack from another thread, and PlayContinue polls the play head and releases the track
 * once it reaches the buffer's length. CreateDefaultFiles writes a data file of default parameter
 * blocks.
 */
using System.Xml;
using Android.Media;

namespace harmonizer_mobile.Platforms.Android.Recording
{
    /// <summary>
    /// The phone's recording and playback service: mono 16-bit capture through AudioRecord into
    /// the run's sound buffer, playback through AudioTrack, the input device list and the Downloads
    /// folder. Capture and playback run on their own threads; the Continue calls report how far
    /// they have got.
    /// </summary>
    public class RecordingService : IRecordingService
    {
        AudioRecord recorder;
        AudioTrack player;
        AudioDeviceInfo selectedMic;
        /// <summary>
        /// These fields are shared with the capture thread: the caller sets stopRecording, and the
        /// thread advances recordedPoints and sets recordingComplete when it ends.
        /// </summary>
        volatile bool stopRecording;
        volatile int recordedPoints;
        volatile bool recordingComplete;
        int playLength;

        public string GetDownloadsFolder()
        {
            return global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryDownloads).AbsolutePath;
        }

        public string RecordingStart(HarmonizerParams HP, SoundParams SP)
        {
            try
            {
                int bufferSize = AudioRecord.GetMinBufferSize(HP.RecordFrequency, ChannelIn.Mono, Encoding.Pcm16bit);
                recorder = new AudioRecord(AudioSource.Mic, HP.RecordFrequency, ChannelIn.Mono, Encoding.Pcm16bit, bufferSize);
                if (selectedMic != null) recorder.SetPreferredDevice(selectedMic);
                stopRecording = false;
                recordingComplete = false;
                // Capture starts at SoundIndex, so whatever is already in the buffer before that
                // point is kept.
                recordedPoints = SP.SoundIndex;
                recorder.StartRecording();
            }
            catch (Exception e)
            {
                // On failure the exception message is returned in place of "Started", and no
                // thread is started.
                return e.Message;
            }

            // Local copies keep the thread on this recorder and buffer even if a later
            // RecordingStart replaces the fields.
            AudioRecord rec = recorder;
            short[] target = SP.SoundDataA;
            // For example, 44100 Hz gives 2205 samples, or 50 ms per read; Max keeps the chunk at
            // least 1 for rates under 20.
            int chunk = Math.Max(1, HP.RecordFrequency / 20);
            new Thread(() =>
            {
                while (!stopRecording && recordedPoints < target.Length)
                {
                    // Never asks for more than the space left, so the loop ends exactly at the
                    // buffer's end; a zero or negative count ends capture early.
                    int n = rec.Read(target, recordedPoints, Math.Min(chunk, target.Length - recordedPoints));
                    if (n <= 0) break;
                    recordedPoints += n;
                }
                rec.Stop();
                rec.Release();
                // Set only after Stop and Release, so a caller that sees it knows the recorder has
                // been released.
                recordingComplete = true;
            }) { IsBackground = true }.Start();
            return "Started";
        }

        public string RecordingContinue(SoundParams SP, out int RecordedPoints)
        {
            RecordedPoints = recordedPoints;
            // Returns Complete when the thread ended on its own (buffer full or read error),
            // Stopped when it ended after RecordingStop, and Recording while it still runs.
            if (recordingComplete && !stopRecording) return "Complete";
            return recordingComplete ? "Stopped" : "Recording";
        }

        public int RecordingStop()
        {
            stopRecording = true;
            // The thread may still add the chunk it is reading before it sees the flag, so the
            // final count is the one RecordingContinue reports once it says Stopped.
            return recordedPoints;
        }

        public int PlayStart(SoundParams SP, int Freq)
        {
            // The previous track's writer thread ends on its next chunk because player no longer
            // refers to it.
            player?.Stop();
            short[] data = SP.SoundDataA ?? Array.Empty<short>();
            playLength = data.Length;
            int bufferSize = AudioTrack.GetMinBufferSize(Freq, ChannelOut.Mono, Encoding.Pcm16bit);
            AudioTrack track = new AudioTrack(global::Android.Media.Stream.Music, Freq, ChannelOut.Mono, Encoding.Pcm16bit, bufferSize, AudioTrackMode.Stream);
            player = track;
            track.Play();
            int chunk = Math.Max(1, Freq / 20);
            new Thread(() =>
            {
                for (int i = 0; i < data.Length && player == track; i += chunk)
                    track.Write(data, i, Math.Min(chunk, data.Length - i));
            }) { IsBackground = true }.Start();
            return 0;
        }

        public string PlayContinue(out int PlayedPoints)
        {
            PlayedPoints = player == null ? 0 : player.PlaybackHeadPosition;
            // An empty or missing buffer sets playLength to 0, so the first poll already reports
            // Complete.
            if (PlayedPoints >= playLength)
            {
                player?.Stop();
                player?.Release();
                player = null;
                return "Complete";
            }
            return "Playing";
        }

        public string[] GetConnectedMics()
        {
            return Mics().Select(d => d.ProductName).ToArray();
        }

        public void SelectMic(string name)
        {
            // If no device has that name, the result is null and the next recording uses the
            // default input; if two devices share the name, the first is chosen.
            selectedMic = Mics().FirstOrDefault(d => d.ProductName == name);
        }

        static AudioDeviceInfo[] Mics()
        {
            AudioManager manager = (AudioManager)global::Android.App.Application.Context.GetSystemService(global::Android.Content.Context.AudioService);
            return manager.GetDevices(GetDevicesTargets.Inputs);
        }

        /// <summary>
        /// Writes the default data file: one run with every parameter block at its default, in
        /// the layout MainPage.Save writes.
        /// </summary>
        public string CreateDefaultFiles(string Filename)
        {
            // The using block closes the file even when a FileWrite throws.
            using (XmlTextWriter w = new XmlTextWriter(Filename, System.Text.Encoding.UTF8))
            {
                w.Formatting = Formatting.Indented;
                w.WriteStartDocument();
                w.WriteStartElement("", "HarmonizerDataFile", "");
                new HarmonizerParams().FileWrite(w);
                new BackgroundFilters().FileWrite(w);
                new PgmlEngine().Settings.FileWrite(w);
                w.WriteStartElement("", "Run_1", "");
                new MillingParams().FileWrite(w);
                new MachineParams().FileWrite(w);
                new HolderParams().FileWrite(w);
                new ToolParams().FileWrite(w);
                new MaterialParams().FileWrite(w);
                new ChatterParams().FileWrite(w);
                new SoundParams().FileWrite(w);
                new PgmlRunClass().FileWrite(w);
                w.WriteEndElement();
                w.WriteEndElement();
            }
            return Filename;
        }
    }
}
