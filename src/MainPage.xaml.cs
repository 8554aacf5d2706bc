/*
 * Code-behind for the main page of a milling chatter tool. It keeps one slot per run in parallel
 * parameter arrays indexed by Num, and moves through a state machine held in State. The
 * constructor allocates the arrays, resets them, loads preferences and starts Start, which opens
 * the default file and then runs MainTimerCallback every 100 ms. That callback drives playback,
 * recording, the FFT analysis passes and any queued FTP upload. Keypad handlers build a number in
 * ParameterValue that EnterPress consumes. The settings and summary panels are swapped in and out
 * of MenuStackLayout in place of the button panel.
 */
using System.Timers;
using harmonizer_mobile.Services;
using Plugin.InAppBilling;
using System.Net;
using FluentFTP;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using System.Text;
using System.Security.Authentication;
using harmonizer_mobile;
using static System.Net.WebRequestMethods;
using System.Threading;
using System.Net.Mail;

namespace harmonizer_mobile
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Parameter numbers as used in the Parameter field, where the code compares raw ints
        /// against them. 1 to 9 form the main chain. 27 to 33 form a recap group. 34 to 36 are a
        /// further chain reached only under regulation strategy 3.
        /// </summary>
        public enum Parameters
        {
            MaxSpindleSpeed = 1,
            CurrentSpindleSpeed = 2,
            Cutters = 3,
            Feedrate = 4,
            Diameter = 5,
            Material = 6,
            RecordLength = 7,
            ThresholdMethod = 8,
            ChatterThreshold = 9,
            Recap = 27,
            RecapMaxSpeed = 28,
            RecapSpindleSpeed = 29,
            RecapStrategy = 30,
            RecapThresholdMethod = 31,
            RecapChatterThreshold = 32,
            RecapEstimationFactor = 33,
            WidthOfCut = 34,
            SuggestedSpeed = 35,
            SuggestedDepth = 36
        };

        // Runs of one series; run Num is the current one.
        public const int MaxRegulations = 10;
        /// <summary>
        /// Per-run arrays, each with MaxRegulations slots, allocated in the constructor; every
        /// access goes through Num, so Num must stay below MaxRegulations. The element objects
        /// themselves are not created in this class.
        /// </summary>
        public MillingParams[] MP;
        public ChatterParams[] CP;
        public SoundParams[] SP;
        public ToolParams[] Tool;
        public HolderParams[] Holder;
        public MachineParams[] Machine;
        public MaterialParams[] Material;
        public PgmlRunClass[] PgmlRuns;

        /// <summary>
        /// HP supplies RecordTime and TxfOverlay to the settings panel in WriteToParams.
        /// </summary>
        public HarmonizerParams HP;
        public BackgroundFilters BF;
        public PgmlEngine Pgml;
        public HarmonizerPreferenceParams PreferencesParams;
        public MicrophoneParams Mike;
        private readonly IRecordingService recordingService;
        /// <summary>
        /// deviceOrientation records the orientation last requested through this service, not one
        /// read back from the device.
        /// </summary>
        private readonly DeviceOrientationService deviceOrientationService;
        private DeviceOrientation deviceOrientation;

        /// <summary>
        /// Index of the current run into every per-run array; the back key in RecordReady lowers it
        /// by one.
        /// </summary>
        public int Num;
        /// <summary>
        /// StateBeforePlaying is captured by the play button just before playback starts.
        /// </summary>
        public States State, StateBeforePlaying;
        public int Parameter;
        public double ParameterValue;
        public int ParameterDecimal = -1;  // -1 no point, 0 point typed, 1..4 decimals typed
        /// <summary>
        /// 0 means the next digit replaces ParameterValue; 1 means digits are appended to it.
        /// </summary>
        public int ParameterEditing;
        /// <summary>
        /// Picker index 0 to 4 for the feed-rate choice, persisted under the "UseFeedrate" key.
        /// </summary>
        public int MyFeedrate = 1;
        /// <summary>
        /// Integer flags. Recording == 1 makes the timer poll the recording service. FileSaved == 0
        /// forces a save before the current file can be sent. AnalyzeIndex is the sample position
        /// the analysis passes step through. PreSpeed keeps the first tuned speed found during
        /// pre-analysis.
        /// </summary>
        public int RestartFlag, FileSaved, Recording, Playing, AnalyzeIndex, PreSpeed, PeakEstimation;
        public string FileName = "";
        /// <summary>
        /// A non-empty SendFileFull is the signal that makes the timer start an FTP upload; the
        /// upload methods clear both fields.
        /// </summary>
        public string SendFileFull = "", SendFileShort = "";
        public double Time, PlayTime, PeakPercentage, MarkerFrequency, MarkerMagnitude;
        /// <summary>
        /// Alarm counters with ten slots each.
        /// </summary>
        public int[] AlarmChatter, AlarmResonance;
        public double[] FFT_Raw, FFT_RawB, FFT_Chatter, FFT_Resonance;
        private bool _isShiftButtonOn;
        private string _defaultFolderName = "Harmonizer";
        private string _defaultFileName = "Default.hr4";
        // Kept for the analysis, not shown.
        public int NominalSpindleSpeed, GoodToGo, LastReadPosition, RecordingHasWrapped, RecordingBlockToSave;
        public string LastStatus;
        public double[] ChanZ;
        public double ChatterPercent, PeakMagnitude, ToothPassingMagnitude, ToothPassingFrequency;

        /// <summary>
        /// Order matters here. The arrays are allocated before ResetEverything runs, and
        /// preferences are loaded before the first screen update. Start is launched without
        /// awaiting it, so the constructor returns while the default file is still opening.
        /// </summary>
        public MainPage(IRecordingService recordingService)
        {
            InitializeComponent();
            this.recordingService = recordingService;

            MP = new MillingParams[MaxRegulations];
            CP = new ChatterParams[MaxRegulations];
            SP = new SoundParams[MaxRegulations];
            Tool = new ToolParams[MaxRegulations];
            Holder = new HolderParams[MaxRegulations];
            Machine = new MachineParams[MaxRegulations];
            Material = new MaterialParams[MaxRegulations];
            PgmlRuns = new PgmlRunClass[MaxRegulations];
            AlarmChatter = new int[10];
            AlarmResonance = new int[10];
            ResetEverything();

            PreferencesParams = new HarmonizerPreferenceParams();
            Mike = new MicrophoneParams();
            deviceOrientationService = new DeviceOrientationService();
            deviceOrientation = DeviceOrientation.Portrait;
            LoadPreferences();

            State = States.Startup;
            ScreenUpdate(0, 0);
            DrawButtons();
            // Only the button panel stays visible at startup; the options and summary handlers add
            // these three views back later.
            MenuStackLayout.Remove(_bnCloseSettings);
            MenuStackLayout.Remove(_viewSettings);
            MenuStackLayout.Remove(_viewSummary);

            _ = Start();
        }

        /// <summary>
        /// The default file is awaited before the timer loop begins, so the first tick already sees
        /// the loaded parameters. The in-app product query runs without being awaited. The periodic
        /// loop gets CancellationToken.None, so nothing here stops it.
        /// </summary>
        private async Task Start()
        {
            await OpenDefaultFile();
            _ = GetInAppProductsAsync();
            // Each tick shows 4000 samples of sound, about 91 ms at 44.1 kHz.
            await RunPeriodicAsync(TimeSpan.FromMilliseconds(100), MainTimerCallback, CancellationToken.None);
        }

        /// <summary>
        /// Shift shows the function keys beside the keypad; the keypad's own keys turn it off.
        /// </summary>
        private void DrawButtons()
        {
            _gridFunctions.IsVisible = _isShiftButtonOn;
        }

        /// <summary>
        /// Starts a new series from the loaded defaults at the first ENTER.
        /// </summary>
        private void InitDefaults()
        {
            // The run index and the keypad editor go back to their start values: no digits typed
            // and no decimal point.
            Num = 0;
            RestartFlag = 0;
            PreSpeed = 0;
            ParameterValue = 0;
            ParameterEditing = 0;
            ParameterDecimal = -1;
        }

        private void LoadMics()
        {
            // The microphone picker is refilled from the recording service each time the options
            // panel opens.
            PkMicrophone.ItemsSource = recordingService.GetConnectedMics();
        }

        /// <summary>
        /// Copies the current run's settings and the stored preferences into the settings controls.
        /// A picker whose stored value matches none of the listed options keeps its previous
        /// selection.
        /// </summary>
        public void WriteToParams()
        {
            if (CP[Num].SpindleSpeedTune == 1) CkSpeedTune.IsChecked = true;
            else CkSpeedTune.IsChecked = false;
            if (PreferencesParams.MetricUnits == 1) CkMetricUnits.IsChecked = true;
            else CkMetricUnits.IsChecked = false;
            // Strategy index 3 is the only one that shows the max depth of cut and TXF file
            // fields.
            PkRegStrategy.SelectedIndex = CP[Num].RegulationStrategy;
            bool visible = false;
            if (PkRegStrategy.SelectedIndex == 3) visible = true;
            else visible = false;
            LbMaxDoc.IsVisible = visible;
            TbMaxDoc.IsVisible = visible;
            LbTxfFile.IsVisible = visible;
            TbTxfFile.IsVisible = visible;
            if (CP[Num].AlarmCrosses == 0) PkSensitivity.SelectedIndex = 0;
            if (CP[Num].AlarmCrosses == 1) PkSensitivity.SelectedIndex = 1;
            if (CP[Num].AlarmCrosses == 2) PkSensitivity.SelectedIndex = 2;

            // With SurfaceSpeed on, rpm is turned into cutting speed as rpm × diameter × π. For
            // example, 1000 rpm with a CutDiameter of 0.01 gives 31.42 in metric mode. The
            // imperial branch multiplies that by Units.mToInches and divides by 12.
            if (PreferencesParams.SurfaceSpeed == 0)
            {
                LbSpindleSpeed.Text = "Speed (rpm):";
                TbSpindleSpeed.Text = MP[Num].SpindleSpeed.ToString();
            }
            else if (PreferencesParams.MetricUnits == 1)
            {
                LbSpindleSpeed.Text = "Speed (m/min):";
                TbSpindleSpeed.Text = (MP[Num].SpindleSpeed * Tool[Num].CutDiameter * Math.PI).ToString("F2");
            }
            else
            {
                LbSpindleSpeed.Text = "Speed (fpm):";
                TbSpindleSpeed.Text = (MP[Num].SpindleSpeed * Tool[Num].CutDiameter * Math.PI * Units.mToInches / 12).ToString("F2");
            }
            TbRecTime.Text = HP.RecordTime.ToString("F0");
            TbThreshEst.Text = CP[Num].EstimationFactor.ToString("F0");
            TbMaxFreq.Text = CP[Num].ChatterMax.ToString();
            TbMinFreq.Text = CP[Num].ChatterMin.ToString();
            // Stored filter widths 2, 5 and 10 map to picker rows 0, 1 and 2.
            if (CP[Num].SpindleFilterWidth == 2) PkFilterWidth.SelectedIndex = 0;
            if (CP[Num].SpindleFilterWidth == 5) PkFilterWidth.SelectedIndex = 1;
            if (CP[Num].SpindleFilterWidth == 10) PkFilterWidth.SelectedIndex = 2;
            // FFTSize is an exponent: 14, 16 and 18 mean windows of 2^14, 2^16 and 2^18 samples,
            // as the timer's step calculation also uses.
            if (CP[Num].FFTSize == 14) PkAnalysisLength.SelectedIndex = 0;
            if (CP[Num].FFTSize == 16) PkAnalysisLength.SelectedIndex = 1;
            if (CP[Num].FFTSize == 18) PkAnalysisLength.SelectedIndex = 2;
            if (CP[Num].FFTStepOver == 0) PkStepOver.SelectedIndex = 0;
            if (CP[Num].FFTStepOver == 1) PkStepOver.SelectedIndex = 1;
            if (CP[Num].FFTStepOver == 2) PkStepOver.SelectedIndex = 2;
            if (CP[Num].FFTStepOver == 3) PkStepOver.SelectedIndex = 3;
            if (CP[Num].FFTStepOver == 4) PkStepOver.SelectedIndex = 4;
            TbFtpFolder.Text = PreferencesParams.FtpFolder;
            if (PreferencesParams.SurfaceSpeed == 1) CkDisplayVelocity.IsChecked = true;
            else CkDisplayVelocity.IsChecked = false;
            if (MyFeedrate == 0) PkFeedRate.SelectedIndex = 0;
            if (MyFeedrate == 1) PkFeedRate.SelectedIndex = 1;
            if (MyFeedrate == 2) PkFeedRate.SelectedIndex = 2;
            if (MyFeedrate == 3) PkFeedRate.SelectedIndex = 3;
            if (MyFeedrate == 4) PkFeedRate.SelectedIndex = 4;
            TbRegPurchased.Text = PreferencesParams.RegulationsPurchased.ToString();
            TbMaxSpindleSpeed.Text = MP[Num].MaxSpeed.ToString("F0");
            TbMinSpindleSpeed.Text = MP[Num].MinSpeed.ToString("F0");
            // MaxDepthOfCut is converted for display. For example, 0.002 shows as "2.000" mm in
            // metric mode; otherwise it is scaled by Units.mToInches.
            if (PreferencesParams.MetricUnits == 1)
            {
                LbMaxDoc.Text = "Max. Depth of cut (mm)";
                TbMaxDoc.Text = (MP[Num].MaxDepthOfCut * 1000).ToString("F3");
            }
            else
            {
                LbMaxDoc.Text = "Max. Depth of cut (in)";
                TbMaxDoc.Text = (MP[Num].MaxDepthOfCut * Units.mToInches).ToString("F3");
            }
            string txfData = HP.TxfOverlay;
            // Only the file name part of the overlay path is shown; a null overlay leaves the text
            // box unchanged.
            if (txfData != null) TbTxfFile.Text = System.IO.Path.GetFileName(txfData);
        }



        private void RotateButtonClickHandler(object sender, EventArgs e)
        {
            // Toggles between portrait and reverse portrait, tracking the choice in
            // deviceOrientation.
            if (deviceOrientation == DeviceOrientation.Portrait)
            {
                deviceOrientationService.SetOrientation(DeviceOrientation.ReversePortrait);
                deviceOrientation = DeviceOrientation.ReversePortrait;
            }
            else
            {
                deviceOrientationService.SetOrientation(DeviceOrientation.Portrait);
                deviceOrientation = DeviceOrientation.Portrait;
            }
        }

        private void HelpButtonClickHandler(object sender, EventArgs e)
        {
            String platform = "a";
            // The PDF name is the platform string prefixed to HarmonizerManual.pdf; the modal push
            // is not awaited.
            PDFViewer pdfViewer = new PDFViewer("Harmonizer Manual", $"{platform}HarmonizerManual.pdf");
            Application.Current.MainPage.Navigation.PushModalAsync(pdfViewer);
            return;
        }

        private void OptionsButtonClickHandler(object sender, EventArgs e)
        {
            // Preferences are reloaded before WriteToParams so the controls show the stored
            // values, not values edited in a panel that was closed earlier.
            LoadPreferences();
            WriteToParams();
            MenuStackLayout.Remove(_viewButtons);
            MenuStackLayout.Children.Add(_bnCloseSettings);
            MenuStackLayout.Children.Add(_viewSettings);
            LoadMics();
            return;
        }

        private void ShiftButtonClickHandler(object sender, EventArgs e)
        {
            ToggleShiftButton();
            DrawButtons();
            ScreenUpdate(0, 0);
            return;
        }


        private void BackButtonClickHandler(object sender, EventArgs e)
        {
            // While shift is on, the key does nothing except turn shift off.
            if (_isShiftButtonOn == false)
            {
                switch (State)
                {
                    case States.RecordReady:
                        // Steps back one run: the current run's sound is dropped and the FFT and
                        // filtering are recomputed for the previous run. At run 0 the key returns
                        // to parameter entry at the last parameter of the chain, which is 36 under
                        // strategy 3 and 9 otherwise.
                        if (Num > 0)
                        {
                            SP[Num].SoundDataA = null;
                            SP[Num].SoundDataB = null;
                            Num--;
                            GetFFTFromSoundArray();
                            FilterData();
                        }
                        else //Num == 0
                        {
                            State = States.Parameters;
                            if (CP[Num].RegulationStrategy == 3) Parameter = 36;
                            else Parameter = 9;
                            NewParameter(Parameter);
                        }
                        break;
                    case States.ChatterFound3:
                        State = States.ChatterFound2;
                        break;
                    case States.BackgroundComplete:
                        State = States.BackgroundReady;
                        break;
                    case States.Parameters:
                        if (Parameter < 25)
                        {
                            // Walks back one parameter with skips. From 8 it lands on 6, passing
                            // 7. Under strategy 3, from 3 it lands on 1, passing 2. From 1 it
                            // stays at 1. A value of 10 after the decrement becomes 11.
                            Parameter--;
                            if (Parameter == 10) Parameter = 11;
                            if (Parameter == 7) Parameter = 6;
                            if (CP[Num].RegulationStrategy == 3 && Parameter == 2) Parameter = 1;
                            if (Parameter == 0) Parameter = 1;
                            NewParameter(Parameter);
                        }
                        else if(Parameter >33 && Parameter < 37)
                        {
                            // Inside the 34 to 36 chain, back from 34 leaves the chain and returns
                            // to 8.
                            if (Parameter == 34) Parameter = 8;
                            else Parameter--;
                            NewParameter(Parameter);
                        }
                        break;
                }
            }
            TurnShiftButtonOff();
            ScreenUpdate(0, 0);
            return;
        }

        private void EnterButtonClickHandler(object sender, EventArgs e)
        {
            TurnShiftButtonOff();
            // Shift is cleared before EnterPress runs, so the enter logic always sees shift off.
            EnterPress(sender, e);
            return;
        }

        private void DeleteButtonClickHandler(object sender, EventArgs e)
        {
            if (State == States.Parameters || State == States.PgmlRejectResults)
            {
                // Removes the last typed digit. For example, 123 becomes 12, and "12." drops the
                // point. With two decimals, 12.34 × 10 = 123.4, truncated to 123, then divided by
                // 10 gives 12.3 with one decimal left.
                if (ParameterEditing == 1)
                {
                    if (ParameterDecimal == -1) ParameterValue = (int)(ParameterValue * 0.1);
                    else if (ParameterDecimal == 0)
                    {
                        ParameterValue = (int)(ParameterValue);
                        ParameterDecimal = -1;
                    }
                    else
                    {
                        ParameterValue = (int)(ParameterValue * Math.Pow(10, (ParameterDecimal - 1)));
                        ParameterValue = ParameterValue / (Math.Pow(10, (ParameterDecimal - 1)));
                        ParameterDecimal--;
                    }
                }
                else
                {
                    // The first delete on a value that is not being edited clears it to 0 and
                    // starts editing.
                    ParameterValue = 0;
                    ParameterEditing = 1;
                }
            }
            TurnShiftButtonOff();
            ScreenUpdate(0, 0);
            return;
        }

        private void SendButtonClickHandler(object sender, EventArgs e)
        {
            ChooseFileToSend();
            ScreenUpdate(0, 0);
            return;
        }

        private void NumberButtonClickHandler(object sender, EventArgs e)
        {
            // The digit comes from the button's CommandParameter string.
            int number = Int32.Parse((string)((Button)sender).CommandParameter);
            // On the confirm screen the digits act as choices: 1 accepts and goes on to analysis,
            // while 2 rejects and opens an empty editor.
            if(State == States.PgmlConfirmResults)
            {
                if(number == 1) PrepareToAnalyze();
                else if (number == 2)
                {
                    State = States.PgmlRejectResults;
                    ParameterValue = 0;
                    ParameterEditing = 0;
                    ParameterDecimal = -1;
                }
            }
            else if (ParameterEditing == 1)
            {
                // Appends a digit. Before a point, 12 followed by 3 gives 123. After a point,
                // "12." followed by 5 gives 12.5 with ParameterDecimal at 1. A fifth decimal digit
                // is dropped, with ParameterDecimal staying at 4.
                if (ParameterDecimal == -1) ParameterValue = ParameterValue * 10.0 + number;
                else
                {
                    ParameterDecimal++;
                    if (ParameterDecimal > 4) ParameterDecimal = 4;
                    else ParameterValue = ParameterValue + Math.Pow(10, -ParameterDecimal) * number;
                }
            }
            else
            {
                // The first digit typed on a value that is not being edited replaces it outright.
                ParameterValue = number;
                ParameterEditing = 1;
                ParameterDecimal = -1;
            }
            TurnShiftButtonOff();
            ScreenUpdate(0, 0);
            DrawButtons();
            return;
        }

        private void DecreaseThresholdButtonClickHandler(object sender, EventArgs e)
        {
            // Divides every threshold bin by 1.1, and the estimation factor only when the dynamic
            // threshold is on. Presses compound: 100 becomes 90.9 after one press and about 62.1
            // after five. The maximum search starts at element 0, so ThresholdValues must not be
            // empty.
            if (CP[Num].DynamicThreshold > 0)
                CP[Num].EstimationFactor = CP[Num].EstimationFactor / 1.1;
            for (int k = 0; k < CP[Num].ThresholdValues.Length; k++)
                CP[Num].ThresholdValues[k] = CP[Num].ThresholdValues[k] / 1.1;
            DrawFFTScreen(0);
            double maxValue = CP[Num].ThresholdValues[0];
            for (int k = 0; k < CP[Num].ThresholdValues.Length; k++)
            {
                if (CP[Num].ThresholdValues[k] > maxValue) maxValue = CP[Num].ThresholdValues[k];
            }
            TextBox1.Text = "Decreased Threshold";
            TextBox2.Text = "Max. Threshold: " + maxValue.ToString("F0");
            TextBox3.Text = "Estimation Factor: " + CP[Num].EstimationFactor.ToString("F0");
            DrawButtons();
            return;
        }
        private void ThresholdButtonClickHandler(object sender, EventArgs e)
        {
            // Jumps straight into parameter entry at 8, the threshold-method parameter.
            State = States.Parameters;
            NewParameter(8);
            ScreenUpdate(0, 0);
            DrawButtons();
            return;
        }
        private async void IncreaseThresholdButtonClickHandler(object sender, EventArgs e)
        {
            // Mirror of the decrease key: multiplies by 1.1, so 100 becomes 110. One decrease
            // followed by one increase returns to the starting value apart from rounding.
            if (CP[Num].DynamicThreshold > 0)
                CP[Num].EstimationFactor = CP[Num].EstimationFactor * 1.1;
            for (int k = 0; k < CP[Num].ThresholdValues.Length; k++)
                CP[Num].ThresholdValues[k] = CP[Num].ThresholdValues[k] * 1.1;
            DrawFFTScreen(0);
            double maxValue = CP[Num].ThresholdValues[0];
            for (int k = 0; k < CP[Num].ThresholdValues.Length; k++)
            {
                if (CP[Num].ThresholdValues[k] > maxValue) maxValue = CP[Num].ThresholdValues[k];
            }
            TextBox1.Text = "Increased Threshold";
            TextBox2.Text = "Max. Threshold: " + maxValue.ToString("F0");
            TextBox3.Text = "Estimation Factor: " + CP[Num].EstimationFactor.ToString("F0");
            DrawButtons();
            return;
        }
        private void SummaryButtonClickHandler(object sender, EventArgs e)
        {
            // The summary text is written before the summary view is added; the settings view is
            // removed as well in case it was open.
            WriteToSummary();
            MenuStackLayout.Remove(_viewButtons);
            MenuStackLayout.Remove(_viewSettings);
            MenuStackLayout.Add(_bnCloseSettings);
            MenuStackLayout.Add(_viewSummary);
            ScreenUpdate(0, 0);
            DrawButtons();
            return;
        }
        private void PlayButtonClickHandler(object sender, EventArgs e)
        {
            // Ignored while playing or recording. The state is saved so playback can later be
            // left; the rate passed is the same 44100 the recording time is divided by.
            if (State != States.Playing && State != States.Recording)
            {
                StateBeforePlaying = State;
                PlayStart(44100);
            }
            ScreenUpdate(0, 0);
            DrawButtons();
            return;
        }
        private async void SaveDefaultButtonClickHandler(object sender, EventArgs e)
        {
            // If storage permission is refused, the handler returns without saving and without
            // refreshing the screen.
            if (!await PermissionHelper.CheckOrRequestStorageWritePermission())
            {
                return;
            }
            await SaveDefaultFileToPhone();
            ScreenUpdate(0, 0);
            DrawButtons();
            return;
        }
        private void ReselectButtonClickHandler(object sender, EventArgs e)
        {
            Reselect();
            ScreenUpdate(0, 0);
            DrawButtons();
            return;
        }
        private async void ResetButtonClickHandler(object sender, EventArgs e)
        {
            await Reset();
            ScreenUpdate(0, 0);
            DrawButtons();
            return;
        }
        private void InitButtonClickHandler(object sender, EventArgs e)
        {
            Restart();
            ScreenUpdate(0, 0);
            DrawButtons();
            return;
        }

        private void DecimalButtonClickHandler(object sender, EventArgs e)
        {
            if (State == States.Parameters)
            {
                // Parameter 7 takes whole numbers only, so the point key is ignored there. A
                // second point on a value that already has one changes nothing.
                if (Parameter == 7) { return; } //condition to avoid writing decimals in "machine tool"
                else
                {
                    if (ParameterEditing == 1)
                    {
                        if (ParameterDecimal == -1)
                        {
                            ParameterDecimal = 0;
                        }
                    }
                    else//EditingParameter==0
                    {
                        // A point typed before any digit starts the value as "0.".
                        ParameterValue = 0; ParameterEditing = 1; ParameterDecimal = 0;
                    }
                }                
            }
            TurnShiftButtonOff();
            ScreenUpdate(0, 0);
            DrawButtons();
            return;
        }

        private async void SaveButtonClickHandler(object sender, EventArgs e)
        {
            if (!await PermissionHelper.CheckOrRequestStorageWritePermission())
            {
                return;
            }
            await SaveFileToPhone();
            ScreenUpdate(0, 0);
            DrawButtons();
            return;
        }

        private async void LoadButtonClickHandler(object sender, EventArgs e)
        {
            if (!await PermissionHelper.CheckOrRequestStorageReadPermission())
            { 
                return;
            }
            // After a load in parameter entry, NewParameter redisplays the current parameter from
            // the loaded data.
            await FileOpen(true);
            if(State == States.Parameters) NewParameter(Parameter);
            ScreenUpdate(0, 0);
            DrawButtons();
            return;
        }

        private void BnCloseSettingsClicked(object sender, EventArgs e)
        {
            // Preferences are saved first. All three panel views are removed whichever of them is
            // open, and the button panel returns.
            SavePreferences();
            MenuStackLayout.Remove(_bnCloseSettings);
            MenuStackLayout.Remove(_viewSettings);
            MenuStackLayout.Remove(_viewSummary);
            MenuStackLayout.Add(_viewButtons);
            if (State == States.Parameters)
            {
                NewParameter(Parameter);
                ScreenUpdate(0, 0);
            }
        }

        private async void BnBuy10Clicked(object sender, EventArgs e)
        {
            // Preferences are saved right after the purchase so the new RegulationsPurchased count
            // persists, then the settings panel shows it.
            await PurchaseRegulations(10);
            SavePreferences();
            WriteToParams();
        }
        private async void BnBuy100Clicked(object sender, EventArgs e)
        {
            await PurchaseRegulations(100);
            SavePreferences();
            WriteToParams();
        }
        private async void BnBuy500Clicked(object sender, EventArgs e)
        {
            await PurchaseRegulations(500);
            SavePreferences();
            WriteToParams();
        }

        private async void BnHistoryClicked(object sender, EventArgs e)
        {
            // Max depth of cut is converted into the display units before it goes to the lobing
            // diagram, which also receives the full MP and CP arrays.
            double maxDepthOfCut;
            if (PreferencesParams.MetricUnits == 1)
            {
                maxDepthOfCut = MP[Num].MaxDepthOfCut * 1000;//in mm
            }
            else
            {
                maxDepthOfCut = MP[Num].MaxDepthOfCut * Units.mToInches;//in inches
            }
            LobingDiagramModal lobingDiagramModal = new LobingDiagramModal(PgmlRuns[Num], MP[Num].MinSpeed, MP[Num].MaxSpeed, maxDepthOfCut, Num, PreferencesParams.MetricUnits, MP, CP);
            await Application.Current.MainPage.Navigation.PushModalAsync(lobingDiagramModal, true);
            return;
        }

        private void LoadPreferences()
        {
            // Defaults apply when a key is absent: metric on, folder "default", feed rate index 1.
            // "RP" is read as a string (empty if absent) and passed through FI; SavePreferences
            // writes the same key through TI.
            PreferencesParams.MetricUnits = Preferences.Default.Get("MetricUnits",1);
            PreferencesParams.FtpFolder = Preferences.Default.Get("FtpFolder", "default");
            MyFeedrate = Preferences.Default.Get("UseFeedrate", 1);
            PreferencesParams.RegulationsPurchased = FI(Preferences.Default.Get("RP", ""));
        }

        private void SavePreferences()
        {
            Preferences.Default.Set("MetricUnits", PreferencesParams.MetricUnits);
            Preferences.Default.Set("FtpFolder", PreferencesParams.FtpFolder);
            Preferences.Default.Set("UseFeedrate", MyFeedrate);
            Preferences.Default.Set("RP", TI(PreferencesParams.RegulationsPurchased));
        }

        public void ErrorMessage(String err)
        {
        }

        /// <summary>
        /// ChooseFileToSend sends nothing itself. It only chooses a file and stores its paths in
        /// SendFileFull and SendFileShort. The timer callback then performs the FTP upload.
        /// </summary>
        public async void ChooseFileToSend()
        {
            string fileFullPath = "";
            string fileShortPath = "";
            
            var action = await DisplayActionSheet("SEND FILE", "Cancel", null, "Send the Current File", "Send a Saved File");
            if (action == "Send the Current File")
            {
                // An unsaved current file is saved but not queued: after saving, the method
                // returns, and the user must press Send again.
                if (FileSaved == 0)
                {
                    if (!await PermissionHelper.CheckOrRequestStorageWritePermission())
                    {
                        return;
                    }
                    await DisplayAlert("SAVE REQUIRED", "You must save this file before sending it.", "OK");
                    await SaveFileToPhone();
                    return;
                }
                else
                {
                    fileFullPath = FileName;
                }
            }
            else if(action == "Send a Saved File")
            {
                // A cancelled picker leaves nothing queued.
                var result = await OpenFilePickerAsync(".hr4");
                if(result == null)
                {
                    return;
                }
                else
                {
                    fileFullPath = result;
                }
            }
            else
            {
                return;
            }

            fileShortPath = System.IO.Path.GetFileName(fileFullPath);

            if (!System.IO.File.Exists(fileFullPath))
            {
                await DisplayAlert("File Not Found", fileShortPath, "OK");
                return;
            }
            
            // Setting these fields is what queues the upload for the timer.
            SendFileFull = fileFullPath;
            SendFileShort = fileShortPath;
        }

        public async void SendViaFtp()
        {
            // The paths are copied and the shared fields cleared at once, so later timer ticks do
            // not start the same upload again.
            string fileFullPath = SendFileFull;
            string fileShortPath = SendFileShort;
            SendFileFull = "";
            SendFileShort = "";



            // The remote folder is built from the FtpFolder preference, one subfolder per user
            // setting.
            string remotefolder = "/Shared Folders/Harmonizer/Uploads/Android/" + PreferencesParams.FtpFolder + "/";
            string user = "YOUR_FTP_USER";
            string password = "YOUR_FTP_PASSWORD";

            using (FtpClient fftp = new FtpClient("ftp://uploads.example", user, password))
            {
                // Implicit TLS pinned to TLS 1.2. Connect, the folder calls and UploadFile are
                // synchronous calls of the FluentFTP client, so they run inside the calling timer
                // tick.
                fftp.EncryptionMode = FtpEncryptionMode.Implicit;
                fftp.SslProtocols = SslProtocols.Tls12;
                try
                {
                    fftp.Connect();
                }
                catch
                {
                    await DisplayAlert("Send Error", "Error Connecting to Server.", "OK");
                    return;
                }

                try
                {
                    // The folder is created only when it is missing. Each stage shows its own
                    // alert and returns on failure, and the using block disposes the client on
                    // every path.
                    if (!fftp.DirectoryExists(remotefolder))
                    {
                        fftp.CreateDirectory(remotefolder);
                    }
                }
                catch
                {
                    await DisplayAlert("Send Error", "Error Locating/Creating Folder: " + remotefolder, "OK");
                    return;
                }
                string remoteFile = remotefolder + fileShortPath;
                // A '#' in the file name is written as %23 in the remote path.
                remoteFile = remoteFile.Replace("#", "%23");
                try
                {
                    fftp.UploadFile(fileFullPath, remoteFile);
                    ScreenUpdate(0, 0);
                }
                catch
                {
                    await DisplayAlert("Send Error", "Error Sending File: " + fileShortPath, "OK");
                    return;
                }
            }
            await DisplayAlert("File Sent Successfully:", fileShortPath, "OK");
        }

        public async void SendViaFtpWebRequest()
        {
            // Takes the queued paths and clears the shared fields, as SendViaFtp does.
            string fileFullPath = SendFileFull;
            string fileShortPath = SendFileShort;
            SendFileFull = "";
            SendFileShort = "";
            
            Uri serverUriFolder;
            serverUriFolder = new Uri("ftp://uploads.example/Shared Folders/Harmonizer/Uploads/Android/" + PreferencesParams.FtpFolder);
            int status = 0;
            Exception error = null;
            try
            {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(serverUriFolder);
                // First request creates the remote folder. A failure whose message contains
                // "already exists" is treated as success; any other failure alerts and stops.
                request.Method = WebRequestMethods.Ftp.MakeDirectory;
                request.EnableSsl = true;
                request.Credentials = new NetworkCredential("YOUR_FTP_USER", "YOUR_FTP_PASSWORD");
                request.UsePassive = true;
                request.UseBinary = false; // for text or false for binary file
                request.KeepAlive = false;
                using FtpWebResponse response1 = (FtpWebResponse)request.GetResponse();
                Stream ftpStream = response1.GetResponseStream();
                ftpStream.Close();
                response1.Close();
            }
            catch (Exception ex)
            {
                error = ex;
                status = 1;
            }
            if (status == 1 && !error.Message.Contains("already exists"))
            {
                ScreenUpdate(0, 0);
                await DisplayAlert("Send Folder Error: ", error.Message, "OK");
                return;
            }
            //finished make folder section
            Uri serverUriFile;
            serverUriFile = new Uri("ftp://uploads.example/Shared Folders/Harmonizer/Uploads/Android/" + PreferencesParams.FtpFolder + "/" + fileShortPath);
            status = 0;
            try
            {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(serverUriFile);
                request.Method = WebRequestMethods.Ftp.UploadFile;// Upload a file.
                request.EnableSsl = true;
                request.UseBinary = true;
                request.UsePassive = true;
                request.KeepAlive = false;
                request.Timeout = -1;
                request.AuthenticationLevel = System.Net.Security.AuthenticationLevel.None;
                request.Credentials = new NetworkCredential("YOUR_FTP_USER", "YOUR_FTP_PASSWORD");
                using StreamReader sourceStream = new StreamReader(fileFullPath);
                byte[] fileContents = Encoding.UTF8.GetBytes(sourceStream.ReadToEnd());
                sourceStream.Close();
                request.ContentLength = fileContents.Length;
                using Stream requestStream = request.GetRequestStream();
                requestStream.Write(fileContents, 0, fileContents.Length);
                requestStream.Close();
                requestStream.Dispose();
                
                using FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                response.Close();
                response.Dispose();
            }
            catch (Exception ex)
            {
                error = ex;
                status = 1;
            }
            if (status == 1)
            {
                ScreenUpdate(0, 0);
                await DisplayAlert("Send File Error: ", error.Message, "OK");
                return;
            }
            ScreenUpdate(0, 0);
            await DisplayAlert("File Sent Successfully:", fileShortPath, "OK");
            return;
        }

        public async Task MainTimerCallback()
        {
            // Two-tick upload. The first tick with a queued file only writes the wait message. The
            // next tick finds that message in place and calls SendViaFtp, so the message is on
            // screen before the upload starts.
            if(SendFileFull.Length > 1 && TextBox2.Text != "Sending File, Please Wait...")
            {
                TextBox1.Text = "";
                TextBox2.Text = "Sending File, Please Wait...";
                TextBox3.Text = "";
            }
            else if (SendFileFull.Length > 1)
            {
                SendViaFtp();
            }
            
            int Index;

            // Playback converts the sample index to seconds using the run's sound rate. When there
            // is no sound data, or fewer than 5001 samples remain, pre-analysis starts. The early
            // return keeps analysis out of this tick.
            if (State == States.Playing)
            {
                recordingService.PlayContinue(out Index);
                PlayTime = Index / (1.0 * SP[Num].SoundFreq);
                DrawSoundScreen(Index);
                if (SP[Num].SoundDataA == null || Index >= SP[Num].SoundDataA.Length - 5001)
                {
                    PrepareToPreAnalyze();
                }
                ScreenUpdate(0, 0);
                return;
            }
            else if (Recording == 1)
            {
                // Recording is polled through the Recording flag rather than State. The status
                // string "Complete" from the service ends the recording.
                string status = recordingService.RecordingContinue(SP[Num], out Index);
                DrawSoundScreen(Index);
                LastStatus = status;
                Time = (Index / 44100.0);
                if (status == "Complete") RecordingStop(true);
                ScreenUpdate(0, 0);
            }
            if (State == States.PreAnalyzing)
            {
                // Pre-analysis handles one FFT window per tick. When alarms appear it records the
                // tuned speed once, keeping the first value, and it moves to Payment after the
                // last sample.
                if (AnalyzeIndex < SP[Num].SoundDataA.Length)
                {
                    SP[Num].SoundIndex = AnalyzeIndex;
                    GetFFTFromSoundArray();
                    if (CP[Num].SpindleSpeedTune == 1) FineTuneSpindleSpeed();
                    FilterData();
                    if (CP[Num].DynamicThreshold == 1)
                    {
                        EstimateChatterThreshold();
                    }
                    int numAlarms = IncrementAlarms();
                    if (numAlarms > 0 && PreSpeed == 0) //only change to tuned rpm if it was not changed before
                    {
                        PreSpeed = MP[Num].TunedSpeed;
                    }
                    DrawFFTScreen(0);
                    int Threshold;
                    // Step between windows. With FFTSize 16, a step-over of 2 advances 65536 / 4 =
                    // 16384 samples and 4 advances a full 65536. A step-over of 0 or any other
                    // value advances by a single sample.
                    switch (CP[Num].FFTStepOver)
                    {
                        case 1: Threshold = (int)(Math.Pow(2, CP[Num].FFTSize) / 8); break;
                        case 2: Threshold = (int)(Math.Pow(2, CP[Num].FFTSize) / 4); break;
                        case 3: Threshold = (int)(Math.Pow(2, CP[Num].FFTSize) / 2); break;
                        case 4: Threshold = (int)(Math.Pow(2, CP[Num].FFTSize)); break;
                        default: Threshold = 1; break;
                    }
                    AnalyzeIndex = AnalyzeIndex + Threshold;
                }
                else { State = States.Payment; }
                ScreenUpdate(0, 0);
            }
            else if (State == States.Analyzing)
            {
                if (AnalyzeIndex < SP[Num].SoundDataA.Length)
                {
                    SP[Num].SoundIndex = AnalyzeIndex;
                    GetFFTFromSoundArray();
                    if (CP[Num].SpindleSpeedTune == 1) FineTuneSpindleSpeed();
                    FilterData();
                    if (CP[Num].DynamicThreshold == 1)
                    {
                        EstimateChatterThreshold();
                    }

                    int numAlarms = IncrementAlarms();
                    // At the first window that raises alarms, chatter is regulated and the state
                    // is chosen from the result: parameter 35 under strategy 3, ChatterFound2
                    // otherwise, and ChatterError on a non-zero status. AnalyzeIndex is moved to
                    // the end to mark the scan finished.
                    if (numAlarms > 0)
                    {
                        DrawFFTScreen(2);
                        var status = await RegulateChatter(0,0);
                        if (status == 0)
                        {
                            if(CP[Num].RegulationStrategy == 3)
                            {
                                State = States.Parameters;
                                NewParameter(35);
                            }
                            else State = States.ChatterFound2;
                        }
                        else State = States.ChatterError;
                        AnalyzeIndex = SP[Num].SoundDataA.Length;
                    }
                    else
                    {
                        DrawFFTScreen(1);
                        int Threshold;
                        switch (CP[Num].FFTStepOver)
                        {
                            case 1: Threshold = (int)(Math.Pow(2, CP[Num].FFTSize) / 8); break;
                            case 2: Threshold = (int)(Math.Pow(2, CP[Num].FFTSize) / 4); break;
                            case 3: Threshold = (int)(Math.Pow(2, CP[Num].FFTSize) / 2); break;
                            case 4: Threshold = (int)(Math.Pow(2, CP[Num].FFTSize)); break;
                            default: Threshold = 1; break;
                        }
                        AnalyzeIndex = AnalyzeIndex + Threshold;
                    }
                }
                else
                {
                    // A scan that reaches the end without alarms still regulates under strategy 3;
                    // otherwise it takes the no-chatter path and shows ChatterNotFound.
                    if (CP[Num].RegulationStrategy == 3)
                    {
                        var status = await RegulateChatter(0, 0);
                        if(status == 0)
                        {
                            State = States.Parameters;
                            NewParameter(35);
                        }
                        else State = States.ChatterError;
                    }
                    else
                    {
                        RegulateWithoutChatter();
                        State = States.ChatterNotFound;
                    }
                }
                ScreenUpdate(0, 0);
            }
        }
    }

}
