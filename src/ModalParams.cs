using System;

namespace harmonizer_mobile
{
    /// <summary>
    /// Holds the fitted modes of one measured transfer function for X, Y and Z. ModeShape is a
    /// value type here: array elements are used without being created, so every assignment of a
    /// mode copies it.
    /// </summary>
    public class ModalParams
    {
        /// <summary>
        /// The object file that contains the measured transfer function that we are fitting. The TxtFile is
        /// calculated from an Object file and corresponds with that Object. If the Objects are changed, the
        /// the TxtFile must be recalculated.
        /// </summary>
        public string TxfFile;

        /// <summary>
        /// The Cutoff Frequencies (in Hz) for the X, Y, and Z directions. Modes with frequencies above the cutoff frsequency
        /// will not be used in the FRF calculation, or stored in these TFR files. When a new CutoffFrequency is entered,
        /// the mode parameters are recalculated so that modes near the new cutoff will still be properly accounted for.
        /// In addition, when new modal parameters are written to file, modes above the cutoff frequency are removed from the
        /// modal parameters list.
        /// </summary>
        public double[] Cutoff;


        /// <summary>
        /// Modal parameters corresponding to Mode Peaks in the X direction.
        /// </summary>
        public ModeShape[] XModes;

        /// <summary>
        /// Modal parameters corresponding to Mode Peaks in the Y direction.
        /// </summary>
        public ModeShape[] YModes;

        /// <summary>
        /// Modal parameters corresponding to Mode Peaks in the Z direction.
        /// </summary>
        public ModeShape[] ZModes;

        /// <summary>
        /// Modal parameters in the X direction corresponding to a stiffness mode. The handling of this mode
        /// is special. All that is specified here is the coefficient of stiffness. Damping has no meaning.
        /// This is the mode to use to create fit transfer functions that asymptote toward zero. This has to
        /// be handled separately because the displacement magnitude of a stiffness mode is constant. This 
        /// mode is included since the experimental transfer functions generally do not include low frequency contributions.
        /// </summary>
        public ModeShape XUpper;

        /// <summary>
        /// Same as XUpper, but applies to the Y Direction.
        /// </summary>
        public ModeShape YUpper;

        /// <summary>
        /// Same as XUpper, but applies to the Z direction.
        /// </summary>
        public ModeShape ZUpper;


        /// <summary>
        /// Modal parameters in the X direction corresponding to a mass mode. The handling of this mode
        /// is special. All that is specified here is the coefficient of mass; that is the acceleration. The velocity
        /// and displacement magnitude can be calculated from this. 
        /// This is the mode to use to create fit transfer functions that don't asymptote toward zero. This has to
        /// be handled separately because the displacement magnitude of a mass mode is not constant with frequency (let alone damping).
        /// This mode is included (usually as a zero mass mode) since the experimental transfer functions generally
        /// do not include very high frequency contributions, while the traditional mode fits generally show a displacement
        /// (not acceleration) magnitude at frequencies above the experimental range.
        /// </summary>
        public ModeShape XLower;

        /// <summary>
        /// Same as XLower, but applies to the Y Direction
        /// </summary>
        public ModeShape YLower;

        /// <summary>
        /// Same as XLower, but applied to the Z Direction.
        /// </summary>
        public ModeShape ZLower;


        /// <summary>
        /// Constructor. Sets default values for a mode shape.
        /// </summary>
        public ModalParams()
        {
            // Each direction starts with a 5000 Hz cutoff. X and Y get one placeholder mode each
            // and Z gets none. All residuals start at frequency 0, and CalcFRF and
            // GetXModes/GetYModes skip a residual with frequency 0.
            TxfFile = "No File Selected";

            Cutoff = new double[3];
            for (int c = 0; c < 3; c++) Cutoff[c] = 5000;

            XModes = new ModeShape[1];
            XModes[0].Enabled = 1;
            XModes[0].Frequency = 2500;
            XModes[0].UpperBound = 2550;
            XModes[0].LowerBound = 2450;
            XModes[0].Stiffness = 100;
            XModes[0].Damping = 0.02;
            XModes[0].RotatingFrame = 0;

            YModes = new ModeShape[1];
            YModes[0].Enabled = 1;
            YModes[0].Frequency = 8000;
            YModes[0].UpperBound = 8200;
            YModes[0].LowerBound = 7800;
            YModes[0].Stiffness = 2.5e8;
            YModes[0].Damping = 0.6;
            YModes[0].RotatingFrame = 0;

            // A null mode list is allowed throughout. CalcFRF skips it and FileWrite leaves its
            // section out.
            ZModes = null;

            XUpper = new ModeShape();
            YUpper = new ModeShape();
            ZUpper = new ModeShape();

            XLower = new ModeShape();
            YLower = new ModeShape();
            ZLower = new ModeShape();
        }


        /// <summary>
        /// Copies one modal parameter class structure to another
        /// </summary>
        /// <param name="M">Class to be copied</param>
        public void Copy(ModalParams M)
        {
            TxfFile = M.TxfFile;

            // Cutoff values are copied into this object's existing array, so both arrays must hold
            // at least three entries.
            for (int c = 0; c < 3; c++) Cutoff[c] = M.Cutoff[c];

            // New arrays are built so later edits to either object's mode lists do not reach the
            // other. Since ModeShape is a value type, the element assignments copy each mode.
            if (M.XModes == null) XModes = null;
            else
            {
                XModes = new ModeShape[M.XModes.Length];
                for (int c = 0; c < M.XModes.Length; c++)
                {
                    XModes[c] = M.XModes[c];
                }
            }

            if (M.YModes == null) YModes = null;
            else
            {
                YModes = new ModeShape[M.YModes.Length];
                for (int c = 0; c < M.YModes.Length; c++)
                {
                    YModes[c] = M.YModes[c];
                }
            }

            if (M.ZModes == null) ZModes = null;
            else
            {
                ZModes = new ModeShape[M.ZModes.Length];
                for (int c = 0; c < M.ZModes.Length; c++)
                {
                    ZModes[c] = M.ZModes[c];
                }

            }
            // Residuals are value types, so these assignments copy them.
            XUpper = M.XUpper;
            YUpper = M.YUpper;
            ZUpper = M.ZUpper;

            XLower = M.XLower;
            YLower = M.YLower;
            ZLower = M.ZLower;
        }


