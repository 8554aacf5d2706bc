/*
 * Reads decimal numbers from text, copies named public fields between objects and strings by
 * reflection, holds analysis settings and per-sample result arrays, and computes milling stability
 * lobes from frequency response arrays. CalcFittedFrfAvgForce builds a response by summing modal
 * receptances. StabilityLobesAvgForce projects X and Y responses onto the cut direction and
 * weights them by directional factors taken from the cut engagement. It then takes the two
 * eigenvalues of the resulting 2x2 matrix at each frequency and passes each eigenvalue's positive
 * depth limits to SingleLobe. SingleLobe maps frequencies to spindle speeds lobe by lobe and keeps
 * the lowest depth per speed bin, and the caller keeps the smaller of the two eigenvalues'
 * results.
 */
using System;

namespace harmonizer_mobile
{
    // Read XML data
    public static class ParseXML
    {
        /// <summary>
        /// A null Text throws on Replace inside the try and so also yields 0; "1,5" and "1.5" both
        /// give 1.5.
        /// </summary>
        public static double GetDouble(string Text)
        {
            try
            {
                // Commas are changed to points so either decimal mark parses, whatever the current
                // culture. Unparsable text gives 0.
                return Convert.ToDouble(Text.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0.0;
            }
        }
    }

    // Map data from XML to object and back
    public static class ParseData
    {
        //---------------------------------------------------------------------
        public static void FromString(object MyObj, String VarName, string Data, string DataFormat)
        {
            // An empty name changes nothing. A trailing single digit is read as an array index, so
            // "Values12" addresses element 2 of a field named "Values1"; only one digit is read,
            // so indexes above 9 cannot be reached.
            if (VarName.Length < 1) return;

            int Index = -1;
            if ((VarName[VarName.Length - 1] >= '0') && (VarName[VarName.Length - 1] <= '9'))
            {
                Index = Convert.ToInt32(VarName.Substring(VarName.Length - 1, 1));
                VarName = VarName.Substring(0, VarName.Length - 1);
            }

            // GetField matches public fields by exact name, and a name with no such field makes
            // GetField return null so the FieldType access throws. Types are compared by short CLR
            // name, so Boolean and any other unlisted type falls through every branch unchanged,
            // e.g. PlotNominals.
            string MyType = MyObj.GetType().GetField(VarName).FieldType.Name;

            if (MyType == "String")
            {
                if (Data.Length < 1) MyObj.GetType().GetField(VarName).SetValue(MyObj, "");
                else MyObj.GetType().GetField(VarName).SetValue(MyObj, Data);
            }

            // Empty Data stops here, so it clears a string field above but leaves numeric fields
            // at their current values.
            if (Data.Length < 1) return;

            if (MyType == "Double")
            {
                double d;
                try { d = Convert.ToDouble(Data); }
                catch { d = 0.0; }
                MyObj.GetType().GetField(VarName).SetValue(MyObj, d);
            }
            // The array must already exist on the object and only the element at Index is
            // replaced; a name without a trailing digit leaves Index at -1, which is outside any
            // array.
            if (MyType == "Double[]")
            {
                double d;
                try { d = Convert.ToDouble(Data); }
                catch { d = 0.0; }
                ((Array)MyObj.GetType().GetField(VarName).GetValue(MyObj)).SetValue(d, Index);
            }
            if (MyType == "Int32")
            {

                int i;
                // Numbers are read as double and truncated toward zero, so "3.7" stores 3 and
                // "-2.9" stores -2. When parsing fails and DataFormat is "I", text starting with Y
                // or y (e.g. "Yes") stores 1; any other failure stores 0.
                try { i = (int)Convert.ToDouble(Data); }
                catch
                {
                    i = 0;
                    if (DataFormat == "I")
                    {
                        if (Data.StartsWith("Y") || Data.StartsWith("y"))
                            i = 1;
                    }
                }
                MyObj.GetType().GetField(VarName).SetValue(MyObj, i);
            }
        }

