/*
 * Turns a detected chatter or resonance into the next spindle-speed iteration, sells regulation
 * packs through in-app billing, and prepares the PGML lobing model. RegulateChatter fills chatter
 * or resonance data for iteration Num, either from its override argument or from the filtered
 * spectrum. It then gathers frequencies from every iteration so far and gets a speed from either
 * the PGML engine or RunHarmonizerLocal. On a positive speed, it copies all parameter sets from
 * Num to Num+1 and advances Num. The shared arrays MP, CP, SP, Tool, Holder, Machine, Material and
 * PgmlRuns are all indexed by Num. Every spectrum refresh calls GetFFTFromSoundArray before
 * FilterData.
 */
namespace harmonizer_mobile;

using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Plugin.InAppBilling;

public partial class MainPage : ContentPage
{ 
	// Regulate Chatter
	
	public async Task<int> RegulateChatter(int Override, int ChatterFreq)
	{
		// RegulationType 0 means nothing to regulate, 1 chatter and 2 resonance, as the branches
		// below treat it.
		int RegulationType;
		int Result = 0;
		int NewSpeed = 0;
		int i; // Iteration
		int x; // FFT Size
		int Flag;
		double Max;
		double[] FreqArray;
		double[] ResonanceArray;

		// Override 1 skips spectrum analysis and clears all five chatter slots. A nonzero
		// ChatterFreq becomes the only chatter frequency, with magnitude 1. A zero ChatterFreq
		// regulates with no chatter.
		if (Override == 1)
		{
			CP[Num].ResonanceFreq = 0;
			CP[Num].ResonanceMag = 0;

			for (i = 0; i < 5; i++)
			{
				CP[Num].ChatterFreq[i] = 0;
				CP[Num].ChatterMag[i] = 0;
			}

			if (ChatterFreq == 0)
			{
				RegulationType = 0;
				CP[Num].ChatterStatus = 0;
			}
			else
			{
				RegulationType = 1;
				CP[Num].ChatterStatus = 1;
				CP[Num].ChatterFreq[0] = ChatterFreq;
				CP[Num].ChatterMag[0] = 1;
			}
		}
		else
		{
			// Verify that legit FFT reults will be produced.

			x = VerifyFilteredFFTs();

			// x holds the FFT size from the check above and is used below as the spectrum length.
			// FFT_Chatter is scanned only after the spectrum is both recomputed and filtered.
			GetFFTFromSoundArray();
			FilterData();

			// A successful call writes Num + 1, so Num must stay below MaxRegulations - 1. For
			// example, with MaxRegulations 10, any Num of 9 or more is refused.
			if (Num >= (MaxRegulations - 1))
			{
				ErrorMessage("SELECT ERROR: You have already performed the maximum number of chatter regulations.");
				return -1;
			}

			RegulationType = SumAlarms();

			// Strategy 3 may go on with no alarm, passing RegulationType 0 into the PGML run.
			if (RegulationType == 0 && CP[Num].RegulationStrategy != 3)
			{
				ErrorMessage("Unable to Regulate. No Chatter/Resonance Detected!");
				return -1;
			}

			ErrorMessage("");
			CP[Num].ResonanceFreq = 0;
			CP[Num].ResonanceMag = 0;

			for (i = 0; i < 5; i++)
			{
				CP[Num].ChatterFreq[i] = 0;
				CP[Num].ChatterMag[i] = 0;
			}

			// Strategies 0, 1 and 3 record only the marker frequency and magnitude in slot 0.
			if (RegulationType == 1)
			{
				if (CP[Num].RegulationStrategy == 0)
				{
					CP[Num].ChatterFreq[0] = MarkerFrequency;
					CP[Num].ChatterMag[0] = MarkerMagnitude;
				}

				if (CP[Num].RegulationStrategy == 1)
				{
					CP[Num].ChatterFreq[0] = MarkerFrequency;
					CP[Num].ChatterMag[0] = MarkerMagnitude;
				}

				if (CP[Num].RegulationStrategy == 3)
				{
					CP[Num].ChatterFreq[0] = MarkerFrequency;
					CP[Num].ChatterMag[0] = MarkerMagnitude;
				}

				// Strategies 2 and 4 pull up to five peaks out of FFT_Chatter itself.
				if (CP[Num].RegulationStrategy == 2 || CP[Num].RegulationStrategy == 4)
				{
					// ChatterRPM is the spindle frequency measured in FFT bins, TunedSpeed/60
					// divided by the bin width SoundFreq/x. For example, 12000 rpm, 48000 Hz and x
					// 65536 give 200 / 0.7324 ≈ 273 bins.
					double ChatterRPM = (double) MP[Num].TunedSpeed / SP[Num].SoundFreq * (x / 60.0);

					Flag = 1;
					i = 0;

					// Each pass takes the lowest bin above BarThreshold, stores it, and blanks
					// that peak and its spindle-spaced copies. The next pass therefore finds a
					// different peak. The loop ends when no bin is above the threshold.
					while (Flag == 1)
					{
						int PeakFrequency = -1;

						// Only the lower half of the spectrum is scanned. Setting n to x*0.5 stops
						// at the first hit, so the lowest-frequency peak wins.
						for (int n = 0; n < (x * 0.5); n++)
						{
							if (FFT_Chatter[n] > BarThreshold(n,x))
							{
								PeakFrequency = n;
								n = (int)(x * 0.5); 
							}
						}

						if (PeakFrequency >= 0)
						{
							if (i < 5)
							{	
								// Converts the bin index to Hz. For example, bin 2731 at 48000 Hz
								// with x 65536 gives 2731 × 0.7324 ≈ 2000.2 Hz.
								CP[Num].ChatterFreq[i] = (double) PeakFrequency * SP[Num].SoundFreq / x;
								CP[Num].ChatterMag[i] = FFT_Chatter[PeakFrequency];

								int Bin = 0;
								int Start = 0;
								int End = 0;
								// Zeroes ±1% around the peak and around each copy shifted by
								// Bin*ChatterRPM, clamped to the last half-spectrum bin. It stops
								// once End reaches that bin, so it relies on ChatterRPM being
								// positive. For example, peak 1000 with ChatterRPM 273 clears bins
								// 990–1010, then 1263–1283, and so on.
								while (End < (int)(x * 0.5 - 1))
								{
									Start = (int)(PeakFrequency * 0.99 + Bin * ChatterRPM);
									End = (int)(PeakFrequency * 1.01 + Bin * ChatterRPM);
									if (Start < 0) { Start = 0; }
									if (Start > (int)(x * 0.5 - 1)) { Start = (int)(x * 0.5 - 1); }
									if (End < 0) { End = 0; }
									if (End > (int)(x * 0.5 - 1)) { End = (int)(x * 0.5 - 1); }

									for (int n = Start; n <= End; n++)
									{
										FFT_Chatter[n] = 0;
									}

									Bin = Bin + 1;
								}
							}
							else
							{
								// A sixth peak stops the search and returns 1 without creating an
								// iteration. The message is skipped when Language is 2.
								if (PreferencesParams.Language != 2)
								{
									ErrorMessage("There are too many chatter frequencies.  Try increasing the chatter threshold.");
								}
								return 1;
							}

							i = i + 1;
						}
						else
						{
							Flag = 0;
						}
					}
				}
			}

			if (RegulationType == 2)
			{
				// The resonance magnitude and frequency are written straight into CP[Num] through
				// the out parameters.
				CheckResonance(out CP[Num].ResonanceMag, out CP[Num].ResonanceFreq);
			}

		}
		
		// Speed bounds start from this iteration's min/max and are only narrowed below.
		int SpeedLimitMin = MP[Num].MinSpeed;
		int SpeedLimitMax = MP[Num].MaxSpeed;

		// Adjust SpeedLimitMax to account for the max surface speed of the material (if non-zero).

		if (Material[Num].SurfaceSpeed > 0 && Tool[Num].CutDiameter > 0)
		{
			// Caps the speed at SurfaceSpeed*60/(π·CutDiameter). For example, 5 and 0.01 give
			// 300/0.0314 ≈ 9549.
			SpeedLimitMax = (int) Math.Min(SpeedLimitMax, Material[Num].SurfaceSpeed * 60.0 / (Tool[Num].CutDiameter * Math.PI));
		}

		if (RegulationType == 2)
		{
			// Resonance keeps the speed within ±ResonanceRPMIncrements percent of the tuned speed.
			// For example, 10000 with 5 gives 9500–10500.
			SpeedLimitMax = (int) Math.Min(SpeedLimitMax,
				MP[Num].TunedSpeed * (1 + CP[Num].ResonanceRPMIncrements * 0.01));
			SpeedLimitMin = (int) Math.Max(SpeedLimitMin,
				MP[Num].TunedSpeed * (1 - CP[Num].ResonanceRPMIncrements * 0.01));
		}

		// The first pass counts and the second pass fills, so FreqArray is sized exactly. It takes
		// every positive chatter frequency from iterations whose ChatterStatus is 1, plus all of
		// the current iteration's, whatever its status.
		int Count = 0;

		for (i = 0; i <= Num; i++)
		{
			for (int BC = 0; BC < 5; BC++)
			{
				if (CP[i].ChatterFreq[BC] > 0)
				{
					if (CP[i].ChatterStatus == 1 || i == Num)
					{
						Count++;
					}
				}
			}
		}

		FreqArray = new double[Count];

		Count = 0;

		for (i = 0; i <= Num; i++)
		{
			for (int BC = 0; BC < 5; BC++)
			{
				if (CP[i].ChatterFreq[BC] > 0)
				{
					if (CP[i].ChatterStatus == 1 || i == Num)
					{
						FreqArray[Count] = CP[i].ChatterFreq[BC];
						Count++;
					}
				}
			}
		}

		// The same two-pass gathering is done for resonance, taking iterations with status 2 plus
		// the current one.
		Count = 0;

		for (i = 0; i <= Num; i++)
		{
			if (CP[i].ResonanceFreq > 0)
			{
				if (CP[i].ChatterStatus == 2 || i == Num)
				{
					Count++;
				}
			}
		}

		ResonanceArray = new double[Count];

		Count = 0;

		for (i = 0; i <= Num; i++)
		{
			if (CP[i].ResonanceFreq > 0)
			{
				if (CP[i].ChatterStatus == 2 || i == Num)
				{
					ResonanceArray[Count] = CP[i].ResonanceFreq;
					Count++;
				}
			}
		}

		if (CP[Num].RegulationStrategy == 3)
		{
			
			// PGML needs a run initialized for this iteration before CuttingTestUpdate can use it.
			if (PgmlRuns[Num].Samples == null || PgmlRuns[Num].Samples.Count == 0)
			{
				PgmlInitialize(Num);
			}

			NewSpeed = 0;
			
			if (RegulationType == 1)
			{
				// Iterations are gathered in order, so the last entry comes from the current
				// iteration.
				CP[Num].ChatterFreq[0] = FreqArray[FreqArray.Length - 1]; // Change ChatterFrequency
			}

			PgmlRuns[Num].RPM = MP[Num].SpindleSpeed; // Set Speed
			PgmlRuns[Num].Ap = MP[Num].DepthOfCut; // Set Ap
			if (RegulationType == 0 || FreqArray == null)
			{
				PgmlRuns[Num].ChatterFrequency = null;
			}
			else
			{
				PgmlRuns[Num].ChatterFrequency = new double[1];
				PgmlRuns[Num].ChatterFrequency[0] = FreqArray[FreqArray.Length - 1]; // Set Chatter Frequency
			}
			// Stable receives the regulation type, so 0 marks a run with no chatter.
			PgmlRuns[Num].Stable = RegulationType;
			// Run PGML with new parameters to find new RPM.

			NewSpeed = 0;
			
			// A modal popup stays up while the update runs on a worker thread. Progress<int> is
			// built here so that its reports are raised on the captured UI context.
			ProgressPopup popup = new("Updating...");
			await Navigation.PushModalAsync(popup, false);
		
			var progress =
				new Progress<int>(value => popup.UpdateProgress(value));

			NewSpeed = await Task.Run(() =>
			{
				int SpeedToUse = 0;

				// Results go into Num + 1 only when Message is 0. Otherwise SpeedToUse stays 0,
				// and the fallback below handles it. Shaded lobes are computed either way.
				int Message = Pgml.CuttingTestUpdate(Num, PgmlRuns, Pgml.Settings,
					null, null, null, null,
					null, null, null, null,
					null, progress);

				Pgml.CalcShadedLobes(PgmlRuns[Num + 1]);
				
				if (Message == 0)
				{
					SpeedToUse = (int)PgmlRuns[Num + 1].RPM;
					CP[Num + 1].HarmonizerSpeed = SpeedToUse;
					CP[Num].ChatterStatus = RegulationType;
					MP[Num + 1].TunedSpeed = SpeedToUse;
					MP[Num + 1].SpindleSpeed = SpeedToUse;
					MP[Num + 1].DepthOfCut = PgmlRuns[Num + 1].Ap;
				}

				return SpeedToUse;
			});
		
			await Navigation.PopModalAsync();

			double DepthUnits;

			// MaxDepthOfCut is shown in mm (×1000) for metric and converted with Units.mToInches
			// otherwise.
			if (PreferencesParams.MetricUnits == 1)
			{
				DepthUnits = MP[Num].MaxDepthOfCut * 1000.0;
			}
			else
			{
				DepthUnits = MP[Num].MaxDepthOfCut * Units.mToInches;
			}
			LobingDiagramModal ld = new(
				PgmlRuns[Num + 1], 
				MP[Num].MinSpeed, 
				MP[Num].MaxSpeed, 
				DepthUnits, 
				(Num + 1), 
				PreferencesParams.MetricUnits,
				MP, 
				CP);

			// The lobing diagram for the new run opens only after the progress popup is dismissed.
			await Application.Current!.MainPage!.Navigation.PushModalAsync(ld);

		}
		else
		{
			// Other strategies compute the speed locally from the gathered frequencies, flute
			// count, lobe limits and the speed bounds found above.
			NewSpeed = RunHarmonizerLocal(RegulationType, FreqArray, ResonanceArray, Tool[Num].Flutes,
				CP[Num].MaxLobe, SpeedLimitMax, SpeedLimitMin, CP[Num].LobeSizeMax, CP[Num].LobeSizeMin);
		}
		
		// Check to see if a speed change made to avoid chatter is too close to harmonic.

		if (NewSpeed < 0)
		{
			// Result is read only by the filter-width check below; the method's return value is
			// set at the end.
			Result = -1;
		}

		if (NewSpeed > 0)
		{
			Result = 1;
		}

		// When no speed was found for chatter, the speed falls back to
		// f·PDlambda·60/(π·D)·PDSpeedFactor, using the lowest chatter frequency f. For example, f
		// 1000, PDlambda 0.01, D 0.01 and factor 1 give ≈ 19099.
		if (NewSpeed == 0 && RegulationType == 1)
		{
			// We don't know where any lobes are.

			double MinFreq = CP[0].ChatterFreq[0];

			for (i = 0; i <= Num; i++)
			{
				for (int c = 0; c < 5; c++)
				{
					if (CP[i].ChatterFreq[c] > 0 && (MinFreq <= 0 || CP[i].ChatterFreq[c] < MinFreq))
					{
						MinFreq = CP[i].ChatterFreq[c];
					}
				}
			}

			NewSpeed = (int)(MinFreq * Material[Num].PDlambda * 60.0 / Math.PI / Tool[Num].CutDiameter * CP[Num].PDSpeedFactor);

			// A fallback speed outside the bounds is discarded.
			if (NewSpeed < SpeedLimitMin || NewSpeed > SpeedLimitMax)
			{
				NewSpeed = 0;
			}

			// Check for repeat speeds.

			for (i = 0; i < Num; i++)
			{
				// It is also discarded within 100 rpm of any earlier iteration's spindle speed, so
				// no past speed is revisited.
				if (Math.Abs(MP[i].SpindleSpeed - NewSpeed) < 100)
				{
					NewSpeed = 0;
				}
			}

			if (NewSpeed > 0)
			{
				Result = 2;
			}
		}

		// For each chatter frequency, the check finds the nearest Moore zone k, the frequency over
		// tooth-pass rate rounded. It compares the gap between the stable speeds for k and k+1
		// with half the filter width. For example, f 2000 at 10000 rpm with 4 flutes gives k 3.
		// The speeds are then 10000 and 7500, a gap of 2500. With width 10 the limit is 500, so no
		// warning. One warning ends the loop.
		if (Result == 1 && RegulationType == 1)
		{
			for (i = 0; i < FreqArray.Length; i++)
			{
				Max = FreqArray[i];

				int FirstMooreZone = (int)(0.5 + Max / (NewSpeed * Tool[Num].Flutes / 60.0));
				if (Max * 60.0 / (Tool[Num].Flutes * FirstMooreZone) - Max * 60.0 / (Tool[Num].Flutes * (FirstMooreZone + 1)) <
					CP[Num].SpindleFilterWidth * MP[Num].TunedSpeed * 0.01 * 0.5)
				{
					ErrorMessage("WARNING: Harmonic filter may be too large.  It is filtering adjacent pockets.");
					i = FreqArray.Length;
				}
			}
		}

		// A positive speed commits a new iteration by copying every parameter set forward and then
		// advancing Num.
		if (NewSpeed > 0)
		{
			// New iteration is used to modify these speed limits.

			MP[Num + 1].Copy(MP[Num]);
			CP[Num + 1].Copy(CP[Num]);
			SP[Num + 1].Copy(SP[Num]);
			Tool[Num + 1].Copy(Tool[Num]);
			Holder[Num + 1].Copy(Holder[Num]);
			Machine[Num + 1].Copy(Machine[Num]);
			Material[Num + 1].Copy(Material[Num]);

			// Read before PgmlRuns[Num + 1] is overwritten, because PGML stored its chosen depth
			// there.
			double DepthOfCutToKeep = CP[Num].RegulationStrategy == 3 ? PgmlRuns[Num + 1].Ap : MP[Num].DepthOfCut;
			PgmlRuns[Num + 1].Copy(PgmlRuns[Num]);

			SP[Num + 1].RecordingComplete = 0;

			// Sound buffers are copied into fresh arrays so the two iterations share no buffer.
			// Channels B–D become null when the source has none.
			if (SP[Num].SoundDataA.Length > 0)
			{
				SP[Num + 1].SoundDataA = new short[SP[Num].SoundDataA.Length];

				for (i = 0; i < SP[Num].SoundDataA.Length; i++)
				{
					SP[Num + 1].SoundDataA[i] = SP[Num].SoundDataA[i];
				}

				SP[Num + 1].SoundIndex = SP[Num].SoundIndex;
				SP[Num + 1].SoundFreq = SP[Num].SoundFreq;
			}

			if (SP[Num].SoundDataB != null && SP[Num].SoundDataB.Length > 0)
			{
				SP[Num + 1].SoundDataB = new short[SP[Num].SoundDataB.Length];

				for (i = 0; i < SP[Num].SoundDataB.Length; i++)
				{
					SP[Num + 1].SoundDataB[i] = SP[Num].SoundDataB[i];
				}
			}
			else
			{
				SP[Num + 1].SoundDataB = null;
			}

			if (SP[Num].SoundDataC != null && SP[Num].SoundDataC.Length > 0)
			{
				SP[Num + 1].SoundDataC = new short[SP[Num].SoundDataC.Length];

				for (i = 0; i < SP[Num].SoundDataC.Length; i++)
				{
					SP[Num + 1].SoundDataC[i] = SP[Num].SoundDataC[i];
				}
			}
			else
			{
				SP[Num + 1].SoundDataC = null;
			}

			if (SP[Num].SoundDataD != null && SP[Num].SoundDataD.Length > 0)
			{
				SP[Num + 1].SoundDataD = new short[SP[Num].SoundDataD.Length];

				for (i = 0; i < SP[Num].SoundDataD.Length; i++)
				{
					SP[Num + 1].SoundDataD[i] = SP[Num].SoundDataD[i];
				}
			}
			else
			{
				SP[Num + 1].SoundDataD = null;
			}

			// The finished iteration's status is set before Num advances. The lines after the
			// increment act on the new iteration.
			CP[Num].ChatterStatus = RegulationType;
			Num++;

			MP[Num].SpindleSpeed = NewSpeed;
			MP[Num].TunedSpeed = NewSpeed;
			CP[Num].HarmonizerSpeed = NewSpeed;
			MP[Num].DepthOfCut = DepthOfCutToKeep;
				
			// Calculate workspace speed return error if Machine.  Min and Max speeds are non-zero,
			// and MP[Num].SpindleSpeed,MP[Num].TunedSpeed are outside of those limits.

			if (Machine[Num].MinSpeed > 0 && MP[Num].SpindleSpeed < Machine[Num].MinSpeed)
			{
				ErrorMessage("WARNING: The new spindle speed is below the mininum spindle speed of this machine.");
			}

			if (Machine[Num].MaxSpeed > 0 && MP[Num].SpindleSpeed > Machine[Num].MaxSpeed)
			{
				ErrorMessage("WARNING: The new spindle speed is above the maximum spindle speed of this machine.");
			}

			// Get and filter regenerated FFT graph.

			GetFFTFromSoundArray();

			// The new iteration's spectrum is rebuilt, scaled and filtered before the redraw. A
			// return of 0 means an iteration was added, and 1 means none was.
			ScaleFFTGraph();
			FilterData();

			ScreenUpdate(1, 0);

			return 0;
		}
		else
		{
			return 1;
		}
	}

