using Accord.Statistics;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Linq;
using FluentFTP;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Accessibility;
#if ANDROID
using Android.Media.Projection;
#endif
using System.Text.Json;
using static System.Net.WebRequestMethods;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.Handlers;

namespace harmonizer_mobile;

public partial class MainPage : ContentPage
{
    //**************************************************************************************
    //* HERE BEGIN THE EVENT HANDLERS FOR THE MAIN PAGE
    //**************************************************************************************

    //********************************************************************
    //* Lose focus
    //********************************************************************

    private void Unfocused(System.Object sender, Microsoft.Maui.Controls.FocusEventArgs e)
    {
        if (sender == this.CkSpeedTune)
        {
            if (CkSpeedTune.IsChecked)
            {
                CP[Num].SpindleSpeedTune = 1;
            }
            else
            {
                CP[Num].SpindleSpeedTune = 0;
            };
        } // CkSpeedTune

        else if (sender == this.CkMetricUnits)
        {
            if (CkMetricUnits.IsChecked)
            {
                PreferencesParams.MetricUnits = 1;
            }
            else
            {
                PreferencesParams.MetricUnits = 0;
            };
            if (State == States.Parameters)
            {
                NewParameter(Parameter);
            };
            ScreenUpdate(0, 0);
        } // CkMetricUnits

        else if (sender == this.TbRecTime)
        {
            ReadAndShow(ref HP.RecordTime, TbRecTime, "F0");
        } // TbRecTime

        else if (sender == this.PkRegStrategy)
        {
            // SelectedIndex is -1 when nothing is picked. The clamp keeps the strategy within
            // 0..6.
            CP[Num].RegulationStrategy = PkRegStrategy.SelectedIndex;
            if (CP[Num].RegulationStrategy < 0)
            {
                CP[Num].RegulationStrategy = 0;
            };
            if (CP[Num].RegulationStrategy > 6)
            {
                CP[Num].RegulationStrategy = 6;
            };
        } // PkRegStrategy

        else if (sender == this.PkSensitivity)
        {
            // Out-of-range selections, including -1, leave AlarmCrosses unchanged.
            if (PkSensitivity.SelectedIndex >= 0 && PkSensitivity.SelectedIndex <= 2)
            {
                CP[Num].AlarmCrosses = PkSensitivity.SelectedIndex;
            };
        } // PicSensitivity

        else if (sender == this.TbSpindleSpeed)
        {
            try
            {
                var temp = Convert.ToDouble(TbSpindleSpeed.Text);
                if (PreferencesParams.SurfaceSpeed == 0)
                {
                    MP[Num].SpindleSpeed = (int)temp; // Spindle speed is rpm
                }
                else if (PreferencesParams.MetricUnits == 1)
                {
                    // Surface speed in m/min is converted to rpm as v / (pi * D), with D in
                    // metres. Adding 0.5 before the int cast rounds to the nearest rpm. Example:
                    // 100 m/min with a 0.01 m cutter gives 3183.1, which becomes 3183 rpm.
                    MP[Num].SpindleSpeed = (int)(temp / (Math.PI * Tool[Num].CutDiameter) + 0.5); // Spindle speed is from m/min
                }
                else
                {
                    // Surface speed in feet per minute is converted to rpm as fpm / (pi * diameter
                    // in feet). CutDiameter is in metres, and metres * 39.37 / 12 gives feet.
                    // Example: 600 fpm with a 0.0254 m (1 in) cutter gives 600 / (pi * 0.08333),
                    // which is about 2292 rpm.
                    MP[Num].SpindleSpeed = (int)(temp / (Math.PI * Tool[Num].CutDiameter * Units.mToInches / 12.0) + 0.5); // Spindle speed is from feet/min
                };
                // A machine limit of zero or less means no limit, so the clamp applies only when
                // the limit is positive. The max clamp runs before the min clamp, so if MinSpeed
                // is greater than MaxSpeed the minimum wins.
                if (MP[Num].SpindleSpeed > Machine[Num].MaxSpeed && Machine[Num].MaxSpeed > 0)
                {
                    MP[Num].SpindleSpeed = Machine[Num].MaxSpeed;
                };
                if (MP[Num].SpindleSpeed < Machine[Num].MinSpeed && Machine[Num].MinSpeed > 0)
                {
                    MP[Num].SpindleSpeed = Machine[Num].MinSpeed;
                };
                // Editing the speed also resets the tuned speed, so later screens show the speed
                // the user just typed.
                MP[Num].TunedSpeed = MP[Num].SpindleSpeed;
                if (State == States.Parameters)
                {
                    NewParameter(Parameter);
                };
                ScreenUpdate(0, 0);
                WriteToParams();
            }
            catch { }
        } // SpindleSpeed

        else if (sender == this.TbThreshEst)
        {
            // Keep the old factor so the existing thresholds can be rescaled by the ratio of new
            // to old. Example: going from 2 to 3 multiplies every threshold by 1.5.
            var PreviousFactor = CP[Num].EstimationFactor;
            ReadAndShow(ref CP[Num].EstimationFactor, TbThreshEst, "F0");
            // Update all of the threshold estimates
            for (int i = 0; i < CP[Num].ThresholdValues.Length && PreviousFactor != 0; i++)
            {
                // If the previous factor was 0 or parsing fails, the thresholds are unchanged.
                CP[Num].ThresholdValues[i] = CP[Num].ThresholdValues[i] * (CP[Num].EstimationFactor / PreviousFactor);
            };
        } // TbThreshEst

        else if (sender == this.TbMaxFreq)
        {
            ReadAndShow(ref CP[Num].ChatterMax, TbMaxFreq);
        } // TbMaxFreq

        else if (sender == this.TbMinFreq)
        {
            ReadAndShow(ref CP[Num].ChatterMin, TbMinFreq);
        } // TbMinFreq

        else if (sender == this.PkAnalysisLength)
        {
            // Each picker index maps to an FFT size exponent: 14, 16 or 18. Any other index keeps
            // the current size.
            if (PkAnalysisLength.SelectedIndex == 0)
            {
                CP[Num].FFTSize = 14;
            };
            if (PkAnalysisLength.SelectedIndex == 1)
            {
                CP[Num].FFTSize = 16;
            };
            if (PkAnalysisLength.SelectedIndex == 2)
            {
                CP[Num].FFTSize = 18;
            };
        } // PkAnalysisLength

        else if (sender == this.PkStepOver)
        {
            if (PkStepOver.SelectedIndex >= 0 && PkStepOver.SelectedIndex <= 4)
            {
                CP[Num].FFTStepOver = PkStepOver.SelectedIndex;
            };
        } // PkStepOver

        else if (sender == this.TbFtpFolder)
        {
            PreferencesParams.FtpFolder = TbFtpFolder.Text;
        } // ServerFolder

        else if (sender == this.CkDisplayVelocity)
        {
            if (CkDisplayVelocity.IsChecked)
            {
                PreferencesParams.SurfaceSpeed = 1;
            }
            else
            {
                PreferencesParams.SurfaceSpeed = 0;
            };
            if (State == States.Parameters)
            {
                NewParameter(Parameter);
            };
            ScreenUpdate(0, 0);
            WriteToParams();
        } // DisplayVelocity

        else if (sender == this.PkFeedRate)
        {
            // Indices 0..4 match the five feed display modes handled in ScreenUpdate. -1 leaves
            // the current mode unchanged.
            if (PkFeedRate.SelectedIndex >= 0 && PkFeedRate.SelectedIndex <= 4)
            {
                MyFeedrate = PkFeedRate.SelectedIndex;
            };
            if (State == States.Parameters)
            {
                NewParameter(Parameter);
            };
            ScreenUpdate(0, 0);
        } // MyFeedrate

        else if (sender == this.TbMaxSpindleSpeed)
        {

            ReadAndShow(ref MP[Num].MaxSpeed, TbMaxSpindleSpeed);
        } // TbMaxSpindleSpeed

        else if (sender == this.TbMinSpindleSpeed)
        {
            ReadAndShow(ref MP[Num].MinSpeed, TbMinSpindleSpeed);
        } // TbMinSpindleSpeed

        else if (sender == this.TbMaxDoc)
        {
            try
            {
                // This first assignment is overwritten by the unit conversion below. If parsing
                // throws, the value is left unchanged.
                MP[Num].MaxDepthOfCut = Convert.ToDouble(TbMaxDoc.Text);
                if (PreferencesParams.MetricUnits == 1)
                {
                    // Depth of cut is stored in metres. Metric input is taken as mm (divide by
                    // 1000), and imperial input as inches (divide by 39.37).
                    MP[Num].MaxDepthOfCut = Convert.ToDouble(TbMaxDoc.Text) / 1000.0;
                }
                else
                {
                    MP[Num].MaxDepthOfCut = Convert.ToDouble(TbMaxDoc.Text) / Units.mToInches;
                };
            }
            catch { }
        } // TbMaxDOC

    } // Unfocused