        //---------------------------------------------------------------------
        public static string ToString(object MyObj, String VarName, string DataName, string DataFormat)
        {
            int Index = -1;

            // Both names must be non-empty, though DataName is used only for this check. The
            // trailing-digit index rule matches FromString, so a value written here reads back
            // into the same field or element.
            if (VarName.Length < 1) return "";
            if (DataName.Length < 1) return "";

            if ((VarName[VarName.Length - 1] >= '0') && (VarName[VarName.Length - 1] <= '9'))
            {
                Index = Convert.ToInt32(VarName.Substring(VarName.Length - 1, 1));
                VarName = VarName.Substring(0, VarName.Length - 1);
            }

            string Data = "";

            string MyType = MyObj.GetType().GetField(VarName).FieldType.Name;
            if (MyType == "String") Data = (string)MyObj.GetType().GetField(VarName).GetValue(MyObj);
            // DataFormat is a numeric format string applied with the current culture, e.g. "F3"
            // turns 0.5 into "0.500" with that culture's decimal mark; Int32 values ignore it.
            // Unlisted field types return the empty string, and a null string field returns null.
            if (MyType == "Double") Data = ((double)MyObj.GetType().GetField(VarName).GetValue(MyObj)).ToString(DataFormat);
            if (MyType == "Double[]") Data = ((double)((Array)MyObj.GetType().GetField(VarName).GetValue(MyObj)).GetValue(Index)).ToString(DataFormat);
            if (MyType == "Int32") Data = ((int)MyObj.GetType().GetField(VarName).GetValue(MyObj)).ToString();

            return Data;
        }
    }


    //-----------------------------------------------------------------
    // Pgml Settings
    public class PgmlSettings
    {
        public ToolParams Tool;
        public CutParams Cut;
        public MaterialParams Material;

        public int FeedDirection;

        //-----------------------------------------------------------------
        // MCMC
        public double TestSelectionProbability;    // Rw

        //-----------------------------------------------------------------
        // 1D Stability analysis setup
        public double RpmMin;
        public double RpmMax;
        public int RpmSteps;

        //-----------------------------------------------------------------
        // 2D Stability analysis setup
        public double ApMin;
        public double ApMax;
        public int ApSteps;

        //-----------------------------------------------------------------
        // FRF analysis setup
        public int FrfType;
        public int FrfLength;
        public int FrfLobes;

        // Frequency response
        public double FrfMin;
        public double FrfMax;

        public double RpmIncrement1D;

        public double AcceptanceStdDev;     // Standard error of steady cut predictions
        public double ChatterFreqStdDev;    // Standard error of chatter frequency predictions

        public int SampleCount;             // # of points simulated
        public int SamplesPerThreadIteration;

        public int ForceIntegrationIntervals;

        // Process damping

        public double Beta;                  // Proc. damp coef // Budak v = vt+Beta*Ap*Omega
        public int MaxIterations;

        public bool PlotNominals;

        /// <summary>
        /// Tool is built first because Cut.WidthOfCut is set from Tool.CutDiameter, giving a cut
        /// half the default diameter wide; with CutType 2 that puts the engagement in
        /// StabilityLobesAvgForce from 0 to 90 degrees.
        /// </summary>
        public PgmlSettings()
        {
            Tool = new ToolParams();
            Tool.CutDiameter = 0.019049999999999997;
            Tool.SetFlutes(3);
            Tool.HelixAngle = 30.0;

            Cut = new CutParams();
            Cut.WidthOfCut = Tool.CutDiameter * 0.5;
            Cut.ChipLoad = 0.000125;
            Cut.CutType = 2;

            FeedDirection = 1;

            Material = new MaterialParams();
            Material.Ks = 6.0e8;
            Material.ForceAngle = 22.0;

            AcceptanceStdDev = 0.001;
            ChatterFreqStdDev = 100.0;

            ForceIntegrationIntervals = 20;

            Beta = 0.0;
            MaxIterations = 50;
            PlotNominals = true;

            TestSelectionProbability = 0.5;

            RpmMin = 5000;
            RpmMax = 18000;
            RpmSteps = 200;

            ApMin = 0.0;
            ApMax = 0.010;
            ApSteps = 100;

            FrfType = 0;
            FrfLength = 2000;
            FrfMin = 0.5;
            FrfMax = 2.0;
            FrfLobes = 15;

            RpmIncrement1D = 10.0;

            SampleCount = 2000;
            SamplesPerThreadIteration = 30;
        }
    }