	/// <summary>
	/// Advances to a new iteration at the same tuned speed without any speed search. It marks the
	/// current iteration as status 0 and copies every parameter set and sound buffer the same way a
	/// committed regulation does.
	/// </summary>
	public int RegulateWithoutChatter()
	{
		if (Num >= (MaxRegulations - 1))
		{
			ErrorMessage("SELECT ERROR: You have already performed the maximum number of chatter regulations.");
			return -1;
		}

		CP[Num].ChatterStatus = 0;

		MP[Num + 1].Copy(MP[Num]);
		CP[Num + 1].Copy(CP[Num]);
		SP[Num + 1].Copy(SP[Num]);
		Tool[Num + 1].Copy(Tool[Num]);
		Holder[Num + 1].Copy(Holder[Num]);
		Machine[Num + 1].Copy(Machine[Num]);
		Material[Num + 1].Copy(Material[Num]);

		SP[Num + 1].RecordingComplete = 0;

		if (SP[Num].SoundDataA.Length > 0)
		{
			SP[Num + 1].SoundDataA = new short[SP[Num].SoundDataA.Length];

			for (int i = 0; i < SP[Num].SoundDataA.Length; i++)
			{
				SP[Num + 1].SoundDataA[i] = SP[Num].SoundDataA[i];
			}

			SP[Num + 1].SoundIndex = SP[Num].SoundIndex;
			SP[Num + 1].SoundFreq = SP[Num].SoundFreq;
		}

		if (SP[Num].SoundDataB != null && SP[Num].SoundDataB.Length > 0)
		{
			SP[Num + 1].SoundDataB = new short[SP[Num].SoundDataB.Length];

			for (int i = 0; i < SP[Num].SoundDataB.Length; i++)
			{
				SP[Num + 1].SoundDataB[i] = SP[Num].SoundDataB[i];
			}
		}
		else
		{
			SP[Num + 1].SoundDataB = null;
		}

		if (SP[Num].SoundDataC != null && SP[Num].SoundDataC.Length > 0)
		{
			SP[Num + 1].SoundDataC = new short[SP[Num].SoundDataC.Length];

			for (int i = 0; i < SP[Num].SoundDataC.Length; i++)
			{
				SP[Num + 1].SoundDataC[i] = SP[Num].SoundDataC[i];
			}
		}
		else
		{
			SP[Num + 1].SoundDataC = null;
		}

		if (SP[Num].SoundDataD != null && SP[Num].SoundDataD.Length > 0)
		{
			SP[Num + 1].SoundDataD = new short[SP[Num].SoundDataD.Length];

			for (int i = 0; i < SP[Num].SoundDataD.Length; i++)
			{
				SP[Num + 1].SoundDataD[i] = SP[Num].SoundDataD[i];
			}
		}
		else
		{
			SP[Num + 1].SoundDataD = null;
		}

		Num++;

		// After the increment, the copied TunedSpeed resets the spindle speed.
		MP[Num].SpindleSpeed = MP[Num].TunedSpeed;

		// Get and filter regenerated FFT graph.

		GetFFTFromSoundArray();

		ScaleFFTGraph();
		FilterData();

		ScreenUpdate(1, 0);

		return 0;
	}

