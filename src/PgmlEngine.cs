/*
 * Estimates a milling stability map by Bayesian updating. A parameter vector holding cutting
 * stiffness, a force-angle term and a frequency, stiffness and damping triple per mode gets a
 * box-limited normal prior, and each sample is turned into a predicted limiting depth per spindle
 * speed on a fixed speed-by-depth grid. Init builds the prior, CuttingTestInit fills a run with
 * weighted samples, and SelectTestAtProb writes into that run the grid cell with the largest
 * speed-times-depth product whose stability probability beats a threshold. Once a test result is
 * stored in Runs[Run], CuttingTestUpdate scores the samples against it, thins their integer
 * weights at random and passes the survivors to MCMC, which grows a new sample set for Runs[Run +
 * 1] scored against every run so far. MapProbabilityFormula holds the log-probability model, and
 * PgmlStabilityLobe computes each sample's lobe once and caches it on the sample; the shared
 * Settings grid must stay fixed while those cached maps are in use.
 */
using Accord.Statistics.Distributions.Multivariate;
using System;
using System.Collections.Generic;
using System.Xml;

namespace harmonizer_mobile
{
    /// <summary>
    /// Bayesian stability lobe engine, updated from the results of cutting tests
    /// </summary>
    public class PgmlEngine
    {
        /// <summary>
        /// Shared grid, sampling and cut parameters. Several methods read this field even when they
        /// are also given a settings argument (MapProbabilityFormula searches with
        /// Settings.RpmSteps but compares against settings.ApSteps), so both should describe the
        /// same grid.
        /// </summary>
        public PgmlSettings Settings;

        /// <summary>
        /// Built by Init; CuttingTestInit samples from it and CuttingTestUpdate hands it to MCMC,
        /// so Init has to run before either of them.
        /// </summary>
        public Distribution_MVN_Truncated PriorDist;

        /// <summary>
        /// Set in Init in the same order as the sample vector: stiffness, the angle term, then
        /// frequency, stiffness and damping for each of two modes.
        /// </summary>
        string[] SampleVariableNames;

        /// <summary>
        /// Only default settings are created here; PriorDist stays null until Init is called.
        /// </summary>
        public PgmlEngine()
        {
            Settings = new PgmlSettings();
        }

        #region Lobes
        /// <summary>
        /// Builds a per-cell probability map from the current samples. For each speed index i and
        /// depth index j, the result is the weighted share of samples whose StabMap[i] is strictly
        /// greater than j, meaning the sample predicts depth j below its stability limit. Example:
        /// weights 2, 1 and 1 with StabMap[i] of 5, 10 and 3 give, at j = 4, 1 - 1/4 = 0.75.
        /// </summary>
        public void CalcShadedLobes(PgmlRunClass Run)
        {
            int i, j, k;
            int Sum = 0;

            // An empty run leaves ShadedLobes null, so callers must check it before drawing.
            if (Run.Samples.Count == 0) { Run.ShadedLobes = null; return; }
            // The speed count comes from the first sample and is assumed to match every other
            // sample, which holds while all maps were built with the same RpmSteps.
            int SpeedCount = Run.Samples[0].StabMap.Length;
            // Depth count comes from Settings.ApSteps, which is also the exclusive upper bound of
            // the indices PgmlStabilityLobe stores in StabMap.
            int DepthCount = Settings.ApSteps;
            Run.ShadedLobes = new double[SpeedCount, DepthCount];

            for (k = 0; k < Run.Samples.Count; k++)
            {
                for (i = 0; i < SpeedCount; i++)
                {
                    for (j = 0; j < DepthCount; j++)
                    {
                        // StabMap holds the highest stable depth index or -1, so this counts each
                        // depth at or above the sample's limit as unstable for that sample.
                        if (Run.Samples[k].StabMap[i] <= j)
                        {
                            Run.ShadedLobes[i, j] += Run.Samples[k].Weight;
                        }
                    }
                }
                // Weights are integers, so Sum is the total number of weight units; if every
                // weight is zero, each cell below becomes 0/0, which is NaN.
                Sum += Run.Samples[k].Weight;
            }
            for (i = 0; i < SpeedCount; i++)
            {
                for (j = 0; j < DepthCount; j++)
                {
                    // Converts the unstable weight into the stable share, so 1 means every
                    // weighted sample predicts a stable cut at that cell.
                    Run.ShadedLobes[i, j] = 1 - Run.ShadedLobes[i, j] / Sum;
                }
            }
        }
        #endregion

        #region Initialisation of Prior
        /// <summary>
        /// Normal distribution over the parameter vector, cut off to a box by rejection. If every
        /// covariance entry is zero it collapses to a point mass at Mean.
        /// </summary>
        public class Distribution_MVN_Truncated
        {
            public double[] Mean;
            public double[,] Covariance;
            public double[] LowerLim;
            public double[] UpperLim;

            /// <summary>
            /// True only when every entry of the covariance matrix, off-diagonal ones included, is
            /// zero.
            /// </summary>
            public bool ZeroCov;
            public Random GlobalRandom;

            /// <summary>
            /// Created lazily on the first Sample or PDF call with a nonzero covariance, so a
            /// point-mass distribution never builds it.
            /// </summary>
            MultivariateNormalDistribution mvd;

            public Distribution_MVN_Truncated(double[] mean, double[,] covariance, double[] lowerlim, double[] upperlim)
            {
                Mean = mean;
                Covariance = covariance;
                LowerLim = lowerlim;
                UpperLim = upperlim;

                ZeroCov = true;
                GlobalRandom = new Random(341);

                // One nonzero entry anywhere is enough to clear ZeroCov.
                for (int i = 0; i < Covariance.GetLength(0); i++)
                    for (int j = 0; j < Covariance.GetLength(1); j++)
                    {
                        if (Covariance[i, j] != 0)
                        {
                            ZeroCov = false;
                        }
                    }

                mvd = null;
            }
            /// <summary>
            /// Draws until a point lands inside the limits. In the point-mass case the Mean array
            /// itself is returned, not a copy, so writing into the result changes Mean.
            /// </summary>
            public double[] Sample()
            {
                double[] NewSample;
                if (ZeroCov == false)
                {
                    if (mvd == null)
                    {
                        mvd = new MultivariateNormalDistribution(Mean, Covariance);
                    }

                    NewSample = mvd.Generate();

                    // PDF is zero only outside the box. With Init's limits of zero and
                    // double.MaxValue, a draw is rejected only when some component is negative,
                    // and the number of redraws grows as the mass inside the box shrinks.
                    while (PDF(NewSample) == 0)
                    {
                        NewSample = mvd.Generate();
                    }
                }
                else
                {
                    NewSample = Mean;
                }
                return NewSample;
            }

            /// <summary>
            /// Returns the untruncated normal density inside the box and zero outside it. Callers
            /// take the logarithm, so an outside point becomes negative infinity, and the constant
            /// the truncation would add cancels in the weight ratios MCMC uses.
            /// </summary>
            public double PDF(double[] Theta)
            {
                bool WithinLimits;
                int c;
                double Output = 0;

                if (ZeroCov == false)
                {
                    // In this branch WithinLimits is set true when any component lies outside its
                    // limits, and that case yields zero.
                    WithinLimits = false;
                    for (c = 0; c < Theta.Length; c++)
                        if (Theta[c] < LowerLim[c] || Theta[c] > UpperLim[c]) WithinLimits = true;
                    if (WithinLimits == true) Output = 0;
                    else
                    {
                        if (mvd == null)
                        {
                            mvd = new MultivariateNormalDistribution(Mean, Covariance);
                        }
                        Output = mvd.ProbabilityDensityFunction(Theta);
                    }

                }
                else
                {
                    // Point-mass case: 1 only for an exact match with Mean, so Math.Log gives 0
                    // there and negative infinity anywhere else.
                    WithinLimits = true;
                    for (c = 0; c < Theta.Length; c++)
                        if (Theta[c] != Mean[c]) WithinLimits = false;
                    if (WithinLimits == true) Output = 1;
                    else Output = 0;
                }

                return Output;
            }
        }