    //-----------------------------------------------------------------
    // MCMC Datafile - format
    public class PgmlSampleClass : CalculatedValsClass
    {
        public double[] Values;
        public double PriorProb;
        public int Weight;
        public double AcceptProb;
        public double[] StableProbs;
        public double[] ChatterFreqProbs;

        public double LogProbability;   // scaled probability
        public double Probability;

        public double DiagnosticsPriorProb;
        public double[] DiagnosticsStableProbs;
        public double[] DiagnosticsChatterFreqProbs;

        // The lobe (CalculatedValsClass) stays null until PgmlStabilityLobe computes it.
        public PgmlSampleClass(double[] values)
        {
            Values = values;
        }

        /// <summary>
        /// Deep copy; copying a sample onto itself leaves it as it was.
        /// </summary>
        public void Copy(PgmlSampleClass s)
        {
            // GetFields returns public fields, inherited ones included, so the CalculatedValsClass
            // arrays are copied as well. Arrays are cloned so the two samples hold separate
            // buffers; every array here holds doubles, so the shallow Clone copies all values, and
            // null arrays stay null.
            foreach (var field in typeof(PgmlSampleClass).GetFields())
            {
                object value = field.GetValue(s);
                field.SetValue(this, value is Array a ? a.Clone() : value);
            }
        }
    };


    //-----------------------------------------------------------------
    // Computed Values in MCMC Datafile - format
    public class CalculatedValsClass
    {
        public double[] FRFxxReal;
        public double[] FRFxxImag;
        public double[] f;

        public double[] StabilityMap1D;
        public double[] ChatterFreqs1D;

        public double[] StabMap;
        public double[] ChatterFrequencies;
    };


    //--------------------------------------------------------------------------
    public class TxfCalcs
    {
        //----------------------------------------------------------------------
        // Calculate the frequency response from the fitted modes
        public static void CalcFittedFrfAvgForce(double[] FreqVect,
            ModeShape[] Modes,
            out double[] R,
            out double[] I)
        {
            int Fi;
            int M;
            
            // Outputs are sized to FreqVect and start at zero; each mode adds its receptance at
            // every frequency, and a null Modes returns all zeros.
            R = new double[FreqVect.Length];
            I = new double[FreqVect.Length];

            if (Modes != null)
            {
                for (M = 0; M < Modes.Length; M++)
                {
                    for (Fi = 0; Fi < FreqVect.Length; Fi++)
                    {
                        // Frequency is taken in Hz: Mg = Stiffness/(2π·Frequency)² is the modal
                        // mass and Cg = 2·Damping·sqrt(Stiffness·Mg) the viscous coefficient, so
                        // Damping acts as a damping ratio.
                        double Mg = Modes[M].Stiffness / Math.Pow(Modes[M].Frequency * 2.0 * Math.PI, 2.0);
                        double Cg = Modes[M].Damping * 2.0 * Math.Sqrt(Modes[M].Stiffness * Mg);
                        double S = FreqVect[Fi] * Math.PI * 2.0;
                        double Denom = Math.Pow(Modes[M].Stiffness - Mg * S * S, 2.0) + Math.Pow(Cg * S, 2.0);
                        R[Fi] += (Modes[M].Stiffness - Mg * S * S) / Denom;
                        I[Fi] -= (Cg * S) / Denom;
                    }
                }
            }
        }