	/// <summary>
	/// Steps back through the recording in overlapping windows and runs CheckChatter and
	/// CheckResonance on each. The results fill AlarmChatter and AlarmResonance, and SoundIndex is
	/// then restored. It returns 1 when SumChatter reaches 10, 2 when SumResonance does, and 0
	/// otherwise.
	/// </summary>
	public int CalculateAllAlarms()
	{
		// This subroutine moves through the waterfall samples
		// so that error bars are calculated.

		GetFFTFromSoundArray();
		FilterData();
		// Tuning and the optional threshold estimate use the full current spectrum, before any
		// window is taken.
		FineTuneSpindleSpeed();

		if (CP[Num].DynamicThreshold == 1)
		{
			EstimateChatterThreshold();
		}

		for (int i = 0; i < 10; i++)
		{
			// All ten slots are cleared, so slots a shorter waterfall does not reach stay 0.
			AlarmChatter[i] = 0;
		}

		for (int i = 0; i < 10; i++)
		{
			AlarmResonance[i] = 0;
		}

		int TimesIndex;
		int WaterFallIndex;
		int StepSize;

		TimesIndex = SP[Num].SoundIndex;

		// StepSize is the hop between windows as a fraction of the FFT length 2^FFTSize. For
		// example, FFTSize 16 with FFTStepOver 2 gives 65536/4 = 16384 samples. Values outside 1–4
		// use 1/16.
		switch (CP[Num].FFTStepOver)
		{
			case 1:
				StepSize = (int)Math.Pow(2,CP[Num].FFTSize) / 8;
				break;
			case 2:
				StepSize = (int)Math.Pow(2,CP[Num].FFTSize) / 4;
				break;
			case 3:
				StepSize = (int)Math.Pow(2,CP[Num].FFTSize) / 2;
				break;
			case 4:
				StepSize = (int)Math.Pow(2,CP[Num].FFTSize);
				break;
			default:
				StepSize = (int)Math.Pow(2,CP[Num].FFTSize) / 16;
				break;
		}

		// Larger FFTs use fewer windows.
		switch (CP[Num].FFTSize)
		{
			case 14:
				WaterFallIndex = 10;
				break;
			case 16:
				WaterFallIndex = 5;
				break;
			case 18:
				WaterFallIndex = 3;
				break;
			default:
				WaterFallIndex = 5;
				break;
		}

		for (int i = 0; i < WaterFallIndex; i++)
		{
			// Windows run from oldest to newest. For example, with 5 windows the first sits at
			// TimesIndex − 4·StepSize and the last at TimesIndex. Results land in slots
			// 10−WaterFallIndex through 9, so the latest window is always slot 9.
			SP[Num].SoundIndex = TimesIndex - StepSize * (WaterFallIndex - i - 1);
			GetFFTFromSoundArray();
			FilterData();

			AlarmChatter[i + (10 - WaterFallIndex)] = CheckChatter();
			AlarmResonance[i + (10 - WaterFallIndex)] = CheckResonance();
		}

		// SoundIndex is restored so later spectra use the original position.
		SP[Num].SoundIndex = TimesIndex;

		if (SumChatter() == 10)
		{
			return 1;
		}

		else if (SumResonance() == 10)
		{
			return 2;
		}

		else
		{
			return 0;
		}
	}