        /// <summary>
        /// Builds the prior from material data and, when usable, from the measured modes; WOC is
        /// also written into the shared cut settings that SelectTestAtProb uses for its removal
        /// rate.
        /// </summary>
        public void Init(MaterialParams Material, ModalParams Modes, double WOC)
        {
            Settings.Cut.WidthOfCut = WOC;

            SampleVariableNames = new string[] { "k_s", "beta", "f_n1", "k1", "zeta1", "f_n2", "k2", "zeta2" };

            int n;
            // The second entry stores 90 minus the force angle; PgmlStabilityLobe reverses this
            // with ForceAngle = 90 - Values[1], so both sides must keep the same convention.
            double[] Mean = new double[] { Material.Ks, 90 - Material.GetForceAngle(), 1286, 4.72e6, 0.0406, 1694, 7.9e6, 0.0325 };
            // Without usable modes the prior is a fixed two-mode vector of eight values, and this
            // Prior rather than Mean becomes the distribution's centre.
            double[] Prior = new double[] { Material.Ks, 90 - Material.GetForceAngle(), 1301.27727, 6.637235794e+6, 0.049015164, 1659.40105, 6.756766449e+6, 0.029704809 };

            // if a modal file or history exists and is sensible, then load in the modal values
            if (Modes != null && Modes.XModes != null && Modes.XModes.Length >= 1 && Modes.XModes.Length <= 10)
            {
                // With n modes the vector has 2 + 3n entries: index 0 is stiffness, index 1 the
                // angle term, and each mode fills 2 + 3n, 3 + 3n and 4 + 3n. Three modes give 11
                // entries.
                Mean = new double[2 + Modes.XModes.Length * 3];
                Mean[0] = Material.Ks;
                Mean[1] = 90 - Material.GetForceAngle();
                for (n = 0; n < Modes.XModes.Length; n++)
                {
                    Mean[2 + n * 3] = Modes.XModes[n].Frequency;
                    Mean[2 + n * 3 + 1] = Modes.XModes[n].Stiffness;
                    Mean[2 + n * 3 + 2] = Modes.XModes[n].Damping;
                }
                // Prior is copied element by element, so Prior and Mean are separate arrays.
                Prior = new double[Mean.Length];
                for (n = 0; n < Prior.Length; n++)
                {
                    Prior[n] = Mean[n];
                }
            }

            double[] LowerLimits = new double[Prior.Length];
            double[] UpperLimits = new double[Prior.Length];
            double[,] Covariance = new double[Prior.Length, Prior.Length];

            for (n = 0; n < LowerLimits.Length; n++)
            {
                // Lower limits of zero make PDF reject any draw with a negative stiffness,
                // frequency, damping or angle term.
                LowerLimits[n] = 0;
            }
            for (n = 0; n < UpperLimits.Length; n++)
            {
                UpperLimits[n] = double.MaxValue;
            }
            for (n = 0; n < Prior.Length; n++) // 20% of initial guess - covariance is sqr(std dev)
            {
                // Example: a stiffness prior of 600e6 gives a standard deviation of 120e6 and a
                // variance of 1.44e16. Off-diagonal entries stay zero, so the prior treats the
                // parameters as independent.
                Covariance[n, n] = Math.Pow((Prior[n] * 0.2), 2);
            }

            // The same arrays are handed over, so the distribution holds these objects directly.
            PriorDist = new Distribution_MVN_Truncated(Prior, Covariance, LowerLimits, UpperLimits);
        }
        #endregion

        /// <summary>
        /// Index i maps to RpmMin + i × (RpmMax - RpmMin) / RpmSteps, the same grid that the lobe
        /// map and the proposed tests use. With 5000..18000 rpm over 200 steps, each step is 65
        /// rpm.
        /// </summary>
        public double RpmFromIndex(int i) { return Settings.RpmMin + (Settings.RpmMax - Settings.RpmMin) * ((double)i / Settings.RpmSteps); }
        /// <summary>
        /// Same mapping for depth. With 0..0.01 over 100 steps, each step is 0.0001.
        /// </summary>
        public double DepthFromIndex(int i) { return Settings.ApMin + (Settings.ApMax - Settings.ApMin) * ((double)i / Settings.ApSteps); }

        /// <summary>
        /// Fills Runs[Run] with SampleCount prior samples of weight 1, each with its lobe already
        /// computed, and then stores the first proposed test in that run. Out is never changed, so
        /// the method returns 0.
        /// </summary>
        public int CuttingTestInit(int Run, PgmlRunClass[] Runs, PgmlSettings settings, Microsoft.Maui.Controls.Label lb, Microsoft.Maui.Controls.Entry Ks, Microsoft.Maui.Controls.Entry Angle, Microsoft.Maui.Controls.Entry F1, Microsoft.Maui.Controls.Entry K1, Microsoft.Maui.Controls.Entry D1, Microsoft.Maui.Controls.Entry F2, Microsoft.Maui.Controls.Entry K2, Microsoft.Maui.Controls.Entry D2, IProgress<int> progress = null)
        {
            int i;
            int Out = 0;

            // generate prior samples
            Runs[Run].Samples = new List<PgmlSampleClass>();
            for (i = 0; i < Settings.SampleCount; i++)
            {
                PgmlSampleClass s = new PgmlSampleClass(PriorDist.Sample());
                // Sample only returns points inside the box, so this log density is finite; in the
                // point-mass case PDF gives 1 and the log is 0.
                s.PriorProb = Math.Log(PriorDist.PDF(s.Values));
                s.Weight = 1;
                s.AcceptProb = s.PriorProb;
                s.StableProbs = null;
                s.ChatterFreqProbs = null;
                // Fills StabMap and ChatterFrequencies, which SelectTestAtProb and
                // MapProbabilityFormula read later.
                PgmlStabilityLobe(s, settings);    // compute new stability lobe values
                Runs[Run].Samples.Add(s);

                // Reports before each sample is added, so with 2000 samples the last value is 99
                // and 100 is never reported here.
                int prog = (int)(100.0 * i / Settings.SampleCount);
                progress?.Report(prog);
            }

            // Compute the selected test speed and DOC (at the desired probability)
            SelectTestAtProb(Runs[Run], Settings);
            GC.Collect();

            return Out;
        }