        //----------------------------------------------------------------------
        public static int StabilityLobesAvgForce(
            double[] FreqVect,
            double SpeedMin, double SpeedMax, double SpeedRes,
            double[] FrfXR, double[] FrfXI,
            double[] FrfYR, double[] FrfYI,
            CutParams Cut,
            MaterialParams Material,
            ToolParams Tool,
            int MaxLobes,
            out int iSpeedMin, out int iSpeedMax,
            out double[] StabLobe, out double[] StabFreq)
        { 
            int Fi;
            int Li;

            int FreqPts;

            double cos_c, sin_c;
            double[] FrfX_Rf = null;
            double[] FrfX_If = null;
            double[] FrfY_Rf = null;
            double[] FrfY_If = null;
            double Fxxr;
            double Fxxi;
            double Fxyr;
            double Fxyi;
            double Fyxr;
            double Fyxi;
            double Fyyr;
            double Fyyi;

            // FreqVect needs at least two points, and the four FRF arrays must be at least as long
            // and sampled at the same frequencies.
            FreqPts = FreqVect.Length;

            double DFreq;

            DFreq = FreqVect[1] - FreqVect[0];

            FrfX_If = new double[FreqPts];
            FrfX_Rf = new double[FreqPts];
            FrfY_If = new double[FreqPts];
            FrfY_Rf = new double[FreqPts];

            cos_c = Math.Cos(Cut.CutDirection * Math.PI / 180.0);
            sin_c = Math.Sin(Cut.CutDirection * Math.PI / 180.0);

            // Absolute values make the mix depend only on the line of the cut, not its sense: at
            // 0° X keeps FrfX and Y keeps FrfY, at 90° they swap, and at 45° each gets about 0.707
            // of both.
            cos_c = Math.Abs(cos_c);
            sin_c = Math.Abs(sin_c);

            for (Fi = 0; Fi < FreqPts; Fi++)
            {
                FrfX_Rf[Fi] = FrfXR[Fi] * cos_c + FrfYR[Fi] * sin_c;
                FrfX_If[Fi] = FrfXI[Fi] * cos_c + FrfYI[Fi] * sin_c;
                FrfY_Rf[Fi] = FrfYR[Fi] * cos_c + FrfXR[Fi] * sin_c;
                FrfY_If[Fi] = FrfYI[Fi] * cos_c + FrfXI[Fi] * sin_c;
            }

            int Rpt;

            // Rpt counts speed bins including both ends and truncates a partial last step: 5000 to
            // 18000 at 10 gives 1301 bins.
            Rpt = (int)((SpeedMax - SpeedMin) / SpeedRes) + 1;

            StabLobe = new double[Rpt];
            StabFreq = new double[Rpt];

            // Outputs are filled before the early returns because out parameters must be assigned;
            // on an error code every depth is double.MaxValue and every frequency 0. Nothing later
            // in the method changes iSpeedMin or iSpeedMax.
            for (Li = 0; Li < Rpt; Li++)
            {
                StabLobe[Li] = double.MaxValue;
                StabFreq[Li] = 0.0;
            }

            iSpeedMax = 0;
            iSpeedMin = Rpt - 1;

            // Return codes: -1 for a non-positive SpeedMax, -4 for a non-positive cutter diameter,
            // -5 for a non-positive Ks, and 0 on success.
            if (SpeedMax <= 0.0) return -1;

            double thetaA;
            double thetaB;
            double k1;
            double k2;

            if (Tool.CutDiameter <= 0.0) return -4;

            if (Material.Ks <= 0.0) return -5;

            double Bx;
            double By;

            double OrientationAngle = -90.0;
            double WidthOfCutAngle = 90.0;
            double MidCutAngle = 0.0;

            // Start and end angles are in degrees, with -90 to 90 a full slot. With r half the
            // diameter, type 1 starts at -90 and ends at asin(WidthOfCut/r - 1), and type 2 starts
            // at -asin(WidthOfCut/r - 1) and ends at 90. A width of r therefore gives -90..0 and
            // 0..90. A width of at least the diameter gives a full slot, and any unlisted CutType
            // keeps the slot defaults.
            switch (Cut.CutType)
            {
                case 0:
                    OrientationAngle = -90.0;
                    WidthOfCutAngle = 90.0;
                    break;
                case 1:
                    OrientationAngle = -90.0;
                    if (Cut.WidthOfCut >= Tool.CutDiameter) WidthOfCutAngle = 90.0;
                    else WidthOfCutAngle = (180.0 / Math.PI) * Math.Asin(Cut.WidthOfCut / (Tool.CutDiameter * 0.5) - 1.0);
                    break;
                case 2:
                    if (Cut.WidthOfCut >= Tool.CutDiameter) OrientationAngle = -90.0;
                    else OrientationAngle = -(180.0 / Math.PI) * Math.Asin(Cut.WidthOfCut / (Tool.CutDiameter * 0.5) - 1.0);
                    WidthOfCutAngle = 90.0;
                    break;
                // Types 3 and 4 compute the same angles: the start from FacingOffset plus width
                // and the end from FacingOffset alone, relative to r. If offset plus width exceeds
                // the diameter, the Asin argument leaves -1..1 and gives NaN.
                case 3:
                    MidCutAngle = Cut.FacingOffset;
                    OrientationAngle = Math.Asin(1.0 - (MidCutAngle + Cut.WidthOfCut) / (Tool.CutDiameter * 0.5));
                    WidthOfCutAngle = Math.Asin(1.0 - (MidCutAngle) / (Tool.CutDiameter * 0.5));
                    OrientationAngle = OrientationAngle * 180.0 / Math.PI;
                    WidthOfCutAngle = WidthOfCutAngle * 180.0 / Math.PI;
                    break;
                case 4:
                    MidCutAngle = Cut.FacingOffset;
                    OrientationAngle = Math.Asin(1.0 - (MidCutAngle + Cut.WidthOfCut) / (Tool.CutDiameter * 0.5));
                    WidthOfCutAngle = Math.Asin(1.0 - (MidCutAngle) / (Tool.CutDiameter * 0.5));
                    OrientationAngle = OrientationAngle * 180.0 / Math.PI;
                    WidthOfCutAngle = WidthOfCutAngle * 180.0 / Math.PI;
                    break;
            }


            // Adding 90 and converting to radians moves a full slot to 0..π, the interval the
            // directional factors below are taken over; the default cut becomes π/2..π.
            OrientationAngle = (OrientationAngle + 90.0) * Math.PI / 180.0;
            WidthOfCutAngle = (WidthOfCutAngle + 90.0) * Math.PI / 180.0;

            // k2 = 1/tan(90° - β) = tan β for the angle from Material.GetForceAngle(), and k1 =
            // Ks/sqrt(1 + k2²) = Ks·cos β; at 22° these are about 0.404 and 0.927·Ks.
            k2 = 1.0 / Math.Tan((90.0 - Material.GetForceAngle()) * (Math.PI / 180.0));
            k1 = Material.Ks / Math.Sqrt(1.0 + k2 * k2);

            // Each of the four directional factors is half the difference of one expression taken
            // at the end and start angles. For a full slot (0..π) the trigonometric terms cancel,
            // so thetaA = -k2·π, thetaB = -π, Bx = π and By = -k2·π.
            thetaA = 1.0 / 2.0 * (Math.Cos(2.0 * WidthOfCutAngle) - 2.0 * k2 * WidthOfCutAngle + k2 * Math.Sin(2.0 * WidthOfCutAngle) 
                - (Math.Cos(2.0 * OrientationAngle) - 2.0 * k2 * OrientationAngle + k2 * Math.Sin(2.0 * OrientationAngle)));

            thetaB = 1.0 / 2.0 * (-Math.Sin(2.0 * WidthOfCutAngle) - 2.0 * WidthOfCutAngle + k2 * Math.Cos(2.0 * WidthOfCutAngle) 
                - (-Math.Sin(2.0 * OrientationAngle) - 2.0 * OrientationAngle + k2 * Math.Cos(2.0 * OrientationAngle)));

            Bx = 1.0 / 2.0 * (-Math.Sin(2.0 * WidthOfCutAngle) + 2.0 * WidthOfCutAngle + k2 * Math.Cos(2.0 * WidthOfCutAngle) 
                - (-Math.Sin(2.0 * OrientationAngle) + 2.0 * OrientationAngle + k2 * Math.Cos(2.0 * OrientationAngle)));

            By = 1.0 / 2.0 * (-Math.Cos(2.0 * WidthOfCutAngle) - 2.0 * k2 * WidthOfCutAngle - k2 * Math.Sin(2.0 * WidthOfCutAngle) 
                - (-Math.Cos(2.0 * OrientationAngle) - 2.0 * k2 * OrientationAngle - k2 * Math.Sin(2.0 * OrientationAngle)));

            double TraceR, TraceI, DetR, DetI;
            double DiscR, DiscI, DiscMag, SqrtR, SqrtI;

            double[] Lambda1R = new double[FreqPts];
            double[] Lambda1I = new double[FreqPts];
            double[] Lambda2R = new double[FreqPts];
            double[] Lambda2I = new double[FreqPts];
            double[] blim1 = new double[FreqPts];
            double[] blim2 = new double[FreqPts];

            // Eigenvalues of the oriented transfer function matrix
            for (Fi = 0; Fi < FreqPts; Fi++)
            {
                // The oriented matrix is [[thetaA·X, thetaB·Y], [Bx·X, By·Y]], with X and Y the
                // projected responses and each entry stored as real and imaginary parts.
                Fxxr = thetaA * FrfX_Rf[Fi];
                Fxxi = thetaA * FrfX_If[Fi];
                Fxyr = thetaB * FrfY_Rf[Fi];
                Fxyi = thetaB * FrfY_If[Fi];
                Fyxr = Bx * FrfX_Rf[Fi];
                Fyxi = Bx * FrfX_If[Fi];
                Fyyr = By * FrfY_Rf[Fi];
                Fyyi = By * FrfY_If[Fi];

                // Eigenvalues come from T/2 ± sqrt(T²/4 - D), with T the trace and D the
                // determinant, all in complex arithmetic; DiscI is Im(T²)/4 - DetI.
                TraceR = Fxxr + Fyyr;
                TraceI = Fxxi + Fyyi;
                DetR = Fxxr * Fyyr - Fxxi * Fyyi - Fxyr * Fyxr + Fxyi * Fyxi;
                DetI = Fxxr * Fyyi + Fxxi * Fyyr - Fxyr * Fyxi - Fxyi * Fyxr;

                DiscR = (TraceR * TraceR - TraceI * TraceI) / 4.0 - DetR;
                DiscI = 2.0 * TraceR * TraceI / 4.0 - DetI;

                // Principal complex square root: the real part sqrt((|z| + x)/2) is never
                // negative, and the imaginary part takes the sign of DiscI, positive when DiscI is
                // zero. Example: z = -4 gives SqrtR 0 and SqrtI 2.
                DiscMag = Math.Sqrt(DiscR * DiscR + DiscI * DiscI);
                SqrtR = Math.Sqrt(DiscMag + DiscR) / Math.Sqrt(2.0);
                SqrtI = Math.Sqrt(DiscMag - DiscR) / Math.Sqrt(2.0);
                if (DiscI < 0.0) SqrtI = -SqrtI;

                Lambda1R[Fi] = TraceR / 2.0 + SqrtR;
                Lambda1I[Fi] = TraceI / 2.0 + SqrtI;
                Lambda2R[Fi] = TraceR / 2.0 - SqrtR;
                Lambda2I[Fi] = TraceI / 2.0 - SqrtI;
            }

            // Limiting depth of cut for each eigenvalue
            for (Fi = 0; Fi < FreqPts; Fi++)
            {
                // The expression reduces to 2π/(Flutes·k1·λR), since λR(1 + (λI/λR)²) equals (λR²
                // + λI²)/λR; only a positive real part gives a positive depth. Example: Flutes 3,
                // k1 5e8 and λR 1e-8 give 2π/15 ≈ 0.419.
                blim1[Fi] = 2.0 * Math.PI / (Tool.Flutes * k1) / (Math.Pow(Lambda1R[Fi], 2.0) + Math.Pow(Lambda1I[Fi], 2.0))
                    * (Lambda1R[Fi] * (1.0 + Math.Pow(Lambda1I[Fi] / Lambda1R[Fi], 2.0)));
                blim2[Fi] = 2.0 * Math.PI / (Tool.Flutes * k1) / (Math.Pow(Lambda2R[Fi], 2.0) + Math.Pow(Lambda2I[Fi], 2.0))
                    * (Lambda2R[Fi] * (1.0 + Math.Pow(Lambda2I[Fi] / Lambda2R[Fi], 2.0)));
            }

            int HztCalc;
            int HztMem;
            int[] Hztc = null;
            int[] Hztm = null;

            HztMem = 0;
            HztCalc = 0;

            // Two passes, first counting and then filling, size Hztm and Hztc exactly. They list,
            // in ascending order, the frequency indices where blim1 and blim2 are positive, and
            // only those go into SingleLobe.
            for (Fi = 0; Fi < blim1.Length; Fi++)
            {
                if (blim1[Fi] > 0.0) HztMem++;
                if (blim2[Fi] > 0.0) HztCalc++;
            }

            Hztm = new int[HztMem];
            Hztc = new int[HztCalc];

            HztMem = 0;
            HztCalc = 0;

            for (Fi = 0; Fi < blim1.Length; Fi++)
            {
                if (blim1[Fi] > 0.0)
                    Hztm[HztMem++] = Fi;

                if (blim2[Fi] > 0.0)
                    Hztc[HztCalc++] = Fi;
            }

            double[] NewStabLobe = new double[StabLobe.Length];
            double[] NewStabFreq = new double[StabLobe.Length];

            // SingleLobe refills its output arrays from scratch, so the first result is copied out
            // before the same buffers are reused for the second eigenvalue.
            SingleLobe(FreqVect, Hztm, Lambda1I, Lambda1R, blim1, SpeedMin, SpeedMax, SpeedRes,
                Tool.Flutes, MaxLobes,
                NewStabLobe, NewStabFreq);

            for (Li = 0; Li < StabLobe.Length; Li++)
            {
                StabLobe[Li] = NewStabLobe[Li];
                StabFreq[Li] = NewStabFreq[Li];
            }

            SingleLobe(FreqVect, Hztc, Lambda2I, Lambda2R, blim2, SpeedMin, SpeedMax, SpeedRes,
                Tool.Flutes, MaxLobes,
                NewStabLobe, NewStabFreq);

            // Per speed bin the smaller depth wins, together with its frequency; bins neither
            // eigenvalue reached stay at double.MaxValue.
            for (Li = 0; Li < StabLobe.Length; Li++)
            {
                if (NewStabLobe[Li] < StabLobe[Li])
                {
                    StabLobe[Li] = NewStabLobe[Li];
                    StabFreq[Li] = NewStabFreq[Li];
                }
            }

            return 0;
        }