	/// <summary>
	/// Fetches the localized prices of three packs and writes them into the buy button labels. Any
	/// error is shown in an alert. The finally block disconnects whether or not the connection
	/// succeeded, including on the early return.
	/// </summary>
	private async Task GetInAppProductsAsync()
	{
		var productIds = new[] { "regulations_10_pack", "regulations_100_pack", "regulations_500_pack" };
		var billing = CrossInAppBilling.Current;
		try
		{
#pragma warning disable CA1416
			var connected = await billing.ConnectAsync();
#pragma warning restore CA1416

			if (!connected)
				return;

			var purchase =
				await billing.GetProductInfoAsync(ItemType.InAppPurchase, productIds);

			foreach (var p in purchase)
			{
				if (p.ProductId == productIds[0])
				{
					BnBuy10.Text = "Buy 10 for " + p.LocalizedPrice;
				}

				if (p.ProductId == productIds[1])
				{
					BnBuy100.Text = "Buy 100 for " + p.LocalizedPrice;
				}

				if (p.ProductId == productIds[2])
				{
					BnBuy500.Text = "Buy 500 for " + p.LocalizedPrice;
				}
			}
		}
		catch (InAppBillingPurchaseException ibpex)
		{

			await DisplayAlert("Unable to Purchase Item", ibpex.Message, "OK");
		}
		catch (System.Exception ex)
		{
			await DisplayAlert("Unable to Purchase Item", ex.Message, "OK");
		}
		finally
		{
			await billing.DisconnectAsync();
		}
	}