        /// <summary>
        /// Sorts a list of modes into sorted order
        /// </summary>
        /// <param name="Modes">The modes to be sorted</param>
        /// <param name="Type">
        /// 0 = sort by frequency
        /// 1 = sort by stiffness
        /// 2 = sort by damping
        /// 3 = sort by mass
        /// </param>
        /// <param name="Dir">
        /// 1 for ascending order
        /// -1 for descending order
        /// </param>
        public static void SortModes(ModeShape[] Modes, int Type, int Dir)
        {
            // Bubble sort. Pairs are swapped only on strict inequality, so equal keys keep their
            // order. A Type outside 0 to 3 leaves the array unchanged.
            if (Modes == null) return;
            if (Modes.Length <= 1) return;
            for (int I = 0; I < Modes.Length; I++)
            {
                for (int J = 0; J < (Modes.Length - 1); J++)
                {

                    int Change = 0;

                    // Multiplying both sides by Dir reverses the comparison when Dir is -1, which
                    // gives descending order with one code path.
                    if (Type == 0)
                        if (Modes[J].Frequency * Dir > Modes[J + 1].Frequency * Dir) Change = 1;

                    if (Type == 1)
                        if (Modes[J].Stiffness * Dir > Modes[J + 1].Stiffness * Dir) Change = 1;

                    if (Type == 2)
                        if (Modes[J].Damping * Dir > Modes[J + 1].Damping * Dir) Change = 1;

                    if (Type == 3)
                        if (Modes[J].Mass * Dir > Modes[J + 1].Mass * Dir) Change = 1;

                    if (Change == 1)
                    {
                        ModeShape MTemp;
                        MTemp = Modes[J];
                        Modes[J] = Modes[J + 1];
                        Modes[J + 1] = MTemp;
                    }
                }
            }

        }



        /// <summary>
        /// Performs a Sequential Search around the current modeshape in an attempt to minimize the "fit error" with the 
        /// measured data.
        /// </summary>
        /// <param name="M">The vector of modeshapes to be optimized</param>
        /// <param name="Lower">The lower residual mode</param>
        /// <param name="Upper">The upper residual mode</param>
        /// <param name="OptiMode">The mode in the vector that is being optimized. Other modes are ignored.</param>
        /// <param name="Real">The real part of the TFR</param>
        /// <param name="Imag">The Imaginary part of the TFR</param>
        /// <param name="dx">The frequency increment of the TFR</param>
        /// <param name="FreqMin">The lower end of the frequency range over which to optimize</param>
        /// <param name="FreqMax">The upper frequency max</param>
        /// <param name="Step">Data decimation. 1 = use all points in the TFR, 2 = use every second point.</param>
        /// <param name="PctD">Incremental damping change (in percent)</param>
        /// <param name="PctS">Incremental stiffness change (in percent)</param>
        /// <param name="PctF">Incremental frequency change (in percent)</param>
        public static void Optimize(ref ModeShape[] M, ref ModeShape Lower, ref ModeShape Upper,
                                    int OptiMode, double[] Real, double[] Imag, double dx, double FreqMin, double FreqMax,
                                    int Step, double PctD, double PctS, double PctF)
        {
            // One pass of coordinate search on frequency, then stiffness, then damping. Each trial
            // step is kept only if the error does not rise. A negative OptiMode optimizes every
            // mode in turn.
            if (M == null) return;
            if (M.Length == 0) return;

            int First, Last;

            First = 0;
            Last = M.Length - 1;

            if (OptiMode >= 0) { First = OptiMode; Last = OptiMode; }

            for (int MIdx = First; MIdx <= Last; MIdx++)
            {
                // The error is weighted toward this mode's own frequency, so distant parts of the
                // curve count less for this mode.
                double Saved = ErrorValue(M, Lower, Upper, Step, Real, Imag, dx, FreqMin, FreqMax, M[MIdx].Frequency);

                // AutoCalculate is cleared once the optimizer has touched a mode.
                M[MIdx].AutoCalculate = 0;

                // PctF is added and subtracted as it stands. PctS and PctD multiply and divide, so
                // they act as ratios, for example 1.01 for a 1% step.
                M[MIdx].Frequency = M[MIdx].Frequency + PctF;
                double Err = ErrorValue(M, Lower, Upper, Step, Real, Imag, dx, FreqMin, FreqMax, M[MIdx].Frequency);
                if (Err > Saved) M[MIdx].Frequency = M[MIdx].Frequency - PctF; else Saved = Err;


                // The downward trial starts from whatever the upward trial left, so the mode may
                // end at its start value, one step up or one step down.
                M[MIdx].Frequency = M[MIdx].Frequency - PctF;
                Err = ErrorValue(M, Lower, Upper, Step, Real, Imag, dx, FreqMin, FreqMax, M[MIdx].Frequency);
                if (Err > Saved) M[MIdx].Frequency = M[MIdx].Frequency + PctF; else Saved = Err;


                // The bounds follow the new frequency at 1.1 times the damping fraction on each
                // side. For example, 1000 Hz with damping 0.02 gives 978 to 1022 Hz.
                M[MIdx].LowerBound = M[MIdx].Frequency - M[MIdx].Frequency * M[MIdx].Damping * 1.10;
                M[MIdx].UpperBound = M[MIdx].Frequency + M[MIdx].Frequency * M[MIdx].Damping * 1.10;


                M[MIdx].Stiffness = M[MIdx].Stiffness * PctS;
                Err = ErrorValue(M, Lower, Upper, Step, Real, Imag, dx, FreqMin, FreqMax, M[MIdx].Frequency);
                if (Err > Saved) M[MIdx].Stiffness = M[MIdx].Stiffness / PctS; else Saved = Err;


                M[MIdx].Stiffness = M[MIdx].Stiffness / PctS;
                Err = ErrorValue(M, Lower, Upper, Step, Real, Imag, dx, FreqMin, FreqMax, M[MIdx].Frequency);
                if (Err > Saved) M[MIdx].Stiffness = M[MIdx].Stiffness * PctS; else Saved = Err;

                // Stiffness is kept within 1e5 to 1e11 and damping within 0.0015 to 0.75, the same
                // limits that UpdateResiduals applies.
                if (M[MIdx].Stiffness > 1E11) M[MIdx].Stiffness = 1E11;
                if (M[MIdx].Stiffness < 0.1E6) M[MIdx].Stiffness = 0.1E6;


                M[MIdx].Damping = M[MIdx].Damping * PctD;
                Err = ErrorValue(M, Lower, Upper, Step, Real, Imag, dx, FreqMin, FreqMax, M[MIdx].Frequency);
                if (Err > Saved) M[MIdx].Damping = M[MIdx].Damping / PctD; else Saved = Err;


                M[MIdx].Damping = M[MIdx].Damping / PctD;
                Err = ErrorValue(M, Lower, Upper, Step, Real, Imag, dx, FreqMin, FreqMax, M[MIdx].Frequency);
                if (Err > Saved) M[MIdx].Damping = M[MIdx].Damping * PctD; else Saved = Err;

                if (M[MIdx].Damping > 0.75) M[MIdx].Damping = 0.75;
                if (M[MIdx].Damping < 0.0015) M[MIdx].Damping = 0.0015;

            }
        }