        //-----------------------------
        public static void SingleLobe(double[] FreqVect,
            int[] FreqIndex,
            double[] lambdai, double[] lambdar, double[] blim,
            double SpeedMin,
            double SpeedMax,
            double SpeedRes, int Flutes, int MaxLobes,
            double[] StabLobe,
            double[] StabFreq)
        {
            double[] phi;

            double rtm5 = 0;

            int i;
            int Li;
            int Ti;
            int Fi;

            int h4 = 0;
            int h3 = 0;
            int SpeedIdx;
            double rtm1 = 0;
            double bf = 0;
            double rtm3 = 0;
            double bw = 0;
            double rtm4i = 0;
            double rtm4 = 0;
            // The spacing of the first two frequencies serves as the step when deciding whether
            // consecutive points are neighbours.
            double dt = FreqVect[1] - FreqVect[0];
            double dx;
            double hp;
            double rtm;
            int rtm4t;
            // StabLobe's length sets the number of speed bins, and bin n stands for SpeedMin +
            // n·SpeedRes.
            int SpeedCount = StabLobe.Length;

            // Set StabLobe to impossible Min-max values
            for (i = 0; i < SpeedCount; i++)
            {
                StabLobe[i] = double.MaxValue;
                StabFreq[i] = 0.0;
            }

            phi = new double[FreqIndex.Length];

            // Calculate floating point phase lag between teeth
            for (Ti = 0; Ti < FreqIndex.Length; Ti++)
            {
                // Because atan2 returns values in (-π, π], phi lies in (-π, 3π].
                phi[Ti] = Math.PI + 2.0 * Math.Atan2(lambdai[FreqIndex[Ti]], lambdar[FreqIndex[Ti]]);
            }

            // Each lobe number adds 2π·Li to the phase, giving one family of speeds per lobe.
            // rtm3, bf, bw, rtm1 and rtm4 restart at zero per lobe, while h4, rtm5 and rtm4i carry
            // over from the previous lobe's last point.
            for (Li = 0; Li < MaxLobes; Li++)
            {
                rtm3 = 0;
                bf = 0;
                bw = 0;                             // blim
                rtm1 = 0;
                rtm4 = 0;

                for (Ti = 0; Ti < FreqIndex.Length; Ti++)
                {
                    Fi = FreqIndex[Ti];

                    i = 0;
                    // Speed in rpm is 60·ω/(Flutes·(phi + 2π·Li)) with ω = 2πf; e.g. 1000 Hz, 3
                    // flutes and phi = π give 40000 rpm for lobe 0 and about 13333 rpm for lobe 1.
                    rtm = 6.283185307179586 * FreqVect[Fi];

                    // equation 86 for spindle speed
                    rtm1 = 60.0 / Flutes * rtm / (phi[Ti] + 2.0 * Li * Math.PI);

                    // h3 is the bin of the previous point's speed rtm3, not the current one. On a
                    // lobe's first point rtm3 is 0, so with SpeedMin 5000 and SpeedRes 10 h3 is
                    // -500 and falls outside the window.
                    h3 = (int)Math.Round((rtm3 - SpeedMin) / SpeedRes);

                    // Previous speeds up to 50 bins beyond either end still count, so segments
                    // crossing the ends are drawn and clipped to existing bins. Outside the window
                    // i stays 0, bw and bf keep their last values, and the next point is not
                    // joined to this one.
                    if ((h3 >= -50) &&
                        (h3 < SpeedCount + 50))
                    {
                        i = 1;
                        bw = blim[Fi];
                        bf = FreqVect[Fi];

                        // Two points are joined only if the previous one lay in the window, their
                        // frequencies are under two steps apart and their phases differ by under 1
                        // radian.
                        if ((h4 == 1) &&
                            (Math.Abs(bf - rtm4) < (dt * 2.0f)) &&
                            (Math.Abs(phi[Ti] - rtm4i) < 1.0f))
                        {
                            SpeedIdx = (int)Math.Round((rtm1 - SpeedMin) / SpeedRes);

                            // When both points fall in the same in-range bin, the lower depth is
                            // kept.
                            if ((h3 == SpeedIdx) && (h3 >= 0) && (h3 < SpeedCount))
                            {
                                if (bw < StabLobe[h3])
                                {
                                    StabLobe[h3] = bw;
                                    StabFreq[h3] = bf;
                                }
                            }
                            else
                            {
                                // For a rising speed, each bin from h3 to SpeedIdx gets a depth
                                // and frequency interpolated linearly between the two points,
                                // written only if in range and lower. A falling speed writes
                                // nothing. Example: speeds 10000 and 10040 with SpeedMin 5000 and
                                // SpeedRes 10 span bins 500..504, and depths 0.002 and 0.004 give
                                // 0.003 at bin 502.
                                if (h3 < SpeedIdx)
                                {
                                    for (rtm4t = h3; rtm4t <= SpeedIdx; rtm4t++)
                                    {
                                        hp = SpeedMin + rtm4t * SpeedRes;

                                        dx = rtm5 + ((bw - rtm5) * (hp - rtm3) / (rtm1 - rtm3));

                                        if ((rtm4t >= 0) && (rtm4t < SpeedCount))
                                        {
                                            if (dx < StabLobe[rtm4t])
                                            {
                                                StabLobe[rtm4t] = dx;
                                                StabFreq[rtm4t] = rtm4 + ((bf - rtm4) * (hp - rtm3) / (rtm1 - rtm3));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The current point becomes the previous one for the next frequency, including
                    // whether it lay in the window.
                    rtm4i = phi[Ti];
                    rtm3 = rtm1;
                    rtm5 = bw;       // bi(j+1) = bi(j);
                    rtm4 = bf;       // bj(j+1) = bj(j);  bj=frequency of match point
                    h4 = i;          // kb(j+1) = ka(j);
                }
            }
        }
    }
}