        /// <summary>
        /// Applies the outcome stored in Runs[Run] and builds Runs[Run + 1]. Runs must have an
        /// entry at Run + 1 whose Samples list exists. Returns -2 when too little weight survives,
        /// and MCMC's result otherwise.
        /// </summary>
        public int CuttingTestUpdate(int Run, PgmlRunClass[] Runs, PgmlSettings settings, Microsoft.Maui.Controls.Label lb, Microsoft.Maui.Controls.Entry Ks, Microsoft.Maui.Controls.Entry Angle, Microsoft.Maui.Controls.Entry F1, Microsoft.Maui.Controls.Entry K1, Microsoft.Maui.Controls.Entry D1, Microsoft.Maui.Controls.Entry F2, Microsoft.Maui.Controls.Entry K2, Microsoft.Maui.Controls.Entry D2, IProgress<int> progress)
        {
            // calculate MRR of the previous run
            if (Runs[Run].Stable == 0)
            {
                // Stable == 0 marks a cut that stayed stable, so only that case removes material.
                // Example: Ap 0.002, Ae 0.0048, 10000 rpm, Fz 0.000125 and 3 flutes give 3.6e-5.
                Runs[Run].MRR = Runs[Run].Ap * Runs[Run].Ae * Runs[Run].RPM * Runs[Run].Fz * settings.Tool.Flutes;
            }
            else
            {
                Runs[Run].MRR = 0;
            }

            int i;
            List<PgmlSampleClass> Rescored = new List<PgmlSampleClass>();

            List<PgmlRunClass> RunsNow = new List<PgmlRunClass>();
            // Only the latest run is scored here, because the earlier runs are already reflected
            // in the samples' current weights.
            RunsNow.Add(Runs[Run]);

            // Populate prior samples, with updated (current run) probabilities
            for (i = 0; i < Runs[Run].Samples.Count; i++)
            {
                // A fresh object per sample, so weight changes below never touch the samples
                // stored in Runs[Run]. If Copy carries StabMap over, MapProbabilityFormula reuses
                // it instead of recomputing the lobe.
                Rescored.Add(new PgmlSampleClass(Runs[Run].Samples[i].Values));
                Rescored[i].Copy(Runs[Run].Samples[i]);

                // With no prior passed, pPrior is 0, so LogProbability here is only the
                // log-likelihood of this one test. Every term is zero or negative, so its
                // exponential lies between 0 and 1.
                MapProbabilityFormula(Rescored[i], RunsNow, null, settings);
            }

            // Generate new samples using Metropolis' random-walk algorithm using the weighted sampling techique of Sakai and Fujii 2018
            Random rand = new Random();

            for (i = 0; i < Rescored.Count; i++)
            {
                // acceptance chance proportional to ratio of two posterior probabilities
                double ChanceAccept = Math.Exp(Rescored[i].LogProbability);

                // the number of times to propagate this sample is equal to the number of times a competition succeeds between the sample weight and a random number
                int Times = 0;
                // Each weight unit survives on its own with probability ChanceAccept. Example:
                // weight 3 and a sample whose lobe misses the tested depth by one AcceptanceStdDev
                // (log -0.5, chance about 0.61) keeps about 1.8 units on average.
                for (int j = 1; j <= Rescored[i].Weight; j++)
                {
                    if (rand.NextDouble() < ChanceAccept) Times++;
                }
                Rescored[i].Weight = Times;
            }

            // Move all non-zero-weighted samples into a new list (Type: Run) and then call MCMC()
            Runs[Run + 1].Samples.Clear();
            // The survivors added below are the same objects as in Rescored, and FilledCount
            // totals their remaining weight units.
            int FilledCount = 0;
            for (i = 0; i < Rescored.Count; i++)
            {
                if (Rescored[i].Weight > 0)
                {
                    Runs[Run + 1].Samples.Add(Rescored[i]);
                    FilledCount += Rescored[i].Weight;
                }
            }

            // MCMC estimates a covariance from the weighted points, which needs at least two rows.
            if (FilledCount < 2)
            {
                return -2;
            }

            // Sakai and Fujii 2018 - expand posterior samples using MCMC
            int err = MCMC(Run + 1, Runs[Run + 1].Samples, Runs, PriorDist, settings, out List<PgmlSampleClass> NewSamples, out double AcceptanceRate, lb, Ks, Angle, F1, K1, D1, F2, K2, D2, progress);

            // The list is replaced with MCMC's output whatever err is.
            Runs[Run + 1].Samples = NewSamples;

            // Incremental Trials Algorithm
            if (err == 0)
            {
                // The next test is chosen from the new posterior samples, using the shared
                // Settings rather than the settings argument.
                SelectTestAtProb(Runs[Run + 1], Settings);
            }

            GC.Collect();

            return err;
        }

        /// <summary>
        /// Grows a sample list from StartingSamples with a random walk that proposes several points
        /// per step. Each iteration draws NSamplesPerThreadIteration proposals from a normal
        /// centred on the current point, scores them against Runs[0] through Runs[Run], and then
        /// redraws that many indices with replacement from the proposals plus the current point,
        /// with odds proportional to their probabilities. Proposals picked at least once join the
        /// output with weight equal to their pick count, and picks of the current point add to its
        /// weight.
        /// </summary>
        public int MCMC(int Run, List<PgmlSampleClass> StartingSamples, PgmlRunClass[] Runs, Distribution_MVN_Truncated priordist, PgmlSettings settings, out List<PgmlSampleClass> rSamples, out double acceptanceRate, Microsoft.Maui.Controls.Label lbMsg, Microsoft.Maui.Controls.Entry tbKs, Microsoft.Maui.Controls.Entry tbAngle, Microsoft.Maui.Controls.Entry tbFreqA, Microsoft.Maui.Controls.Entry tbStiffnessA, Microsoft.Maui.Controls.Entry tbDampingA, Microsoft.Maui.Controls.Entry tbFreqB, Microsoft.Maui.Controls.Entry tbStiffnessB, Microsoft.Maui.Controls.Entry tbDampingB, IProgress<int> progress)
        {
            // Adaptive Metropolis algorithm, Haario 1999

            int n, i, j, NSamplesPerThreadIteration;
            // Nothing in this method sets Terminate, so the loop ends only when rSamples reaches
            // SampleCount and the method returns 0.
            bool Terminate = false;

            rSamples = new List<PgmlSampleClass>();

            acceptanceRate = 0;

            // The batch size comes from the shared Settings, while the target count comes from the
            // settings argument.
            NSamplesPerThreadIteration = Settings.SamplesPerThreadIteration;

            int d = StartingSamples[0].Values.Length;

            // covariance matrix - from marginal distribution of samples
            List<double[]> AcceptedValues = new List<double[]>();
            // Each starting vector appears once per weight unit, so the covariance is weighted.
            // Weights 2 and 1 give three rows, and the repeated rows share one array.
            for (n = 0; n < StartingSamples.Count; n++)
                for (i = 0; i < StartingSamples[n].Weight; i++)
                {
                    AcceptedValues.Add(StartingSamples[n].Values);
                }

            // Sample covariance of the rows, as a d-by-d jagged array.
            double[][] covmat = Accord.Statistics.Measures.Covariance(AcceptedValues.ToArray());

            // sampled proposition distribution
            List<double> UsedIndices = new List<double>();

            // generate new samples, and accept/reject
            PgmlSampleClass PLast = new PgmlSampleClass(StartingSamples[0].Values);
            // The prior is included below, so proposals outside the box score negative infinity
            // and cannot be picked unless every candidate is excluded.
            List<PgmlRunClass> RunsNow = new List<PgmlRunClass>();
            for (i = 0; i <= Run; i++)
            {
                RunsNow.Add(Runs[i]);
            }

            MapProbabilityFormula(PLast, RunsNow, priordist, settings);
            // The starting point carries no weight until it is picked again as the current point.
            PLast.Weight = 0;

            rSamples.Add(PLast);
            int LastIndex = 0;
            // Whole batches are appended, so the output can exceed SampleCount by up to
            // NSamplesPerThreadIteration - 1 entries.
            while (rSamples.Count < settings.SampleCount && Terminate == false)
            {

                double[] LastVector = rSamples[LastIndex].Values;

                int prog = (int)(100.0 * rSamples.Count / settings.SampleCount);
                // The progress argument must not be null here, unlike in CuttingTestInit.
                progress.Report(prog);

                double[][] PropSamples;
                PgmlSampleClass[] PropValue = new PgmlSampleClass[NSamplesPerThreadIteration];

                // covariance proposal
                for (i = 0; i < covmat.Length; i++)
                    for (j = 0; j < covmat[0].Length; j++)
                    {
                        // covmat is recomputed at the end of every pass, so this scaling applies
                        // once per proposal. With d = 8 the factor is 2.38² / 8, about 0.708.
                        covmat[i][j] = covmat[i][j] * Math.Pow(2.38, 2) / d;
                    }

                // propose a set of new samples (NSamplesPerThreadIteration)
                var proposition = new MultivariateNormalDistribution(LastVector, covmat);
                // Draws NSamplesPerThreadIteration rows at once around the current point.
                PropSamples = proposition.Generate(NSamplesPerThreadIteration);

                // evaluate probability and convert to usable array for randsample();
                for (i = 0; i < NSamplesPerThreadIteration; i++)
                {
                    PropValue[i] = new PgmlSampleClass(PropSamples[i]);
                    MapProbabilityFormula(PropValue[i], RunsNow, priordist, settings);
                    // Every fifth proposal (0, 5, 10, ...) is shown in the entries, in the vector
                    // layout built by Init. A null tbKs skips the display; otherwise the first
                    // five entries are required, and the second-mode entries only when the vector
                    // has more than five values.
                    if (tbKs != null && i % 5 == 0)
                    {
                        tbKs.Text = PropSamples[i][0].ToString("F0");
                        tbAngle.Text = PropSamples[i][1].ToString("F2");
                        tbFreqA.Text = PropSamples[i][2].ToString("F2");
                        tbStiffnessA.Text = PropSamples[i][3].ToString("F0");
                        tbDampingA.Text = PropSamples[i][4].ToString("F2");
                        if (PropSamples[i].Length > 5)
                        {
                            tbFreqB.Text = PropSamples[i][5].ToString("F2");
                            tbStiffnessB.Text = PropSamples[i][6].ToString("F0");
                            tbDampingB.Text = PropSamples[i][7].ToString("F2");
                        }
                    }
                }

                // The extra last slot holds the current point, so staying put competes with the
                // proposals.
                double[] Weights = new double[NSamplesPerThreadIteration + 1];
                for (i = 0; i < NSamplesPerThreadIteration; i++) Weights[i] = PropValue[i].LogProbability;
                Weights[NSamplesPerThreadIteration] = rSamples[LastIndex].LogProbability;

                // Subtracting the largest log-probability before exponentiating makes the best
                // candidate weigh exactly 1 and keeps very negative logs from all rounding to
                // zero. Example: logs of -1000 and -1001 become 1 and about 0.368.
                double maxProb = double.NegativeInfinity;
                for (i = 0; i <= NSamplesPerThreadIteration; i++)
                {
                    if (Weights[i] > maxProb) maxProb = Weights[i];
                }
                for (i = 0; i <= NSamplesPerThreadIteration; i++)
                {
                    Weights[i] = Math.Exp(Weights[i] - maxProb);
                }

                int[] RandSamples = new int[NSamplesPerThreadIteration];
                int[] SampleCombo = new int[NSamplesPerThreadIteration];
                // Indices run from 0 to NSamplesPerThreadIteration, and the top index stands for
                // the current point.
                RandSamples = randsample(NSamplesPerThreadIteration, Weights);    // including last sample

                for (i = 0; i < NSamplesPerThreadIteration; i++) SampleCombo[i] = RandSamples[i];

                // count -> weights, only for those that were used
                for (i = 0; i < SampleCombo.Length; i++)
                {
                    // Picks of the current point raise its weight and are relabelled with its
                    // position in rSamples.
                    if (SampleCombo[i] == NSamplesPerThreadIteration)
                    {
                        rSamples[LastIndex].Weight++;
                        SampleCombo[i] = LastIndex;
                    }
                }

                // Example with three proposals and picks [3, 1, 1]: the current point gains 1,
                // proposal 1 joins rSamples with weight 2, proposals 0 and 2 are dropped, and
                // SampleCombo becomes [LastIndex, k, k], where k is the new position.
                for (i = 0; i < NSamplesPerThreadIteration; i++)
                {
                    PgmlSampleClass PropNow = PropValue[i];
                    PropNow.Weight = 0;
                    for (j = 0; j < NSamplesPerThreadIteration; j++)
                    {
                        if (RandSamples[j] == i)
                        {
                            PropNow.Weight++;
                        }
                    }
                    if (PropNow.Weight > 0)
                    {
                        for (j = 0; j < PropNow.Weight; j++)
                        {
                            // Values are added once per pick, so the next covariance follows the
                            // weighted sample set.
                            AcceptedValues.Add(PropNow.Values);
                        }
                        rSamples.Add(PropNow);

                        // relabel sampled proposals
                        for (j = 0; j < NSamplesPerThreadIteration; j++)
                            if (SampleCombo[j] == i)
                                SampleCombo[j] = rSamples.Count - 1;
                    }
                }

                for (i = 0; i < SampleCombo.Length; i++)
                {
                    UsedIndices.Add(SampleCombo[i]);
                }

                // The chain moves to whichever point the final draw picked, which may be the
                // current point again.
                LastIndex = SampleCombo[SampleCombo.Length - 1];

                // new covariance matrix - from marginal distribution of samples
                covmat = Accord.Statistics.Measures.Covariance(AcceptedValues.ToArray());
            }

            // Output size divided by the total number of draws. The numerator includes the
            // starting point, and repeated picks of one proposal add only one entry to it.
            acceptanceRate = (double)rSamples.Count / UsedIndices.Count;

            if (Terminate == true) return -1;
            else return 0;
        }
        /// <summary>
        /// Draws N indices with replacement, with odds proportional to Probs, by scanning running
        /// sums; the weights need not sum to 1. Example: Probs [1, 0.368, 1] gives running sums [1,
        /// 1.368, 2.368], so a draw of 1.2 returns index 1.
        /// </summary>
        public int[] randsample(int N, double[] Probs)
        {
            int i, j;
            double RunningSum;
            double[] RunningProbs = new double[Probs.Length];

            RunningSum = 0;
            for (i = 0; i < Probs.Length; i++) { RunningSum += Probs[i]; RunningProbs[i] = RunningSum; }

            int[] chosen = new int[N];
            // A new unseeded generator on each call.
            Random r = new Random();

            for (i = 0; i < N; i++)
            {
                // Scaling by the total lets unnormalised weights work directly.
                double draw = r.NextDouble() * RunningProbs[RunningProbs.Length - 1];
                for (j = 0; j < Probs.Length; j++)
                {
                    if (draw <= RunningProbs[j])
                    {
                        chosen[i] = j;
                        break;
                    }
                }
            }

            return chosen;
        }