        /// <summary>
        /// Updates the residuals for a modal fit based upon the current parameters of the modes.
        /// </summary>
        /// <param name="M">The fit modes</param>
        /// <param name="Lower">The lower residual</param>
        /// <param name="Upper">The upper residual</param>
        /// <param name="Real">The real part of the measured transfer function</param>
        /// <param name="Imag">The Imaginary part of the measured transfer function</param>
        /// <param name="dx">The frequency increment of the measured transfer function</param>
        /// <param name="FreqMin">The low frequency cutoff</param>
        /// <param name="FreqMax">The high frequency cutoff</param>
        /// <param name="Step">Data decimation. 1 = use all points in the TFR</param>
        public static void UpdateResiduals(ref ModeShape[] M, ref ModeShape Lower, ref ModeShape Upper,
                                           double[] Real, double[] Imag, double dx, double FreqMin, double FreqMax,
                                           int Step)
        {
            // Each residual takes one 1% step up and one step down in stiffness. The lower
            // residual also takes the same steps in damping.
            double Min;
            double Fac1 = 1.01, Fac2 = 1.01;

            // The starting error is weighted toward FreqMin, the region the lower residual mostly
            // shapes.
            Min = ErrorValue(M, Lower, Upper, Step, Real, Imag, dx, FreqMin, FreqMax, FreqMin);

            Lower.AutoCalculate = 0;
            // An unset lower residual gets starting values. Its frequency is forced to half of
            // FreqMin on every call, so only stiffness and damping carry over. For example,
            // FreqMin 200 gives 100 Hz with bounds 98 to 102 Hz.
            if (Lower.Frequency == 0)
            {
                Lower.Damping = 0.05;
                Lower.Stiffness = 1e8;
                Lower.Frequency = FreqMin * 0.5;
            }

            Lower.Frequency = FreqMin * 0.5;
            Lower.UpperBound = Lower.Frequency * 1.02;
            Lower.LowerBound = Lower.Frequency * 0.98;

            Lower.Stiffness = Lower.Stiffness * Fac1;
            double Err = ErrorValue(M, Lower, Upper, Step, Real, Imag, dx, FreqMin, FreqMax, FreqMin);
            if (Err > Min) Lower.Stiffness = Lower.Stiffness / Fac1; else Min = Err;
            Lower.Stiffness = Lower.Stiffness / Fac1;

            Err = ErrorValue(M, Lower, Upper, Step, Real, Imag, dx, FreqMin, FreqMax, FreqMin);
            if (Err > Min) Lower.Stiffness = Lower.Stiffness * Fac1; else Min = Err;
            if (Lower.Stiffness > 1E11) Lower.Stiffness = 1E11;
            if (Lower.Stiffness < 0.1E6) Lower.Stiffness = 0.1E6;

            Lower.Damping = Lower.Damping * Fac2;
            Err = ErrorValue(M, Lower, Upper, Step, Real, Imag, dx, FreqMin, FreqMax, FreqMin);
            if (Err > Min) Lower.Damping = Lower.Damping / Fac2; else Min = Err;
            Lower.Damping = Lower.Damping / Fac2;

            Err = ErrorValue(M, Lower, Upper, Step, Real, Imag, dx, FreqMin, FreqMax, FreqMin);
            if (Err > Min) Lower.Damping = Lower.Damping * Fac2; else Min = Err;
            if (Lower.Damping > 0.75) Lower.Damping = 0.75;
            if (Lower.Damping < 0.0015) Lower.Damping = 0.0015;


            // The error is recomputed with weighting toward FreqMax for the upper residual.
            Min = ErrorValue(M, Lower, Upper, Step, Real, Imag, dx, FreqMin, FreqMax, FreqMax);

            Upper.AutoCalculate = 0;
            if (Upper.Frequency == 0)
            {
                Upper.Damping = 0.05;
                Upper.Stiffness = 1e8;
                Upper.Frequency = FreqMax * 1.25;
            }


            // The upper residual's damping is reset to 0.05 and its frequency to 1.25 times
            // FreqMax on every call. Only its stiffness is searched.
            Upper.Damping = 0.05;
            Upper.Frequency = FreqMax * 1.25;
            Upper.UpperBound = Upper.Frequency * 1.02;
            Upper.LowerBound = Upper.Frequency * 0.98;

            Upper.Stiffness = Upper.Stiffness * Fac1;
            Err = ErrorValue(M, Lower, Upper, Step, Real, Imag, dx, FreqMin, FreqMax, FreqMax);
            if (Err > Min) Upper.Stiffness = Upper.Stiffness / Fac1; else Min = Err;
            Upper.Stiffness = Upper.Stiffness / Fac1;

            Err = ErrorValue(M, Lower, Upper, Step, Real, Imag, dx, FreqMin, FreqMax, FreqMax);
            if (Err > Min) Upper.Stiffness = Upper.Stiffness * Fac1; else Min = Err;
            if (Upper.Stiffness > 1E11) Upper.Stiffness = 1E11;
            if (Upper.Stiffness < 0.1E6) Upper.Stiffness = 0.1E6;
        }


        /// <summary>
        /// Deletes high stiffness modes and low damping modes that are not allowed to be deleted during the fitting procedure.
        /// </summary>
        /// <param name="M">The modes to be checked</param>
        /// <param name="MaxStiffness">The maximum allowable stiffness value, relative to the minimum stiffness</param>
        /// <param name="MaxDamping">The maximum allowable value of damping</param>
        /// <param name="MinDamping">The minimum allowable value of damping</param>
        public static void DeleteStiffModes(ref ModeShape[] M, double MaxStiffness, double MaxDamping, double MinDamping)
        {
            // Removes modes whose stiffness is at least MaxStiffness times the smallest stiffness,
            // or whose damping is at or below MinDamping or above MaxDamping. Lists with fewer
            // than three modes are returned unchanged.
            bool Done = false;
            int c, d;
            double MinStiff = 0.0;

            if (M == null) return;
            if (M.Length == 0) return;
            if (M.Length < 3) return;

            // The smallest stiffness is found once, before any deletion, so removals do not shift
            // the threshold.
            for (c = 0; c < M.Length; c++) if (M[c].Stiffness < MinStiff || c == 0) MinStiff = M[c].Stiffness;

            while (!Done)
            {
                Done = true;
                // After each removal the array is replaced. Setting c very high ends this scan,
                // and the while loop starts a fresh scan over the shorter array. Removal continues
                // until no mode matches or one mode is left.
                for (c = 0; c < M.Length; c++) if (M[c].Stiffness >= MinStiff * MaxStiffness || M[c].Damping <= MinDamping || M[c].Damping > MaxDamping)
                    {
                        if (M.Length <= 1) continue;
                        Done = false;
                        ModeShape[] Temp;
                        Temp = new ModeShape[M.Length - 1];

                        for (d = 0; d < c; d++) Temp[d] = M[d];

                        for (d = c; d < Temp.Length; d++) Temp[d] = M[d + 1];

                        // M is a ref parameter, so the caller receives the shortened array.
                        M = Temp;
                        Temp = null;
                        c = 10000000;
                    }
            }
        }