	/// <summary>
	/// Buys the pack matching N. On a Purchased state it adds N to RegulationsPurchased and
	/// consumes the purchase so the same pack can be bought again. It returns false only when
	/// billing is unsupported or the connection fails. Cancellation and billing errors still return
	/// true.
	/// </summary>
	public async Task<bool> PurchaseRegulations(int N)
	{
		// Deb set to 1 turns on step-by-step alerts; at 0 they are all skipped.
		int Deb = 0;

		if (!CrossInAppBilling.IsSupported)
		{
			return false;
		}

		var billing = CrossInAppBilling.Current;

		try
		{
#pragma warning disable CA1416
			var connected = await billing.ConnectAsync();
#pragma warning restore CA1416

			if (!connected)
			{
				return false;
			}
			
			if (Deb == 1)
			{
				await DisplayAlert("Connected", "1", "OK");
			}
			
			
			string Product = "";
			
			if (N == 10) { Product = "regulations_10_pack"; }
			if (N == 100) { Product = "regulations_100_pack"; }
			if (N == 500) { Product = "regulations_500_pack"; }
			if (N == 1000) { Product = "regulations_1000_pack"; }
			
			var purchase = await billing.PurchaseAsync(Product, ItemType.InAppPurchase, null, null, null);

			if (purchase == null)
			{
				if (Deb == 1)
				{
					await DisplayAlert("buy10 is null", "3", "OK");
				}
			}
			else
			{
				if (Deb == 1)
				{
					await DisplayAlert(purchase.State.ToString(), "3.5", "OK");
				}

				if (purchase.State == PurchaseState.Purchased)
				{
					// The count is credited as soon as the state is Purchased, before
					// ConsumePurchaseAsync runs.
					PreferencesParams.RegulationsPurchased = PreferencesParams.RegulationsPurchased + N;

					if (Deb == 1)
					{
						await DisplayAlert("Purchase Successful", purchase.ProductId, "OK");
					}

					var consume =
						await
							CrossInAppBilling.Current.ConsumePurchaseAsync(purchase.ProductId, purchase.PurchaseToken);

					if (Deb == 1)
					{
						await DisplayAlert("Consumed: " + consume, "3", "OK");
					}
				}
			}
		}
		catch (InAppBillingPurchaseException ex)
		{
			string msg;

			// Each billing error is mapped to a user-facing message, and any error not listed uses
			// the exception text.
			switch (ex.PurchaseError)
			{
				case PurchaseError.AppStoreUnavailable:

					msg = "Currently the app store seems to be unavailable. " + "Try again later.";
					break;

				case PurchaseError.BillingUnavailable:

					msg = "Billing seems to be unavailable, please try again later.";
					break;

				case PurchaseError.PaymentInvalid:

					msg = "Payment seems to be invalid, please try again.";
					break;

				case PurchaseError.PaymentNotAllowed:

					msg = "Payment does not seem to be enabled/allowed, please try again.";
					break;

				case PurchaseError.DeveloperError:

					msg = "Developer error: " + ex.Message;
					break;

				case PurchaseError.UserCancelled:

					msg = "User cancelled the purchase";
					break;

				default:

					msg = "Unknown error: " + ex.Message;
					break;
			}

			await DisplayAlert("Unable to Purchase Item", msg, "OK");
		}
		finally
		{
			// Disconnect, it is okay if we never connected.
			await billing.DisconnectAsync();

			if (Deb == 1)
			{
				await DisplayAlert("Disconnected", "4", "OK");
			}
		}

		return true;
	}