        // includes contributions from all cutting tests
        public void MapProbabilityFormula(PgmlSampleClass Sample, List<PgmlRunClass> Runs, Distribution_MVN_Truncated priordist, PgmlSettings settings)
        {
            int c, i;
            double pPrior = 0;
            double[] pStable = new double[Runs.Count];
            double[] pChatterFreqs = new double[Runs.Count];

            // The lobe is computed only once per sample and is then reused on every later
            // rescoring.
            if (Sample.StabMap == null)
            {
                PgmlStabilityLobe(Sample, settings);
            }

            // A null priordist leaves pPrior at 0, giving the likelihood alone, as
            // CuttingTestUpdate uses it.
            if (priordist != null)
            {
                // A point outside the box gives Math.Log(0), which is negative infinity; this
                // exits early with Probability 0 and null diagnostics.
                pPrior = Math.Log(priordist.PDF(Sample.Values));

                // skip the rest of the calculation if the proposed parameter is outside of sensible values
                if (double.IsNegativeInfinity(pPrior)) { Sample.LogProbability = double.NegativeInfinity; Sample.Probability = 0; Sample.DiagnosticsPriorProb = double.NegativeInfinity; Sample.DiagnosticsStableProbs = null; Sample.DiagnosticsChatterFreqProbs = null; return; }
            }

            for (i = 0; i < Runs.Count; i++)    // For each run
            {
                double[] StabMap = Sample.StabMap;
                double[] ChatterFreqs = Sample.ChatterFrequencies;
                int rpm_n = 0;
                int depth_n = 0;
                double RPM;
                double ap;

                RPM = Runs[i].RPM;
                ap = Runs[i].Ap;
                // Nearest speed index by linear scan over the shared grid, where ties keep the
                // lower index. Example: 10000 rpm with 65 rpm steps picks index 77 (10005 rpm).
                // The scan stops at RpmSteps - 1, so speeds at or above RpmMax map to the last
                // index.
                for (c = 0; c < Settings.RpmSteps; c++)
                {
                    if (Math.Abs(RPM - RpmFromIndex(c)) < Math.Abs(RPM - RpmFromIndex(rpm_n))) { rpm_n = c; }
                }
                for (c = 0; c < Settings.ApSteps; c++)
                {
                    // Same search for depth: 0.0025 over 0.0001 steps picks index 25.
                    if (Math.Abs(ap - DepthFromIndex(c)) < Math.Abs(ap - DepthFromIndex(depth_n))) { depth_n = c; }
                }

                // A stable cut scores against a sample only when the sample's limit index is below
                // the tested depth. The penalty is a Gaussian log term on the gap between the
                // sample's limit depth and the tested depth. Example: limit index 20 (depth
                // 0.002), tested 0.0025, spread 0.001: (0.0005/0.001)² × -0.5 = -0.125.
                if (Runs[i].Stable == 0 && StabMap[rpm_n] < depth_n)  // if tested point was semi-stable
                {
                    if (StabMap[rpm_n] < settings.ApSteps)
                    {
                        double line_dist = Math.Abs(DepthFromIndex((int)StabMap[rpm_n]) - ap);
                        pStable[i] = -0.5 * Math.Pow(line_dist / (settings.AcceptanceStdDev), 2);
                    }
                    else
                    {
                        pStable[i] = double.NegativeInfinity;
                    }
                }
                // The mirror case: a chattering cut scores against a sample whose limit lies above
                // the tested depth. When the limit index equals the tested index, neither branch
                // applies and pStable stays 0.
                if (Runs[i].Stable == 1 && StabMap[rpm_n] > depth_n) // if tested point was unstable
                {
                    if (StabMap[rpm_n] < settings.ApSteps)
                    {
                        double line_dist = Math.Abs(DepthFromIndex((int)StabMap[rpm_n]) - ap);
                        pStable[i] = -0.5 * Math.Pow(line_dist / (settings.AcceptanceStdDev), 2);
                    }
                    else
                    {
                        pStable[i] = double.NegativeInfinity;
                    }
                }

                // The sample's predicted chatter frequency at the tested speed is compared with
                // the nearest measured frequency. Example: predicted 1500 Hz, measured 1430 and
                // 2900 Hz, spread 100: the gap is 70 and the term is -0.5 × 0.49 = -0.245. A bin
                // with no lobe holds double.MaxValue and gives a very large penalty.
                if (Runs[i].ChatterFrequency != null)
                {
                    // Chatter frequency test
                    double ClosestFreqDist = ChatterFreqs[rpm_n];

                    double MinDist = double.MaxValue;

                    double[] TheseFreqs = Runs[i].ChatterFrequency;
                    for (int j = 0; j < TheseFreqs.Length; j++)
                    {
                        MinDist = Math.Min(MinDist, Math.Abs(ClosestFreqDist - TheseFreqs[j]));
                    }

                    pChatterFreqs[i] = -0.5 * Math.Pow(MinDist / settings.ChatterFreqStdDev, 2); // [Hz]

                }
                else { pChatterFreqs[i] = 0; }

            }

            // Any negative-infinity term makes the sum negative infinity, and then Probability is
            // 0.
            Sample.LogProbability = pPrior + Sum(pStable) + Sum(pChatterFreqs);
            Sample.Probability = Math.Exp(Sample.LogProbability);

            // Per-run terms are kept so each test's share of the score can be inspected.
            Sample.DiagnosticsPriorProb = pPrior;
            Sample.DiagnosticsStableProbs = pStable;
            Sample.DiagnosticsChatterFreqProbs = pChatterFreqs;
        }