    //********************************************************************
    //* ReadAndShow
    //********************************************************************

    public void ReadAndShow(ref double result, Microsoft.Maui.Controls.Entry MyEntry, string Fmt)
    {
        // Start from the current value so that text that fails to parse is redisplayed as the old
        // value.
        var tmp = result;
        try
        {
            tmp = Convert.ToDouble(MyEntry.Text);
            result = tmp;
        }
        catch { };
        // The entry is rewritten on the main thread with the parsed (or kept) value in the given
        // format, so the displayed text always matches what is stored.
        Device.BeginInvokeOnMainThread(() => MyEntry.Text = tmp.ToString(Fmt));
    } // ReadAndShow

    //********************************************************************
    //* ReadAndShow
    //********************************************************************

    public void ReadAndShow(ref int result, Microsoft.Maui.Controls.Entry MyEntry)
    {
        var tmp = result;
        try
        {
            // Parsed as a double and then truncated, so input with a decimal point such as
            // "1200.7" is accepted and becomes 1200.
            tmp = (int)Convert.ToDouble(MyEntry.Text); // Hack for spindle frequency
            result = tmp;
        }
        catch { };
        Device.BeginInvokeOnMainThread(() => MyEntry.Text = tmp.ToString());
    } // ReadAndShow

    //********************************************************************
    //* ResetEverything
    //********************************************************************