        /// <summary>
        /// Calculates the measure of error in the fit (least squares error).
        /// </summary>
        /// <param name="M">The modes being used in the fit</param>
        /// <param name="Lower">The lower residual</param>
        /// <param name="Upper">The upper residual</param>
        /// <param name="Step">Data decimation. 1 = use all points in the TFR</param>
        /// <param name="R">The Real part of the measured transfer function</param>
        /// <param name="I">The Imaginary part of the measured transfer function</param>
        /// <param name="dx">The frequency increment in the measured transfer function</param>
        /// <param name="FreqMin">The lower end of the frequency range being considered in the error calculation</param>
        /// <param name="FreqMax">The upper end</param>
        /// <param name="FreqCur">Weights the error toward the peak being optimized</param>
        public static double ErrorValue(ModeShape[] M, ModeShape Lower, ModeShape Upper, int Step, double[] R, double[] I, double dx, double FreqMin, double FreqMax, double FreqCur)
        {
            // R1 and I1 start at zero on each call because CalcFRF adds into the arrays it is
            // given.
            double Err = 0;
            int c;
            double[] R1 = new double[R.Length];
            double[] I1 = new double[R.Length];
            CalcFRF(M, Lower, Upper, R1, I1, dx, FreqMin, FreqMax, Step);

            // Lo and Hi are bin indices. Hi is exclusive and capped at the array length.
            int Lo = (int)(FreqMin / dx);
            int Hi = (int)Math.Min(FreqMax / dx, R.Length);

            // With a single mode, only the imaginary part is compared, and it is weighted by
            // distance from that mode's frequency. FreqCur is ignored in this case.
            if (M != null && M.Length == 1)
            {
                for (c = Lo; c < Hi; c += Step)
                    Err = Err + 1.0 / Math.Max(100, Math.Abs(c * dx - M[0].Frequency)) * (Math.Pow(Math.Abs(I1[c] - I[c]), 2.0));
            }
            else if (FreqCur >= 0)
            {
                for (c = Lo; c < Hi; c += Step)
                    Err = Err + 1.0 / Math.Max(100, Math.Abs(c * dx - FreqCur)) * (Math.Pow(Math.Abs(R1[c] - R[c]), 2.0) + Math.Pow(Math.Abs(I1[c] - I[c]), 2.0));
            }
            else
            {
                // A negative FreqCur gives an unweighted sum of squared real and imaginary
                // differences.
                for (c = Lo; c < Hi; c += Step)
                    Err = Err + (Math.Pow(Math.Abs(R1[c] - R[c]), 2.0) + Math.Pow(Math.Abs(I1[c] - I[c]), 2.0));
            }
            return Err;
        }

        /// <summary>
        /// Calculates the FRF from a list of modes
        /// </summary>
        /// <param name="M">The modes to use</param>
        /// <param name="Lower">The lower residual</param>
        /// <param name="Upper">The upper residual</param>
        /// <param name="R">Output the Real part of the FRF calculation</param>
        /// <param name="I">Output the Imaginary part of the FRF calculation</param>
        /// <param name="dx">The frequency increment of the output calculation</param>
        /// <param name="FreqMin">The low frequency cutoff</param>
        /// <param name="FreqMax">The high frequency cutoff</param>
        public static void CalcFRF(ModeShape[] M, ModeShape Lower, ModeShape Upper, double[] R, double[] I,
                                   double dx, double FreqMin, double FreqMax)
        {
            CalcFRF(M, Lower, Upper, R, I, dx, FreqMin, FreqMax, 1);
        }

        /// <summary>
        /// Calculates the FRF from a list of modes
        /// </summary>
        /// <param name="M">The modes to use</param>
        /// <param name="Lower">The lower residual</param>
        /// <param name="Upper">The upper residual</param>
        /// <param name="R">Output the Real part of the FRF calculation</param>
        /// <param name="I">Output the Imaginary part of the FRF calculation</param>
        /// <param name="dx">The frequency increment of the output calculation</param>
        /// <param name="FreqMin">The low frequency cutoff</param>
        /// <param name="FreqMax">The high frequency cutoff</param>
        /// <param name="Step">Data decimation. 1 = use all points in the TFR</param>
        public static void CalcFRF(ModeShape[] M, ModeShape Lower, ModeShape Upper, double[] R, double[] I,
                                   double dx, double FreqMin, double FreqMax, int Step)
        {
            // Contributions are added into R and I, so the caller must clear them first if a fresh
            // curve is wanted.
            if (M != null)
                if (M.Length > 0)
                    for (int c = 0; c < M.Length; c++)
                        CalcFRF(M[c], R, I, dx, FreqMin, FreqMax, Step);

            CalcFRF(Lower, R, I, dx, FreqMin, FreqMax, Step);
            CalcFRF(Upper, R, I, dx, FreqMin, FreqMax, Step);
        }


        /// <summary>
        /// Calculates the FRF based upon information in a modeshape structure
        /// </summary>
        /// <param name="M">The Modes</param>
        /// <param name="R">Output, the Real part of the TFR</param>
        /// <param name="I">Output, the Imaginary part of the TFR</param>
        /// <param name="dx">The frequency increment of the TFR</param>
        /// <param name="FreqMin">The lower cutoff frequency</param>
        /// <param name="FreqMax">The upper cutoff</param>
        public static void CalcFRF(ModeShape M, double[] R, double[] I, double dx, double FreqMin, double FreqMax)
        {
            CalcFRF(M, R, I, dx, FreqMin, FreqMax, 1);
        }

