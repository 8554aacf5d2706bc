/*
 * Runs the main page's recording, playback, file and settings work for the run selected by Num,
 * with each run's data held in parallel arrays (MP, Machine, Holder, Tool, Material, CP, SP,
 * PgmlRuns) indexed by run. RecordingStart sizes the sample buffer and hands it to the recording
 * service, and RecordingStop then analyses the capture according to State. Save writes every run
 * from 0 to Num into one XML file, and FileOpen reads it back by matching each section to its run
 * by position. The event handlers copy control values into the current run's parameters and
 * refresh the screen, and WriteToSummary formats those parameters for display.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Maui.Controls;

namespace harmonizer_mobile
{
    public partial class MainPage : ContentPage
    {
        public async void RecordingStart()
        {
            // A second start while Recording is nonzero is ignored.
            if (Recording != 0)
                return;

            // Clearing FileSaved marks the loaded data as changed from what is on disk.
            FileSaved = 0;

            if (await PermissionHelper.CheckOrRequestMicrophonePermission() == false)
            {
                await DisplayAlert("Permission", "Please check microphone permission", "Ok");
                return;
            }

            // Alarm counters are reset to ten zeroed slots for each recording.
            AlarmChatter = new int[10];
            AlarmResonance = new int[10];

            LastReadPosition = 0;

            SP[Num].RecordingComplete = 1;
            SP[Num].SoundFreq = HP.RecordFrequency;

            double SecondsRecorded;

            if (State == States.BackgroundRunning)
            {
                // A background capture lasts two seconds plus one analysis window of 2^FFTSize
                // samples at 44100 Hz. For example, FFTSize 16 gives 2 + 65536/44100 ≈ 3.486 s,
                // and at a 44100 Hz record frequency the buffer holds 88200 + 65536 = 153736
                // samples.
                SecondsRecorded = 2.0 + Math.Pow(2, CP[Num].FFTSize) / 44100.0;
            }
            else
            {
                SecondsRecorded = HP.RecordTime;
            }

            // The buffer length is the record frequency times the duration, truncated to an int.
            SP[Num].SoundDataA = new short[(int)(HP.RecordFrequency * SecondsRecorded)];

            CP[Num].ChannelUnits[0] = 1;
            CP[Num].ChannelUnits[1] = 1;

            CP[Num].ChannelScaling[0] = Mike.FullScaleValue;
            CP[Num].ChannelScaling[1] = Mike.FullScaleValue;

            for (int i = 0; i < 4; ++i)
                SP[Num].SoundScaling[i] = 3276.8;

            // Under DynamicThreshold 1 the threshold array is forced to 25 entries. An array
            // already that size keeps its values.
            if (CP[Num].DynamicThreshold == 1 && CP[Num].ThresholdValues.Length != 25)
                CP[Num].ThresholdValues = new double[25];

            SP[Num].SoundIndex = 0;
            SP[Num].Time = DateTime.Now;

            // The tuned speed becomes the nominal spindle speed for this recording.
            NominalSpindleSpeed = MP[Num].TunedSpeed;

            // The flags are set before the service is started.
            Recording = 1;
            RecordingHasWrapped = 0;
            RecordingBlockToSave = 0;

            // Anything other than "Started" from the service is shown to the user as the alert
            // title.
            string Reply = recordingService.RecordingStart(HP, SP[Num]);

            if (Reply != "Started")
                await DisplayAlert("Record: " + Reply, "Make sure Harmonizer is authorized to use your microphone.", "OK");

            ScreenUpdate(0, 0);
        }

        public void PlayStart(int Freq)
        {
            // The service plays the current run's sound data at the given frequency, and the page
            // then switches to the Playing state.
            recordingService.PlayStart(SP[Num], Freq);

            State = States.Playing;
        }

        public async Task SaveFileToPhone()
        {
            string FilePath;

            // DisplayAlert returns true for the accept button, so "Existing" takes the picker path
            // and "New" takes the prompt path.
            if (await DisplayAlert("Save File", $"New Filename, or update Existing File?", "Existing", "New"))
            {
                string? ReadFile = await OpenFilePickerAsync(".hr4");

                if (ReadFile == null)
                    return;

                FilePath = ReadFile;

                // A picked path that no longer exists is reported and nothing is written.
                if (!File.Exists(FilePath))
                {
                    await DisplayAlert("File Not Found", FilePath, "OK");
                    return;
                }

                try
                {
                    // A failing Save is reported by file name only, and FileName and FileSaved
                    // stay unchanged.
                    Save(FilePath);
                }
                catch
                {
                    await DisplayAlert("Save Error", Path.GetFileName(FilePath), "OK");
                    return;
                }

                await DisplayAlert("Saved File: ", Path.GetFileName(FilePath), "OK");

                // FileName and FileSaved are updated only after a successful write.
                FileName = FilePath;
                FileSaved = 1;
            }
            else
            {
                string SaveFileName = await DisplayPromptAsync("Save Harmonizer File", "Filename:", "OK", "Cancel", null, -1, null, "");

                // A cancelled prompt returns null and stops the save.
                if (SaveFileName == null)
                    return;

                // ".hr4" is appended only when the name has no dot. "test" becomes "test.hr4",
                // while "test.txt" is kept as typed.
                if (!SaveFileName.Contains("."))
                    SaveFileName += ".hr4";

                var downloadsDir = recordingService.GetDownloadsFolder();
                var targetDir = Path.Combine(downloadsDir, _defaultFolderName);

                // CreateDirectory does nothing when the folder already exists, so repeated saves
                // are fine.
                Directory.CreateDirectory(targetDir);

                string newFilePath = Path.Combine(targetDir, SaveFileName);

                // Overwriting an existing file needs a second confirmation. Cancel leaves the file
                // untouched.
                if (File.Exists(newFilePath))
                {
                    if (!await DisplayAlert("File Already Exists!", SaveFileName, "Overwrite", "Cancel"))
                        return;
                }

                try
                {
                    Save(newFilePath);
                }
                catch
                {
                    await DisplayAlert("Save Error", SaveFileName, "OK");
                    return;
                }

                await DisplayAlert("Saved File: ", SaveFileName, "OK");

                FileName = newFilePath;
                FileSaved = 1;
            }
        }

        /// <summary>
        /// Works like the "New" branch of SaveFileToPhone but always uses the fixed default file
        /// name inside the same downloads subfolder.
        /// </summary>
        public async Task SaveDefaultFileToPhone()
        {
            var downloadsDir = recordingService.GetDownloadsFolder();
            var targetDir = Path.Combine(downloadsDir, _defaultFolderName);

            Directory.CreateDirectory(targetDir);

            string newFilePath = Path.Combine(targetDir, _defaultFileName);

            if (File.Exists(newFilePath))
            {
                if (!await DisplayAlert("File Already Exists!", _defaultFileName, "Overwrite", "Cancel"))
                    return;
            }

            try
            {
                Save(newFilePath);
            }
            catch
            {
                await DisplayAlert("Save Error", _defaultFileName, "OK");
                return;
            }

            await DisplayAlert("Saved File: ", _defaultFileName, "OK");

            FileName = newFilePath;
            FileSaved = 1;
        }


        public void Save(string fname)
        {
            int i;

            // The writer creates or truncates the target file. An exception from any FileWrite
            // leaves a partial file, closed, and the callers only report that error.
            using XmlTextWriter MyWriter = new XmlTextWriter(fname, System.Text.Encoding.UTF8);
            MyWriter.Formatting = Formatting.Indented; // indents child elements
            // With namespaces off, elements are written with empty prefixes and URIs only.
            MyWriter.Namespaces = false;

            MyWriter.WriteStartDocument();

            // Everything sits under one HarmonizerDataFile root element. FileOpen only loads a
            // file that contains this element.
            MyWriter.WriteStartElement("", "HarmonizerDataFile", "");

            // The shared sections (HP, BF and the Pgml settings) come before any run and are
            // written once.
            HP.FileWrite(MyWriter);

            BF.FileWrite(MyWriter);

            Pgml.Settings.FileWrite(MyWriter);

            // Runs 0 through Num are written, so Num must index the last filled run. Each run gets
            // an element named from its one-based number, for example i = 0 gives Run_1.
            for (i = 0; i <= Num; ++i)
            {
                MyWriter.WriteStartElement("", string.Format("Run_{0:D}", i + 1), "");

                // FileOpen matches each section to its run by its position among elements of the
                // same name. Each run must therefore write one of each section, in run order.
                MP[i].FileWrite(MyWriter);
                Machine[i].FileWrite(MyWriter);
                Holder[i].FileWrite(MyWriter);
                Tool[i].FileWrite(MyWriter);
                Material[i].FileWrite(MyWriter);
                CP[i].FileWrite(MyWriter);
                SP[i].FileWrite(MyWriter);

                PgmlRuns[i].FileWrite(MyWriter);

                MyWriter.WriteEndElement();
            }

            MyWriter.WriteEndElement();

            // The writer is flushed and closed explicitly. The using declaration would also
            // dispose it at the end of the method.
            MyWriter.Flush();
            MyWriter.Close();
            MyWriter.Dispose();
        }


        async Task FileOpen(bool useCustom)
        {
            string FilePath;

            string? ReadFile = await OpenFilePickerAsync(".hr4");

            // Both a cancelled picker (null) and an empty path end the load with no change.
            if (string.IsNullOrEmpty(ReadFile))
                return;

            FilePath = ReadFile;

            if (!File.Exists(FilePath))
            {
                await DisplayAlert("File Not Found", FilePath, "OK");
                return;
            }

            try
            {
                int i, n;

                XmlDocument XmlDoc = new XmlDocument();

                XmlDoc.Load(FilePath);

                XmlNodeList nodeElements;
                nodeElements = XmlDoc.GetElementsByTagName("HarmonizerDataFile");
                // A file without the HarmonizerDataFile root leaves current data as it is.
                // WriteToParams still runs and FileName is still replaced.
                if (nodeElements.Count != 0)
                {
                    // All runs are cleared before reading, so values missing from the file come
                    // from the reset defaults.
                    ResetEverything();

                    HP.FileRead(XmlDoc, 0);

                    BF.FileRead(XmlDoc, 0);

                    // A fresh engine is created so no earlier Pgml settings survive into the
                    // loaded file.
                    Pgml = new PgmlEngine();
                    Pgml.Settings.FileRead(XmlDoc, 0);

                    // The number of CuttingParameters elements sets how many runs are loaded. Run
                    // i reads the i-th element of each other section name.
                    nodeElements = XmlDoc.GetElementsByTagName("CuttingParameters");
                    n = nodeElements.Count;

                    for (i = 0; i < n; ++i)
                    {
                        MP[i].FileRead(XmlDoc, i);

                        nodeElements = XmlDoc.GetElementsByTagName("MachineParameters");
                        // A section with fewer elements than runs is skipped for the extra runs,
                        // and those runs keep their reset values.
                        if (nodeElements.Count > i)
                            Machine[i].FileRead(nodeElements[i]);

                        nodeElements = XmlDoc.GetElementsByTagName("HolderParameters");
                        if (nodeElements.Count > i)
                            Holder[i].FileRead(nodeElements[i]);

                        nodeElements = XmlDoc.GetElementsByTagName("ToolParameters");
                        if (nodeElements.Count > i)
                            Tool[i].FileRead(nodeElements[i]);

                        nodeElements = XmlDoc.GetElementsByTagName("MaterialParameters");
                        if (nodeElements.Count > i)
                            Material[i].FileRead(nodeElements[i]);

                        nodeElements = XmlDoc.GetElementsByTagName("PgmlRunParameters");
                        // Each run gets a new PgmlRunClass, so a missing PgmlRunParameters element
                        // yields default run settings.
                        PgmlRuns[i] = new PgmlRunClass();
                        if (nodeElements.Count > i)
                            PgmlRuns[i].FileRead(nodeElements[i]);
                        
                        // The -1 sentinel stays only if CP's reader finds no old threshold value.
                        CP[i].OldThreshold = -1; // flag to show that this value was not in the file

                        CP[i].FileRead(XmlDoc, i);
                        
                        // A positive old single threshold becomes a one-entry ThresholdValues
                        // array. A value of 0 or less keeps whatever CP's reader set.
                        if (CP[i].OldThreshold > 0)
                        {
                            CP[i].ThresholdValues = new double[1];
                            CP[i].ThresholdValues[0] = CP[i].OldThreshold;
                        }

                        SP[i].FileRead(XmlDoc, i);

                        // Num ends at n - 1, the last loaded run. With no CuttingParameters, Num
                        // keeps its post-reset value.
                        Num = i;
                    }

                    // Alarms and the FFT graph scale are recomputed only after every run is read,
                    // since they depend on the loaded data.
                    CalculateAllAlarms();
                    ScaleFFTGraph();

                    ScreenUpdate(1, 0);
                }

                WriteToParams();
            }
            catch
            {
                // Any exception during parsing or reading shows an alert and keeps the previous
                // FileName.
                await DisplayAlert("Error Opening File:", FilePath, "OK");
                return;
            }

            FileName = FilePath;
            // FileSaved is 0 after a load even though the data matches the file.
            FileSaved = 0;
        }


        /// <summary>
        /// Packs the low 12 bits of N into six hex digits. Each nibble is shifted by a constant mod
        /// 16, and three check digits are added. For N = 0: E1 = 0, E2 = 0, A = 3, B = 7, C = 4,
        /// and D = (3 + 14 + 12) % 16 = 13, so the string is "703D40". Bits above the low 12 are
        /// dropped.
        /// </summary>
        public string TI(int N)
        {
            string intString = "";

            int A = (N & 0x000F);
            int B = (N & 0x00F0) >> 4;
            int C = (N & 0x0F00) >> 8;

            int E1 = (2 * A + B) % 16;
            int E2 = (3 * B + C) % 16;

            A = A + 3; if (A > 15) A -= 16;
            B = B + 7; if (B > 15) B -= 16;
            C = C + 4; if (C > 15) C -= 16;

            // D is computed from the shifted nibbles, E1 and E2 from the unshifted ones. FI checks
            // them in that same order.
            int D = (A + 2 * B + 3 * C) % 16;

            // The output order is B, E1, A, D, C, E2. FI reads the digits back from these
            // positions.
            intString += B.ToString("X");
            intString += E1.ToString("X");
            intString += A.ToString("X");
            intString += D.ToString("X");
            intString += C.ToString("X");
            intString += E2.ToString("X");

            return intString;
        }


        /// <summary>
        /// Reverses TI. Any parse failure, a string shorter than six characters, or a check-digit
        /// mismatch yields 0. Tracing "703D40": the check (3 + 14 + 12) % 16 = 13 matches 'D', the
        /// nibbles unshift to 0, 0, 0, E1 and E2 match 0, and the result is 0.
        /// </summary>
        public int FI(string s)
        {
            int N = 0;

            try
            {
                // Here D holds the digit that TI wrote as C, the high nibble.
                int A = int.Parse(s.Substring(2, 1), System.Globalization.NumberStyles.HexNumber);
                int B = int.Parse(s.Substring(0, 1), System.Globalization.NumberStyles.HexNumber);
                int D = int.Parse(s.Substring(4, 1), System.Globalization.NumberStyles.HexNumber);
                int E1 = int.Parse(s.Substring(1, 1), System.Globalization.NumberStyles.HexNumber);
                int E2 = int.Parse(s.Substring(5, 1), System.Globalization.NumberStyles.HexNumber);
                int test = int.Parse(s.Substring(3, 1), System.Globalization.NumberStyles.HexNumber);

                // The first check uses the still-shifted nibbles, matching TI's D.
                if (test != (A + 2 * B + 3 * D) % 16)
                    return 0;

                // Subtracting each shift and wrapping below 0 by 16 undoes TI's add-and-wrap.
                A -= 3; if (A < 0) A += 16;
                B -= 7; if (B < 0) B += 16;
                D -= 4; if (D < 0) D += 16;

                if (E1 != (2 * A + B) % 16)
                    return 0;
                if (E2 != (3 * B + D) % 16)
                    return 0;

                // Three nibbles give at most 0xFFF = 4095, which the next checks clamp to 4000.
                N = A + 0x10 * B + 0x100 * D;

                if (N < 0)
                    N = 0;
                if (N > 4000)
                    N = 4000;
            }
            catch
            {
                N = 0;
            }

            return N;
        }


        void RecordingStop()
        {
            RecordingStop(false);
        }


        /// <summary>
        /// skip only controls whether the recording service is told to stop. The state handling
        /// below runs either way.
        /// </summary>
        void RecordingStop(bool skip)
        {
            if (skip == false)
                recordingService.RecordingStop();

            if (State == States.BackgroundRunning)
            {
                // For a background capture, SoundIndex is set to 44100 before the FFT, which then
                // works on that many samples.
                SP[Num].SoundIndex = 44100;

                GetFFTFromSoundArray();
                FilterData();

                // A new 25-entry threshold array is filled by the estimate, replacing any earlier
                // threshold values for this run.
                CP[Num].ThresholdValues = new double[25];

                EstimateChatterThreshold(CP[Num].ThresholdValues);

                // The state changes to BackgroundComplete before the screen update, so the check
                // below does not also run the Recording path.
                State = States.BackgroundComplete;

                ScreenUpdate(0, 1);
            }

            if (State == States.Recording)
            {
                VerifyRawFFT();

                PrepareToPreAnalyze();
            }

            // Recording returns to 0 in every state, so RecordingStart can be called again.
            Recording = 0;
        }

        private async void ParamFocused(object sender, FocusEventArgs e)
        {
            Entry MyEntry;

            try
            {
                // A sender that is not an Entry makes the cast throw, and the handler returns.
                MyEntry = (Entry)sender;
            }
            catch
            {
                return;
            }

            // Focusing the TXF file box does not edit it. The box is disabled and a file picker
            // opens instead.
            if (MyEntry == TbTxfFile)
            {
                MyEntry.IsEnabled = false;
                await ShowTxfFilePickerAsync();
                return;
            }

            // Selecting all text is queued through the dispatcher so it runs on the UI thread
            // after focus handling. A null Text gives a selection length of 0.
            MyEntry.Dispatcher.Dispatch(() =>
            {
                MyEntry.CursorPosition = 0;
                MyEntry.SelectionLength = MyEntry.Text != null ? MyEntry.Text.Length : 0;
            });
        }


        public void WriteToSummary()
        {
            double MaxThresh;

            LbSumRun.Text = "Run #" + (Num + 1).ToString();

            try
            {
                // Path.GetFileName throws on invalid path characters, and that case shows "---".
                LbSumFileName.Text = Path.GetFileName(FileName);
            }
            catch
            {
                LbSumFileName.Text = "---";
            }

            if (PreferencesParams.SurfaceSpeed == 0)
            {
                LbSumSpeedLabel.Text = "Spindle Speed:";
                LbSumMaxSpeedLabel.Text = "Max. Spindle Speed:";
                LbSumMinSpeedLabel.Text = "Min. Spindle Speed:";

                LbSumSpeed.Text = MP[Num].SpindleSpeed.ToString() + " rpm";
                LbSumMaxSpeed.Text = MP[Num].MaxSpeed.ToString() + " rpm";
                LbSumMinSpeed.Text = MP[Num].MinSpeed.ToString() + " rpm";
            }
            else
            {
                LbSumSpeedLabel.Text = "Surface Speed:";
                LbSumMaxSpeedLabel.Text = "Max. Surface Speed:";
                LbSumMinSpeedLabel.Text = "Min. Surface Speed:";

                if (PreferencesParams.MetricUnits == 1)
                {
                    // Surface speed is rpm × π × diameter, with CutDiameter in metres, giving
                    // m/min. For example, 10000 rpm with a 0.01 m cutter shows 314 m/min.
                    LbSumSpeed.Text = (MP[Num].SpindleSpeed * Math.PI * Tool[Num].CutDiameter).ToString("F0") + " m/min";
                    LbSumMaxSpeed.Text = (MP[Num].MaxSpeed * Math.PI * Tool[Num].CutDiameter).ToString("F0") + " m/min";
                    LbSumMinSpeed.Text = (MP[Num].MinSpeed * Math.PI * Tool[Num].CutDiameter).ToString("F0") + " m/min";
                }
                else
                {
                    // Imperial converts the metres per minute through mToInches and divides by 12
                    // to get feet per minute.
                    LbSumSpeed.Text = (MP[Num].SpindleSpeed * Math.PI * Tool[Num].CutDiameter * Units.mToInches / 12).ToString("F0") + " fpm";
                    LbSumMaxSpeed.Text = (MP[Num].MaxSpeed * Math.PI * Tool[Num].CutDiameter * Units.mToInches / 12).ToString("F0") + " fpm";
                    LbSumMinSpeed.Text = (MP[Num].MinSpeed * Math.PI * Tool[Num].CutDiameter * Units.mToInches / 12).ToString("F0") + " fpm";
                }
            }

            LbSumFlutes.Text = Tool[Num].Flutes.ToString();

            // MyFeedrate picks the feed unit: 0 per tooth, 1 per minute (chip load × rpm ×
            // flutes), 2 percent of diameter per tooth, 3 per revolution, 4 percent per
            // revolution. A chip load of 0.0001 m at 10000 rpm with 4 flutes shows 0.100 mm/tooth,
            // 4000 mm/min or 0.400 mm/rev. Any other value falls to per tooth.
            switch (MyFeedrate)
            {
                case 0:
                default:
                    if (PreferencesParams.MetricUnits == 1)
                        LbSumChipLoad.Text = (MP[Num].ChipLoad * 1000).ToString("F3") + " mm/tooth";
                    else
                        LbSumChipLoad.Text = (MP[Num].ChipLoad * Units.mToInches).ToString("F4") + " ipt";
                    break;
                case 1:
                    if (PreferencesParams.MetricUnits == 1)
                        LbSumChipLoad.Text = (MP[Num].ChipLoad * 1000 * MP[Num].SpindleSpeed * Tool[Num].Flutes).ToString("F0") + " mm/min";
                    else
                        LbSumChipLoad.Text = (MP[Num].ChipLoad * Units.mToInches * MP[Num].SpindleSpeed * Tool[Num].Flutes).ToString("F1") + " ipm";
                    break;
                case 2:
                    LbSumChipLoad.Text = ((MP[Num].ChipLoad / Tool[Num].CutDiameter) * 100).ToString("F2") + " %/tooth";
                    break;
                case 3:
                    if (PreferencesParams.MetricUnits == 1)
                        LbSumChipLoad.Text = (MP[Num].ChipLoad * Tool[Num].Flutes * 1000).ToString("F3") + " mm/rev";
                    else
                        LbSumChipLoad.Text = (MP[Num].ChipLoad * Tool[Num].Flutes * Units.mToInches).ToString("F4") + " ipr";
                    break;
                case 4:
                    LbSumChipLoad.Text = ((MP[Num].ChipLoad * Tool[Num].Flutes / Tool[Num].CutDiameter) * 100).ToString("F2") + " %/rev";
                    break;
            }

            if (PreferencesParams.MetricUnits == 1)
                LbSumDiameter.Text = (Tool[Num].CutDiameter * 1000).ToString("F2") + " mm";
            else
                LbSumDiameter.Text = (Tool[Num].CutDiameter * Units.mToInches).ToString("F3") + " in";

            // The material name comes from exact matches of PDlambda against five fixed values.
            // Any other value shows "Other".
            if (Material[Num].PDlambda == 0.0006)
                LbSumMaterial.Text = "Aluminum";
            else if (Material[Num].PDlambda == 0.0008)
                LbSumMaterial.Text = "Steel";
            else if (Material[Num].PDlambda == 0.0003)
                LbSumMaterial.Text = "Iron";
            else if (Material[Num].PDlambda == 0.0012)
                LbSumMaterial.Text = "Titanium";
            else if (Material[Num].PDlambda == 0.0016)
                LbSumMaterial.Text = "Stainless Steel";
            else
                LbSumMaterial.Text = "Other";

            LbSumRecordLength.Text = HP.RecordTime.ToString("F0") + " seconds";

            // The maximum starts at 0, so an empty array or all values at or below 0 shows 0.00.
            MaxThresh = 0;

            for (int i = 0; i < CP[Num].ThresholdValues.Length; ++i)
            {
                if (CP[Num].ThresholdValues[i] > MaxThresh)
                    MaxThresh = CP[Num].ThresholdValues[i];
            }

            // A DynamicThreshold outside 0–2 leaves the strategy label unchanged.
            if (CP[Num].DynamicThreshold == 0)
                LbSumThresholdStrategy.Text = "Fixed";
            if (CP[Num].DynamicThreshold == 1)
                LbSumThresholdStrategy.Text = "Cutting";
            if (CP[Num].DynamicThreshold == 2)
                LbSumThresholdStrategy.Text = "Background";

            LbSumThresholdMax.Text = MaxThresh.ToString("F2");

            LbSumThresholdFactor.Text = CP[Num].EstimationFactor.ToString("F2");

            // Codes 0–6 map to names. Any other code shows "Manual".
            switch (CP[Num].RegulationStrategy)
            {
                case 0:
                default:
                    LbSumRegStrategy.Text = "Manual";
                    break;
                case 1:
                    LbSumRegStrategy.Text = "Simple";
                    break;
                case 2:
                    LbSumRegStrategy.Text = "Advanced";
                    break;
                case 3:
                    LbSumRegStrategy.Text = "PGML";
                    break;
                case 4:
                    LbSumRegStrategy.Text = "Advanced and Resonance";
                    break;
                case 5:
                    LbSumRegStrategy.Text = "Resonance";
                    break;
                case 6:
                    LbSumRegStrategy.Text = "None";
                    break;
            }
        }


        /// <summary>
        /// One handler serves many controls and compares sender against each one. Only the current
        /// run (Num) or the global preferences change.
        /// </summary>
        private void ParamChanged(object sender, CheckedChangedEventArgs e)
        {
            if (sender == CkSpeedTune)
            {
                if (CkSpeedTune.IsChecked)
                    CP[Num].SpindleSpeedTune = 1;
                else
                    CP[Num].SpindleSpeedTune = 0;
            }

            if (sender == CkMetricUnits)
            {
                if (CkMetricUnits.IsChecked)
                    PreferencesParams.MetricUnits = 1;
                else
                    PreferencesParams.MetricUnits = 0;

                // While the parameter screen is open, the shown parameter is redrawn so its units
                // follow the new setting.
                if (State == States.Parameters)
                    NewParameter(Parameter);

                ScreenUpdate(0, 0);
            }

            if (sender == PkRegStrategy)
            {
                CP[Num].RegulationStrategy = PkRegStrategy.SelectedIndex;
                // A picker with no selection reports -1, which becomes 0. Anything above 6 becomes
                // 6.
                if (CP[Num].RegulationStrategy < 0)
                {
                    CP[Num].RegulationStrategy = 0;
                }
                if (CP[Num].RegulationStrategy > 6)
                {
                    CP[Num].RegulationStrategy = 6;
                }
            }

            if (sender == PkSensitivity)
            {
                // Indexes outside 0–2 leave AlarmCrosses unchanged. The other index pickers below
                // behave the same way.
                if (PkSensitivity.SelectedIndex == 0)
                    CP[Num].AlarmCrosses = 0;
                if (PkSensitivity.SelectedIndex == 1)
                    CP[Num].AlarmCrosses = 1;
                if (PkSensitivity.SelectedIndex == 2)
                    CP[Num].AlarmCrosses = 2;
            }

            if (sender == TbSpindleSpeed)
            {
                try
                {
                    // Text that fails to convert throws here, before any assignment, and the empty
                    // catch leaves every value unchanged.
                    double DispValue = Convert.ToDouble(TbSpindleSpeed.Text);

                    if (PreferencesParams.SurfaceSpeed == 0)
                        MP[Num].SpindleSpeed = (int)DispValue;
                    else
                    {
                        // A surface-speed entry is turned back into rpm and rounded by adding 0.5
                        // before truncating. For example, 314 m/min with a 0.01 m cutter gives 314
                        // / 0.0314159 ≈ 9994.9, which becomes 9995 rpm.
                        if (PreferencesParams.MetricUnits == 1)
                            MP[Num].SpindleSpeed = (int)(0.5 + DispValue / (Tool[Num].CutDiameter * Math.PI));
                        else
                            MP[Num].SpindleSpeed = (int)(0.5 + DispValue / (Tool[Num].CutDiameter * Math.PI * Units.mToInches / 12));
                    }

                    // A machine limit of 0 or less is not applied. Otherwise the speed is clamped
                    // into MinSpeed–MaxSpeed.
                    if ((MP[Num].SpindleSpeed > Machine[Num].MaxSpeed) && (Machine[Num].MaxSpeed > 0))
                        MP[Num].SpindleSpeed = Machine[Num].MaxSpeed;

                    if ((MP[Num].SpindleSpeed < Machine[Num].MinSpeed) && (Machine[Num].MinSpeed > 0))
                        MP[Num].SpindleSpeed = Machine[Num].MinSpeed;

                    // TunedSpeed follows the entered speed, and RecordingStart copies it to
                    // NominalSpindleSpeed.
                    MP[Num].TunedSpeed = MP[Num].SpindleSpeed;

                    if (State == States.Parameters)
                        NewParameter(Parameter);

                    ScreenUpdate(0, 0);
                    
                    WriteToParams();
                }
                catch
                {
                }
            }

            if (sender == TbThreshEst)
            {
                // The old factor is kept so existing thresholds can be rescaled by the ratio of
                // new to old. Going from 2 to 3 multiplies every threshold by 1.5.
                double OldEF = CP[Num].EstimationFactor;

                ReadAndShow(ref CP[Num].EstimationFactor, TbThreshEst, "F0");

                for (int i = 0; i < CP[Num].ThresholdValues.Length; ++i)
                    CP[Num].ThresholdValues[i] *= (CP[Num].EstimationFactor / OldEF);
            }

            if (sender == TbMaxFreq)
            {
                ReadAndShow(ref CP[Num].ChatterMax, TbMaxFreq);
            }

            if (sender == TbMinFreq)
            {
                ReadAndShow(ref CP[Num].ChatterMin, TbMinFreq);
            }

            if (sender == PkFilterWidth)
            {
                if (PkFilterWidth.SelectedIndex == 0)
                    CP[Num].SpindleFilterWidth = 2;
                if (PkFilterWidth.SelectedIndex == 1)
                    CP[Num].SpindleFilterWidth = 5;
                if (PkFilterWidth.SelectedIndex == 2)
                    CP[Num].SpindleFilterWidth = 10;
            }

            if (sender == PkAnalysisLength)
            {
                // FFTSize is a power of two exponent: 14, 16 and 18 mean windows of 16384, 65536
                // and 262144 samples. RecordingStart uses that window to size background captures.
                if (PkAnalysisLength.SelectedIndex == 0)
                    CP[Num].FFTSize = 14;
                if (PkAnalysisLength.SelectedIndex == 1)
                    CP[Num].FFTSize = 16;
                if (PkAnalysisLength.SelectedIndex == 2)
                    CP[Num].FFTSize = 18;
            }

            if (sender == PkStepOver)
            {
                if (PkStepOver.SelectedIndex == 0)
                    CP[Num].FFTStepOver = 0;
                if (PkStepOver.SelectedIndex == 1)
                    CP[Num].FFTStepOver = 1;
                if (PkStepOver.SelectedIndex == 2)
                    CP[Num].FFTStepOver = 2;
                if (PkStepOver.SelectedIndex == 3)
                    CP[Num].FFTStepOver = 3;
                if (PkStepOver.SelectedIndex == 4)
                    CP[Num].FFTStepOver = 4;
            }

            if (sender == TbFtpFolder)
            {
                PreferencesParams.FtpFolder = TbFtpFolder.Text;
            }

            if (sender == CkDisplayVelocity)
            {
                if (CkDisplayVelocity.IsChecked)
                    PreferencesParams.SurfaceSpeed = 1;
                else
                    PreferencesParams.SurfaceSpeed = 0;

                if (State == States.Parameters)
                    NewParameter(Parameter);

                ScreenUpdate(0, 0);

                WriteToParams();
            }

            if (sender == PkFeedRate)
            {
                if (PkFeedRate.SelectedIndex == 0)
                    MyFeedrate = 0;
                if (PkFeedRate.SelectedIndex == 1)
                    MyFeedrate = 1;
                if (PkFeedRate.SelectedIndex == 2)
                    MyFeedrate = 2;
                if (PkFeedRate.SelectedIndex == 3)
                    MyFeedrate = 3;
                if (PkFeedRate.SelectedIndex == 4)
                    MyFeedrate = 4;

                if (State == States.Parameters)
                    NewParameter(Parameter);

                ScreenUpdate(0, 0);
            }
        }

        /// <summary>
        /// Repeats several ParamChanged cases for SelectedIndexChanged events and also sets the
        /// PGML-only field visibility and the microphone choice.
        /// </summary>
        private void OnPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            if (sender == PkRegStrategy)
            {
                CP[Num].RegulationStrategy = PkRegStrategy.SelectedIndex;
                if (CP[Num].RegulationStrategy < 0)
                {
                    CP[Num].RegulationStrategy = 0;
                }
                if (CP[Num].RegulationStrategy > 6)
                {
                    CP[Num].RegulationStrategy = 6;
                }

                // The max depth and TXF file fields appear only for strategy 3, shown in the
                // summary as "PGML".
                if (PkRegStrategy.SelectedIndex != 3)
                {
                    LbMaxDoc.IsVisible = false;
                    TbMaxDoc.IsVisible = false;
                    LbTxfFile.IsVisible = false;
                    TbTxfFile.IsVisible = false;
                }
                else
                {
                    LbMaxDoc.IsVisible = true;
                    TbMaxDoc.IsVisible = true;
                    LbTxfFile.IsVisible = true;
                    TbTxfFile.IsVisible = true;
                }
            }


            if (sender == PkFeedRate)
            {
                // Only indexes 0–4 are taken. -1 keeps the previous feed mode, but the screen is
                // still redrawn.
                if ((PkFeedRate.SelectedIndex >= 0) && (PkFeedRate.SelectedIndex <= 4))
                    MyFeedrate = PkFeedRate.SelectedIndex;

                if (State == States.Parameters)
                    NewParameter(Parameter);

                ScreenUpdate(0, 0);
            }

            if (sender == PkFilterWidth)
            {
                if (PkFilterWidth.SelectedIndex == 0)
                    CP[Num].SpindleFilterWidth = 2;
                if (PkFilterWidth.SelectedIndex == 1)
                    CP[Num].SpindleFilterWidth = 5;
                if (PkFilterWidth.SelectedIndex == 2)
                    CP[Num].SpindleFilterWidth = 10;
            }

            if (sender == PkMicrophone)
            {
                // The microphone list is read again and indexed by the picker position, so the
                // picker items must be in the same order as this list.
                string[] devices = recordingService.GetConnectedMics();

                if (PkMicrophone.SelectedIndex >= 0)
                {
                    string selectedMic = devices[PkMicrophone.SelectedIndex];
                    recordingService.SelectMic(selectedMic);
                }
            }
        }
    }
}