        /// <summary>
        /// Index of the first value nearest to Val; an empty array returns 0.
        /// </summary>
        public int ClosestIndex(double Val, double[] Values)
        {
            int c;
            int Index = 0;
            for (c = 0; c < Values.Length; c++)
            {
                if (Math.Abs(Values[c] - Val) < Math.Abs(Values[Index] - Val)) Index = c;
            }
            return Index;
        }

        public double Sum(double[] Values)
        {
            double Sum = 0;
            for (int j = 0; j < Values.Length; j++)
            {
                Sum += Values[j];
            }
            return Sum;
        }

        /// <summary>
        /// Same weighted stability-probability grid as CalcShadedLobes, though not stored, and
        /// Run.Samples must not be empty. Among cells whose probability is strictly above
        /// TestSelectionProbability, it picks the largest depth-times-speed product; ties keep the
        /// lower speed, then the lower depth. When no cell qualifies, indices 0 and 0 give RpmMin
        /// and ApMin.
        /// </summary>
        public void SelectTestAtProb(PgmlRunClass Run, PgmlSettings settings)
        {
            int i, j, k;
            int SpeedCount = Run.Samples[0].StabMap.Length;
            int DepthCount = settings.ApSteps;

            int Sum = 0;
            double[,] StabMapPostProbability = new double[SpeedCount, DepthCount];

            for (k = 0; k < Run.Samples.Count; k++)
            {
                for (i = 0; i < SpeedCount; i++)
                {
                    for (j = 0; j < DepthCount; j++)
                    {
                        if (Run.Samples[k].StabMap[i] <= j)
                        {
                            StabMapPostProbability[i, j] += Run.Samples[k].Weight;
                        }
                    }
                }
                Sum += Run.Samples[k].Weight;
            }
            for (i = 0; i < SpeedCount; i++)
            {
                for (j = 0; j < DepthCount; j++)
                {
                    StabMapPostProbability[i, j] = 1 - StabMapPostProbability[i, j] / Sum;
                }
            }

            int OptimalRpm = 0;
            int OptimalDepth = 0;
            double nnN;
            double nnAp;
            double MRR;
            double MaxMRR = 0;
            for (i = 0; i < SpeedCount; i++)
            {
                for (j = 0; j < DepthCount; j++)
                {
                    if (StabMapPostProbability[i, j] > settings.TestSelectionProbability)
                    {
                        // calculate the MRR and choose speeds and depths with the optimal MRR

                        // speed and depth calcs
                        nnN = settings.RpmMin + (settings.RpmMax - settings.RpmMin) * (i / (double)SpeedCount);
                        // Index-to-value mapping divides by the grid counts, which matches
                        // RpmFromIndex and DepthFromIndex while those counts equal RpmSteps and
                        // ApSteps. Example: speed index 77 of 200 gives 10005 rpm, and depth index
                        // 25 of 100 gives 0.0025.
                        nnAp = settings.ApMin + (settings.ApMax - settings.ApMin) * (j / (double)DepthCount);

                        // Width, chip load and flutes are the same for every cell, so speed times
                        // depth is enough to rank the cells.
                        MRR = nnAp * nnN;

                        if (MRR > MaxMRR)
                        {
                            MaxMRR = MRR;
                            OptimalRpm = i;
                            OptimalDepth = j;
                        }
                    }
                }
            }

            // speed and depth calcs
            nnN = settings.RpmMin + (settings.RpmMax - settings.RpmMin) * (OptimalRpm / (double)SpeedCount);
            nnAp = settings.ApMin + (settings.ApMax - settings.ApMin) * (OptimalDepth / (double)DepthCount);

            // calculate the material removal rate (MRR)
            MRR = nnN * nnAp * settings.Cut.WidthOfCut * settings.Cut.ChipLoad * settings.Tool.Flutes;

            Run.RPM = nnN;
            Run.Ap = nnAp;
            // FeedDirection is set to 0, and Ae and Fz come from the shared cut settings, which
            // Init's WOC argument set.
            Run.FeedDirection = 0;
            Run.Ae = settings.Cut.WidthOfCut;
            Run.Fz = settings.Cut.ChipLoad;
            Run.MRR = MRR;
        }