        /// <summary>
        /// Calculates the FRF based upon information in a modeshape structure
        /// </summary>
        /// <param name="M">The Modes</param>
        /// <param name="R">Output, the Real part of the TFR</param>
        /// <param name="I">Output, the Imaginary part of the TFR</param>
        /// <param name="dx">The frequency increment of the TFR</param>
        /// <param name="FreqMin">The lower cutoff frequency</param>
        /// <param name="FreqMax">The upper cutoff</param>
        /// <param name="Step">The data decimation factor. 1 = all points, 2 = every second point, etc</param>
        public static void CalcFRF(ModeShape M, double[] R, double[] I, double dx, double FreqMin, double FreqMax, int Step)
        {
            // A mode with frequency 0 contributes nothing. Unset residuals rely on this.
            if (M.Frequency == 0) return;
            int Lo = (int)Math.Max(0, FreqMin / dx);
            double Freq, k, c, DispMagSq;
            int Hi = (int)Math.Min(FreqMax / dx, R.Length);

            Freq = M.Frequency;
            k = M.Stiffness;
            c = M.Damping;

            // Only every Step-th bin is filled. Bins skipped by decimation keep their previous
            // values.
            for (int i = Lo; i < Hi; i = i + Step)
            {
                double Ratio = i * dx / Freq;
                // This is a single-degree-of-freedom receptance 1/(k(1 - r² + 2iζr)) split into
                // real and imaginary parts, where r is frequency over natural frequency. At r = 1,
                // the real part is 0 and the imaginary part is -1/(2kζ). For example, k = 1e9 and
                // ζ = 0.02 give -2.5e-8.
                DispMagSq = k * ((1 - Ratio * Ratio) * (1 - Ratio * Ratio) + 4 * c * c * Ratio * Ratio);
                R[i] = R[i] + (1 - Ratio * Ratio) / DispMagSq;
                I[i] = I[i] - 2 * c * Ratio / DispMagSq;
            }
        }


        /// <summary>
        /// Calculates the FRF of a single frequency directly without calculating an entire misc
        /// </summary>
        /// <param name="M">The modes to use in the calc</param>
        /// <param name="Freq">The frequency</param>
        /// <param name="R">Output, the real part at this frequency</param>
        /// <param name="I">Output, the imaginary part at this frequency</param>
        public static void CalcFRFSinglePoint(ModeShape[] M, double Freq, out double R, out double I)
        {
            // Same per-mode formula as CalcFRF, evaluated at one frequency. Residuals are included
            // only if they are in M.
            double Omega, k, c, DispMagSq;
            R = 0.0;
            I = 0.0;

            if (M == null) return;
            if (M.Length == 0) return;

            for (int i = 0; i < M.Length; i++)
            {
                Omega = (M[i]).Frequency;
                k = (M[i]).Stiffness;
                c = (M[i]).Damping;

                double Ratio = Freq / Omega;
                DispMagSq = k * ((1 - Ratio * Ratio) * (1 - Ratio * Ratio) + 4 * c * c * Ratio * Ratio);
                R = R + (1 - Ratio * Ratio) / DispMagSq;
                I = I - 2 * c * Ratio / DispMagSq;
            }
        }


        /// <summary>
        /// Calculates a measure of Quality Of Fit versus the measured data. The lower the number, the better the fit.
        /// </summary>
        /// <param name="M">The fit modes</param>
        /// <param name="Real">The Real part of the measured TFR</param>
        /// <param name="Imag">The Imaginary part of the measured TFR</param>
        /// <param name="dx">The frequency increment of the measured TFR</param>
        /// <param name="FreqMin">The low cutoff frequency</param>
        /// <param name="FreqMax">The high cutoff frequency</param>
        public static double QualityOfFit(ref ModeShape[] M, double[] Real, double[] Imag, double dx, double FreqMin, double FreqMax)
        {
            // Ratio of squared imaginary error to squared imaginary signal over the range. A
            // result of 0 is a perfect fit, and 1 means the fit removes no more than an empty fit
            // would. Only the imaginary part is compared.
            int c;
            int Points = Imag.Length;

            // Indices are clamped into the array. Hi is exclusive and clamped to Points - 1, so
            // the last bin is never counted.
            int Lo = (int)(FreqMin / dx);
            int Hi = (int)(FreqMax / dx);
            if (Lo < 0) Lo = 0;
            if (Hi < 0) Hi = 0;
            if (Lo >= Points) Lo = Points - 1;
            if (Hi >= Points) Hi = Points - 1;

            double Ratio, DispMagSq, SumErr, SumSig;

            // Work is done on a copy so the caller's measured data are left as they are.
            double[] Copy = new double[Points];
            for (c = 0; c < Points; c++) Copy[c] = Imag[c];

            int i;
            double[] Fit1 = new double[Imag.Length];
            double[] Fit2 = new double[Imag.Length];

            if (M != null)
            {
                if (M.Length > 0)
                {
                    for (i = 0; i < M.Length; i++)
                    {
                        for (c = Lo; c < Hi; c++)
                        {
                            Ratio = c * dx / M[i].Frequency;
                            DispMagSq = M[i].Stiffness * ((1 - Ratio * Ratio) * (1 - Ratio * Ratio) + 4 * M[i].Damping * M[i].Damping * Ratio * Ratio);
                            Fit1[c] = Fit1[c] + (1 - Ratio * Ratio) / DispMagSq;
                            Fit2[c] = Fit2[c] - 2 * M[i].Damping * Ratio / DispMagSq;
                        }
                    }
                }
            }

            SumSig = 0;
            SumErr = 0;

            for (c = Lo; c < Hi; c++)
            {
                SumSig = SumSig + Math.Abs(Copy[c] * Copy[c]);
                SumErr = SumErr + Math.Abs((Fit2[c] - Copy[c]) * (Fit2[c] - Copy[c]));
            }
            // If the measured imaginary part is zero over the whole range, double division yields
            // NaN or infinity instead of throwing.
            return SumErr / SumSig;
        }