	/// <summary>
	/// Loads iteration R's tool, material, width, speed range and maximum depth into the shared
	/// Pgml.Settings. It reads modal parameters from the overlay file and initializes the engine.
	/// It then runs the cutting-test setup for R and computes shaded lobes for PgmlRuns[R].
	/// </summary>
	public void PgmlInitialize(int R, IProgress<int> progress = null)
	{
		//Copy tool and material parameters from the most recent iteration.
		Pgml.Settings.Tool.Copy(Tool[R]);
		Pgml.Settings.Material.Copy(Material[R]);
		Pgml.Settings.Cut.WidthOfCut = MP[R].WidthOfCut;
		Pgml.Settings.RpmMin = MP[R].MinSpeed;
		Pgml.Settings.RpmMax = MP[R].MaxSpeed;
		Pgml.Settings.ApMax = MP[R].MaxDepthOfCut;

		ModalParams Mode;
		Mode = PgmlReadModes();
		Pgml.Init(Pgml.Settings.Material, Mode, MP[R].WidthOfCut);

		Pgml.CuttingTestInit(R, PgmlRuns, Pgml.Settings, null, null, null, 
			null, null, null, null, 
			null, null, progress);
		Pgml.CalcShadedLobes(PgmlRuns[R]);
	}

	/// <summary>
	/// Loads the XML at HP.TxfOverlay; if it cannot be opened, a default ModalParams is returned.
	/// While parsing, the thread culture uses "." as the decimal separator, and the original
	/// culture is restored afterwards.
	/// </summary>
	public ModalParams PgmlReadModes()
	{
		// CurrentCulture seemed to be getting reset by txf-to-gcode conversion
		// This breaks the parsing of the number formats when read back.

		bool Opened = false;
		System.Xml.XmlDocument doc = new();

		try
		{
			doc.Load(HP.TxfOverlay);
			Opened = true;
		}
		catch (Exception)
		{
		}

		ModalParams MP = new();

		if (Opened == true)
		{
			// One clone is modified for parsing; the other is kept untouched so it can be
			// restored.
			System.Globalization.CultureInfo MyCultureInfo = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
			System.Globalization.CultureInfo OrigCultureInfo = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
			
			MyCultureInfo.NumberFormat.NumberDecimalSeparator = ".";
			System.Threading.Thread.CurrentThread.CurrentCulture = MyCultureInfo;

			System.Xml.XmlNodeList NL;
			NL = doc.GetElementsByTagName("TxfDataFile");

			if (NL.Count > 0)
			{
				NL = doc.GetElementsByTagName("TxfParameters");

				// The modes are cleared first, so a file without ModalParameters returns them as
				// null.
				MP.XModes = null;
				MP.YModes = null;
				MP.ZModes = null;

				NL = doc.GetElementsByTagName("ModalParameters");
				if (NL.Count > 0)
				{
					MP.FileRead(NL[0]);
				}

				System.Threading.Thread.CurrentThread.CurrentCulture = OrigCultureInfo;
			}

			// Restoring here also covers files without a TxfDataFile element.
			System.Threading.Thread.CurrentThread.CurrentCulture = OrigCultureInfo;
		}

		return MP;
	}