    private void ResetEverything()
    {
        // Regulation 0 becomes current again and the file is marked unsaved.
        Num = 0;
        FileName = "";
        FileSaved = 0;

        HP = new HarmonizerParams();
        BF = new BackgroundFilters();
        Pgml = new PgmlEngine();
        // Every regulation slot up to MaxRegulations is replaced, including slot 0, so nothing
        // from the previous session survives.
        for (int i = 0; i < MaxRegulations; i++)
        {
            MP[i] = new MillingParams();
            CP[i] = new ChatterParams();
            SP[i] = new SoundParams();
            Tool[i] = new ToolParams();
            Holder[i] = new HolderParams();
            Machine[i] = new MachineParams();
            // Torque tables are given 10 entries here. ClearData does not allocate them.
            Machine[i].TorqueSpeed = new int[10];
            Machine[i].TorqueValue = new double[10];
            Material[i] = new MaterialParams();
            PgmlRuns[i] = new PgmlRunClass();
        };
        GC.Collect();
    } // ResetEverything

    //********************************************************************
    //* Reset
    //********************************************************************

    public async Task Reset()
    {
        // ClearData keeps the last regulation in slot 0. OpenDefaultFile is then awaited before
        // the parameters are written, so the defaults replace what was kept.
        ClearData();
        FileName = "";
        State = States.Parameters;
        await OpenDefaultFile();
        FileSaved = 0;
        WriteToParams();
        // Reset enters parameter 1 with RestartFlag 0. Restart uses parameter 2 with flag 1.
        NewParameter(1);
        RestartFlag = 0;
        GetFFTFromSoundArray();
        TurnShiftButtonOff();
        ScreenUpdate(0, 0);
        DrawFFTScreen(0);
    } // Reset

    //********************************************************************
    //* Restart
    //********************************************************************

    private void Restart()
    {
        int tempSpeed;
        // The restart speed is taken from the first positive value in this order: harmonizer
        // suggestion, tuned speed, then the current spindle speed.
        if (CP[Num].HarmonizerSpeed > 0)
        {
            tempSpeed = CP[Num].HarmonizerSpeed;
        }
        else if (MP[Num].TunedSpeed > 0)
        {
            tempSpeed = MP[Num].TunedSpeed;
        }
        else
        {
            tempSpeed = MP[Num].SpindleSpeed;
        };
        // ClearData copies the last regulation into slot 0 and sets Num to 0. The speeds chosen
        // above are then written into that slot.
        ClearData();
        MP[Num].SpindleSpeed = tempSpeed;
        MP[Num].TunedSpeed = tempSpeed;
        // Cleared so the old suggestion is not used again as the next restart speed.
        CP[Num].HarmonizerSpeed = 0;
        FileName = "";
        FileSaved = 0;
        State = States.Parameters;
        NewParameter(2);
        RestartFlag = 1;
        GetFFTFromSoundArray();
        TurnShiftButtonOff();
        ScreenUpdate(0, 0);
        DrawFFTScreen(0);
    } // Restart

    //********************************************************************
    //* Reselect
    //********************************************************************

    private void Reselect()
    {
        // From result states, step back one regulation and drop its recordings so its data can be
        // re-recorded. At Num 0 there is no previous regulation, so only the state changes.
        if (State == States.ChatterFound2 || State == States.ChatterFound3 ||
            State == States.ChatterNotFound || State == States.PgmlRejectResults)
        {
            if (Num > 0)
            {
                SP[Num].SoundDataA = null; // Clear the current data
                SP[Num].SoundDataB = null;
                // Go back and reselect parameters
                Num--;
                // The FFT and filters are recomputed from the earlier regulation that is now
                // current.
                GetFFTFromSoundArray();
                FilterData();
            };
            State = States.Parameters;
            NewParameter((int)Parameters.Recap);
        }
        else if (State == States.ChatterError || State == States.Payment || State == States.PgmlConfirmResults)
        {
            State = States.Parameters;
            NewParameter((int)Parameters.Recap);
        };
    } // Reselect

    //********************************************************************
    //* ClearData
    //********************************************************************