        /// <summary>
        /// Adds one or more modes to the fit if the fit is below the specified error value
        /// </summary>
        /// <param name="M">The mode set to which a new mode is to be added</param>
        /// <param name="Real">The Real part of the measured TFR</param>
        /// <param name="Imag">The Imaginary part of the measured TFR</param>
        /// <param name="Coh">The coherence at each frequency of the measured TFR</param>
        /// <param name="dx">The frequency increment of the measured TFR</param>
        /// <param name="FreqMin">The low frequency cutoff</param>
        /// <param name="FreqMax">The high frequency cutoff</param>
        /// <param name="ErrorLimit">The fit error is calculated First
        /// If it is below this value, no more modes are added.
        /// If it is above this value, more modes are added until it drops below.
        /// </param>
        public static double PeakPickOne(ref ModeShape[] M, double[] Real, double[] Imag, double[] Coh, double dx, double FreqMin, double FreqMax, double ErrorLimit)
        {
            // Returns the fit error before any mode is added. At most one new mode is appended per
            // call.
            int c, d;
            int Points = Imag.Length;

            int Lo = (int)(FreqMin / dx);
            int Hi = (int)(FreqMax / dx);
            if (Lo < 0) Lo = 0;
            if (Hi < 0) Hi = 0;
            if (Lo >= Points) Lo = Points - 1;
            if (Hi >= Points) Hi = Points - 1;

            double Ratio, DispMagSq, SumErr, SumSig;


            // Loop once through without the residual to determine if a new peak is really required
            double[] Copy = new double[Points];
            for (c = 0; c < Points; c++) Copy[c] = Imag[c];

            int i;
            double[] Fit1 = new double[Imag.Length];
            double[] Fit2 = new double[Imag.Length];

            if (M != null)
            {
                if (M.Length > 0)
                {
                    for (i = 0; i < M.Length; i++)
                    {
                        for (c = Lo; c < Hi; c++)
                        {
                            Ratio = c * dx / M[i].Frequency;
                            DispMagSq = M[i].Stiffness * ((1 - Ratio * Ratio) * (1 - Ratio * Ratio) + 4 * M[i].Damping * M[i].Damping * Ratio * Ratio);
                            Fit1[c] = Fit1[c] + (1 - Ratio * Ratio) / DispMagSq;
                            Fit2[c] = Fit2[c] - 2 * M[i].Damping * Ratio / DispMagSq;
                        }
                    }
                }
            }

            SumSig = 0;
            SumErr = 0;

            for (c = Lo; c < Hi; c++)
            {
                SumSig = SumSig + Math.Abs(Copy[c] * Copy[c]);
                SumErr = SumErr + Math.Abs((Fit2[c] - Copy[c]) * (Fit2[c] - Copy[c]));
            }
            double Err = SumErr / SumSig;

            // When the fit is already good enough, M is left unchanged.
            if (Err < ErrorLimit) return Err;

            // The residual is negated so that the most negative imaginary remainder becomes the
            // largest value to search for.
            for (c = Lo; c < Hi; c++) Copy[c] = -(Copy[c] - Fit2[c]);

            if (Coh != null)
            {
                // Weighting by squared coherence lowers the chance of picking a peak where the
                // measurement is unreliable.
                for (c = Lo; c < Hi; c++) Copy[c] = Copy[c] * (Coh[c] * Coh[c]);
            }

            int LPt = (int)(FreqMin / dx);
            int Pt = 0;
            double Peak = -1E8;
            int Hs;

            Pt = 0;
            // Five bins at each end are excluded. A candidate within 20 Hz of an existing mode is
            // skipped so the same peak is not picked twice.
            for (c = Lo + 5; c < Hi - 5; c++)
            {
                if (Copy[c] > Peak)
                {
                    Hs = 0;
                    double Hz = c * dx;
                    if (M != null)
                        for (d = 0; d < M.Length; d++)
                            if (Math.Abs(M[d].Frequency - Hz) < 20) Hs = 1;

                    if (Hs == 0)
                    {
                        Peak = Copy[c];
                        Pt = c;
                    }
                }
            }

            // Pt stays 0 when no candidate is found, and then no mode is added.
            if (Pt > 0)
            {
                int MMax;
                if (M != null)
                {
                    MMax = M.Length;
                    // The array grows by one while keeping the existing modes. M is a ref
                    // parameter, so the caller sees the new array.
                    ModeShape[] Save = new ModeShape[MMax];
                    for (i = 0; i < MMax; i++) Save[i] = M[i];
                    M = new ModeShape[MMax + 1];
                    for (i = 0; i < MMax; i++) M[i] = Save[i];
                }
                else
                {
                    M = new ModeShape[1];
                    MMax = 0;
                }

                M[MMax] = new ModeShape();
                M[MMax].Enabled = 1;
                // The new mode starts at the picked bin's frequency, kept within the range, with
                // fixed starting stiffness and damping for Optimize to refine.
                M[MMax].Frequency = Pt * dx;
                if (M[MMax].Frequency < FreqMin) M[MMax].Frequency = FreqMin;
                if (M[MMax].Frequency > FreqMax) M[MMax].Frequency = FreqMax;

                M[MMax].AutoCalculate = 0;
                M[MMax].Stiffness = 1E9;
                M[MMax].Damping = 0.02;

                M[MMax].LowerBound = M[MMax].Frequency - M[MMax].Frequency * M[MMax].Damping * 1.10;
                M[MMax].UpperBound = M[MMax].Frequency + M[MMax].Frequency * M[MMax].Damping * 1.10;

            }

            return Err;
        }


        /// <summary>
        /// Performs an automatic fit on the measured FRF.
        /// </summary>
        /// <param name="M">Output, the modes that were determined from the measured FRF</param>
        /// <param name="Real">The Real part of the measured FRF</param>
        /// <param name="Imag">The Imaginary part of the measured FRF</param>
        /// <param name="dx">The frequency increment of the measured TFR</param>
        /// <param name="FreqMin">The low frequency cutoff</param>
        /// <param name="FreqMax">The high frequency cutoff</param>
        public void FitOneFRF(ref ModeShape[] M, double[] Real, double[] Imag, double dx, double FreqMin, double FreqMax)
        {
            // Appends one new mode. All existing modes are subtracted from a copy of the
            // measurement, and the new mode is fitted to the largest remaining peak.
            int i;
            int c, d, Pt, Pts1;
            double Freq, Stiff, Damp, Ratio, DispMagSq, Peak;

            ModeShape[] MS = null;
            if (M != null && M.Length > 0)
            {
                MS = new ModeShape[M.Length];
                for (i = 0; i < M.Length; i++) MS[i] = M[i];
                M = new ModeShape[MS.Length + 1];
                for (i = 0; i < MS.Length; i++) M[i] = MS[i];
            }
            else M = new ModeShape[1];

            M[M.Length - 1] = new ModeShape();

            Pts1 = Real.Length;
            double[] R = new double[Pts1];
            double[] I = new double[Pts1];
            for (c = 0; c < Pts1; c++) { R[c] = Real[c]; I[c] = Imag[c]; }


            int Lo = (int)(FreqMin / dx);
            int Hi = (int)(FreqMax / dx);
            if (Lo < 0) Lo = 0;
            if (Hi < 0) Hi = 0;
            if (Lo >= Pts1) Lo = Pts1 - 1;
            if (Hi >= Pts1) Hi = Pts1 - 1;

            // Each pass subtracts one mode from R and I, so the peak search for the last, new mode
            // sees only what earlier modes leave unexplained. The search also runs on earlier
            // passes, but its result is used only for the new mode.
            for (d = 0; d < M.Length; d++)
            {
                Pt = 0;
                Peak = 1000000.0;
                for (c = Lo; c < Hi; c++)
                {
                    // Finds the most negative imaginary value weighted by the square root of the
                    // bin index, which favors higher-frequency peaks over low-frequency ones.
                    if ((I[c] * Math.Sqrt(c * 1.0)) < Peak) { Pt = c; Peak = I[c] * Math.Sqrt(c * 1.0); }
                }

                if (d == M.Length - 1)
                {
                    // The fit window is ±7.5% plus 10 Hz around the peak. For example, a peak at
                    // 1000 Hz gives 915 to 1085 Hz.
                    FitRealModalPeak(R, I, Pt * dx * 0.925 - 10.0, Pt * dx * 1.075 + 10.0, dx, out Freq, out Stiff, out Damp);
                    M[d].AutoCalculate = 0;
                    M[d].Frequency = Freq;
                    M[d].Stiffness = Stiff;
                    M[d].Damping = Damp;

                    M[d].UpperBound = Freq + Freq * Damp * 1.10;
                    M[d].LowerBound = Freq - Freq * Damp * 1.10;

                }
                else
                {
                    Freq = M[d].Frequency;
                    Stiff = M[d].Stiffness;
                    Damp = M[d].Damping;
                }

                for (c = Lo; c < Hi; c++)
                {
                    Ratio = c * dx / Freq;
                    DispMagSq = Stiff * ((1 - Ratio * Ratio) * (1 - Ratio * Ratio) + 4 * Damp * Damp * Ratio * Ratio);
                    R[c] = R[c] - (1 - Ratio * Ratio) / DispMagSq;
                    I[c] = I[c] + 2 * Damp * Ratio / DispMagSq;
                }
            }
        }