        #region Stability Prediction Functions
        /// <summary>
        /// This function predicts the stability lobes based upon the dynamics
        /// contained within the <paramref name="OrFreqRespRe"/> and <paramref name="OrFreqRespIm"/>
        /// arrays, the real and imaginary components of the oriented FRF.
        /// </summary>
        /// <param name="Freqs">Frequency array of the FRF.</param>
        /// <param name="SpeedMin">Lobe Spindle Speeds, all speeds lower than this value will not be tabulated.</param>
        /// <param name="SpeedMax">Upper Limit of spindle speeds, values greater not tabulated.</param>
        /// <param name="SpeedRes">Resolution of Spindle Speed Bin.</param>
        /// <param name="OrFreqRespRe">Real component of oriented FRF.</param>
        /// <param name="OrFreqRespIm">Imaginary component of oriented FRF.</param>
        /// <param name="YReal">Initial component of Frequency Response Function.</param>
        /// <param name="YImag">Initial component of Frequency Response Function.</param>
        /// <param name="Mat">Material Properties Structure.</param>
        /// <param name="Cut">Cutting Parameters Structure.</param>
        /// <param name="Tool">Tool Parameters Structure.</param>
        public static int StabilityLobesTlusty(double[] Freqs, double SpeedMin, double SpeedMax, double SpeedRes,
            double[] OrFreqRespRe, double[] OrFreqRespIm, double[] YReal, double[] YImag, MaterialParams Mat,
            CutParams Cut, ToolParams Tool, int MaxLobes, out int iSpeedMin, out int iSpeedMax,
            out double[] StabLobe, out double[] StabFreq)
        {
            //initialize output values
            bool NonFound = false;
            // Return codes: -1 when SpeedMax is not positive, -4 for a non-positive cutter
            // diameter, -5 for a non-positive Ks, -2 when no FRF point has a real part at or below
            // Epsilon, -3 when no lobe segment reached the speed range, and 0 otherwise.
            int c, d, j, i, k, trans;
            int SpeedIndexA, SpeedIndexB;
            double Lim1;
            double b = 0, n, nn, freqprev, freqnext, Arg;
            double PDlambda = 0.5;
            double DeltaPD = 0;
            double PDChip = 0.0001;
            double SizeFactor = 2;
            double[] PhRe, PhAng, Freq, AxDepLim;
            double Epsilon = 1e-20;
            // Frequency spacing is taken from the first two points, so Freqs needs at least two
            // evenly spaced, ascending entries.
            double FregRes = Freqs[1] - Freqs[0];

            // initialize outputs
            int Bins = (int)((SpeedMax - SpeedMin) / SpeedRes) + 1;
            int lobe_idx;

            StabLobe = new double[Bins];
            StabFreq = new double[Bins];
            for (lobe_idx = 0; lobe_idx < Bins; lobe_idx++)
            {
                // double.MaxValue marks a bin where no lobe set a limit.
                StabLobe[lobe_idx] = double.MaxValue;
                StabFreq[lobe_idx] = double.MaxValue;
            }
            iSpeedMax = 0;
            iSpeedMin = Bins - 1;

            //Speed smaller than limit
            if (SpeedMax <= 0)
            {
                return -1;
            }
            if (Tool.CutDiameter <= 0)
                return -4;
            if (Mat.Ks <= 0)
                return -5;
            double SpecCutPresUsedV24 = Mat.Ks;
            //FRF is empty
            i = 0;
            // Only points whose real part is at or below Epsilon are kept, because the limit
            // divides by the real part and takes the magnitude. They are counted first so the
            // arrays can be sized exactly.
            for (c = 0; c < OrFreqRespRe.Length; c++)
            {
                if (OrFreqRespRe[c] <= Epsilon) { i++; }
            }
            if (i == 0)
            {
                return -2;
            }
            PhRe = new double[i];
            PhAng = new double[i];
            Freq = new double[i];
            AxDepLim = new double[i];
            c = 0;
            for (d = 0; d < OrFreqRespRe.Length; d++)
            {
                if (OrFreqRespRe[d] <= Epsilon)
                {
                    PhRe[c] = OrFreqRespRe[d];
                    PhAng[c] = Math.Atan2(OrFreqRespIm[d], OrFreqRespRe[d]);
                    if (PhAng[c] > 0)
                    {
                        PhAng[c] = PhAng[c] - 2 * Math.PI;
                    }
                    // The angle is wrapped to (-2π, 0] and mapped to 3π + 2·angle; for a negative
                    // real part the result lies between 0 and 2π.
                    PhAng[c] = (3 * Math.PI) + (2 * PhAng[c]);
                    Freq[c] = Freqs[d];
                    if (Mat.PDlambda > 0)
                    {
                        PDChip = Mat.PDlambda;
                        PDChip *= (Tool.VariableHelix == 1) ? 1.2 : 1; //added in V24.3.0 to have the variable chipload model NOT SCIENTIFICALLY PROVEN
                        PDChip *= (Tool.VariablePitch == 1) ? 2 : 1; //added in V24.3.0 to have the variable chipload model NOT SCIENTIFICALLY PROVEN
                        PDChip *= (Tool.VariableEdge == 1) ? 1.5 : 1; //added in V24.3.0 to have the variable chipload model NOT SCIENTIFICALLY PROVEN
                    }
                    else
                    {
                        PDChip = 0.0001;
                    }
                    // Speed threshold per point: a lobe point counts only while its speed exceeds
                    // this. Example: PDChip 0.0001 at 1000 Hz with a 0.01905 diameter gives about
                    // 100 rpm.
                    AxDepLim[c] = PDChip * 60 * Freq[c] / (Math.PI * Tool.CutDiameter);
                    c++;
                }
            }
            //Process for each Lobe
            trans = 1;
            // A lobe is kept only while every retained point of the previous lobe passed the
            // threshold; the first failing point sets j to 0, ends the scan with trans at 0 and
            // stops further lobes.
            for (k = 0; trans == 1 && k <= MaxLobes; k++)
            {
                //initialize variables
                Lim1 = -1;
                nn = -1;
                n = -1;
                j = Freq.Length - 1;
                while (j >= 0)
                {
                    trans = 0;
                    freqnext = n; //n is frequency
                    n = Freq[j];
                    //
                    freqprev = nn;
                    // Lobe speed for lobe k. Example: 1300 Hz, a phase term of π, 3 flutes: k = 0
                    // gives 52000 rpm, and k = 1 gives about 17333 rpm.
                    nn = (double)(60 * Freq[j]) / ((k + PhAng[j] / (Math.PI * 2)) * Tool.Flutes);
                    if (nn > AxDepLim[j])
                    {
                        trans = 1;
                        b = Lim1;
                        Arg = (Math.PI * Tool.CutDiameter * nn) / (60 * Freq[j]);
                        if (Arg < PDChip)
                        {
                            Lim1 = double.MaxValue;
                        }
                        else
                        {
                            if (Mat.PDlambda > 0)
                            {
                                // Inside this branch Arg exceeds PDChip, so DeltaPD is above 1 and
                                // approaches 1 as speed rises. Example: Arg/PDChip = 1.5 gives
                                // about 1.58, raising the limit.
                                DeltaPD = 1 / (1 - Math.Exp(-SizeFactor * (Arg / PDChip - 1)));
                            }
                            else
                            {
                                DeltaPD = 1.0;
                            }
                            if (Cut.CutType == 0)
                            {
                                // CutType 0 uses the slotting form, and any other type scales by
                                // diameter over width of cut; the magnitude is kept in both cases.
                                Lim1 = (-DeltaPD * PDlambda) / (PhRe[j] * Tool.Flutes * SpecCutPresUsedV24);
                            }
                            else // width of cut is input
                            {
                                Lim1 = (-DeltaPD * PDlambda * Tool.CutDiameter) / (PhRe[j] * Tool.Flutes * Cut.WidthOfCut * SpecCutPresUsedV24); // V24 narrow slot
                            }
                            
                            Lim1 = Math.Abs(Lim1);
                        }
                    }
                    else
                    {
                        j = 0;
                    }
                    // A segment is drawn only when its speed span overlaps the range and the two
                    // points are adjacent in frequency, so gaps left by the dropped positive-real
                    // points break the lobe.
                    if ((Math.Min(nn, freqprev) <= SpeedMax && Math.Max(nn, freqprev) >= SpeedMin) && freqnext - n < FregRes * 1.01)
                    {
                        NonFound = true;
                        //Add Lobes
                        if (nn >= freqprev)
                        {
                            SpeedIndexA = Math.Max(Math.Min((int)Math.Ceiling((freqprev - SpeedMin) / SpeedRes), Bins - 1), 0);
                            SpeedIndexB = Math.Max(Math.Min((int)Math.Floor((nn - SpeedMin) / SpeedRes), Bins - 1), 0);
                            if (SpeedIndexB >= SpeedIndexA)
                            {
                                iSpeedMin = Math.Min(SpeedIndexA, iSpeedMin);
                                iSpeedMax = Math.Max(SpeedIndexB, iSpeedMax);
                                for (lobe_idx = SpeedIndexA; lobe_idx <= SpeedIndexB; lobe_idx++)
                                {
                                    // Linear interpolation of the limit between the previous and
                                    // current points; each bin keeps the smallest positive limit
                                    // across all lobes. Example: 0.002 at 10000 rpm and 0.004 at
                                    // 10020 rpm give 0.003 at 10010.
                                    double thislimit = b + (Lim1 - b) * (lobe_idx * SpeedRes + SpeedMin - freqprev) / (nn - freqprev);
                                    if (thislimit < StabLobe[lobe_idx] && thislimit > 0) //added in V24.3.0 for robustness
                                    {
                                        StabLobe[lobe_idx] = thislimit;
                                        // The chatter frequency is interpolated in the same
                                        // proportion between the two frequencies.
                                        StabFreq[lobe_idx] = freqnext + (n - freqnext) * (lobe_idx * SpeedRes + SpeedMin - freqprev) / (nn - freqprev);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // For a falling segment the rounding directions are swapped, so only
                            // bins strictly inside the span are written.
                            SpeedIndexA = Math.Max(Math.Min((int)Math.Floor((freqprev - SpeedMin) / SpeedRes), Bins - 1), 0);
                            SpeedIndexB = Math.Max(Math.Min((int)Math.Ceiling((nn - SpeedMin) / SpeedRes), Bins - 1), 0);
                            if (SpeedIndexB <= SpeedIndexA)
                            {
                                iSpeedMin = Math.Min(SpeedIndexB, iSpeedMin);
                                iSpeedMax = Math.Max(SpeedIndexA, iSpeedMax);
                                for (lobe_idx = SpeedIndexA; lobe_idx >= SpeedIndexB; lobe_idx--)
                                {
                                    double thislimit = b + (Lim1 - b) * (lobe_idx * SpeedRes + SpeedMin - freqprev) / (nn - freqprev);
                                    if (thislimit < StabLobe[lobe_idx] && thislimit > 0) //added in V24.3.0 for robustness
                                    {
                                        StabLobe[lobe_idx] = thislimit;
                                        StabFreq[lobe_idx] = freqnext + (n - freqnext) * (lobe_idx * SpeedRes + SpeedMin - freqprev) / (nn - freqprev);
                                    }
                                }
                            }
                        }
                    }
                    j--;
                }
            }
            for (i = 0; i < StabLobe.Length; i++)
            {
                // Every bin is scaled here, MaxValue bins included; PgmlStabilityLobe divides this
                // routine's result by the same factor a second time.
                StabLobe[i] = StabLobe[i] / 0.37461;
            }
            //Dispose arrays
            PhRe = null;
            PhAng = null;
            Freq = null;
            AxDepLim = null;
            if (!NonFound)
            {
                // -3 means no segment entered the speed range, though the outputs are still filled
                // with MaxValue.
                return -3;
            }
            return 0;
        }

        #endregion

        public void PgmlStabilityLobe(PgmlSampleClass S, PgmlSettings settings)
        {
            S.StabMap = null;

            int i, j;
            // Number of modes from the layout built by Init: eight values give 2.
            int DoFPrediction = (S.Values.Length - 2) / 3;  // number of modes

            ModalParams Modes = new ModalParams();
            Modes.XModes = new ModeShape[DoFPrediction];

            S.f = new double[settings.FrfLength];

            // load from array to modal and cutting params
            MaterialParams Material = new MaterialParams();
            Material.Ks = S.Values[0];
            // Reverses Init's 90-minus-angle storage.
            Material.ForceAngle = 90 - S.Values[1];

            for (i = 0; i < DoFPrediction; i++)
            {
                Modes.XModes[i].Frequency = S.Values[2 + i * 3];
                Modes.XModes[i].Stiffness = S.Values[2 + i * 3 + 1];
                Modes.XModes[i].Damping = S.Values[2 + i * 3 + 2];
            }

            // limits on FRF data and prediction

            double MaxFreq = Modes.XModes[0].Frequency;
            double MinFreq = Modes.XModes[0].Frequency;
            for (i = 0; i < DoFPrediction; i++)
            {
                MaxFreq = Math.Max(Modes.XModes[i].Frequency, MaxFreq);
                MinFreq = Math.Min(Modes.XModes[i].Frequency, MinFreq);
            }
            // The FRF band runs from FrfMin times the lowest mode to FrfMax times the highest.
            // Example: modes at 1286 and 1694 Hz with 0.5 and 2.0 give 643 to 3388 Hz.
            MaxFreq = MaxFreq * settings.FrfMax;
            MinFreq = MinFreq * settings.FrfMin;

            int iSpeedMin = 0;
            int iSpeedMax = 0;

            for (i = 0; i < settings.FrfLength; i++)
            {
                // Even spacing with both ends included; StabilityLobesTlusty reads the spacing
                // from the first two points.
                S.f[i] = MinFreq + i / (settings.FrfLength - 1.0) * (MaxFreq - MinFreq);   // frf frequency vector
            }

            // calculate FRF from data
            TxfCalcs.CalcFittedFrfAvgForce(S.f, Modes.XModes, out S.FRFxxReal, out S.FRFxxImag);

            // 1D stability prediction
            if (settings.FrfType == 0)
            {
                TxfCalcs.StabilityLobesAvgForce(S.f,
                    settings.RpmMin, settings.RpmMax, settings.RpmIncrement1D,
                    S.FRFxxReal, S.FRFxxImag,
                    S.FRFxxReal, S.FRFxxImag,
                    settings.Cut, Material, settings.Tool, settings.FrfLobes, out iSpeedMin, out iSpeedMax,
                    out S.StabilityMap1D, out S.ChatterFreqs1D);
            }
            else
            {
                // The return code is not checked, so a failed call leaves MaxValue or the
                // routine's partial output in the 1D arrays.
                StabilityLobesTlusty(S.f,
                    settings.RpmMin, settings.RpmMax, settings.RpmIncrement1D,
                    S.FRFxxReal, S.FRFxxImag,
                    S.FRFxxReal, S.FRFxxImag,
                    Material, settings.Cut, settings.Tool, settings.FrfLobes, out iSpeedMin, out iSpeedMax,
                    out S.StabilityMap1D, out S.ChatterFreqs1D);
                for (i = 0; i < S.StabilityMap1D.Length; i++)
                {
                    S.StabilityMap1D[i] = S.StabilityMap1D[i] / 0.37461;
                }
            }

            // map stability onto 2D grid
            S.StabMap = new double[settings.RpmSteps];
            S.ChatterFrequencies = new double[settings.RpmSteps];

            for (i = 0; i < settings.RpmSteps; i++)
            {
                // Maps grid speed index i to a 1D bin. Example: 13000 rpm over 200 steps at 10 rpm
                // bins gives i × 6.5, so i = 77 reads bin 500 (10000 rpm) for the 10005 rpm grid
                // point.
                int n2 = (int)(i * ((settings.RpmMax - settings.RpmMin) / settings.RpmSteps / settings.RpmIncrement1D));

                double ap = S.StabilityMap1D[n2];

                // negative -> instant unstable
                S.StabMap[i] = -1;

                for (j = 0; j < settings.ApSteps; j++)
                {
                    // Keeps the highest depth index at or below the limit, or -1 when the limit is
                    // below ApMin. Indices stop at ApSteps - 1, so a MaxValue limit becomes 99
                    // with the defaults. Example: a limit of 0.00255 gives 25.
                    if (settings.ApMin + j * (settings.ApMax - settings.ApMin) / settings.ApSteps <= ap)
                    {
                        S.StabMap[i] = j;
                    }
                }
                S.ChatterFrequencies[i] = S.ChatterFreqs1D[n2];
            }

            // Only StabMap and ChatterFrequencies stay on the sample; the FRF and the 1D arrays
            // are released to keep thousands of samples small.
            S.f = null;
            S.FRFxxReal = null;
            S.FRFxxImag = null;
            S.StabilityMap1D = null;
            S.ChatterFreqs1D = null;
        }

        #region Settings
        /// <summary>
        /// Default grid, cut and sampling parameters for the engine; FileWrite and FileRead save
        /// and load the grid, FRF and sampling values, while the tool, cut and material objects
        /// keep their defaults.
        /// </summary>
        public class PgmlSettings
        {
            public ToolParams Tool;
            public CutParams Cut;
            public MaterialParams Material;
            public int FeedDirection;

            /// <summary>
            /// Compared with a strict greater-than in SelectTestAtProb, so a cell exactly at 0.5 is
            /// not chosen.
            /// </summary>
            public double TestSelectionProbability;

            public double RpmMin;
            public double RpmMax;
            /// <summary>
            /// Number of grid speed indices; the highest index maps to just below RpmMax.
            /// </summary>
            public int RpmSteps;
            public double ApMin;
            public double ApMax;
            public int ApSteps;

            /// <summary>
            /// 0 uses TxfCalcs.StabilityLobesAvgForce, and any other value uses
            /// StabilityLobesTlusty.
            /// </summary>
            public int FrfType;

            public int FrfLength;
            public int FrfLobes;

            public double FrfMin;
            public double FrfMax;
            /// <summary>
            /// Speed step of the 1D lobe that PgmlStabilityLobe resamples onto the grid.
            /// </summary>
            public double RpmIncrement1D;

            /// <summary>
            /// Spread of the depth penalty, in the same units as ApMin and ApMax.
            /// </summary>
            public double AcceptanceStdDev;
            public double ChatterFreqStdDev;

            public int SampleCount;
            /// <summary>
            /// Proposals per MCMC iteration, read from the engine's Settings.
            /// </summary>
            public int SamplesPerThreadIteration;

            public int ForceIntegrationIntervals;
            public double Beta;
            public int MaxIterations;
            public bool PlotNominals;

            public PgmlSettings()
            {
                Tool = new ToolParams();
                // Evaluates to 0.01905, with a default width of cut of half that.
                Tool.CutDiameter = 0.001905 * 2.0 * 5;
                Tool.SetFlutes(3);
                Tool.HelixAngle = 30;

                Cut = new CutParams();
                Cut.WidthOfCut = Tool.CutDiameter * 0.5;
                Cut.ChipLoad = 0.000125;
                Cut.CutType = 2;

                FeedDirection = 1; // not used any more

                Material = new MaterialParams();
                Material.Ks = 600e6;            // N/m^2
                Material.ForceAngle = 22;

                AcceptanceStdDev = 0.001;
                ChatterFreqStdDev = 100;  // std deviation of chatter frequency

                ForceIntegrationIntervals = 20;
                Beta = 0;
                MaxIterations = 50;
                PlotNominals = true;

                TestSelectionProbability = 0.5;

                RpmMin = 5000;
                RpmMax = 18000;
                RpmSteps = 200;
                ApMin = 0;
                ApMax = 0.01;
                ApSteps = 100;

                FrfType = 0;
                FrfLength = 2000;

                FrfMin = 0.5;
                FrfMax = 2.0;
                FrfLobes = 15;
                RpmIncrement1D = 10;

                SampleCount = 2000;
                SamplesPerThreadIteration = 30;
            }

            public void FileWrite(XmlTextWriter w)
            {
                // One clone is kept for restoring and the other is edited, since the current
                // culture may be read-only. Forcing "." as the decimal separator makes the file
                // read the same under any locale.
                System.Globalization.CultureInfo OldCulture = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
                System.Globalization.CultureInfo NewCulture = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
                NewCulture.NumberFormat.NumberDecimalSeparator = ".";
                System.Threading.Thread.CurrentThread.CurrentCulture = NewCulture;

                // save settings
                w.WriteStartElement("", "PgmlSettings", "");
                // Element names differ from the field names; FileRead maps the same names back.
                w.WriteElementString("SamplesPerRun", SampleCount.ToString());
                w.WriteElementString("SamplesPerIteration", SamplesPerThreadIteration.ToString());
                w.WriteElementString("FrfSize", FrfLength.ToString());
                w.WriteElementString("FrfFreqMin", FrfMin.ToString("F6"));
                w.WriteElementString("FrfFreqMax", FrfMax.ToString("F6"));
                w.WriteElementString("FrfType", FrfType.ToString());
                w.WriteElementString("FrfSpeedResolution", RpmIncrement1D.ToString("F6"));
                w.WriteElementString("FrfLobes", FrfLobes.ToString());
                w.WriteElementString("LobeSpeedSteps", RpmSteps.ToString());
                w.WriteElementString("LobeSpeedMin", RpmMin.ToString("F6"));
                w.WriteElementString("LobeSpeedMax", RpmMax.ToString("F6"));
                w.WriteElementString("LobeDepthSteps", ApSteps.ToString());
                w.WriteElementString("LobeDepthMin", ApMin.ToString("F6"));
                w.WriteElementString("LobeDepthMax", ApMax.ToString("F6"));
                w.WriteElementString("Probability", TestSelectionProbability.ToString("F6"));
                w.WriteElementString("AcceptanceStdDev", AcceptanceStdDev.ToString("F6"));
                w.WriteElementString("ChatterFreqStdDev", ChatterFreqStdDev.ToString("F6"));
                w.WriteEndElement();
                // The culture is restored only when writing finishes without an exception.
                System.Threading.Thread.CurrentThread.CurrentCulture = OldCulture;
            }

            /// <summary>
            /// Reads the Index-th PgmlSettings element. Returns -1 when that element does not exist
            /// and 1 when any child fails to parse; that child keeps its old value and the rest are
            /// still read. Unknown child names are ignored.
            /// </summary>
            public int FileRead(XmlDocument Doc, int Index)
            {
                int ReturnCode = 0;
                System.Globalization.CultureInfo OldCulture = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
                System.Globalization.CultureInfo NewCulture = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
                NewCulture.NumberFormat.NumberDecimalSeparator = ".";
                System.Threading.Thread.CurrentThread.CurrentCulture = NewCulture;
                XmlNodeList Nodes = Doc.GetElementsByTagName("PgmlSettings");
                if (Nodes != null && Nodes.Count > Index)
                {
                    for (XmlNode xnChild = Nodes[Index].FirstChild; xnChild != null; xnChild = xnChild.NextSibling)
                    {
                        try
                        {
                            switch (xnChild.Name)
                            {
                                case "SamplesPerRun":
                                    // Integer fields are parsed as doubles and then truncated, so
                                    // "2000.7" becomes 2000.
                                    SampleCount = (int)Convert.ToDouble(xnChild.InnerXml);
                                    break;
                                case "SamplesPerIteration":
                                    SamplesPerThreadIteration = (int)Convert.ToDouble(xnChild.InnerXml);
                                    break;
                                case "FrfSize":
                                    FrfLength = (int)Convert.ToDouble(xnChild.InnerXml);
                                    break;
                                case "FrfFreqMin":
                                    FrfMin = Convert.ToDouble(xnChild.InnerXml);
                                    break;
                                case "FrfFreqMax":
                                    FrfMax = Convert.ToDouble(xnChild.InnerXml);
                                    break;
                                case "FrfType":
                                    FrfType = (int)Convert.ToDouble(xnChild.InnerXml);
                                    break;
                                case "FrfSpeedResolution":
                                    RpmIncrement1D = Convert.ToDouble(xnChild.InnerXml);
                                    break;
                                case "FrfLobes":
                                    FrfLobes = (int)Convert.ToDouble(xnChild.InnerXml);
                                    break;
                                case "LobeSpeedSteps":
                                    RpmSteps = (int)Convert.ToDouble(xnChild.InnerXml);
                                    break;
                                case "LobeSpeedMin":
                                    RpmMin = Convert.ToDouble(xnChild.InnerXml);
                                    break;
                                case "LobeSpeedMax":
                                    RpmMax = Convert.ToDouble(xnChild.InnerXml);
                                    break;
                                case "LobeDepthSteps":
                                    ApSteps = (int)Convert.ToDouble(xnChild.InnerXml);
                                    break;
                                case "LobeDepthMin":
                                    ApMin = Convert.ToDouble(xnChild.InnerXml);
                                    break;
                                case "LobeDepthMax":
                                    ApMax = Convert.ToDouble(xnChild.InnerXml);
                                    break;
                                case "Probability":
                                    TestSelectionProbability = Convert.ToDouble(xnChild.InnerXml);
                                    break;
                                case "AcceptanceStdDev":
                                    AcceptanceStdDev = Convert.ToDouble(xnChild.InnerXml);
                                    break;
                                case "ChatterFreqStdDev":
                                    ChatterFreqStdDev = Convert.ToDouble(xnChild.InnerXml);
                                    break;
                            }
                        }
                        catch
                        {
                            ReturnCode = 1;
                        }
                    }
                }
                else
                {
                    ReturnCode = -1;
                }
                // Restored on both the success and the missing-element paths.
                System.Threading.Thread.CurrentThread.CurrentCulture = OldCulture;
                return ReturnCode;
            }

        }
        #endregion
    }
}