    private void ClearData()
    {
        // First Move Last Regulation to Current Regulation
        if (Num >= 0)
        {
            // Copy the current regulation into slot 0 before the other slots are cleared. When Num
            // is 0, this copies slot 0 onto itself.
            MP[0].Copy(MP[Num]);
            CP[0].Copy(CP[Num]);
            SP[0].Copy(SP[Num]);
            Tool[0].Copy(Tool[Num]);
            Holder[0].Copy(Holder[Num]);
            Machine[0].Copy(Machine[Num]);
            Material[0].Copy(Material[Num]);
            PgmlRuns[0].Copy(PgmlRuns[Num]);
            // The sound arrays get fresh buffers filled element by element, so slot 0's data does
            // not depend on SP[Num].
            if (SP[Num].SoundDataA != null)
            {
                SP[0].SoundDataA = new short[SP[Num].SoundDataA.Length];
                for (int i = 0; i < SP[Num].SoundDataA.Length; i++)
                {
                    SP[0].SoundDataA[i] = SP[Num].SoundDataA[i];
                };
            };
            if (SP[Num].SoundDataB != null)
            {
                SP[0].SoundDataB = new short[SP[Num].SoundDataB.Length];
                for (int i = 0; i < SP[Num].SoundDataB.Length; i++)
                {
                    SP[0].SoundDataB[i] = SP[Num].SoundDataB[i];
                };
            };
        };
        // Now clear out the rest
        Num = 0;
        Pgml = new PgmlEngine();
        // The loop starts at 1 so the copied slot 0 is kept.
        for (int i = 1; i < MaxRegulations; i++)
        {
            MP[i] = new MillingParams();
            CP[i] = new ChatterParams();
            SP[i] = new SoundParams();
            Tool[i] = new ToolParams();
            Holder[i] = new HolderParams();
            Machine[i] = new MachineParams();
            Material[i] = new MaterialParams();
            PgmlRuns[i] = new PgmlRunClass();
        };
        // The suggested speed is cleared so slot 0 starts without a pending suggestion.
        CP[0].HarmonizerSpeed = 0;
        GC.Collect();
    } // ClearData

    //********************************************************************
    //* ScreenUpdate
    //********************************************************************