        /// <summary>
        /// Fits a single peak.
        /// </summary>
        /// <param name="Real">The Real part of the TFR being fit</param>
        /// <param name="Imag">The Imaginary component of the TFR</param>
        /// <param name="Lo">The low frequency end of the peak (approximate to begin with)
        /// This value is varied slightly as part of the fit</param>
        /// <param name="Hi">The high frequency end of the peak. This value is also varied
        /// as a part of the fit.</param>
        /// <param name="XScale">The frequency increment for the measured TFR</param>
        /// <param name="Frequency">Output, the calculated frequency for the mode</param>
        /// <param name="Stiffness">Output, the calculated stiffness</param>
        /// <param name="Damping">Output, the calculated damping</param>
        public static void FitRealModalPeak(double[] Real, double[] Imag, double Lo, double Hi, double XScale,
                                     out double Frequency, out double Stiffness, out double Damping)
        {
            // Estimates frequency, damping and stiffness from a single peak in the given window.
            // If the real maximum and real minimum fall on the same bin, the defaults stay: the
            // window center, damping 0.03 and stiffness 1e9.
            int i;
            int Pt1, Pt2, Pt3, T;
            double Bw;
            Frequency = (Hi + Lo) / 2;
            Damping = 0.03;
            Stiffness = 1e9;

            Pt1 = Math.Max(0, (int)(Lo / XScale + 0.5F));
            Pt2 = Pt1;
            Pt3 = Pt1;

            // The frequency is taken at the most negative imaginary value, where a single mode's
            // imaginary part peaks.
            for (i = Math.Max(0, (int)(Lo / XScale + 0.5F)); i < Math.Min(Real.Length, (int)(Hi / XScale + 0.5F)); i++)
                if (Imag[i] < Imag[Pt3]) Pt3 = i;


            // The real maximum and real minimum lie near the half-power points on either side of
            // the peak.
            for (i = Math.Max(0, (int)(Lo / XScale + 0.5F)); i < Math.Min(Real.Length, (int)(Hi / XScale + 0.5F)); i++)
            {
                if (Real[i] > Real[Pt1]) Pt1 = i;
                if (Real[i] < Real[Pt2]) Pt2 = i;
            }

            if (Pt1 > Pt2) { T = Pt1; Pt1 = Pt2; Pt2 = T; }

            if (Pt1 != Pt2)
            {
                Frequency = Pt3 * XScale;
                // Damping is (f2² - f1²)/(2(f1² + f2²)). It uses bin indices because the ratio
                // cancels the bin width. For example, bins 95 and 105 give 2000/40100, about 0.05.
                Bw = Pt2 * Pt2 - Pt1 * Pt1;
                Damping = Bw / (2 * (Pt1 * Pt1 + Pt2 * Pt2));
                // From the imaginary value at resonance, -1/(2kζ), solved for k with a (1 - ζ²)
                // correction.
                Stiffness = -1 / (2 * Imag[Pt3] * Damping * (1 - Damping * Damping));
            }
        }


