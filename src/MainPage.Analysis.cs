/*
 * Turns recorded samples into spectra and derives from them the chatter, resonance and
 * spindle-speed values this page shows. GetFFTFromSoundArray fills the shared FFT_Raw and FFT_RawB
 * buffers from SP[Num] sound data and transforms them. FilterData then copies the lower half of
 * FFT_Raw into FFT_Resonance and FFT_Chatter, zeroes unwanted bands, builds ChanZ and finishes
 * with GetPeak. CheckChatter and CheckResonance compare the filtered spectra with configured
 * limits, and IncrementAlarms feeds their 0/1 results into ten-slot histories that SumAlarms turns
 * into an alarm code. FineTuneSpindleSpeed writes MP[Num].TunedSpeed, which the spindle-harmonic
 * filter, harmonic background filters, tooth-passing search and resonance check read. The methods
 * that touch the buffers first call VerifyRawFFT or VerifyFilteredFFTs, which size them from
 * CP[Num].FFTSize.
 */
namespace harmonizer_mobile;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Returns the full path of a picked file, or null if the user cancels or, on Android, picks a
    /// file whose extension differs. Because Path.GetExtension keeps the leading dot and compares
    /// case-sensitively, extension must be passed with its dot and exact casing, e.g. ".csv"
    /// rejects "DATA.CSV".
    /// </summary>
    private async Task<string> OpenFilePickerAsync(string extension)
    {
        var targetFolder = Path.Combine(
            recordingService.GetDownloadsFolder(),
            _defaultFolderName);

        // The folder is created before branching so that CustomFilePicker always has an existing
        // directory to list; CreateDirectory does nothing if it already exists.
        Directory.CreateDirectory(targetFolder);

        if (DeviceInfo.Current.Platform == DevicePlatform.Android)
        {
            // The generic octet-stream MIME type is offered alongside the extension so the system
            // picker does not grey out files it cannot classify; the real filter is the extension
            // check below.
            var customFileType = new FilePickerFileType(
                new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.Android, new[] { "application/octet-stream", extension } },
                    { DevicePlatform.iOS, new[] { "application/octet-stream", extension } }
                });

            var result = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Please select a file",
                FileTypes = customFileType
            });

            if (result != null)
            {
                if (Path.GetExtension(result.FileName) != extension)
                {
                    // The alert is awaited before returning null, so callers resume only after the
                    // user has dismissed it.
                    await DisplayAlert("Harmonizer", "Selected file is not a " + extension + " file", "OK");
                    return null;
                }
                return result.FullPath;
            }
        }
        else
        {
            // Off Android, the picker is rooted in the app's own folder under Downloads and
            // filtered by the same extension.
            return await CustomFilePicker.PickAsync(new CustomFilePicker.FilePickerOptions
            {
                Directory = targetFolder,
                Extension = extension
            });
        }
        return null;
    }
    /// <summary>
    /// Builds the spectra for channel A (FFT_Raw) and channel B (FFT_RawB) from the current window
    /// of samples starting at SP[Num].SoundIndex. ChannelCombineTime selects the channels: 0
    /// processes A only, 1 processes B only if B data exists, any other value processes both.
    /// </summary>
    private void GetFFTFromSoundArray()
    {
        // With no recording yet, a silent buffer of RecordTime * RecordFrequency samples is
        // allocated so the indexing below stays valid and yields an all-zero spectrum.
        if (SP[Num].SoundDataA == null)
        {
            SP[Num].SoundDataA = new short[(int)(HP.RecordTime * HP.RecordFrequency)];
            SP[Num].SoundFreq = HP.RecordFrequency;
            SP[Num].SoundIndex = 0;
        }
        // Dscale converts to the display unit, e.g. UnitMultiplier 3 gives 10^-3 = 0.001.
        double Dscale = Math.Pow(10, -PreferencesParams.UnitMultiplier);
        var FFT_Size = VerifyRawFFT();
        // Bin spacing: with SoundFreq 44100 and FFT_Size 16384 each bin is about 2.69 units of
        // SoundFreq.
        double SampleFrequency = (double)SP[Num].SoundFreq / FFT_Size;
        // Converts raw sample counts using the ratio of channel scaling to sound scaling, then to
        // the display unit.
        double ScaleFactorA = CP[Num].ChannelScaling[0] / SP[Num].SoundScaling[0];
        double ScaleFactorB = CP[Num].ChannelScaling[1] / SP[Num].SoundScaling[1];
        ScaleFactorA = ScaleFactorA * Dscale;
        ScaleFactorB = ScaleFactorB * Dscale;
        if (CP[Num].ChannelCombineTime != 1)
        { //take channel 1 data from sp.sounddataA and read FFt size amount of that data

            int counter;
            for (counter = 0; counter < FFT_Size; counter++)//Initialize FFT_Raw to 0.
            {
                // Zero-filling first matters because the copy below may stop early; stale samples
                // from a previous window would otherwise remain in the tail.
                FFT_Raw[counter] = 0;
            }
            // Copies only the samples left in the buffer, e.g. 1000 samples, SoundIndex 900 and
            // FFT_Size 256 copy 100 samples and leave 156 zeros.
            var minVal = Math.Min(FFT_Size, SP[Num].SoundDataA.Length - SP[Num].SoundIndex);

            for (counter = 0; counter < minVal; counter++)
            {
                // A negative SoundIndex makes the leading positions fall before the recording, and
                // they are left as zeros.
                if (counter + SP[Num].SoundIndex >= 0)
                {
                    FFT_Raw[counter] = SP[Num].SoundDataA[counter + SP[Num].SoundIndex] * ScaleFactorA;
                }
                else
                {
                    FFT_Raw[counter] = 0;
                }
            }
            if (FFT_Raw != null)
            {
                msp.FFT(FFT_Raw, CP[Num].SigProcWindow, CP[Num].PSDFilter);
                // Integration is applied to the first half of the bins only, the range every later
                // method reads from FFT_Raw.
                msp.IntegrateFD(FFT_Raw, (int)(FFT_Size * 0.5), SampleFrequency, CP[Num].ChannelIntegrate[0]);
            }
        }
        if (SP[Num].SoundDataB != null && CP[Num].ChannelCombineTime != 0)
        {
            int counter;
            for (counter = 0; counter < FFT_Size; counter++)
            {
                FFT_RawB[counter] = 0;
            }
            var minVal = Math.Min(FFT_Size, SP[Num].SoundDataB.Length - SP[Num].SoundIndex);
            for (counter = 0; counter < minVal; counter++)
            {
                if (counter + SP[Num].SoundIndex >= 0)
                {
                    FFT_RawB[counter] = SP[Num].SoundDataB[counter + SP[Num].SoundIndex] * ScaleFactorB;
                }
                else
                {
                    FFT_RawB[counter] = 0;
                }
            }
            msp.FFT(FFT_RawB, CP[Num].SigProcWindow, CP[Num].PSDFilter);
            // Channel B alone gets a frequency-domain delay, ChannelDelay[1], before its
            // integration.
            msp.DelayFD(FFT_RawB, FFT_Size, SampleFrequency, CP[Num].ChannelDelay[1]);
            msp.IntegrateFD(FFT_RawB, (int)(FFT_Size * 0.5), SampleFrequency, CP[Num].ChannelIntegrate[1]);
        }
    }

    /// <summary>
    /// Clamps the FFT size exponent to 8..18 (256 to 262144 points) and returns N = 2^FFTSize. The
    /// raw buffers are reallocated only when N changes, so their contents persist between calls of
    /// the same size.
    /// </summary>
    private int VerifyRawFFT()
    {

        //Sanity checking FFT size number
        if (CP[Num].FFTSize < 8)
        {
            CP[Num].FFTSize = 8;
        }

        if (CP[Num].FFTSize > 18)
        {
            CP[Num].FFTSize = 18;
        }

        if (FFT_Raw == null || FFT_Raw.Length != Math.Pow(2, CP[Num].FFTSize))
        {
            FFT_Raw = new double[(int)Math.Pow(2, CP[Num].FFTSize)];
        }

        if (FFT_RawB == null || FFT_RawB.Length != Math.Pow(2, CP[Num].FFTSize))
        {
            FFT_RawB = new double[(int)Math.Pow(2, CP[Num].FFTSize)];
        }

        return FFT_Raw.Length;
    }
    /// <summary>
    /// Applies the same 8..18 clamp but keeps FFT_Chatter and FFT_Resonance at N/2 entries, enough
    /// for bins 0..N/2-1. It returns the full N so callers can use the same bin formula, bin =
    /// frequency / SoundFreq * N, as for the raw buffers.
    /// </summary>
    private int VerifyFilteredFFTs()
    {

        //Sanity checking FFT size number
        if (CP[Num].FFTSize < 8)
        {
            CP[Num].FFTSize = 8;
        }

        if (CP[Num].FFTSize > 18)
        {
            CP[Num].FFTSize = 18;
        }

        if (FFT_Chatter == null || FFT_Chatter.Length != Math.Pow(2, (CP[Num].FFTSize - 1)))
        {
            FFT_Chatter = new double[(int)Math.Pow(2, (CP[Num].FFTSize - 1))];
        }

        if (FFT_Resonance == null || FFT_Resonance.Length != Math.Pow(2, (CP[Num].FFTSize - 1)))
        {
            FFT_Resonance = new double[(int)Math.Pow(2, (CP[Num].FFTSize - 1))];
        }

        return FFT_Chatter.Length * 2;
    }
    private void ScaleFFTGraph()
    {
        ScaleFFTGraph(1, 1);
    }
    private void ScaleFFTGraph(int H, int V)
    {
        int i, IMin, IMax, FFT_Size;
        double Vmax = 0.0000000001;
        FFT_Size = VerifyFilteredFFTs();
        IMin = (int)(CP[Num].ChatterMin * ((double)FFT_Size / SP[Num].SoundFreq));
        IMax = (int)(CP[Num].ChatterMax * ((double)FFT_Size / SP[Num].SoundFreq));

        if (V == 1)
        {
            if (HP.Graph1Scale == 1)
            {
                if (CP[Num].SpindleFilterEnable == 1)
                {
                    for (i = 0; i < FFT_Size * 0.5; i++)
                    {
                        if (i >= IMin && i <= IMax)
                        {
                            Vmax = Math.Max(Vmax, FFT_Chatter[i]);
                        }
                    }
                    if (CP[Num].ThresholdValues != null)
                    {
                        i = 0;
                        for (i = 0; i < CP[Num].ThresholdValues.Length; i++)
                        {
                            Vmax = Math.Max(Vmax, CP[Num].ThresholdValues[i]);
                        }
                    }
                }
                else
                {
                    for (i = 0; i < FFT_Size * 0.5; i++)
                    {
                        if (i >= IMin && i <= IMax)
                        {
                            Vmax = Math.Max(Vmax, FFT_Resonance[i]);
                        }
                    }
                }
                Vmax = Vmax * 1.25;
            }
            else
            {
                Vmax = Math.Max(HP.Graph1Max, HP.Graph1Min);
            }
        }
    }

    /// <summary>
    /// Derives the filtered spectra from FFT_Raw and rebuilds ChanZ. FFT_Resonance keeps only the
    /// ChatterMin..ChatterMax band, minus any enabled background filters. FFT_Chatter is that
    /// result with every spindle harmonic also removed. The order matters: FFT_Chatter is copied
    /// from FFT_Resonance only after background filtering.
    /// </summary>
    public void FilterData()
    {
        int FFT_Size, Counter, A, B;
        int HalfFFTSize;
        double Speed, Harmonic, ScanFreq, Width;

        // Both verifiers run so the raw and filtered buffers agree on N before any copying; the
        // second call returns the same N.
        FFT_Size = VerifyRawFFT();
        FFT_Size = VerifyFilteredFFTs();

        HalfFFTSize = FFT_Size / 2;
        //Copy FFT raw into ChatterFilter.
        for (Counter = 0; Counter < FFT_Size * 0.5; Counter++)
        {
            FFT_Resonance[Counter] = FFT_Raw[Counter];
        }

        //Remove low frequencies and high frequencies.
        A = 0;
        // Zeroes bins 0 up to the ChatterMin bin, e.g. ChatterMin 100, SoundFreq 44100 and N 16384
        // give bin 37, so bins 0..37 are cleared.
        B = (int)((double)CP[Num].ChatterMin / SP[Num].SoundFreq * FFT_Size);

        if (B < 0)
        {
            B = 0;
        }

        if (B > FFT_Size * 0.5 - 1)
        {
            B = (int)(FFT_Size * 0.5 - 1);
        }

        for (Counter = A; Counter <= B; Counter++)
        {
            FFT_Resonance[Counter] = 0;
        }

        // Zeroes from the ChatterMax bin to N/2-1, e.g. ChatterMax 5000 gives bin 1857, so bins
        // 1857..8191 are cleared for N 16384.
        A = (int)((double)CP[Num].ChatterMax / SP[Num].SoundFreq * FFT_Size);
        B = (int)(FFT_Size * 0.5 - 1);

        if (A < 0)
        {
            A = 0;
        }

        if (A > FFT_Size * 0.5 - 1)
        {
            A = (int)(FFT_Size * 0.5 - 1);
        }

        for (Counter = A; Counter <= B; Counter++)
        {
            FFT_Resonance[Counter] = 0;
        }

        //FFT_Raw is copied to resonanceFilter and then chatter/other filters are
        //applied to it.

        if (CP[Num].BackgroundFiltersEnable == 1)
        {
            // Ten background filter slots; a slot with Width 0 or less is off.
            for (Counter = 0; Counter < 10; Counter++) //Filter frequencies
            {
                Width = BF.Width[Counter];

                if (Width > 0)
                {
                    // Type 0 takes Frequency as an absolute value, while other types treat it as a
                    // harmonic number of the tuned spindle speed, e.g. harmonic 3 at 1200 RPM
                    // gives 3 * 1200 / 60 = 60.
                    if (BF.Type[Counter] == 0)
                    {
                        ScanFreq = BF.Frequency[Counter];
                    }
                    else
                    {
                        Harmonic = BF.Frequency[Counter];
                        Speed = MP[Num].TunedSpeed;
                        ScanFreq = (Harmonic * Speed) / 60;
                    }
                    // The band of Width centred on ScanFreq is turned into bin limits and clamped
                    // to 0..N/2-1, so a filter partly outside the spectrum still clears the part
                    // inside.
                    A = (int)((ScanFreq - Width * 0.5) / SP[Num].SoundFreq * FFT_Size);
                    B = (int)((ScanFreq + Width * 0.5) / SP[Num].SoundFreq * FFT_Size);

                    if (A < 0)
                    {
                        A = 0;
                    }

                    if (A > FFT_Size * 0.5 - 1)
                    {
                        A = (int)(FFT_Size * 0.5 - 1);
                    }

                    if (B < 0)
                    {
                        B = 0;
                    }

                    if (B > FFT_Size * 0.5 - 1)
                    {
                        B = (int)(FFT_Size * 0.5 - 1);
                    }

                    for (int Index = A; Index <= B; Index++)
                    {
                        FFT_Resonance[Index] = 0;
                    }
                }
            }
        }
        //Copy Resonance Filtered Data to Chatter Frequency Data
        for (Counter = 0; Counter < FFT_Size * 0.5; Counter++)
        {
            FFT_Chatter[Counter] = FFT_Resonance[Counter];
        }

        //Remove Spindle Frequencies and Harmonics
        if (CP[Num].SpindleFilterWidth > 0 && MP[Num].TunedSpeed > 0)
        {
            ScanFreq = 0;
            int HarmonicCounter = 0;
            // SpindleFilterWidth is a percentage of the spindle frequency, e.g. 2% at 6000 RPM
            // gives 2 * 6000 * 0.01 / 60 = 2 units wide around every multiple of 100.
            double Width2 = CP[Num].SpindleFilterWidth * MP[Num].TunedSpeed * 0.01 / 60;//convert from percent to Hz
            // Harmonic 0, DC, is zeroed too. The loop ends once a harmonic reaches Nyquist, so it
            // runs only for a positive TunedSpeed.
            while (ScanFreq < SP[Num].SoundFreq * 0.5)
            { //scans all integer multiples of the spindle frequency.
                // Harmonic k sits at k * TunedSpeed / 60; bands above N/2-1 clamp onto the last
                // bin rather than overflow the array.
                ScanFreq = (HarmonicCounter) * MP[Num].TunedSpeed / 60.0;
                A = (int)((ScanFreq - Width2 * 0.5) / SP[Num].SoundFreq * FFT_Size);
                B = (int)((ScanFreq + Width2 * 0.5) / SP[Num].SoundFreq * FFT_Size);

                if (A < 0)
                {
                    A = 0;
                }

                if (A > FFT_Size * 0.5 - 1)
                {
                    A = (int)(FFT_Size * 0.5 - 1);
                }

                if (B < 0)
                {
                    B = 0;
                }

                if (B > FFT_Size * 0.5 - 1)
                {
                    B = (int)(FFT_Size * 0.5 - 1);
                }

                for (Counter = A; Counter <= B; Counter++)
                {
                    FFT_Chatter[Counter] = 0;
                }

                HarmonicCounter++;
            }
        }

        // ChanZ takes the filtered lower half, FFT_Resonance when the spindle filter is off and
        // FFT_Chatter when it is on, and takes the upper half unchanged from FFT_Raw before the
        // inverse transform.
        ChanZ = new double[FFT_Size];
        if (CP[Num].SpindleFilterEnable == 0)
        {
            for (Counter = 0; Counter < HalfFFTSize; Counter++)
            {
                ChanZ[Counter] = FFT_Resonance[Counter];
            }
        }
        else
        {
            for (Counter = 0; Counter < HalfFFTSize; Counter++)
            {
                ChanZ[Counter] = FFT_Chatter[Counter];
            }
        }
        for (Counter = HalfFFTSize; Counter < FFT_Size; Counter++)
        {
            ChanZ[Counter] = FFT_Raw[Counter];
        }

        msp.IFFT(ChanZ, 0);

        // A copy is needed because reversing ChanZ in place from a single index would overwrite
        // values not yet read.
        double[] ChanTemp = new double[ChanZ.Length];
        for (Counter = 0; Counter < ChanTemp.Length; Counter++)
        {
            ChanTemp[Counter] = ChanZ[Counter];
        }
        for (Counter = 0; Counter < ChanTemp.Length; Counter++)
        {
            ChanZ[Counter] = ChanTemp[ChanTemp.Length - Counter - 1];
        }

        GetPeak();
    }
    /// <summary>
    /// Finds, in FFT_Chatter, the bin that exceeds its threshold by the most and the largest ratio
    /// to threshold. It then finds the tooth-passing peak in FFT_Raw and sets the marker. The
    /// threshold table splits 0..ChatterMax into Ni equal bands, so bin i uses band j =
    /// frequency(i) * Ni / ChatterMax, e.g. Ni 50 and ChatterMax 5000 give 100-wide bands.
    /// </summary>
    private void GetPeak()
    {
        int i, j, k;
        double PeakFrequency = 0, MaxPeakMag = -1000000;
        // Finding Chatter and tooth passing frequencies for Graph 1

        int FFT_Size = VerifyFilteredFFTs();

        ChatterPercent = 0;

        //Peak magnitude
        int Ni;
        Ni = CP[Num].ThresholdValues.Length;
        for (i = 0; i < FFT_Size * 0.5; i++)
        {
            j = (int)(i * Ni * ((double)SP[Num].SoundFreq / CP[Num].ChatterMax) / FFT_Size);
            // Bins above ChatterMax give j >= Ni and are ignored, so the peak search covers only
            // frequencies that have a threshold.
            if (j < Ni)
            {
                if (FFT_Chatter[i] - CP[Num].ThresholdValues[j] > MaxPeakMag)
                {
                    PeakFrequency = (double)i * SP[Num].SoundFreq / FFT_Size;
                    MaxPeakMag = FFT_Chatter[i] - CP[Num].ThresholdValues[j];
                }

                if (FFT_Chatter[i] / CP[Num].ThresholdValues[j] > ChatterPercent)
                {
                    ChatterPercent = FFT_Chatter[i] / CP[Num].ThresholdValues[j];
                }
            }
        }
        // ChatterPercent becomes a percentage: 100 means the spectrum touches its threshold
        // somewhere.
        ChatterPercent = ChatterPercent * 100;
        PeakMagnitude = MaxPeakMag;

        //Tooth Passing Magnitude
        //Harmonizer.Tool teeth engaging per second
        double Hertz = ((double)MP[Num].TunedSpeed / SP[Num].SoundFreq) * (FFT_Size / 60.0);
        int TeethEngaged = Tool[Num].Flutes;
        // The search window is 600 units of SoundFreq wide. In the example, 4 flutes put tooth
        // passing at bin 148.6, so bins 37..260 are searched after truncation.
        double WidthInSamples = (600.0 / SP[Num].SoundFreq) * FFT_Size;

        ToothPassingMagnitude = 0; ToothPassingFrequency = 0;
        j = (int)(((Hertz * TeethEngaged) - (WidthInSamples * 0.5)));
        k = (int)(((Hertz * TeethEngaged) + (WidthInSamples * 0.5)));

        if (j < 0)
        {
            j = 0;
        }

        if (j > FFT_Size * 0.5 - 1)
        {
            j = (int)(FFT_Size * 0.5 - 1);
        }

        if (k < 0)
        {
            k = 0;
        }

        if (k > FFT_Size * 0.5 - 1)
        {
            k = (int)(FFT_Size * 0.5 - 1);
        }

        for (i = j; i <= k; i++)
        {
            // The tooth-passing search reads the unfiltered FFT_Raw because FilterData removes
            // spindle harmonics from the filtered buffers.
            if (FFT_Raw[i] > ToothPassingMagnitude)
            {
                ToothPassingMagnitude = FFT_Raw[i];
                ToothPassingFrequency = (double)i * SP[Num].SoundFreq / FFT_Size;
            }
        }

        if (CP[Num].RegulationStrategy <= 5 || CP[Num].RegulationStrategy == 3)
        {
            // Strategy 0 keeps the user-chosen MarkerFrequency and reads FFT_Chatter at its
            // nearest bin (the +0.5 rounds), giving 0 outside the half spectrum. Strategies 1 to 5
            // move the marker to the peak found above, and higher strategies clear it.
            if (CP[Num].RegulationStrategy == 0)
            {
                i = (int)(MarkerFrequency * FFT_Size / SP[Num].SoundFreq + 0.5);
                if (i < 0 || i > FFT_Size * 0.5 - 1)
                {
                    MarkerMagnitude = 0;
                }
                else
                {
                    MarkerMagnitude = FFT_Chatter[i];
                }
            }
            else
            {
                MarkerFrequency = PeakFrequency;
                MarkerMagnitude = MaxPeakMag;
            }
        }
        else
        {
            MarkerMagnitude = 0;
            MarkerFrequency = 0;
        }
    }
    /// <summary>
    /// Re-estimates the live threshold table in place, because it passes CP[Num].ThresholdValues
    /// itself as T.
    /// </summary>
    public void EstimateChatterThreshold()
    {
        EstimateChatterThreshold(CP[Num].ThresholdValues);
    }
    /// <summary>
    /// Fills each entry of T from FFT_Chatter over that entry's band of 0..ChatterMax.
    /// PeakEstimation 0 uses the mean of the band and any other value uses its maximum, scaled by
    /// EstimationFactor. Bins at or outside ChatterMin and ChatterMax are skipped, and a band with
    /// no usable bins keeps its previous T value.
    /// </summary>
    public void EstimateChatterThreshold(double[] T)
    {
        int i, j, k, l;
        double Freq, Est, Max;
        int FFT_Size, HalfFFTSize;
        var TempSize = T.Length;

        FFT_Size = VerifyFilteredFFTs();
        // Temp is the same array as FFT_Chatter, not a copy, so it reflects the last FilterData
        // run.
        double[] Temp = FFT_Chatter;
        HalfFFTSize = FFT_Size / 2;

        for (j = 0; j < TempSize; j++)
        {
            // Band j covers bins k up to but excluding l; both are clamped to N/2-1, so bands
            // beyond the half spectrum become empty.
            k = (int)(j / (double)(TempSize) * ((double)(CP[Num].ChatterMax) / SP[Num].SoundFreq) * FFT_Size);
            l = (int)((j + 1) / (double)(TempSize) * ((double)(CP[Num].ChatterMax) / SP[Num].SoundFreq) * FFT_Size);

            if (k >= HalfFFTSize)
            {
                k = HalfFFTSize - 1;
            }

            if (l >= HalfFFTSize)
            {
                l = HalfFFTSize - 1;
            }

            Est = 0;
            i = 0;
            Max = 0;
            for (int counter = k; counter < l; counter++)
            {
                Freq = (counter) * (double)(SP[Num].SoundFreq) / FFT_Size;
                if (Freq > CP[Num].ChatterMin && Freq < CP[Num].ChatterMax)
                {
                    Est = Est + Temp[counter];
                    if (Temp[counter] > Max)
                    {
                        Max = Temp[counter];
                    }
                    i = i + 1;
                }
            }
            if (i > 0)
            {
                if (PeakEstimation == 0)
                {
                    T[j] = ((Est) / i) * CP[Num].EstimationFactor;
                }
                else
                {
                    T[j] = Max * CP[Num].EstimationFactor;
                }
            }
        }
    }
    /// <summary>
    /// Refines MP[Num].TunedSpeed from FFT_Raw when SpindleSpeedTune is 1; otherwise it copies the
    /// nominal SpindleSpeed. Five passes each re-centre on the previous estimate, and the result is
    /// clamped to half the spindle filter width around the nominal speed, e.g. 6000 RPM and width 2
    /// give 5940..6060.
    /// </summary>
    private void FineTuneSpindleSpeed()
    {

        if (CP[Num].SpindleSpeedTune != 1)
        {
            MP[Num].TunedSpeed = MP[Num].SpindleSpeed;
            return;
        }

        int counter;
        double ScanFreq, Width2;
        int A = 0, B = 0;
        double Peak1, Peak2;
        double P1, P2, PLow;
        int IndexP1, indexMax;

        int FFT_Size = VerifyRawFFT();
        int TunedRpm = MP[Num].SpindleSpeed;
        int HiLimit = TunedRpm + (int)(TunedRpm * CP[Num].SpindleFilterWidth * 0.005);
        int LoLimit = TunedRpm - (int)(TunedRpm * CP[Num].SpindleFilterWidth * 0.005);

        // Each pass estimates the speed twice: from the spindle fundamental (Peak1) and from tooth
        // passing divided by Flutes (P1), both in RPM.
        for (int Pass = 0; Pass < 5; Pass++)
        {
            ScanFreq = (TunedRpm / 60.0);
            Width2 = CP[Num].SpindleFilterWidth * TunedRpm * .01 / 60;//convert from percent to Hz

            Peak1 = 0;
            Peak2 = 0;
            indexMax = 0;
            // Both windows use the spindle filter width in absolute units, derived from the
            // current estimate.
            A = (int)((ScanFreq - Width2 * 0.5) / SP[Num].SoundFreq * (FFT_Size));
            B = (int)((ScanFreq + Width2 * 0.5) / SP[Num].SoundFreq * (FFT_Size));

            if (A < 0)
            {
                A = 0;
            }

            if (A > FFT_Size * 0.5 - 1)
            {
                A = (int)(FFT_Size * 0.5 - 1);
            }

            if (B < 0)
            {
                B = 0;
            }

            if (B > FFT_Size * 0.5 - 1)
            {
                B = (int)(FFT_Size * 0.5 - 1);
            }

            for (counter = A; counter <= B; counter++)
            {
                if (FFT_Raw[counter] > Peak2)
                {
                    Peak2 = FFT_Raw[counter];
                    indexMax = counter;
                }
            }

            if (indexMax > 0 && indexMax < (FFT_Size * 0.5 - 1))
            {
                // Three-bin centroid around the peak converted to RPM, e.g. bins 99, 100 and 101
                // with magnitudes 1, 2 and 1 give bin 100. The bounds check above keeps indexMax -
                // 1 and indexMax + 1 inside the half spectrum.
                Peak1 = SP[Num].SoundFreq / (double)(FFT_Size) * 60
                    * ((double)(indexMax * FFT_Raw[indexMax] + (indexMax - 1) * FFT_Raw[indexMax - 1] + (indexMax + 1) * FFT_Raw[indexMax + 1])
                    / (FFT_Raw[indexMax] + FFT_Raw[indexMax - 1] + FFT_Raw[indexMax + 1]));
            }

            ScanFreq = (TunedRpm / 60.0) * Tool[Num].Flutes;
            P1 = 0; P2 = 0;
            indexMax = 0;
            A = (int)((ScanFreq - Width2 * 0.5) / SP[Num].SoundFreq * (FFT_Size));
            B = (int)((ScanFreq + Width2 * 0.5) / SP[Num].SoundFreq * (FFT_Size));

            //Sanity Check
            if (A < 0)
            {
                A = 0;
            }

            if (A > FFT_Size * 0.5 - 1)
            {
                A = (int)(FFT_Size * 0.5 - 1);
            }

            if (B < 0)
            {
                B = 0;
            }

            if (B > FFT_Size * 0.5 - 1)
            {
                B = (int)(FFT_Size * 0.5 - 1);
            }

            for (counter = A; counter <= B; counter++)
            {
                if (FFT_Raw[counter] > P2)
                {
                    P2 = FFT_Raw[counter];
                    indexMax = counter;
                }
            }

            if (indexMax > 0)
            {
                P1 = indexMax * SP[Num].SoundFreq / ((double)(FFT_Size) * Tool[Num].Flutes) * 60;
            }

            if (indexMax > 0 && indexMax < (FFT_Size * 0.5 - 1))
            {
                P1 = SP[Num].SoundFreq / (FFT_Size * (double)(Tool[Num].Flutes)) * 60.0 * (double)((indexMax * FFT_Raw[indexMax]
                    + (indexMax - 1) * FFT_Raw[(indexMax - 1)] + (indexMax + 1) * FFT_Raw[(indexMax + 1)]) /
                    (FFT_Raw[indexMax] + FFT_Raw[(indexMax - 1)] + FFT_Raw[(indexMax + 1)]));
            }
            // If either peak is missing the method returns without writing TunedSpeed, so the
            // previous tuned value stays in effect.
            if (Peak1 <= 0 || P1 <= 0)
            {
                return;
            }

            // The fundamental is trusted only at speeds of at least ChatterMin * 60 RPM and when
            // its peak is more than twice the tooth-passing peak; otherwise the tooth-passing
            // estimate is used.
            if (TunedRpm >= CP[Num].ChatterMin * 60 && Peak2 > 2 * P2)
            {
                IndexP1 = (int)Peak1;
            }
            else
            {
                IndexP1 = (int)P1;
            }

            PLow = (double)SP[Num].SoundFreq / FFT_Size;
            double TestV = IndexP1;
            int Multiplier = 1;

            if (Multiplier > 0)
            {
                TunedRpm = (int)(TestV / Multiplier);
            }
        }
        // Clamping after all passes keeps the estimate from wandering far from the commanded speed
        // however the peaks drift.
        if (TunedRpm > HiLimit)
        {
            TunedRpm = HiLimit;
        }

        if (TunedRpm < LoLimit)
        {
            TunedRpm = LoLimit;
        }

        MP[Num].TunedSpeed = TunedRpm;
    }
    /// <summary>
    /// Shifts both ten-entry histories one slot towards index 0, dropping the oldest, stores the
    /// newest check result at index 9, and returns 0, 1 or 2 from SumAlarms.
    /// </summary>
    public int IncrementAlarms()
    {

        for (int counter = 0; counter < 9; counter++)
        {
            AlarmChatter[counter] = AlarmChatter[counter + 1];
        }

        AlarmChatter[9] = CheckChatter();
        SumChatter();

        for (int counter = 0; counter < 9; counter++)
        {
            AlarmResonance[counter] = AlarmResonance[counter + 1];
        }

        AlarmResonance[9] = CheckResonance();
        SumResonance();
        return SumAlarms();
    }
    /// <summary>
    /// Returns 1 if any bin of FFT_Chatter reaches its band threshold. Bands are mapped as in
    /// EstimateChatterThreshold, and PeakPercentage keeps the largest ratio (1.0 means equal to the
    /// threshold) for other readers.
    /// </summary>
    public int CheckChatter()
    {
        int counter, A, B, Counter2, FFT_Size;
        int HalfFFTSize;
        FFT_Size = VerifyFilteredFFTs();
        HalfFFTSize = FFT_Size / 2;
        PeakPercentage = 0;
        double T2 = 0;
        var TempSize = (double)(CP[Num].ThresholdValues.Length);
        for (Counter2 = 0; Counter2 < (int)TempSize; Counter2++)
        {
            A = (int)(Counter2 / TempSize * ((double)(CP[Num].ChatterMax) / SP[Num].SoundFreq) * FFT_Size);
            B = (int)((Counter2 + 1) / TempSize * ((double)(CP[Num].ChatterMax) / SP[Num].SoundFreq) * FFT_Size);

            if (A >= HalfFFTSize)
            {
                A = HalfFFTSize - 1;
            }

            if (B >= HalfFFTSize)
            {
                B = HalfFFTSize - 1;
            }

            for (counter = A; counter < B; counter++)
            {
                T2 = FFT_Chatter[counter] / CP[Num].ThresholdValues[Counter2];
                if (T2 > PeakPercentage)
                {
                    PeakPercentage = T2;
                }
            }
        }
        if (PeakPercentage >= 1)
        {
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Returns 1 for chatter when the chatter history saturates, the spindle filter is on and the
    /// strategy is 4 or lower. It returns 2 for resonance only for strategies 4 and 5. Chatter is
    /// tested first, so under strategy 4 it wins when both saturate.
    /// </summary>
    public int SumAlarms()
    {
        if (SumChatter() == 10 && CP[Num].SpindleFilterEnable == 1)
        {
            if (CP[Num].RegulationStrategy <= 4 || CP[Num].RegulationStrategy == 3)
            {
                return 1;
            }
        }
        if (SumResonance() == 10)
        {
            if (CP[Num].RegulationStrategy == 4 || CP[Num].RegulationStrategy == 5)
            {
                return 2;
            }
        }
        return 0;
    }
    /// <summary>
    /// Sums the newest Limit chatter results and scales them so 10 means alarm. Larger FFTs, which
    /// span more time, look at fewer results: exponent 14 uses 10, 16 uses 5, 18 uses 3 and any
    /// other size 5.
    /// </summary>
    public int SumChatter()
    {
        int counter;
        double SoH = 0;
        int Limit;
        switch (CP[Num].FFTSize)
        {
            case 14: Limit = 10; break;
            case 16: Limit = 5; break;
            case 18: Limit = 3; break;
            default: Limit = 5; break;
        }

        for (counter = 0; counter < Limit; counter++)
        {
            SoH = SoH + AlarmChatter[counter + (10 - Limit)];
        }

        // AlarmCrosses 0 alarms on a single hit. Mode 1 needs half the window, e.g. Limit 5: 3
        // hits * 4.001 = 12 caps at 10, while 2 hits give 8. Mode 2 needs every entry. The added
        // .001 keeps truncation from losing the last point, e.g. Limit 3 with 3 hits gives 10.003
        // instead of 9.999.
        if (CP[Num].AlarmCrosses == 0)
        {
            SoH = SoH * 10;
        }

        if (CP[Num].AlarmCrosses == 1)
        {
            SoH = SoH *= (20.0 / Limit + .001);
        }

        if (CP[Num].AlarmCrosses == 2)
        {
            SoH = SoH *= (10.0 / Limit + .001);
        }

        if (SoH > 10)
        {
            SoH = 10;
        }

        return (int)SoH;
    }
    /// <summary>
    /// Same scoring as SumChatter, applied to the resonance history with ResonanceAlarmCrosses.
    /// </summary>
    public int SumResonance()
    {
        int counter;
        double SoH = 0;
        int Limit;
        switch (CP[Num].FFTSize)
        {
            case 14: Limit = 10; break;
            case 16: Limit = 5; break;
            case 18: Limit = 3; break;
            default: Limit = 5; break;
        }

        for (counter = 0; counter < Limit; counter++)
        {
            SoH = SoH + AlarmResonance[counter + (10 - Limit)];
        }

        if (CP[Num].ResonanceAlarmCrosses == 0)
        {
            SoH = SoH * 10;
        }

        if (CP[Num].ResonanceAlarmCrosses == 1)
        {
            SoH = SoH *= (20.0 / Limit + .001);
        }

        if (CP[Num].ResonanceAlarmCrosses == 2)
        {
            SoH = SoH *= (10.0 / Limit + .001);
        }

        if (SoH > 10)
        {
            SoH = 10;
        }

        return (int)SoH;
    }
    private int CheckResonance()
    {
        double SoH, resPeakFrequency;
        return CheckResonance(out SoH, out resPeakFrequency);
    }
    /// <summary>
    /// Looks for resonance at the first ResonanceHarmonics multiples (at most 100) of the
    /// tooth-passing frequency in FFT_Resonance. SOH returns the sum of the per-harmonic maxima,
    /// and resPeakFrequency the frequency of the strongest harmonic.
    /// </summary>
    private int CheckResonance(out double SOH, out double resPeakFrequency)
    {
        int A, B;
        int Counter, Counter2, FFT_Size;
        double T, T2;
        double[] T3;
        double[] T4;

        FFT_Size = VerifyRawFFT();
        // Bin of the tooth-passing frequency: Flutes * (TunedSpeed / SoundFreq) * (N / 60).
        double SpindleTestTemp = (Tool[Num].Flutes * (MP[Num].TunedSpeed / (double)(SP[Num].SoundFreq)) * (FFT_Size / 60.0));
        //Interted * (Spindle Frequency/Sampling Frequency) * (N/60);
        SOH = 0;
        resPeakFrequency = 0;
        T2 = 0;
        T3 = new double[100];
        T4 = new double[100];
        for (Counter2 = 0; Counter2 < Math.Min(100, CP[Num].ResonanceHarmonics); Counter2++)
        {
            T = 0;
            // ResonanceLobeWidth is a total percentage, so 10 gives a window of ±5% around each
            // harmonic.
            A = (int)(SpindleTestTemp * (Counter2 + 1) * (1 - .005 * CP[Num].ResonanceLobeWidth));//Frequency interval
            B = (int)(SpindleTestTemp * (Counter2 + 1) * (1 + .005 * CP[Num].ResonanceLobeWidth));

            if (A < 0)
            {
                A = 0;
            }

            if (B > FFT_Size * 0.5 - 1)
            {
                B = (int)(FFT_Size * 0.5 - 1);
            }

            // Harmonics whose window starts at or beyond the last half-spectrum bin are skipped
            // and leave T3 and T4 at zero.
            if (A < (int)(FFT_Size * 0.5 - 1) && A <= B && B > 0)
            {
                for (Counter = A; Counter <= B; Counter++)
                {
                    if (FFT_Resonance[Counter] > T)
                    {
                        T = FFT_Resonance[Counter];
                    }
                }
                SOH = SOH + T;
                T3[Counter2] = T;
                if (T > T2)
                {
                    T2 = T;
                    resPeakFrequency = (Counter2 + 1) * ((Tool[Num].Flutes * MP[Num].TunedSpeed / 60.0));
                }

                if (Counter2 == 0)
                {
                    T4[Counter2] = 1;
                }
                else
                {
                    // T4 holds each harmonic relative to the first; a zero first harmonic yields 0
                    // to avoid dividing by zero.
                    T4[Counter2] = T3[0] > 0 ? T / T3[0] : 0;
                }
            }
        }
        // A ResonanceSOH of 0 or less turns the resonance alarm off.
        if (CP[Num].ResonanceSOH <= 0)
        {
            return 0;
        }

        // Alarm only when the summed level reaches ResonanceSOH and either one harmonic reaches
        // ResonanceValue or a higher harmonic is at least ResonanceRatio times the first.
        if (SOH >= CP[Num].ResonanceSOH)
        {
            for (Counter2 = 0; Counter2 < Math.Min(100, CP[Num].ResonanceHarmonics); Counter2++)
            {
                if (T3[Counter2] >= CP[Num].ResonanceValue)
                {
                    return 1;
                }
            }
            for (Counter2 = 0; Counter2 < Math.Min(100, CP[Num].ResonanceHarmonics); Counter2++)
            {
                if (Counter2 > 0 && T4[Counter2] >= CP[Num].ResonanceRatio)
                {
                    return 1;
                }
            }
        }
        return 0;
    }
    /// <summary>
    /// Returns the threshold for entry Index of a Length-point spectrum, using the same band
    /// mapping as GetPeak but clamped to 0..N-1, so indexes above ChatterMax reuse the last band.
    /// </summary>
    public double BarThreshold(int Index, int Length)
    {
        int N = CP[Num].ThresholdValues.Length;
        int j = (int)(Index * (double)(N) * ((double)SP[Num].SoundFreq / CP[Num].ChatterMax) / Length);
        if (j < 0)
        {
            j = 0;
        }

        if (j >= N)
        {
            j = N - 1;
        }

        return CP[Num].ThresholdValues[j];
    }

    /// <summary>
    /// Votes over spindle speeds 0..100000 RPM and returns one whose count equals DataPoints, the
    /// combined length of Freq and ResFreq. It returns 0 when RegType is neither 1 nor 2, and under
    /// RegType 1 when no stable run matches.
    /// </summary>
    public int RunHarmonizerLocal(int RegType, double[] Freq, double[] ResFreq, int Flutes, int MaxLobe, int SpindleMax, int SpindleMin, double LobeMax, double LobeMin)
    {
        //Determines tuned speed in RPM
        int MaxRPM = 100000;
        int i, j, k, m;
        double Speed;
        int Max, Max2;
        bool N;
        double LLimit, HLimit;
        int AutoFineTuneRPM = 0;
        int DataPoints = (Freq.Length + ResFreq.Length);

        int[] Lobe = new int[MaxRPM + 1];
        int[] Spindle = new int[100001];
        for (i = 0; i <= MaxRPM; i++)
        {
            Lobe[i] = 0;
        }
        for (i = 0; i < Freq.Length; i++)
        {
            // Speed at which one tooth passes per period of this chatter frequency, e.g. 1000 at 4
            // flutes is 15000 RPM.
            Speed = Freq[i] * 60 / Flutes;
            for (j = 0; j <= MaxLobe; j++)
            {
                // Lobe 0 votes from 3 * Speed up to the top. Lobe j votes for a band around Speed
                // / j that narrows as j grows. For example, LobeMin 0.9 and LobeMax 1.1 give
                // 13500..16500 for j 1 and 7125..7875 for j 2.
                if (j == 0)
                {
                    k = (int)((Speed) * 3);
                    m = MaxRPM;
                }
                else
                {
                    LLimit = 1 - (1 - LobeMin) / j;
                    HLimit = 1 + (LobeMax - 1) / j;
                    k = (int)(Speed * LLimit / j);
                    m = (int)(Speed * HLimit / j);
                }
                if (k < 0) { k = 0; }
                if (m < 0) { m = 0; }
                if (k > MaxRPM) { k = MaxRPM; }
                if (m > MaxRPM) { m = MaxRPM; }
                for (int counter = k; counter <= m; counter++)
                {
                    Lobe[counter] = Lobe[counter] + 1;
                }
            }
        }

        for (i = 0; i < ResFreq.Length; i++)
        {
            Speed = ResFreq[i] * 60 / Flutes;
            // Spindle starts at 1 everywhere for each resonance frequency, so speeds that stay
            // clear of its subharmonics gain one vote.
            for (int counter = 0; counter <= MaxRPM; counter++)
            {
                Spindle[counter] = 1;
            }
            // Clears ±2% around Speed / j for the first 30 subharmonics, so speeds whose multiples
            // land on the resonance get no vote.
            for (j = 1; j <= 30; j++)
            {
                k = (int)(Speed * (1 - 0.02) / j);
                m = (int)(Speed * (1 + 0.02) / j);
                if (k < 0) { k = 0; }
                if (m < 0) { m = 0; }
                if (k > MaxRPM) { k = MaxRPM; }
                if (m > MaxRPM) { m = MaxRPM; }
                for (int counter = k; counter <= m; counter++)
                {
                    Spindle[counter] = 0;
                }
            }
            for (int counter = 0; counter <= MaxRPM; counter++)
            {
                if (counter < SpindleMin || counter > SpindleMax)
                {
                    Spindle[counter] = 0;
                }
            }

            for (int counter = 0; counter <= MaxRPM; counter++)
            {
                Lobe[counter] = Lobe[counter] + Spindle[counter];
            }
        }
        // Speeds within the filter band of each channel's tuned speed, channels 0 through Num, are
        // set to -1, so they can never equal DataPoints.
        for (i = 0; i <= Num; i++)
        {
            k = (int)(MP[i].TunedSpeed - CP[i].SpindleFilterWidth * MP[i].TunedSpeed * .01 * .5);
            m = (int)(MP[i].TunedSpeed + CP[i].SpindleFilterWidth * MP[i].TunedSpeed * .01 * .5);
            if (k < 0) { k = 0; }
            if (m < 0) { m = 0; }
            if (k > MaxRPM) { k = MaxRPM; }
            if (m > MaxRPM) { m = MaxRPM; }
            for (int counter = k; counter <= m; counter++)
            {
                Lobe[counter] = -1;
            }
        }
        // Scans down from the top for runs where the vote equals DataPoints: i is a run's top and
        // j the first index below it that fails. The first run overlapping SpindleMin..SpindleMax
        // gives a speed two thirds of the way up, e.g. j 5000 and i 5900 give 5600, clamped to the
        // limits.
        if (RegType == 1)
        {
            j = 0; Max = -1; Max2 = -1; N = false;
            i = MaxRPM;
            while (!N)
            { //Find minimum theoretical stable point.
                while (Lobe[i] != DataPoints && i > 0)
                {
                    i--; //Moves back to the highest stable point.
                }
                k = i;
                for (j = i; Lobe[j] == DataPoints && j > 0; j--)
                {
                }//Move back to find local max
                if (i <= 0) { N = true; } //No stable speed found.
                if (i <= SpindleMax && j >= SpindleMin)
                { //All minimum is smaller than high limit. largest is greater than low.
                    Max = i;
                    Max2 = j;

                    AutoFineTuneRPM = (int)(Max2 + ((2.0f / 3.0f) * (Max - Max2)));
                    N = true;
                }
                if (i > SpindleMax && j >= SpindleMin && j <= SpindleMax)
                { //Minimum Point is greater than low limit. Max Point is in between low and high limits.
                    Max = i;
                    Max2 = j;

                    AutoFineTuneRPM = (int)(Max2 + ((2.0f / 3.0f) * (Max - Max2)));
                    if (AutoFineTuneRPM > SpindleMax) AutoFineTuneRPM = SpindleMax;
                    N = true;
                }
                if (i <= SpindleMax && i >= SpindleMin && j < SpindleMin)
                { //Minimum Point is less than low limit. Max Point is greater.
                    Max = i;
                    Max2 = j;

                    AutoFineTuneRPM = (int)(Max2 + ((2.0f / 3.0f) * (Max - Max2)));
                    if (AutoFineTuneRPM < SpindleMin) AutoFineTuneRPM = SpindleMin;
                    N = true;
                }
                if (i > SpindleMax && j < SpindleMin)
                { //Minimum Point is less than low limit. Max Point is greater.
                    Max = i;
                    Max2 = j;

                    AutoFineTuneRPM = (int)(Max2 + ((2.0f / 3.0f) * (Max - Max2)));
                    if (AutoFineTuneRPM > SpindleMax) AutoFineTuneRPM = SpindleMax;
                    if (AutoFineTuneRPM < SpindleMin) AutoFineTuneRPM = SpindleMin;
                    N = true;
                }
                i = j - 1;
            }
        }
        // Picks the widest run over the whole range and returns its midpoint, e.g. 8000..9000
        // gives 8500. If no run exists, 0 is clamped up to SpindleMin.
        if (RegType == 2)
        {
            j = 0; int Max3 = 0; int Max4 = 0; Max = 0; N = false;
            i = MaxRPM;
            while (!N)
            { //Find minimum theoretical stable point.
                while (Lobe[i] != DataPoints && i > 0)
                { //Moves back to the highest stable point.
                    i--;
                }
                k = i;
                for (j = i; Lobe[j] == DataPoints && j > 0; j--)
                { } //Move back to find local max
                if (i <= 0) { N = true; } //No stable speed found.
                else
                {
                    Max2 = i - j;
                    if (Max2 > Max)
                    {
                        Max = Max2;
                        Max3 = j;
                        Max4 = i;
                    }
                }
                i = j - 1;
            }
            if (Max > 0)
            {
                AutoFineTuneRPM = (Max3 + Max4) / 2;
            }

            if (AutoFineTuneRPM > SpindleMax) AutoFineTuneRPM = SpindleMax;
            if (AutoFineTuneRPM < SpindleMin) AutoFineTuneRPM = SpindleMin;
        }

        return AutoFineTuneRPM;
    }
    private void Entry_TextChanged(object sender, TextChangedEventArgs e)
    {

    }
}