    private void ScreenUpdate(int UH, int UFT)
    {
        // Use this to update text on the 3 line screen
        int i;
        int ct;
        string myS1 = "", myS2 = "";
        var HarmonizerVersion = AppInfo.Current.VersionString;
        // On iOS the build number is added to the version text shown on the startup screen.
        if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
            HarmonizerVersion = HarmonizerVersion + " (" + AppInfo.Current.BuildString + ")";
        };
        switch (State)
        {
            case States.Startup:
                DisplayText("Version " + HarmonizerVersion, "Press ENTER...", "");
                break;
            case States.Parameters:
                switch (Parameter)
                {
                    case (int)Parameters.MaxSpindleSpeed:
                        if (PreferencesParams.SurfaceSpeed == 0)
                        {
                            myS1 = "Max. Spindle Speed (rpm):";
                        }
                        else if (PreferencesParams.MetricUnits == 1)
                        {
                            myS1 = "Max. Surface Speed (m/min):";
                        }
                        else
                        {
                            myS1 = "Max. Surface Speed (fpm):";
                        };
                        myS2 = "";
                        break;
                    case (int)Parameters.CurrentSpindleSpeed:
                        if (PreferencesParams.SurfaceSpeed == 0)
                        {
                            myS1 = "Current Spindle Speed (rpm):";
                        }
                        else
                        {
                            if (PreferencesParams.MetricUnits == 1)
                            {
                                myS1 = "Current Surface Speed (m/min):";
                            }
                            else
                            {
                                myS1 = "Current Surface Speed (fpm):";
                            };
                        };
                        myS2 = "";
                        break;
                    case (int)Parameters.Cutters:
                        myS1 = "Effective Cutting Edges:";
                        myS2 = "";
                        break;
                    case (int)Parameters.Feedrate:
                        switch (MyFeedrate)
                        {
                            case 0:
                            default:
                                if (PreferencesParams.MetricUnits == 1)
                                {
                                    myS1 = "Feed (mm/tooth):";
                                }
                                else
                                {
                                    myS1 = "Feed (ipt):";
                                };
                                break;
                            case 1:
                                if (PreferencesParams.MetricUnits == 1)
                                {
                                    myS1 = "Feedrate (mm/min):";
                                }
                                else
                                {
                                    myS1 = "Feedrate (ipm):";
                                };
                                break;
                            case 2:
                                myS1 = "Pct. Diameter per Tooth:";
                                break;
                            case 3:
                                if (PreferencesParams.MetricUnits == 1)
                                {
                                    myS1 = "Feed (mm/rev.):";
                                }
                                else
                                {
                                    myS1 = "Feed (ipr):";
                                };
                                break;
                            case 4:
                                myS1 = "Pct. Diameter per Rev.:";
                                break;
                        };
                        myS2 = "";
                        break;
                    case (int)Parameters.Diameter:
                        if (PreferencesParams.MetricUnits == 1)
                        {
                            myS1 = "Tool Diameter (mm):";
                        }
                        else
                        {
                            myS1 = "Tool Diameter (in):";
                        };
                        myS2 = "";
                        break;
                    case (int)Parameters.Material:
                        myS1 = "Pick Closest Material Type:";
                        myS2 = "(1=Al, 2=Steel, 3=Iron, 4=Ti, 5=SS)";
                        break;
                    case (int)Parameters.RecordLength:
                        myS1 = "Recording Length (s):";
                        myS2 = "(From 5 to 60 seconds)";
                        break;
                    case (int)Parameters.ThresholdMethod:
                        switch (CP[Num].DynamicThreshold)
                        {
                            case 0:
                            default:
                                myS1 = "Threshold Method: Fixed";
                                break;
                            case 1:
                                myS1 = "Threshold Method: Cutting";
                                break;
                            case 2:
                                myS1 = "Threshold Method: Background";
                                break;
                        };
                        myS2 = "(1=Fixed, 2=Cutting, 3=Background)";
                        break;
                    case (int)Parameters.ChatterThreshold:
                        myS1 = "Chatter Threshold:";
                        myS2 = "";
                        break;
                    case (int)Parameters.Recap:
                        myS1 = "Reselect new: (1=Max Speed,";
                        myS2 = "2=Thresh, 3=Strat, 4=Cur Spd, 5=Recording)";
                        break;
                    case (int)Parameters.RecapMaxSpeed:
                        myS1 = "Max. Spindle Speed (rpm):";
                        myS2 = "";
                        break;
                    case (int)Parameters.RecapSpindleSpeed:
                        if (PreferencesParams.SurfaceSpeed == 0)
                        {
                            myS1 = "Current Spindle Speed (rpm):";
                        }
                        else
                        {
                            if (PreferencesParams.MetricUnits == 1)
                            {
                                myS1 = "Current Surface Speed (m/min):";
                            }
                            else
                            {
                                myS1 = "Current Surface Speed (fpm):";
                            };
                        };
                        myS2 = "";
                        break;
                    case (int)Parameters.RecapStrategy:
                        myS1 = "Regulation Strategy:";
                        myS2 = "(0=Simple, 1=Advanced, 2=PGML)";
                        break;
                    case (int)Parameters.RecapThresholdMethod:
                        myS1 = "Threshold Method: (0=No Change,";
                        if (CP[Num].DynamicThreshold == 2)
                        {
                            myS2 = "1=Fixed, 2=Cutting, 3=Background)";
                        }
                        else
                        {
                            myS2 = "1=Fixed, 2=Cutting)";
                        };
                        break;
                    case (int)Parameters.RecapChatterThreshold:
                        myS1 = "Chatter Threshold:";
                        myS2 = "";
                        break;
                    case (int)Parameters.RecapEstimationFactor:  // Enter New Estimation Factor 
                        myS1 = "Threshold Estimation Factor:";
                        myS2 = "";
                        break;
                    case (int)Parameters.WidthOfCut:  // Enter New AE
                        if (PreferencesParams.MetricUnits == 1)
                        {
                            myS1 = "Enter Ae(mm):";
                        }
                        else
                        {
                            myS1 = "Enter Ae(in):";
                        };
                        myS2 = "";
                        break;
                    case (int)Parameters.SuggestedSpeed:
                        myS1 = "Suggested Speed(rpm):";
                        myS2 = "";
                        break;
                    case (int)Parameters.SuggestedDepth:
                        if (PreferencesParams.MetricUnits == 1)
                        {
                            myS1 = "Suggested Ap(mm):";
                        }
                        else
                        {
                            myS1 = "Suggested Ap(in):";
                        };
                        myS2 = "";
                        break;
                    default:
                        myS1 = "Error!";
                        myS2 = "";
                        break;

                } // switch (Parameter)
                // ParameterDecimal -1 shows a whole number. 0 shows a whole number followed by a
                // trailing point. n > 0 shows n decimals using the "Fn" format.
                if (ParameterDecimal == -1)
                {
                    DisplayText(myS1, myS2, ParameterValue.ToString("F0"));
                }
                else if (ParameterDecimal == 0)
                {
                    DisplayText(myS1, myS2, ParameterValue.ToString("F0") + ".");
                }
                else
                {
                    var tempS1 = "F" + ParameterDecimal.ToString("D");
                    DisplayText(myS1, myS2, ParameterValue.ToString(tempS1));
                };
                break;
            case States.BackgroundReady:
                DisplayText("Ready to record background.", "", "Press ENTER...");
                break;
            case States.BackgroundRunning:
                DisplayText("RECORDING", "Background Noise...", "");
                break;
            case States.BackgroundComplete:
                myS1 = "Calculated Threshold.";
                DisplayText(myS1, "Press BACK to set again;", "OR Press ENTER to continue...");
                break;
            case States.BackgroundError:
                DisplayText("ERROR: Volume is Too Low!", "Move closer to the machine.", "Press ENTER...");
                break;
            case States.RecordReady:
                ct = Num;
                myS1 = "NEXT CUT at " + ShowSpindleSpeed(MP[ct].SpindleSpeed);
                // Depth of cut is shown only for strategy 3. DepthOfCut is in metres and is shown
                // as mm (times 1000) or inches (times 39.37).
                if (CP[ct].RegulationStrategy == 3)
                {
                    if (PreferencesParams.MetricUnits == 1)
                    {
                        myS1 = myS1 + " at " + (MP[ct].DepthOfCut * 1000).ToString("F3") + " mm";
                    }
                    else
                    {
                        myS1 = myS1 + " at " + (MP[ct].DepthOfCut * Units.mToInches).ToString("F3") + " in";
                    };
                };
                if (Num == 0)
                {
                    myS2 = "Press ENTER...";
                }
                else
                {
                    myS2 = "Press ENTER (or BACK)...";
                };
                // Run numbers shown to the user start at 1, while Num starts at 0.
                DisplayText(String.Format("Run #{0:D} Ready to record.", ct + 1), myS1, myS2);
                break;
            case States.Recording:
                ct = Num;
                if (PreferencesParams.SurfaceSpeed == 0)
                {
                    myS2 = "Spindle Speed:  " + ShowSpindleSpeed(MP[ct].TunedSpeed);
                }
                else
                {
                    myS2 = "Surface Speed:  " + ShowSpindleSpeed(MP[ct].TunedSpeed);
                };
                if (CP[ct].RegulationStrategy == 3)
                {
                    if (PreferencesParams.MetricUnits == 1)
                    {
                        myS2 = myS2 + " at " + (MP[ct].DepthOfCut * 1000).ToString("F3") + " mm";
                    }
                    else
                    {
                        myS2 = myS2 + " at " + (MP[ct].DepthOfCut * Units.mToInches).ToString("F3") + " in";
                    };
                };
                DisplayText("RECORDING " + Time.ToString("F2") + " seconds", myS2, "Run Number: " + (ct + 1).ToString());
                break;
            case States.Playing:
                ct = Num;
                DisplayText("PLAYING " + PlayTime.ToString("F2") + " seconds", "Run Number: " + (ct + 1).ToString(), "");
                break;
            case States.PreAnalyzing:
                ct = Num;
                // The elapsed time is the sample position divided by the sample rate. Example:
                // 44100 samples at 44100 Hz shows 1.00 seconds.
                myS1 = "ANALYZING RUN " + (ct + 1).ToString() + ":  " + String.Format("{0:F2}", (AnalyzeIndex / (double)SP[ct].SoundFreq)) + " Seconds";
                if (PreferencesParams.SurfaceSpeed == 0)
                {
                    myS2 = "Spindle Speed:  " + ShowSpindleSpeed(MP[ct].TunedSpeed);
                }
                else
                {
                    myS2 = "Surface Speed:  " + ShowSpindleSpeed(MP[ct].TunedSpeed);
                };
                if (CP[ct].RegulationStrategy == 3)
                {
                    if (PreferencesParams.MetricUnits == 1)
                    {
                        myS2 = myS2 + " at " + (MP[ct].DepthOfCut * 1000).ToString("F3") + " mm";
                    }
                    else
                    {
                        myS2 = myS2 + " at " + (MP[ct].DepthOfCut * Units.mToInches).ToString("F3") + " in";
                    };
                };
                if (CP[ct].DynamicThreshold == 1)
                { // Cutting threshold
                    if (AnalyzeIndex == 0)
                    {
                        DisplayText(myS1, myS2, "Dynamic Chatter Threshold:" );
                    }
                    else
                    {
                        DisplayText(myS1, myS2, "Dynamic Chatter Threshold: ");
                    };

                }
                else if (CP[ct].DynamicThreshold == 2)
                { // Background Threshold
                    DisplayText(myS1, myS2, "Fixed Chatter Threshold:  " );
                }
                else
                { // Fixed Threshold
                    DisplayText(myS1, myS2, "Fixed Chatter Threshold:  " );
                };
                break;
            case States.Analyzing:
                ct = Num;
                myS1 = "UPDATING RUN " + (ct + 1).ToString() + ":  " + String.Format("{0:F2}", (AnalyzeIndex / (double)SP[ct].SoundFreq)) + " Seconds";
                if (PreferencesParams.SurfaceSpeed == 0)
                {
                    myS2 = "Spindle Speed:  " + ShowSpindleSpeed(MP[ct].TunedSpeed);
                }
                else
                {
                    myS2 = "Surface Speed:  " + ShowSpindleSpeed(MP[ct].TunedSpeed);
                };
                if (CP[ct].RegulationStrategy == 3)
                {
                    if (PreferencesParams.MetricUnits == 1)
                    {
                        myS2 = myS2 + " at " + (MP[ct].DepthOfCut * 1000).ToString("F3") + " mm";
                    }
                    else
                    {
                        myS2 = myS2 + " at " + (MP[ct].DepthOfCut * Units.mToInches).ToString("F3") + " in";
                    };
                };
                if (CP[ct].DynamicThreshold == 1)
                { // Cutting threshold
                    if (AnalyzeIndex == 0)
                    {
                        DisplayText(myS1, myS2, "Dynamic Chatter Threshold:");
                    }
                    else
                    {
                        DisplayText(myS1, myS2, "Dynamic Chatter Threshold: ");
                    };

                }
                else if (CP[ct].DynamicThreshold == 2)
                { // Background Threshold
                    DisplayText(myS1, myS2, "Fixed Chatter Threshold:  ");
                }
                else
                { // Fixed Threshold
                    DisplayText(myS1, myS2, "Fixed Chatter Threshold:  " ); 
                };
                break;
            case States.Payment:
                if (PreSpeed > 0)
                {
                    myS1 = ShowSpindleSpeed(PreSpeed);
                }
                else
                {
                    myS1 = ShowSpindleSpeed(MP[Num].TunedSpeed);
                };
                if (CP[Num].RegulationStrategy == 3)             
                {
                    if (PreferencesParams.MetricUnits == 1)
                    {
                        myS1 = myS1 + " at " + (MP[Num].DepthOfCut * 1000).ToString("F3") + " mm";
                    }
                    else
                    {
                        myS1 = myS1 + " at " + (MP[Num].DepthOfCut * Units.mToInches).ToString("F3") + " in";
                    };
                };
                myS2 = "Press ENTER for Results (You will be charged)";
                DisplayText(myS1, myS2, "or press Resel., Reset, or Init.");
                break;
            case States.ChatterFound2:
                ct = 0;
                // The results are counted from the previous regulation (Num - 1), which assumes
                // Num is at least 1 in this state. Only the first five chatter frequencies are
                // counted.
                for (i = 0; i < 5; i++)
                {
                    if (CP[Num - 1].ChatterFreq[i] > 0)
                    {
                        ct++;
                    }; // if > 0
                }; // i
                // A chatter status of 0 on the previous run means the cut was stable.
                if (CP[Num - 1].ChatterStatus == 0)
                {
                    myS1 = "PGML Stable Cut";
                }
                else
                {
                    if (ct == 1)
                    {
                        myS1 = ShowSpindleSpeed(MP[Num - 1].TunedSpeed) + " CHATTERED AT " + CP[Num - 1].ChatterFreq[0].ToString("F0") + " HZ!";
                    }
                    else
                    {
                        myS1 = ShowSpindleSpeed(MP[Num - 1].TunedSpeed) + " CHATTERED AT " + ct.ToString() + " FREQS!";
                    };
                };
                if (PreferencesParams.SurfaceSpeed == 0)
                {
                    myS2 = String.Format("New Spindle Speed: {0:D0} rpm", CP[Num].HarmonizerSpeed);
                }
                else if (PreferencesParams.MetricUnits == 1)
                {
                    // The suggested rpm is converted back to surface speed as rpm * pi * D, using
                    // the same formula as ShowSpindleSpeed.
                    myS2 = String.Format("New Surface Speed: {0:F0} m/min", CP[Num].HarmonizerSpeed * Tool[Num].CutDiameter * Math.PI);
                }
                else
                {
                    myS2 = String.Format("New Surface Speed: {0:F0} fpm", CP[Num].HarmonizerSpeed * Tool[Num].CutDiameter * Math.PI * Units.mToInches / 12);
                };
                DisplayText(myS1, myS2, "Press Resel., Reset, Init., or Enter.");
                break;
            case States.ChatterFound3:
                ct = 0;
                for (i = 0; i < 5; i++)
                {
                    if (CP[Num - 1].ChatterFreq[i] > 0)
                    {
                        ct++;
                    }; // if > 0
                }; // i
                if (CP[Num - 1].ChatterStatus == 0)
                {
                    myS1 = "PGML Stable Cut";
                }
                else
                {
                    if (ct == 1)
                    {
                        myS1 = ShowSpindleSpeed(MP[Num - 1].TunedSpeed) + " CHATTERED AT " + CP[Num - 1].ChatterFreq[0].ToString("F0") + " HZ!";
                    }
                    else
                    {
                        myS1 = ShowSpindleSpeed(MP[Num - 1].TunedSpeed) + " CHATTERED AT " + ct.ToString() + " FREQS!";
                    };
                };
                switch (MyFeedrate)
                {
                    case 0:
                    default:
                        if (PreferencesParams.MetricUnits == 1)
                        {
                            myS2 = String.Format("New Feed: {0:F3} mm/tooth", MP[Num].ChipLoad * 1000.0);
                        }
                        else
                        {
                            myS2 = String.Format("New Feed: {0:F4}ipt", MP[Num].ChipLoad * Units.mToInches);
                        };
                        break;
                    case 1:
                        if (PreferencesParams.MetricUnits == 1)
                        {
                            // Feed rate is rpm * chip load * flutes. Chip load is in metres, so it
                            // is multiplied by 1000 for mm/min or by 39.37 for in/min.
                            myS2 = String.Format("New Feed: {0:F0} mm/min", CP[Num].HarmonizerSpeed * MP[Num].ChipLoad * Tool[Num].Flutes * 1000.0);
                        }
                        else
                        {
                            myS2 = String.Format("New Feed: {0:F2} ipm", CP[Num].HarmonizerSpeed * MP[Num].ChipLoad * Tool[Num].Flutes * Units.mToInches);
                        };
                        break;
                    case 2:
                        // Chip load as a percentage of cutter diameter. Example: 0.0001 m on a
                        // 0.01 m cutter gives 1.00 %/tooth.
                        myS2 = String.Format("New Feed: {0:F2} %/tooth", 100.0 * (MP[Num].ChipLoad / Tool[Num].CutDiameter));
                        break;
                    case 3:
                        if (PreferencesParams.MetricUnits == 1)
                        {
                            myS2 = String.Format("New Feed: {0:F3} mm/rev", MP[Num].ChipLoad * Tool[Num].Flutes * 1000.0);
                        }
                        else
                        {
                            myS2 = String.Format("New Feed: {0:F4} ipr", MP[Num].ChipLoad * Tool[Num].Flutes * Units.mToInches);
                        };
                        break;
                    case 4:
                        // Feed per revolution (chip load * flutes) as a percentage of diameter.
                        myS2 = String.Format("New Feed: {0:F2} %/rev", 100.0 * (MP[Num].ChipLoad * Tool[Num].Flutes) / Tool[Num].CutDiameter);
                        break;
                };
                DisplayText(myS1, myS2, "Press Resel., Reset, Init., or Enter.");
                break;
            case States.ChatterNotFound:
                myS1 = "NO CHATTER FOUND AT " + ShowSpindleSpeed(MP[Num].TunedSpeed);
                DisplayText(myS1, "Press Resel., Reset, or Init.", "or ENTER to try a deeper cut.");
                break;
            case States.ChatterError:
                ct = 0;
                // ChatterError reads the current regulation (Num), not Num - 1.
                for (i = 0; i < 5; i++)
                {
                    if (CP[Num].ChatterFreq[i] > 0)
                    {
                        ct++;
                    }; // if > 0
                }; // i
                if (ct == 1)
                {
                    DisplayText(String.Format("CHATTER AT {0:F0} HZ!", CP[Num].ChatterFreq[0]), "No Speed Selected!", "Press RESELECT or ENTER...");
                }
                else
                {
                    DisplayText(String.Format("{0:D0} CHATTER FREQUENCIES FOUND!", ct), "No Speed Selected!", "Press RESELECT or ENTER...");
                };
                break;
            case States.PgmlConfirmResults:
                // Building this screen also reruns verification, the FFT and filtering before the
                // alarm count is read.
                VerifyFilteredFFTs();
                GetFFTFromSoundArray();
                FilterData();
                // Exactly one alarm is reported as chatter at the marker frequency. Zero alarms,
                // or more than one, are shown as a stable cut.
                if (SumAlarms() != 1)
                {
                    myS1 = "Cut Stable";
                }
                else
                {
                    myS1 = "Cut Chattered at " + MarkerFrequency.ToString("F0") + " HZ";
                };
                myS2 = "Ready to Update, ";
                myS2 = myS2 + ShowSpindleSpeed(MP[Num].TunedSpeed);
                if (PreferencesParams.MetricUnits == 1)
                {
                    myS2 = myS2 + " at " + (MP[Num].DepthOfCut * 1000.0).ToString("F3") + " mm";
                }
                else
                {
                    myS2 = myS2 + " at " + (MP[Num].DepthOfCut * Units.mToInches).ToString("F3") + " in";
                };
                DisplayText(myS1, myS2, "Accept - 1   Reject - 2\nOr press Resel., Reset, Init.");
                break;
            case States.PgmlRejectResults:
                myS1 = "Result Rejected";
                myS2 = "Reselect to Re-analyze\nEnter Freq. if Chattered, Zero if Stable";
                DisplayText(myS1, myS2, ParameterValue.ToString());
                break;
        };

    } // ScreenUpdate

    //********************************************************************
    //* DisplayText
    //********************************************************************

    public void DisplayText(string s1, string s2, string s3)
    {
        // Empty lines are replaced by a single space, so each text box always holds some text.
        if (s2 == "") s2 = " ";
        if (s3 == "") s3 = " ";
        TextBox1.Text = s1;
        TextBox2.Text = s2;
        TextBox3.Text = s3;
    } // DisplayText

    //********************************************************************
    //* ShowSpindleSpeed
    //********************************************************************

    public string ShowSpindleSpeed(int rpm)
    {
        // Any SurfaceSpeed value other than 0 shows surface speed. CutDiameter is taken from the
        // current regulation (Num), not the one passed in. Example: 3000 rpm on a 0.01 m cutter
        // shows 94.25 m/min.
        if (PreferencesParams.SurfaceSpeed == 0)
        {
            return rpm.ToString() + " RPM";
        }
        else if (PreferencesParams.MetricUnits == 1)
        {
            double SurfaceSpeed = rpm * Tool[Num].CutDiameter * Math.PI;
            return SurfaceSpeed.ToString("F2") + " m/min";
        }
        else
        {
            double SurfaceSpeed = rpm * Tool[Num].CutDiameter * Math.PI * Units.mToInches / 12.0;
            return SurfaceSpeed.ToString("F2") + " fpm";
        };
    } // ShowSpindleSpeed

    //********************************************************************
    //* IsFileReadable
    //********************************************************************

    public bool IsFileReadable(string filePath)
    {
        try
        {
            // This only checks that the file can be opened for reading. The stream is closed at
            // once and any exception gives false.
            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // If we can open the file, it is readable
                return true;
            } // using
        } // try
        catch (Exception)
        {
            return false;
        } // if
    } // IsFileReadable

    //********************************************************************
    //* ShowTxfFilePicker
    //********************************************************************

    private async Task ShowTxfFilePickerAsync()
    {
        // The entry is enabled before the picker opens, even if the user then cancels.
        TbTxfFile.IsEnabled = true;
        // Get the path to the file
        string TxfFile = await OpenFilePickerAsync(".txf");
        // A null path means the picker was cancelled, and the previous overlay is kept.
        if (TxfFile == null)
        {
            return;
        }
        else
        {
            // Extract the file name from the path
            string fileName = System.IO.Path.GetFileName(TxfFile);

            // Set the Text property of the TbTxfFile control with the file name
            TbTxfFile.Text = fileName;
            // The full path is stored for the overlay, while only the file name is shown in the
            // entry.
            HP.TxfOverlay = TxfFile;
        }
    } // ShowTxfFilePickerAsync
} // MainPage