        /// <summary>
        /// Reads the modal parameters from Cal File
        /// </summary>
        /// <param name="N">The XML structure being read from file</param>
        /// <returns>0 = success, 1 = failure</returns>
        public int FileRead(System.Xml.XmlNode N)
        {
            // Returns 0 on success, 1 if any child element threw (reading continues with the next
            // element), or -1 for a null node.
            int c, d, errval;
            errval = 0;
            // One scratch array is reused for all three directions. Because modes are value types,
            // the copies made afterwards do not share it.
            ModeShape[] TModes = new ModeShape[50];

            if (N != null)
                for (System.Xml.XmlNode N2 = N.FirstChild; N2 != null; N2 = N2.NextSibling)
                {
                    try
                    {
                        switch (N2.Name)
                        {
                            case "TxfFile":
                                TxfFile = N2.InnerText;
                                break;

                            case "CutoffX":
                                Cutoff[0] = ParseXML.GetDouble(N2.InnerXml);
                                break;

                            case "CutoffY":
                                Cutoff[1] = ParseXML.GetDouble(N2.InnerXml);
                                break;

                            case "CutoffZ":
                                Cutoff[2] = ParseXML.GetDouble(N2.InnerXml);
                                break;

                            case "X-DirectionModes":
                                c = 0;
                                // At most 49 modes per direction are read, and any beyond that are
                                // dropped. If no Mode elements are found, the existing list is
                                // kept.
                                for (System.Xml.XmlNode N3 = N2.FirstChild; N3 != null && c < 49; N3 = N3.NextSibling)
                                    if (N3.Name == "Mode")
                                    {
                                        TModes[c].FileRead(N3);
                                        c = c + 1;
                                    }

                                if (c > 0)
                                {
                                    XModes = new ModeShape[c];
                                    for (d = 0; d < c; d++) XModes[d] = TModes[d];
                                }
                                break;


                            case "Y-DirectionModes":
                                c = 0;
                                for (System.Xml.XmlNode N3 = N2.FirstChild; N3 != null && c < 49; N3 = N3.NextSibling)
                                    if (N3.Name == "Mode")
                                    {
                                        TModes[c].FileRead(N3);
                                        c = c + 1;
                                    }

                                if (c > 0)
                                {
                                    YModes = new ModeShape[c];
                                    for (d = 0; d < c; d++) YModes[d] = TModes[d];
                                }
                                break;



                            case "Z-DirectionModes":
                                c = 0;
                                for (System.Xml.XmlNode N3 = N2.FirstChild; N3 != null && c < 49; N3 = N3.NextSibling)
                                    if (N3.Name == "Mode")
                                    {
                                        TModes[c].FileRead(N3);
                                        c = c + 1;
                                    }

                                if (c > 0)
                                {
                                    ZModes = new ModeShape[c];
                                    for (d = 0; d < c; d++) ZModes[d] = TModes[d];
                                }
                                break;



                            case "X-DirectionResiduals":
                                c = 0;
                                // The first Mode element is the lower residual and the second is
                                // the upper, matching the order in FileWrite.
                                for (System.Xml.XmlNode N3 = N2.FirstChild; N3 != null && c < 2; N3 = N3.NextSibling)
                                    if (N3.Name == "Mode")
                                    {
                                        if (c == 0) XLower.FileRead(N3);
                                        if (c == 1) XUpper.FileRead(N3);
                                        c = c + 1;
                                    }
                                break;


                            case "Y-DirectionResiduals":
                                c = 0;
                                for (System.Xml.XmlNode N3 = N2.FirstChild; N3 != null && c < 2; N3 = N3.NextSibling)
                                    if (N3.Name == "Mode")
                                    {
                                        if (c == 0) YLower.FileRead(N3);
                                        if (c == 1) YUpper.FileRead(N3);
                                        c = c + 1;
                                    }
                                break;


                            case "Z-DirectionResiduals":
                                c = 0;
                                for (System.Xml.XmlNode N3 = N2.FirstChild; N3 != null && c < 2; N3 = N3.NextSibling)
                                    if (N3.Name == "Mode")
                                    {
                                        if (c == 0) ZLower.FileRead(N3);
                                        if (c == 1) ZUpper.FileRead(N3);
                                        c = c + 1;
                                    }
                                break;
                        }
                    }
                    catch { errval = 1; }
                }
            else errval = -1;

            return errval;
        }


        /// <summary>
        /// Writes the modal parameters to Cal file
        /// </summary>
        /// <param name="w">The XML structure being written</param>
        public void FileWrite(System.Xml.XmlTextWriter w)
        {
            FileWrite(w, "ModalParameters");
        }

        /// <summary>
        /// Writes the modal parameters to Cal file
        /// </summary>
        /// <param name="w">The XML structure being written</param>
        /// <param name="Name">The Section Name</param>
        public void FileWrite(System.Xml.XmlTextWriter w, string Name)
        {

            w.WriteStartElement("", Name, "");
            w.WriteElementString("TxfFile", TxfFile);
            // ToString("F3") formats with the current culture, so the decimal separator depends on
            // device settings.
            w.WriteElementString("CutoffX", Cutoff[0].ToString("F3"));
            w.WriteElementString("CutoffY", Cutoff[1].ToString("F3"));
            w.WriteElementString("CutoffZ", Cutoff[2].ToString("F3"));


            // A null mode list writes no section, and FileRead then leaves that direction's list
            // as it was.
            if (XModes != null)
            {
                w.WriteStartElement("", "X-DirectionModes", "");
                for (int c = 0; c < XModes.Length; c++) XModes[c].FileWrite(w);
                w.WriteEndElement();
            }

            if (YModes != null)
            {
                w.WriteStartElement("", "Y-DirectionModes", "");
                for (int c = 0; c < YModes.Length; c++) YModes[c].FileWrite(w);
                w.WriteEndElement();
            }

            if (ZModes != null)
            {
                w.WriteStartElement("", "Z-DirectionModes", "");
                for (int c = 0; c < ZModes.Length; c++) ZModes[c].FileWrite(w);
                w.WriteEndElement();
            }

            // Lower must be written before Upper, because FileRead assigns residuals by position.
            w.WriteStartElement("", "X-DirectionResiduals", "");
            XLower.FileWrite(w);
            XUpper.FileWrite(w);
            w.WriteEndElement();

            w.WriteStartElement("", "Y-DirectionResiduals", "");
            YLower.FileWrite(w);
            YUpper.FileWrite(w);
            w.WriteEndElement();

            w.WriteStartElement("", "Z-DirectionResiduals", "");
            ZLower.FileWrite(w);
            ZUpper.FileWrite(w);
            w.WriteEndElement();

            w.WriteEndElement();
        }

        /// <summary>
        /// Returns a modeshape that lists all of the modes in the X direction, including the residuals
        /// </summary>
        /// <returns>Full list of modes</returns>
        public ModeShape[] GetXModes()
        {
            // The order is lower residual, then modes, then upper residual. Residuals with
            // frequency 0 or below are left out.
            int Modes = 0;
            if (XLower.Frequency > 0) Modes++;
            if (XModes != null) Modes += XModes.Length;
            if (XUpper.Frequency > 0) Modes++;

            ModeShape[] Total = new ModeShape[Modes];
            Modes = 0;

            if (XLower.Frequency > 0) { Total[Modes] = XLower; Modes++; }
            if (XModes != null)
            {
                for (int c = 0; c < XModes.Length; c++) { Total[Modes] = XModes[c]; Modes++; }
            }
            if (XUpper.Frequency > 0) { Total[Modes] = XUpper; Modes++; }

            return Total;
        }

        /// <summary>
        /// Returns a modeshape that lists all of the modes in the Y direction, including the residuals
        /// </summary>
        /// <returns>Full list of modes</returns>
        public ModeShape[] GetYModes()
        {
            // Same layout and rules as GetXModes, for the Y direction.
            int Modes = 0;
            if (YLower.Frequency > 0) Modes++;
            if (YModes != null) Modes += YModes.Length;
            if (YUpper.Frequency > 0) Modes++;

            ModeShape[] Total = new ModeShape[Modes];
            Modes = 0;

            if (YLower.Frequency > 0) { Total[Modes] = YLower; Modes++; }
            if (YModes != null)
            {
                for (int c = 0; c < YModes.Length; c++) { Total[Modes] = YModes[c]; Modes++; }
            }
            if (YUpper.Frequency > 0) { Total[Modes] = YUpper; Modes++; }

            return Total;
        }
    }
}
