/*
 * Handles the Enter key as a step in a state machine held in State, and loads and prepares data
 * for that machine. In the Parameters state the entered ParameterValue is checked against the
 * range for the current Parameter, converted from display units into the model for index Num, and
 * NewParameter then loads the next prompt's current value back in display units. EnterPress and
 * NewParameter must therefore stay exact inverses for every prompt. In other states Enter starts a
 * recording, stops or skips analysis, spends one purchased regulation, or steps through chatter
 * results. OpenDefaultFile fills the model from an XML file, and PrepareToPreAnalyze and
 * PrepareToAnalyze reset the analysis position before switching State.
 */
using Plugin.InAppBilling;
using FluentFTP;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Xml;

namespace harmonizer_mobile;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Runs once per Enter press. It is async void because it is an event handler, and it awaits
    /// only in prompt 34, Payment and PgmlRejectResults. Every path falls through to the final
    /// ScreenUpdate(0, 0).
    /// </summary>
    async void EnterPress(object sender, EventArgs e)
    {
        switch (State)
        {
            // InitDefaults runs before the first prompt so that NewParameter shows the default
            // values. Regulation strategy 3 starts at the flute count and skips both speed
            // prompts.
            case States.Startup:
                State = States.Parameters;
                InitDefaults();
                if (CP[Num].RegulationStrategy == 3)
                    NewParameter(3); // Number of Flutes
                else
                    NewParameter(1); // Max Speed
                break;
            // Each prompt accepts ParameterValue only inside its own range. A rejected entry sets
            // ParameterValue to 0 and leaves Parameter unchanged, so the same prompt stays up for
            // a new entry. An accepted entry is stored, then the code either calls NewParameter or
            // changes State.
            case States.Parameters:
                int parameter = Parameter;
                switch (parameter)
                {
                    case 1: // Max Speed
                        // When SurfaceSpeed is 0 the entry is taken directly as RPM. Otherwise it
                        // is divided by the cutter circumference π·CutDiameter. For example, a
                        // metric entry of 100 with CutDiameter 0.01 gives 100 / 0.031416 ≈ 3183.
                        // The English branch scales the circumference by Units.mToInches / 12
                        // first.
                        if ((ParameterValue >= 1) && (ParameterValue <= 100000))
                        {
                            if (PreferencesParams.SurfaceSpeed == 0)
                                MP[Num].MaxSpeed = (int)ParameterValue;
                            else if (PreferencesParams.MetricUnits == 1)
                                MP[Num].MaxSpeed = (int)Math.Round(ParameterValue / (Tool[Num].CutDiameter * Math.PI));
                            else // Units are English
                                MP[Num].MaxSpeed = (int)Math.Round(ParameterValue / (Tool[Num].CutDiameter * Math.PI * Units.mToInches / 12));
                            // With strategy 3 the spindle speed prompt (2) is skipped, so prompt 3
                            // follows.
                            if (CP[Num].RegulationStrategy == 3) //Pre Gain Mapping Lobing
                                NewParameter(Parameter + 2);
                            else
                                NewParameter(Parameter + 1);
                        }
                        else
                            ParameterValue = 0;
                        break;
                    case 2: // Spindle Speed
                        if ((ParameterValue >= 1) && (ParameterValue <= 100000))
                        {
                            // Uses the same conversion as prompt 1, but rounds by adding 0.5
                            // before the int cast, which rounds halves up for these positive
                            // values.
                            if (PreferencesParams.SurfaceSpeed == 0)
                                MP[Num].SpindleSpeed = (int)ParameterValue;
                            else if (PreferencesParams.MetricUnits == 1)
                                MP[Num].SpindleSpeed = (int)(0.5 + ParameterValue / (Tool[Num].CutDiameter * Math.PI));
                            else // Units are English
                                MP[Num].SpindleSpeed = (int)(0.5 + ParameterValue / (Tool[Num].CutDiameter * Math.PI * Units.mToInches / 12));
                            // TunedSpeed is reset so that it starts from the speed just entered.
                            MP[Num].TunedSpeed = MP[Num].SpindleSpeed;
                            // RestartFlag 1 skips the rest of the setup and goes straight to
                            // RecordReady. Otherwise prompt 3 follows whatever the SurfaceSpeed
                            // setting.
                            if (RestartFlag == 1)
                                State = States.RecordReady;
                            else if (PreferencesParams.SurfaceSpeed == 1)
                                NewParameter(Parameter + 1);
                            else
                                NewParameter(Parameter + 1);
                        }
                        else
                            ParameterValue = 0;
                        break;
                    case 3: // Number of Flutes
                        if ((ParameterValue >= 1) && (ParameterValue <= 100))
                        {
                            // The cast keeps only the integer part, so 4.7 flutes is stored as 4.
                            Tool[Num].SetFlutes((int)ParameterValue);
                            NewParameter(Parameter + 1); // Chip Load
                        }
                        else
                            ParameterValue = 0;
                        break;
                    case 4: // Chip Load
                        if (ParameterValue > 0)
                        {
                            // MyFeedrate decides how the entry relates to ChipLoad, and each
                            // branch inverts the matching branch in NewParameter. Any value
                            // outside 1–4 is handled as mode 0.
                            switch (MyFeedrate)
                            {
                                case 0:
                                default:
                                    if (PreferencesParams.MetricUnits == 1)
                                        MP[Num].ChipLoad = ParameterValue * 0.001;
                                    else
                                        MP[Num].ChipLoad = ParameterValue * Units.InchesTom;
                                    break;
                                case 1:
                                    if (PreferencesParams.MetricUnits == 1)
                                        MP[Num].ChipLoad = ParameterValue * 0.001 / (MP[Num].SpindleSpeed * Tool[Num].Flutes);
                                    else
                                        MP[Num].ChipLoad = ParameterValue * Units.InchesTom / (MP[Num].SpindleSpeed * Tool[Num].Flutes);
                                    break;
                                case 2:
                                    // Mode 2 takes a percent of CutDiameter: 2 with CutDiameter
                                    // 0.01 gives 0.0002. Mode 4 also divides that result across
                                    // the flutes.
                                    MP[Num].ChipLoad = ParameterValue * 0.01 * Tool[Num].CutDiameter;
                                    break;
                                case 3:
                                    if (PreferencesParams.MetricUnits == 1)
                                        MP[Num].ChipLoad = ParameterValue * 0.001 / (Tool[Num].Flutes);
                                    else
                                        MP[Num].ChipLoad = ParameterValue * Units.InchesTom / (Tool[Num].Flutes);
                                    break;
                                case 4:
                                    MP[Num].ChipLoad = ParameterValue * 0.01 * Tool[Num].CutDiameter / (Tool[Num].Flutes);
                                    break;
                            }
                            // Modes 1 to 4 read SpindleSpeed, Flutes and CutDiameter exactly as
                            // they stand when Enter is pressed.
                            NewParameter(Parameter + 1); // CutDiameter
                        }
                        else
                            ParameterValue = 0;
                        break;
                    case 5: // CutDiameter
                        // Accepts 0 to 1000 in display units. Metric entries are scaled by 0.001
                        // and English entries are divided by Units.mToInches, which inverts
                        // NewParameter's display scaling.
                        if ((ParameterValue >= 0) && (ParameterValue <= 1000))
                        {
                            if (PreferencesParams.MetricUnits == 1)
                                Tool[Num].CutDiameter = ParameterValue * 0.001;
                            else
                                Tool[Num].CutDiameter = ParameterValue / Units.mToInches;
                            NewParameter(Parameter + 1); // Material Group
                        }
                        else
                            ParameterValue = 0;
                        break;
                    case 6: // Material Group
                        // Each group writes a fixed preset into Material[Num]. NewParameter later
                        // recognises the group only by exact equality on PDlambda, so the five
                        // PDlambda values must stay distinct.
                        if ((ParameterValue >= 1) && (ParameterValue <= 5))
                        {
                            if (ParameterValue == 1)
                            {
                                Material[Num].CustName = "N1";
                                Material[Num].Name = "2025, 5050, 7050, 1000, 2017";
                                Material[Num].Group = "Wrought Aluminum";
                                Material[Num].Ks = 8.5e8;
                                Material[Num].PDlambda = 0.0006;
                            }
                            if (ParameterValue == 2)
                            {
                                Material[Num].CustName = "P0";
                                Material[Num].Name = "A36, 1008, 1010, 1018 - 1029, 1108, 1117";
                                Material[Num].Group = "Low-Carbon Steels, Long Chipping";
                                Material[Num].Ks = 1650000000;
                                Material[Num].PDlambda = 0.0008;
                            }
                            if (ParameterValue == 3)
                            {
                                Material[Num].CustName = "K1";
                                Material[Num].Name = "Class 20, 25, 30, 35, 40, 45, 50, 55, 60, G1800, G3000, G3500, G4000";
                                Material[Num].Group = "Gray Cast Iron";
                                Material[Num].Ks = 1100000000;
                                Material[Num].PDlambda = 0.0003;
                            }
                            if (ParameterValue == 4)
                            {
                                Material[Num].CustName = "S4";
                                Material[Num].Name = "6AL14";
                                Material[Num].Group = "Titanium and Titanium Alloys";
                                Material[Num].Ks = 1775000000;
                                Material[Num].PDlambda = 0.0012;
                            }
                            if (ParameterValue == 5)
                            {
                                Material[Num].CustName = "M1";
                                Material[Num].Name = "200 Series, 301, 302, 304, 304L, 309";
                                Material[Num].Group = "Austenitic Stainless Steel";
                                Material[Num].Ks = 2100000000;
                                Material[Num].PDlambda = 0.0016;
                            }
                            // Adding 2 jumps from prompt 6 to prompt 8, so the sampling time
                            // prompt (7) is not shown on this path.
                            NewParameter(Parameter + 2); // Dynamic Threshold
                        }
                        else
                            ParameterValue = 0;
                        break;
                    case 7: // Sampling Time
                        // FFTSize is first clamped to 8..18. The time is then raised to at least
                        // 2^FFTSize / 44100, the length of one FFT block at 44100 samples per
                        // second. With FFTSize 18 that is 262144 / 44100 ≈ 5.94, so an entry of 5
                        // becomes about 5.94. With FFTSize 17 the limit is ≈ 2.97, which the lower
                        // bound of 5 already covers.
                        if ((ParameterValue >= 5) && (ParameterValue <= 60))
                        {
                            if (CP[Num].FFTSize < 8)
                                CP[Num].FFTSize = 8;
                            if (CP[Num].FFTSize > 18)
                                CP[Num].FFTSize = 18;
                            if (ParameterValue < Math.Pow(2, CP[Num].FFTSize) / 44100)
                                ParameterValue = Math.Pow(2, CP[Num].FFTSize) / 44100;
                            HP.RecordTime = ParameterValue;
                            NewParameter(Parameter + 1); // Dynamic Threshold
                        }
                        else
                            ParameterValue = 0;
                        break;
                    case 8: // Dynamic Threshold
                        // Temp truncates, so 2.9 acts as 2. Entries 1–3 store DynamicThreshold as
                        // 0–2, while 0 keeps the stored mode. Entries 0 and 2 go to RecordReady, 1
                        // asks for a fixed threshold, and 3 records the background first through
                        // BackgroundReady.
                        int Temp = (int)ParameterValue;
                        if ((ParameterValue >= 0) && (ParameterValue <= 3))
                        {
                            if ((Temp >= 1) && (Temp <= 3))
                                CP[Num].DynamicThreshold = (int)ParameterValue - 1;
                            switch (Temp)
                            {
                                case 0:
                                    State = States.RecordReady;
                                    break;
                                case 1:
                                    NewParameter(Parameter + 1); //Threshold
                                    break;
                                case 2:
                                    State = States.RecordReady;
                                    break;
                                case 3:
                                    State = States.BackgroundReady;
                                    break;
                                default:
                                    NewParameter(Parameter + 1); //Threshold
                                    break;
                            }
                        }
                        else
                            ParameterValue = 0;
                        break;
                    case 9: // Threshold
                        if ((ParameterValue > 0) && (ParameterValue <= 1000000))
                        {
                            // Replaces any earlier array with a single threshold. Strategy 3
                            // continues to prompt 34 (9 + 25); other strategies are ready to
                            // record.
                            CP[Num].ThresholdValues = new double[1];
                            CP[Num].ThresholdValues[0] = ParameterValue;
                            if (CP[Num].RegulationStrategy == 3)
                                NewParameter(9 + 25);
                            else
                                State = States.RecordReady;
                        }
                        else
                            ParameterValue = 0;
                        break;
                    case 27: // Dynamic Range Mode
                        // Accepts 1–5. Each entry opens the next prompt, except 5, which goes to
                        // RecordReady without further settings.
                        if ((ParameterValue >= 1) && (ParameterValue <= 5))
                        {
                            switch (ParameterValue)
                            {
                                case 0:
                                    break;
                                case 1:
                                    NewParameter(28); // Old Dynamic Range
                                    break;
                                case 2:
                                    NewParameter(31); // Dynamic Range
                                    break;
                                case 3:
                                    NewParameter(30); // Regulation
                                    break;
                                case 4:
                                    NewParameter(29); // Manual Range
                                    break;
                                case 5:
                                    State = States.RecordReady; // PostRun without Regulation
                                    break;
                            }
                        }
                        else
                            ParameterValue = 0;
                        break;
                    case 28: // Dynamic Range
                        if ((ParameterValue >= 1) && (ParameterValue <= 100000))
                        {
                            // Uses the same conversion as prompt 1, but the int cast truncates
                            // toward zero, so 3183.9 becomes 3183. PrepareToPreAnalyze then
                            // restarts pre-analysis with the new limit.
                            if (PreferencesParams.SurfaceSpeed == 0)
                                MP[Num].MaxSpeed = (int)ParameterValue;
                            else if (PreferencesParams.MetricUnits == 1)
                                MP[Num].MaxSpeed = (int)(ParameterValue / (Tool[Num].CutDiameter * Math.PI));
                            else // Units are English
                                MP[Num].MaxSpeed = (int)(ParameterValue / (Tool[Num].CutDiameter * Math.PI * Units.mToInches / 12));
                            PrepareToPreAnalyze();
                        }
                        else
                            ParameterValue = 0;
                        break;
                    case 29: // Target Speed
                        if ((ParameterValue >= 1) && (ParameterValue <= 100000))
                        {
                            // Uses the prompt 2 conversion with truncation. TunedSpeed follows the
                            // new speed before pre-analysis restarts.
                            if (PreferencesParams.SurfaceSpeed == 0)
                                MP[Num].SpindleSpeed = (int)ParameterValue;
                            else if (PreferencesParams.MetricUnits == 1)
                                MP[Num].SpindleSpeed = (int)(ParameterValue / (Tool[Num].CutDiameter * Math.PI));
                            else
                                MP[Num].SpindleSpeed = (int)(ParameterValue / (Tool[Num].CutDiameter * Math.PI * Units.mToInches / 12));
                            MP[Num].TunedSpeed = MP[Num].SpindleSpeed;
                            PrepareToPreAnalyze();
                        }
                        else
                            ParameterValue = 0;
                        break;
                    case 30: // Regulation Strategy
                        if ((ParameterValue >= 0) && (ParameterValue <= 2))
                        {
                            // Menu entries 0–2 are stored as RegulationStrategy 1–3, so entry 2
                            // selects strategy 3. NewParameter subtracts 1 to show it again.
                            CP[Num].RegulationStrategy = (int)ParameterValue + 1;
                            PrepareToPreAnalyze();
                        }
                        else
                            ParameterValue = 0;
                        break;
                    case 31: // Dynamic Range
                        if ((ParameterValue >= 0) && (ParameterValue <= 3))
                        {
                            // Entry 3 is accepted only when DynamicThreshold is already 2, meaning
                            // mode 3 was chosen earlier. Otherwise ParameterValue is reset to 0
                            // and the break leaves prompt 31.
                            if ((ParameterValue == 3) && (CP[Num].DynamicThreshold != 2)) // PlayBack
                            {
                                ParameterValue = 0;
                                break;
                            }
                            Temp = (int)ParameterValue;
                            if ((Temp >= 1) && (Temp <= 3))
                                CP[Num].DynamicThreshold = (int)ParameterValue - 1;
                            // Mode 0 goes straight to full analysis without pre-analysis. Mode 1
                            // asks for a threshold (32), and modes 2 and 3 ask for the estimation
                            // factor (33).
                            switch (Temp)
                            {
                                case 0:
                                    PrepareToAnalyze();
                                    break;
                                case 1:
                                    NewParameter(32);  // Threshold
                                    break;
                                case 2:
                                    NewParameter(33);
                                    break;
                                case 3:
                                    NewParameter(33);
                                    break;
                            }
                        }
                        else
                            ParameterValue = 0;
                        break;
                    case 32: // Threshold
                        if ((ParameterValue > 0) && (ParameterValue <= 1000000))
                        {
                            CP[Num].ThresholdValues = new double[1];
                            // The threshold is cast to int before storing, so 12.7 is kept as 12.
                            CP[Num].ThresholdValues[0] = (int)ParameterValue;
                            PrepareToPreAnalyze();
                        }
                        else
                            ParameterValue = 0;
                        break;
                    case 33:
                        if ((ParameterValue > 0) && (ParameterValue <= 1000000))
                        {
                            // Changing the estimation factor rescales every existing threshold by
                            // new/old. For example, going from 2 to 4 doubles each one. An old
                            // factor of 0 leaves them as they are.
                            double OldValue = CP[Num].EstimationFactor;
                            CP[Num].EstimationFactor = ParameterValue;
                            // ThresholdValues must not be null here, because its Length is read
                            // before OldValue is tested.
                            for (int i = 0; i < CP[Num].ThresholdValues.Length && OldValue != 0; i++)
                            {
                                CP[Num].ThresholdValues[i] = CP[Num].ThresholdValues[i] * (CP[Num].EstimationFactor / OldValue);
                            }
                            PrepareToPreAnalyze();
                        }
                        else
                            ParameterValue = 0;
                        break;
                    case 34:
                        // The largest allowed width equals the cutter diameter in display units.
                        // For example, CutDiameter 0.01 in metric allows up to 10.
                        double MaxWidthOfCut = (Tool[Num].CutDiameter) * (PreferencesParams.MetricUnits == 1 ? 1000.0 : Units.mToInches);
                        if ((ParameterValue > 0) && (ParameterValue <= MaxWidthOfCut))
                        {
                            if (PreferencesParams.MetricUnits == 1)
                                MP[Num].WidthOfCut = ParameterValue * 0.001;
                            else
                                MP[Num].WidthOfCut = ParameterValue / Units.mToInches;
                            // Prompt 35 and a repaint are set up before the long computation
                            // starts.
                            NewParameter(Parameter + 1);
                            ScreenUpdate(0, 0);

                            ProgressPopup progressPopup = new ProgressPopup("Initializing...");

                            await Navigation.PushModalAsync(progressPopup, false);
                            // A Progress<int> created on the UI thread posts each report through
                            // the synchronization context it captured. UpdateProgress therefore
                            // runs there while PgmlInitialize runs on a worker thread.
                            var progress = new Progress<int>(value => progressPopup.UpdateProgress(value));
                            // The worker builds a new PgmlEngine each time and runs PgmlInitialize
                            // for Num. It then copies PgmlRuns[Num].RPM, truncated to int, into
                            // SpindleSpeed, TunedSpeed and HarmonizerSpeed, and copies Ap into
                            // DepthOfCut. All of this finishes before the popup is removed.
                            PgmlRunClass Run = await Task.Run(() =>
                            {
                                Pgml = new PgmlEngine();
                                PgmlInitialize(Num, progress);
                                int RPM = (int)(PgmlRuns[Num].RPM);
                                MP[Num].SpindleSpeed = RPM;
                                MP[Num].TunedSpeed = RPM;
                                CP[Num].HarmonizerSpeed = RPM;
                                MP[Num].DepthOfCut = PgmlRuns[Num].Ap;
                                return PgmlRuns[Num];
                            });
                            await Navigation.PopModalAsync();

                            // MaxDepthOfCut is converted for the diagram: multiplied by 1000 in
                            // metric, divided by Units.InchesTom in English.
                            double MaxDepth = (PreferencesParams.MetricUnits == 1) ? MP[Num].MaxDepthOfCut * 1000.0 : MP[Num].MaxDepthOfCut / Units.InchesTom;
                            var modal = new LobingDiagramModal(Run,
                                                               MP[Num].MinSpeed, MP[Num].MaxSpeed,
                                                               MaxDepth,
                                                               Num, PreferencesParams.MetricUnits, MP, CP);

                            await Navigation.PushModalAsync(modal);
                            // Reloads prompt 35, so ParameterValue shows HarmonizerSpeed as it
                            // stands once the modal has been pushed.
                            NewParameter(35); //Once a spindle speed is selected
                            ScreenUpdate(0, 0);
                        }
                        else
                            ParameterValue = 0;
                        break;
                    case 35:
                        // The chosen speed may not exceed MaxSpeed. All three speed fields take
                        // its integer part.
                        if ((ParameterValue >= 1) && (ParameterValue <= MP[Num].MaxSpeed))
                        {
                            MP[Num].SpindleSpeed = (int)ParameterValue;
                            MP[Num].TunedSpeed = (int)ParameterValue;
                            CP[Num].HarmonizerSpeed = (int)ParameterValue;
                            NewParameter(Parameter + 1);
                        }
                        else
                            ParameterValue = 0;
                        break;
                    case 36: // Pgml DOC and Parallel
                        if (ParameterValue >= 0)
                        {
                            // Both negative entries and entries above MaxDepthOfCut in display
                            // units reset to 0. An accepted depth ends the setup at RecordReady.
                            if (ParameterValue <= MP[Num].MaxDepthOfCut * (PreferencesParams.MetricUnits == 1 ? 1000.0 : Units.mToInches))
                            {
                                if (PreferencesParams.MetricUnits == 1)
                                    MP[Num].DepthOfCut = ParameterValue * 0.001;
                                else
                                    MP[Num].DepthOfCut = ParameterValue / Units.mToInches;
                                State = States.RecordReady;
                            }
                            else
                                ParameterValue = 0;
                        }
                        else
                            ParameterValue = 0;
                        break;
                }
                break;
            case States.BackgroundReady:
                // Ignored while recording or playing. Uses the fixed 44100 rate with no looping,
                // and clamps FFTSize the same way as prompt 7. State becomes BackgroundRunning
                // before RecordingStart is called.
                if ((Recording == 0) && (Playing == 0))
                {
                    HP.RecordFrequency = 44100;
                    HP.RecordLooping = 0;
                    if (CP[Num].FFTSize < 8) CP[Num].FFTSize = 8;
                    if (CP[Num].FFTSize > 18) CP[Num].FFTSize = 18;
                    State = States.BackgroundRunning;
                    RecordingStart();
                }
                break;
            case States.BackgroundComplete:
                State = States.RecordReady;
                break;
            case States.BackgroundError:
                State = States.Parameters;
                // After a background error, the user returns to the dynamic threshold prompt (8)
                // to choose a mode again.
                NewParameter(8);
                break;
            case States.RecordReady:
                if ((Recording == 0) && (Playing == 0))
                {
                    // For index 0, GoodToGo is cleared at each new recording. Only the Payment
                    // state sets it back to 1.
                    if (Num == 0) GoodToGo = 0;
                    State = States.Recording;
                    HP.RecordFrequency = 44100;
                    HP.RecordLooping = 0;
                    RecordingStart();
                }
                break;
            case States.Recording:
                // RecordingStop starts the pre-analysis of what was recorded so far.
                RecordingStop();
                break;
            case States.Playing:
                // Returns to whatever state was saved in StateBeforePlaying.
                State = StateBeforePlaying;
                break;
            case States.PreAnalyzing:
                // Moves AnalyzeIndex one past SoundDataA.Length for the current Num. Enter changes
                // nothing else here.
                AnalyzeIndex = SP[Num].SoundDataA.Length + 1;
                break;
            case States.Analyzing:
                AnalyzeIndex = SP[Num].SoundDataA.Length + 1;
                break;
            case States.Payment:
                // With zero or fewer purchased regulations, only an alert is shown and State stays
                // the same. Otherwise one regulation is used up and saved before moving on, and
                // the clamp keeps the count from going below 0.
                if (PreferencesParams.RegulationsPurchased <= 0)
                {
                    await DisplayAlert("Unable to Regulate Spindle Speed", "Purchase Additional Regulations on the Options Screen.", "OK");
                }
                else
                {
                    PreferencesParams.RegulationsPurchased -= 1;
                    if (PreferencesParams.RegulationsPurchased < 0) PreferencesParams.RegulationsPurchased = 0;
                    SavePreferences();
                    GoodToGo = 1;
                    // Strategy 3 goes on to confirm results, while the other strategies start the
                    // full analysis.
                    if (CP[Num].RegulationStrategy == 3)
                        State = States.PgmlConfirmResults;
                    else
                        PrepareToAnalyze();
                }
                break;
            case States.ChatterFound2:
                // Chatter results step from ChatterFound2 to ChatterFound3 and then to
                // RecordReady. ChatterNotFound and ChatterError return to RecordReady directly.
                State = States.ChatterFound3;
                break;
            case States.ChatterFound3:
                State = States.RecordReady;
                break;
            case States.ChatterNotFound:
                State = States.RecordReady;
                break;
            case States.ChatterError:
                State = States.RecordReady;
                break;
            case States.PgmlRejectResults:  // Manual Mode
                // RegulateChatter gets the entry's integer part, and a return of 0 counts as
                // success. Under strategy 3 the speed prompt (35) comes back so a new speed can be
                // picked. Other strategies show ChatterFound2, and any nonzero result shows
                // ChatterError.
                if (await RegulateChatter(1, (int)ParameterValue) == 0)
                {
                    if (CP[Num].RegulationStrategy == 3)
                        {
                            State = States.Parameters;
                            NewParameter(35);
                        }
                    else
                       State = States.ChatterFound2;
                }
                else
                    State = States.ChatterError;
                break;
                
        }
        // Runs after every state, including rejected entries, so a reset ParameterValue is shown
        // at once.
        ScreenUpdate(0, 0);
    }

    private async Task OpenDefaultFile()
    {
        // Without storage write permission the method returns silently and nothing is loaded.
        if (!await PermissionHelper.CheckOrRequestStorageWritePermission())
            return;

        string downloadsPath = recordingService.GetDownloadsFolder();
        string fullFolderPath = Path.Combine(downloadsPath, _defaultFolderName);
        string filePath = Path.Combine(fullFolderPath, _defaultFileName);

        // A missing file gets its folder created and default files written before it is read.
        if (!File.Exists(filePath))
        {
            Directory.CreateDirectory(fullFolderPath);
            recordingService.CreateDefaultFiles(filePath);
        }

        // An unreadable file only shows an alert with its path; the model is not reset.
        if (!IsFileReadable(filePath))
        {
            await DisplayAlert("Please delete the default file first then reopen the app and try again.", filePath, "OK");
            return;
        }

        try
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(filePath);
            XmlNodeList elements = doc.GetElementsByTagName("HarmonizerDataFile");
            // The model is reset and reloaded only when a HarmonizerDataFile element exists.
            // WriteToParams runs in either case.
            if (elements.Count != 0)
            {
                ResetEverything();
                HP.FileRead(doc, 0);
                BF.FileRead(doc, 0);
                elements = doc.GetElementsByTagName("CuttingParameters");
                // The count of CuttingParameters elements sets how many entries are loaded. It is
                // captured once, so reassigning elements inside the loop does not change the
                // bound. The model arrays must hold at least that many entries.
                int n, length = elements.Count;
                for (n = 0; n < length; n++)
                {
                    MP[n].FileRead(doc, n);
                    elements = doc.GetElementsByTagName("MachineParameters");
                    // Each of these sections is read by index only when at least n + 1 of them
                    // exist. A missing section leaves that entry's current values in place.
                    if (elements.Count > n)
                        Machine[n].FileRead(elements[n] as XmlElement);
                    elements = doc.GetElementsByTagName("HolderParameters");
                    if (elements.Count > n)
                        Holder[n].FileRead(elements[n] as XmlElement);
                    elements = doc.GetElementsByTagName("ToolParameters");
                    if (elements.Count > n)
                        Tool[n].FileRead(elements[n] as XmlElement);
                    elements = doc.GetElementsByTagName("MaterialParameters");
                    if (elements.Count > n)
                        Material[n].FileRead(elements[n] as XmlElement);
                    // The value -1 marks that no old threshold was read. A positive value after
                    // FileRead becomes a single-element ThresholdValues array.
                    CP[n].OldThreshold = -1;
                    CP[n].FileRead(doc, n);
                    if (CP[n].OldThreshold > 0)
                    {
                        CP[n].ThresholdValues = new double[1] { CP[n].OldThreshold };
                    }
                    SP[n].FileRead(doc, n);
                    // After the loop Num is the last loaded index. With no CuttingParameters
                    // elements it is left unchanged.
                    Num = n;
                }
                CalculateAllAlarms();
                ScaleFFTGraph();
                ScreenUpdate(1, 0);
            }
            WriteToParams();

        }
        catch (Exception e)
        {
            // Any exception while loading or parsing shows an alert with the path. Entries already
            // read stay as they were.
            await DisplayAlert("Error Opening File:", filePath, "OK");
        }

    }
    /// <summary>
    /// Restarts pre-analysis from the first sample. It clears PreSpeed and gives both alarm arrays
    /// 10 fresh zero slots before switching State, then repaints with ScreenUpdate(0, 1).
    /// </summary>
    public void PrepareToPreAnalyze()
    {
        AnalyzeIndex = 0;
        PreSpeed = 0;

        SP[Num].SoundIndex = 0;
        AlarmChatter = new int[10];
        AlarmResonance = new int[10];
        // DynamicThreshold 1 needs 25 threshold slots. An array of any other length is replaced by
        // a zero-filled one, while an existing 25-slot array keeps its values.
        if (CP[Num].DynamicThreshold == 1 && CP[Num].ThresholdValues.Length != 25)
        {
            CP[Num].ThresholdValues = new double[25];
        }

        VerifyRawFFT();
        State = States.PreAnalyzing;
        ScreenUpdate(0, 1);
    }

    /// <summary>
    /// Works like PrepareToPreAnalyze, but keeps PreSpeed and switches to Analyzing. It is used
    /// where pre-analysis is skipped: mode 0 of prompt 31 and the Payment state.
    /// </summary>
    public void PrepareToAnalyze()
    {
        AnalyzeIndex = 0;
        SP[Num].SoundIndex = 0;
        AlarmChatter = new int[10];
        AlarmResonance = new int[10];
        if (CP[Num].DynamicThreshold == 1 && CP[Num].ThresholdValues.Length != 25)
        {
            CP[Num].ThresholdValues = new double[25];
        }

        VerifyRawFFT();
        State = States.Analyzing;
        ScreenUpdate(0, 1);
    }

    /// <summary>
    /// Loads prompt P's current value into ParameterValue in display units, inverting EnterPress's
    /// conversions. A negative P becomes 0, and editing restarts. ParameterDecimal is -1 unless a
    /// case sets it, and an unlisted P leaves ParameterValue unchanged.
    /// </summary>
    public void NewParameter(int P)
    {
        Parameter = P;
        if (Parameter < 0) Parameter = 0;
        ParameterEditing = 0;
        ParameterDecimal = -1;
        switch (Parameter)
        {
            case 1: // Max Speed
                ParameterDecimal = 0;
                // For example, MaxSpeed 3183 with CutDiameter 0.01 in metric shows 3183·π·0.01 ≈
                // 100.00 with 2 decimals. The English branch also multiplies by Units.mToInches /
                // 12.
                if (PreferencesParams.SurfaceSpeed == 0)
                    ParameterValue = MP[Num].MaxSpeed;
                else
                {
                    ParameterDecimal = 2;
                    if (PreferencesParams.MetricUnits == 1)
                        ParameterValue = MP[Num].MaxSpeed * (Math.PI * Tool[Num].CutDiameter);
                    else
                        ParameterValue = MP[Num].MaxSpeed * (Math.PI * Tool[Num].CutDiameter) * Units.mToInches / 12;
                }
                break;
            case 2: // Spindle Speed
                ParameterDecimal = 0;
                if (PreferencesParams.SurfaceSpeed == 0)
                    ParameterValue = MP[Num].SpindleSpeed;
                else
                {
                    ParameterDecimal = 2;
                    if (PreferencesParams.MetricUnits == 1)
                        ParameterValue = MP[Num].SpindleSpeed * (Math.PI * Tool[Num].CutDiameter);
                    else // English Units
                        ParameterValue = MP[Num].SpindleSpeed * (Math.PI * Tool[Num].CutDiameter) * Units.mToInches / 12;
                }
                break;
            case 3: // Number of Flutes
                ParameterDecimal = 0;
                ParameterValue = Tool[Num].Flutes;
                break;
            case 4: // Chip Load
                // For example, mode 1 in metric with ChipLoad 0.00005, 3000 RPM and 4 flutes shows
                // 0.05·3000·4 = 600, with no decimals.
                switch (MyFeedrate)
                {
                    case 0:
                    default:
                        if (PreferencesParams.MetricUnits == 1)
                            ParameterValue = MP[Num].ChipLoad * 1000;
                        else // English units
                            ParameterValue = MP[Num].ChipLoad * Units.mToInches;
                        ParameterDecimal = (PreferencesParams.MetricUnits == 1) ? 3 : 4;
                        break;
                    case 1:
                        if (PreferencesParams.MetricUnits == 1)
                            ParameterValue = MP[Num].ChipLoad * 1000 * MP[Num].SpindleSpeed * Tool[Num].Flutes;
                        else
                            ParameterValue = MP[Num].ChipLoad * Units.mToInches * MP[Num].SpindleSpeed * Tool[Num].Flutes;
                        ParameterDecimal = 0;
                        break;
                    case 3:
                        if (PreferencesParams.MetricUnits == 1)
                            ParameterValue = MP[Num].ChipLoad * Tool[Num].Flutes * 1000;
                        else
                            ParameterValue = MP[Num].ChipLoad * Tool[Num].Flutes * Units.mToInches;
                        ParameterDecimal = (PreferencesParams.MetricUnits == 1) ? 3 : 4;
                        break;
                    case 2:
                        ParameterValue = 100 * MP[Num].ChipLoad / Tool[Num].CutDiameter;
                        ParameterDecimal = 2;
                        break;
                    case 4:
                        ParameterValue = 100 * MP[Num].ChipLoad * Tool[Num].Flutes / Tool[Num].CutDiameter;
                        ParameterDecimal = 2;
                        break;
                }
                break;
            case 5: // CutDiameter
                if (PreferencesParams.MetricUnits == 1)
                    ParameterValue = Tool[Num].CutDiameter * 1000;
                else // English Units
                    ParameterValue = Tool[Num].CutDiameter * Units.mToInches;
                ParameterDecimal = (PreferencesParams.MetricUnits == 1) ? 2 : 3;
                break;
            case 6: // Material Group
                // The group is found by exact equality on PDlambda. A material that matches none
                // of the five values shows group 1.
                ParameterValue = 1;
                if (Material[Num].PDlambda == 0.0006) ParameterValue = 1;
                if (Material[Num].PDlambda == 0.0008) ParameterValue = 2;
                if (Material[Num].PDlambda == 0.0003) ParameterValue = 3;
                if (Material[Num].PDlambda == 0.0012) ParameterValue = 4;
                if (Material[Num].PDlambda == 0.0016) ParameterValue = 5;
                break;
            case 7: // Sample Time
                ParameterValue = HP.RecordTime;
                ParameterDecimal = -1;
                break;
            case 8: // Dynamic Threshold
                // The stored modes 0–2 are shown as menu entries 1–3.
                ParameterValue = CP[Num].DynamicThreshold + 1;
                break;
            case 9: // Threshold
                // Shows the largest stored threshold. Index 0 is read first, so the array must
                // have at least one element.
                double MaxThreshold = CP[Num].ThresholdValues[0];
                for (int i = 0; i < CP[Num].ThresholdValues.Length; i++)
                {
                    if (CP[Num].ThresholdValues[i] > MaxThreshold)
                        MaxThreshold = CP[Num].ThresholdValues[i];
                }
                ParameterValue = MaxThreshold;
                break;
            case 10:
                ParameterValue = 0;
                break;
            case 27: // Dynamic Range Mode
                ParameterValue = 0;
                break;
            case 28: // Dynamic Range
                if (PreferencesParams.SurfaceSpeed == 0)
                    ParameterValue = MP[Num].MaxSpeed;
                else if (PreferencesParams.MetricUnits == 1)
                    ParameterValue = MP[Num].MaxSpeed * (Math.PI * Tool[Num].CutDiameter);
                else
                    ParameterValue = MP[Num].MaxSpeed * (Math.PI * Tool[Num].CutDiameter) * Units.mToInches / 12;
                break;
            case 29: // Target Speed
                if (PreferencesParams.SurfaceSpeed == 0)
                    ParameterValue = MP[Num].SpindleSpeed;
                else if (PreferencesParams.MetricUnits == 1)
                    ParameterValue = MP[Num].SpindleSpeed * (Math.PI * Tool[Num].CutDiameter);
                else
                    ParameterValue = MP[Num].SpindleSpeed * (Math.PI * Tool[Num].CutDiameter) * Units.mToInches / 12;
                break;
            case 30: // Regulation Strategy
                ParameterValue = CP[Num].RegulationStrategy - 1;
                break;
            case 31: // Dynamic Threshold
                ParameterValue = CP[Num].DynamicThreshold + 1;
                break;
            case 32: // Threshold
                double MaxThreshold2 = CP[Num].ThresholdValues[0];
                for (int i = 0; i < CP[Num].ThresholdValues.Length; i++)
                {
                    if (CP[Num].ThresholdValues[i] > MaxThreshold2)
                        MaxThreshold2 = CP[Num].ThresholdValues[i];
                }
                ParameterValue = MaxThreshold2;
                break;
            case 33:
                ParameterValue = CP[Num].EstimationFactor;
                break;
            case 34:
                if (PreferencesParams.MetricUnits == 1)
                    ParameterValue = MP[Num].WidthOfCut * 1000;
                else
                    ParameterValue = MP[Num].WidthOfCut * Units.mToInches;
                ParameterDecimal = (PreferencesParams.MetricUnits == 1) ? 2 : 3;
                break;
            case 35:
                ParameterValue = CP[Num].HarmonizerSpeed;
                // This prompt also repaints at once.
                ScreenUpdate(0, 0);
                break;
            case 36: // Depth Of Cut
                if (PreferencesParams.MetricUnits == 1)
                    ParameterValue = MP[Num].DepthOfCut * 1000;
                else
                    ParameterValue = MP[Num].DepthOfCut * Units.mToInches;
                // Depth always shows three decimals, in either unit system.
                ParameterDecimal = 3;
                break;
        }
    }
}