	/// <summary>
	/// Builds a standalone engine on a worker thread with a default material. Its prior uses eight
	/// means, each with a 2% standard deviation and no cross terms, truncated below at 0. For
	/// example, a mean of 1301.28 gets variance (26.03)² ≈ 677.3. It sets up run 0 of ten and
	/// computes that run's lobes.
	/// </summary>
	private async Task<PgmlRunClass[]> CalculateLobingDiagram()
	{
		return await Task.Run(() =>
		{
			int i;

			PgmlEngine EnginePgml = new PgmlEngine();
			MaterialParams M = new MaterialParams();
			EnginePgml.Init(M, null, 0.020);

			double[] ArrayMean = new[]
			{
				M.Ks, 
				90 - M.GetForceAngle(), 
				1301.27727, 6.637235794E+06, 0.0490151640, 
				1659.40105, 6.756766449E+06, 0.0297048090
			};

			double[] ArrayMin = new double[ArrayMean.Length];
			double[] ArrayMax = new double[ArrayMean.Length];
			double[,] ArrayVariance = new double[ArrayMean.Length, ArrayMean.Length];

			for (i = 0; i < ArrayMin.Length; i++)
			{
				ArrayMin[i] = 0.0;
			}

			for (i = 0; i < ArrayMax.Length; i++)
			{
				ArrayMax[i] = Double.MaxValue;
			}

			for (i = 0; i < ArrayMean.Length; i++)
			{
				ArrayVariance[i, i] = Math.Pow(ArrayMean[i] * 0.020, 2);
			}

			EnginePgml.PriorDist = new PgmlEngine.Distribution_MVN_Truncated(
				ArrayMean, ArrayVariance, ArrayMin, ArrayMax);

			// The depth limit is raised tenfold for this diagram.
			EnginePgml.Settings.ApMax = EnginePgml.Settings.ApMax * 10;

			PgmlRunClass[] Outcome = new PgmlRunClass[10]; // Numbers beyond 9 were throwing "index out of bound" in Redraw.
			
			for (i = 0; i < 10; i++)
			{
				Outcome[i] = new PgmlRunClass();
			}

			EnginePgml.CuttingTestInit(0, Outcome, EnginePgml.Settings, 
				null, null, null, 
				null, null, null, 
				null, null, 
				null, null);
			
			EnginePgml.CalcShadedLobes(Outcome[0]);

			return Outcome;
		});

	}
}
