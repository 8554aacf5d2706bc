/*
 * Signal-processing routines for sampled measurement data: per-section time windows, spectrum
 * accumulation, in-place FFT and inverse FFT, frequency-domain integration and delay, runout
 * removal, and IIR filtering. IIR_FilterDesign turns a filter type, an order and band-edge angles
 * into bilinear-transformed sections. The three IIR_Filter methods call it for every enabled
 * filter and harmonic, normalise each section and run the sections in cascade over the data. FFT
 * windows and packs a real record, calls Four1, then unpacks it into magnitude or power plus phase
 * halves; IFFT reverses that packing before calling Four1 inversely. All methods are static and
 * work on caller-owned arrays; the only state kept between calls is the States array passed to
 * IIR_FilterContinueInPlace.
 */
using System;

namespace harmonizer_mobile
{
    /// <summary>
    /// Holds only static methods and no fields, so every call works purely on the arrays and values
    /// passed in.
    /// </summary>
    public class msp
    {
        /// <summary>
        /// Same as the sectioned overload with Sections = 1, so the taper and zeroing are applied
        /// once over the first Length samples.
        /// </summary>
        public static int ImpactWindow(double[] Data, int Length, double Start, double Duration, double dt)
        {
            return ImpactWindow(Data, Length, Start, Duration, dt, 1);
        }

        /// <summary>
        /// Applies a cosine taper and a zero tail to each of Sections equal blocks of Data. In
        /// every block, samples before the start index are kept, SamplesDuration samples from it
        /// are multiplied by cos(pi/2 * i / SamplesDuration), which falls from 1 toward 0, and the
        /// rest of the block is set to 0. Returns 0 on success, 1 when the start lies beyond the
        /// block, and 2 when start plus duration reaches the block end.
        /// </summary>
        public static int ImpactWindow(double[] Data, int Length, double Start, double Duration, double dt, int Sections)
        {
            int i, j;
            int SectionStart, SectionEnd, SectionLength;
            int StartPoint, SamplesDuration;

            for (j = 0; j < Sections; j++)
            {
                // Integer division: when Length is not a multiple of Sections, the trailing Length
                // % Sections samples lie in no block and are left untouched, e.g. Length 1003 with
                // 2 sections gives blocks of 501 and leaves index 1002 as it was.
                SectionLength = Length / Sections;
                SectionStart = j * SectionLength;
                SectionEnd = (j + 1) * SectionLength;

                // Times become sample counts by rounding to the nearest index, e.g. Start 0.0106 s
                // at dt 0.001 s gives 10.6 + 0.5 = 11.1, truncated to 11.
                StartPoint = (int)(Start / dt + 0.5);
                SamplesDuration = (int)(Duration / dt + 0.5);

                // These checks use only values that are the same for every block, so a failing
                // call returns during the first block, before any sample has been changed.
                if (StartPoint > SectionLength)
                {
                    return 1;
                }
                
                // Equality is rejected too, so at least one sample of each block always lies after
                // the taper and is zeroed.
                if ((StartPoint + SamplesDuration) >= SectionLength)
                {
                    return 2;
                }

                // With SamplesDuration 5 the factors are 1, 0.951, 0.809, 0.588 and 0.309, and
                // zeroing begins at the sixth sample, where the factor would reach 0. When
                // SamplesDuration is 0 this loop does not run and zeroing starts right at
                // StartPoint.
                for (i = 0; i < SamplesDuration; i++)
                {
                    Data[(i + SectionStart) + StartPoint] *= Math.Cos((Math.PI / 2.0) * i / SamplesDuration);
                }

                for (i = SectionStart + StartPoint + SamplesDuration; i < SectionEnd; i++)
                {
                    Data[i] = 0;
                }
            }

            return 0;
        }

        /// <summary>
        /// Same as the sectioned overload with Sections = 1.
        /// </summary>
        public static int ExpWindow(double[] Data, int Length, double Start, double Tau, double dt)
        {
            return ExpWindow(Data, Length, Start, Tau, dt, 1);
        }

        /// <summary>
        /// Multiplies each of Sections equal blocks of Data by exp(-t/Tau), with t measured from
        /// the rounded start index inside the block; samples before that index are kept. Returns 1
        /// when the start lies beyond the block length, else 0. As in ImpactWindow, the part of
        /// Length that does not fill a whole block is untouched.
        /// </summary>
        public static int ExpWindow(double[] Data, int Length, double Start, double Tau, double dt, int Sections)
        {
            int i, j;
            int SectionStart, SectionEnd, SectionLength;
            int StartPoint;

            for (j = 0; j < Sections; j++)
            {
                SectionLength = Length / Sections;
                SectionStart = j * SectionLength;
                SectionEnd = (j + 1) * SectionLength;

                StartPoint = (int)(Start / dt + 0.5);

                // StartPoint equal to SectionLength passes and simply leaves the loop below empty.
                // The check is the same for every block, so on failure nothing has been modified.
                if (StartPoint > SectionLength)
                {
                    return 1;
                }

                for (i = SectionStart + StartPoint; i < SectionEnd; i++)
                {
                    // The exponent uses the offset from the block's start index, so the first
                    // windowed sample keeps factor 1; with dt 0.001 s and Tau 0.01 s the sample
                    // ten steps later is scaled by exp(-1), about 0.368.
                    Data[i] *= Math.Exp(-(i - StartPoint - SectionStart) * dt / Tau);
                }
            }

            return 0;
        }

        /// <summary>
        /// Rotates each complex value in an interleaved (real, imaginary) array by an angle that
        /// grows by DeltaTheta per element, so element k is multiplied by exp(j k DeltaTheta). Data
        /// must hold at least 2 * Length doubles. With DeltaTheta = pi/2, the element at k = 1
        /// holding (1, 0) becomes (0, 1).
        /// </summary>
        public static void FixPhase(double[] Data, double DeltaTheta, int Length)
        {
            int i = 0;
            double Theta = 0.0;
            double cs, sn, t;

            for (i = 0; i < Length * 2; i += 2)
            {
                cs = Math.Cos(Theta);
                sn = Math.Sin(Theta);
                // The new real part goes to a temporary first because the old Data[i] is still
                // needed for the new imaginary part.
                t = Data[i] * cs - Data[i + 1] * sn;
                Data[i + 1] = Data[i] * sn + Data[i + 1] * cs;
                Data[i] = t;
                Theta += DeltaTheta;
            }
        }

        /// <summary>
        /// Adds the squared magnitude re^2 + im^2 of each interleaved complex value to
        /// RealSpectrum. Values are added, not overwritten, so repeated calls sum spectra and
        /// RealSpectrum must be zeroed beforehand for a fresh sum. Complex needs 2 * Length
        /// entries.
        /// </summary>
        public static void PowerSpec(double[] Complex, double[] RealSpectrum, int Length)
        {
            int p, i;
            p = 0;
            for (i = 0; i < Length; i++)
            {
                RealSpectrum[i] += Complex[p] * Complex[p] + Complex[p + 1] * Complex[p + 1];
                p = p + 2;
            }
        }

        /// <summary>
        /// Accumulates Y times the conjugate of X for each interleaved complex bin: row 0 of
        /// ComplexCross receives the real part yr*xr + yi*xi and row 1 the imaginary part yi*xr -
        /// yr*xi. Like PowerSpec it adds to existing values, so successive records are summed.
        /// </summary>
        public static void CrossSpec(double[] ComplexY, double[] ComplexX, double[,] ComplexCross, int Length)
        {
            int i;
            for (i = 0; i < Length; i++)
            {
                ComplexCross[0, i] += ComplexY[i * 2] * ComplexX[i * 2] + ComplexY[i * 2 + 1] * ComplexX[i * 2 + 1];
                ComplexCross[1, i] += ComplexY[i * 2 + 1] * ComplexX[i * 2] - ComplexY[i * 2] * ComplexX[i * 2 + 1];
            }
        }

        public static int Cheby1(int ord, double rip, double thetac, double[] cc)
        {
            int s, n;
            double wp, ep, p, r;
            // Prewarps the digital cutoff to the analog frequency 2 tan(thetac / 2) used by the
            // bilinear transform z = (2 + s) / (2 - s).
            wp = 2 * Math.Tan((double)thetac / 2);
            // Example: rip = 0.1 gives 1/0.81 - 1 = 0.235 and ep about 0.484, the ripple factor
            // for which the passband minimum 1 / sqrt(1 + ep^2) is 0.9.
            ep = Math.Sqrt(1 / Math.Pow((1 - rip), 2) - 1);
            // p is the ord-th root of (1 + sqrt(1 + ep^2)) / ep; r = (p - 1/p)/2 and ww = (p +
            // 1/p)/2 are the semi-axes of the ellipse on which the analog poles -r sin(x) + j ww
            // cos(x) lie before scaling by wp.
            p = Math.Pow((1 + Math.Sqrt(1 + ep * ep)) / ep, (double)1 / ord);
            r = (p - 1 / p) / 2;

            double ww, ct, b, a, dp, dm;
            double x;

            ww = (p + 1 / p) / 2;

            // n = ceil(ord / 2), e.g. ord 5 gives n = 3: two second-order sections and one
            // first-order section.
            n = (ord + 1) / 2;
            for (s = 0; s < n; s++) // s from 0 to (ord - 1)/2, one section for each denominator 
            {
                // Angle of the s-th analog pole; for odd ord the last s gives x = pi/2, where
                // cos(x) is zero and the pole is real.
                x = (2 * s + 1) * Math.PI / (2 * ord);

                ct = -r * Math.Sin(x) * wp;
                b = ww * Math.Cos(x) * wp;
                // Maps the analog pole ct + j b through z = (2 + s) / (2 - s): dp is |2 - s|^2,
                // and a and dm become the real and imaginary parts of the digital pole.
                dp = 4 * (1 - ct) + ct * ct + b * b;
                a = (4 - ct * ct - b * b) / dp;
                dm = 4 * b / dp;

                if (s < ord / 2)
                {
                    // Denominator from the pole pair a +/- j dm: after the leading 1 come -2a and
                    // the squared pole radius a^2 + dm^2.
                    cc[5 * s + 0] = -2 * a;
                    cc[5 * s + 1] = a * a + dm * dm;
                    // Numerator shape 1, 2, 1 (a double zero at z = -1) scaled by (1 + cc0 + cc1)
                    // / 4, which makes the numerator sum equal the denominator sum 1 + cc0 + cc1,
                    // i.e. unity gain at DC.
                    cc[5 * s + 2] = (1 + cc[(5 * s + 0)] + cc[(5 * s + 1)]) / 4;
                    cc[5 * s + 3] = 2 * cc[5 * s + 2];
                    cc[5 * s + 4] = cc[5 * s + 2];
                }
                else // For odd order only the last section has a first-order denominator
                {
                    // First-order case: real pole at z = a gives denominator 1, -a and numerator
                    // 1, 1 scaled by (1 - a) / 2, again equal sums and unity DC gain; the two
                    // unused slots are 0.
                    cc[5 * s + 0] = -a;
                    cc[5 * s + 1] = 0;
                    cc[5 * s + 2] = (1 + cc[(5 * s) + 0]) / 2;
                    cc[5 * s + 3] = cc[5 * s + 2];
                    cc[5 * s + 4] = 0;
                }
            }

            return 0;
        }

        /// <summary>
        /// Designs a lowpass (Type 1), highpass (2), bandpass (3) or bandstop (4) filter as
        /// Butterworth (Design 0) or Chebyshev type I (Design 1, Ripple in dB) and returns the
        /// digital sections in coeff, six values per section: b0, b1, b2 then a0, a1, a2 for z^0,
        /// z^-1, z^-2, with a0 not normalised to 1. Theta holds band-edge angles in radians per
        /// sample, one for types 1 and 2 and two for 3 and 4. Order 0 returns with coeff null;
        /// every path returns 0.
        /// </summary>
        public static int IIR_FilterDesign(int Type, int Order, int Design, double Ripple, double[] Theta, out double[] coeff)
        {
            coeff = null;
            int i, j, Sections, SOS, SectionOrder, Poles, s, n;
            double[] theta = new double[2];
            double[,] r = new double[2, 3];
            double[,] t = new double[2, 3];

            if (Order == 0)
            {
                return 0;
            }

            // Sized for (Order + 1) / 2 sections. Lowpass and highpass get one per pole pair plus
            // one for an odd real pole; band types start from Order / 2 poles and get two sections
            // per pole pair, e.g. Order 6 bandpass gives Poles 3 and 2 + 1 = 3 sections, all 18
            // slots. First-order sections leave their z^-2 slots at 0.
            coeff = new double[6 * ((Order + 1) / 2)];
            Poles = Order;

            double dss, tgg, bb, Tau, w, pp, thetapla, szp, szm, wsq, zr, zi;
            double a1 = 0;
            double a2 = 0;
            double Wsin = 0;
            double Wcos = 0;
            Sections = 0;
            SOS = 0;
            SectionOrder = 0;

            // Each band edge is prewarped to 2 tan(theta / 2). The lowpass-to-band transformation
            // doubles the order, so the band types start from a prototype with Order / 2 poles.
            switch (Type)
            {
                case 1:
                    theta[0] = 2 * Math.Tan(Theta[0] / 2);
                    Poles = Order;
                    break;
                case 2:
                    theta[0] = 2 * Math.Tan(Theta[0] / 2);
                    Poles = Order;
                    break;
                case 3:
                    theta[0] = 2 * Math.Tan(Theta[0] / 2);
                    theta[1] = 2 * Math.Tan(Theta[1] / 2);
                    Poles = Order / 2;
                    break;
                case 4:
                    theta[0] = 2 * Math.Tan(Theta[0] / 2);
                    theta[1] = 2 * Math.Tan(Theta[1] / 2);
                    Poles = Order / 2;
                    break;
            }

            if (Design == 1) // Chebyshev
            {
                // Ripple in dB becomes the linear passband dip dss, e.g. 1 dB gives 1 - 10^-0.05 =
                // 0.109; tgg is then the ripple factor and a1, a2 the ellipse semi-axes, as in
                // Cheby1.
                dss = 1 - Math.Pow(10, -Ripple / 20);
                tgg = Math.Sqrt(1 / Math.Pow(1 - dss, 2) - 1);
                pp = Math.Pow((1 + Math.Sqrt(1 + tgg * tgg)) / tgg, (double)1 / Poles);
                a1 = (pp - 1 / pp) / 2;
                a2 = (pp + 1 / pp) / 2;
            }

            n = (Poles + 1) / 2;
            i = 0;
            for (s = 0; s < n; s++) // s from 0 to (Poles - 1)/2, one section for each denominator 
            {
                // Which and how many denominators for each section
                if (s < Poles / 2) // Poles/2 rounded down if Poles is odd
                {
                    Sections = 2; // Number of filter sections with the same denominator 
                }
                else
                {
                    Sections = 1;
                }

                switch (Design)
                {
                    case 0: // Butterworth
                        // Butterworth prototype pole on the unit circle at angle (2s + 1 + Poles)
                        // pi / (2 Poles), which lies in (pi/2, pi] for the s values used, so Wsin
                        // holds the negative real part and Wcos the imaginary part; Poles 2, s 0
                        // gives -0.707 + j 0.707.
                        Wsin = Math.Cos((2 * s + 1 + Poles) * Math.PI / (2 * Poles));
                        Wcos = Math.Sin((2 * s + 1 + Poles) * Math.PI / (2 * Poles));
                        break;
                    case 1: // Chebyshev
                        // Chebyshev pole: real part -a1 sin(thetapla), imaginary part a2
                        // cos(thetapla), on the ellipse set up above.
                        thetapla = (2 * s + 1) * Math.PI / (2 * Poles);
                        Wsin = -a1 * Math.Sin(thetapla);
                        Wcos = +a2 * Math.Cos(thetapla);
                        break;
                }

                switch (Type)
                {
                    case 1: // lowpass

                        switch (Sections)
                        {
                            case 1:
                                // Analog sections are stored as polynomials in s, index 0 being
                                // the constant term: r is the denominator, t the numerator. A real
                                // pole gives s - Wsin*theta; the numerator equals the
                                // denominator's constant, so the gain at s = 0 is 1.
                                r[0, 0] = -Wsin * theta[0]; r[0, 1] = 1; r[0, 2] = 0;
                                t[0, 0] = r[0, 0]; t[0, 1] = 0; t[0, 2] = 0;
                                SectionOrder = 1;
                                break;
                            case 2:
                                // Pole pair scaled by the prewarped cutoff: s^2 - 2 Wsin theta s +
                                // |pole|^2 theta^2, with a constant numerator for unity DC gain.
                                r[0, 0] = (Wsin * Wsin + Wcos * Wcos) * theta[0] * theta[0]; r[0, 1] = -2.0 * Wsin * theta[0]; r[0, 2] = 1;
                                t[0, 0] = r[0, 0]; t[0, 1] = 0; t[0, 2] = 0;
                                SectionOrder = 2;
                                break;
                        }
                        SOS = 1;
                        break;

                    case 2: // highpass

                        switch (Sections)
                        {
                            case 1:
                                // Highpass by putting theta / s in place of s in the prototype and
                                // clearing denominators, which leaves a numerator of s (s^2 for
                                // the pair below) and unity gain as s grows large.
                                r[0, 0] = -theta[0] / Wsin; r[0, 1] = 1; r[0, 2] = 0;
                                t[0, 0] = 0; t[0, 1] = 1; t[0, 2] = 0;
                                SectionOrder = 1;
                                break;
                            case 2:
                                r[0, 0] = theta[0] * theta[0] / (Wsin * Wsin + Wcos * Wcos); r[0, 1] = -2.0 * Wsin * theta[0] / (Wsin * Wsin + Wcos * Wcos); r[0, 2] = 1;
                                t[0, 0] = 0; t[0, 1] = 0; t[0, 2] = 1;
                                SectionOrder = 2;
                                break;
                        }
                        SOS = 1;
                        break;

                    case 3: // bandpass

                        switch (Sections)
                        {
                            case 1:
                                // Bandpass from a real prototype pole: substituting (s^2 + theta0
                                // theta1) / (s B), B = theta1 - theta0, gives s^2 - B Wsin s +
                                // theta0 theta1 over -B Wsin s, whose analog gain at the centre
                                // sqrt(theta0 theta1) is 1.
                                r[0, 0] = theta[0] * theta[1];
                                r[0, 1] = (theta[0] - theta[1]) * Wsin;
                                r[0, 2] = 1;
                                t[0, 0] = 0;
                                t[0, 1] = (theta[0] - theta[1]) * Wsin;
                                t[0, 2] = 0;
                                SOS = 1;
                                break;
                            case 2:
                                // A prototype pole pair p = Wsin + j Wcos becomes the roots of s^2
                                // - B p s + theta0 theta1, s = B p / 2 +/- sqrt((B p / 2)^2 -
                                // theta0 theta1); szp + j szm is B p / 2 and bb + j thetapla the
                                // value under the root.
                                szp = (theta[1] - theta[0]) * Wsin / 2;
                                szm = (theta[1] - theta[0]) * Wcos / 2;
                                bb = (Wsin * Wsin - Wcos * Wcos) * Math.Pow(theta[1] - theta[0], 2) / 4.0 - theta[0] * theta[1];
                                thetapla = Wsin * Wcos * Math.Pow(theta[1] - theta[0], 2) / 2;
                                w = Math.Sqrt(bb * bb + thetapla * thetapla);
                                // Complex square root in polar form: zr + j zi has modulus sqrt(w)
                                // and half the angle Tau, the principal root.
                                Tau = Math.Atan2(thetapla, bb);
                                zr = Math.Sqrt(w) * Math.Cos(Tau / 2);
                                zi = Math.Sqrt(w) * Math.Sin(Tau / 2);

                                // Each root and its conjugate form a real quadratic s^2 - 2
                                // Re(root) s + |root|^2; row 0 uses B p / 2 + z and row 1 uses B p
                                // / 2 - z, whose negated real part gives the +2 (zr - szp) term.
                                r[0, 0] = Math.Pow(zr + szp, 2) + Math.Pow(zi + szm, 2);
                                r[0, 1] = -2.0 * (zr + szp);
                                r[0, 2] = 1;
                                t[0, 0] = 0;
                                // The two sections share the bandpass numerator: together they
                                // give |p|^2 B^2 s^2, split as |p|^2 B on the first and B on the
                                // second.
                                t[0, 1] = (Wsin * Wsin + Wcos * Wcos) * (theta[1] - theta[0]);
                                t[0, 2] = 0;
                                r[1, 0] = Math.Pow(zr - szp, 2) + Math.Pow(zi - szm, 2);
                                r[1, 1] = 2.0 * (zr - szp);
                                r[1, 2] = 1;
                                t[1, 0] = 0;
                                t[1, 1] = theta[1] - theta[0];
                                t[1, 2] = 0;
                                SOS = 2;
                                break;
                        }
                        SectionOrder = 2;
                        break;

                    case 4: // bandstop

                        switch (Sections)
                        {
                            case 1:
                                // Bandstop from a real prototype pole: the same denominator as the
                                // bandpass case, with numerator s^2 + theta0 theta1, a
                                // transmission zero pair at the centre sqrt(theta0 theta1).
                                r[0, 0] = theta[0] * theta[1];
                                r[0, 1] = (theta[0] - theta[1]) * Wsin;
                                r[0, 2] = 1;
                                t[0, 0] = theta[0] * theta[1];
                                t[0, 1] = 0;
                                t[0, 2] = 1;
                                SOS = 1;
                                break;
                            case 2:
                                // For a pole pair the bandstop mapping uses p / |p|^2 (wsq =
                                // |p|^2) in place of p, so the same root formula applies with szp,
                                // szm, bb and thetapla scaled accordingly.
                                wsq = Wsin * Wsin + Wcos * Wcos;
                                szp = (theta[1] - theta[0]) * Wsin / (2 * wsq);
                                szm = (theta[1] - theta[0]) * Wcos / (2 * wsq);
                                bb = (Wsin * Wsin - Wcos * Wcos) * Math.Pow(theta[1] - theta[0], 2) / (4.0 * wsq * wsq) - theta[0] * theta[1];
                                thetapla = Wsin * Wcos * Math.Pow(theta[1] - theta[0], 2) / (2 * wsq * wsq);
                                w = Math.Sqrt(bb * bb + thetapla * thetapla);
                                Tau = Math.Atan2(thetapla, bb);
                                zr = Math.Sqrt(w) * Math.Cos(Tau / 2);
                                zi = Math.Sqrt(w) * Math.Sin(Tau / 2);

                                r[0, 0] = Math.Pow(zr + szp, 2) + Math.Pow(zi + szm, 2);
                                r[0, 1] = -2.0 * (zr + szp);
                                r[0, 2] = 1;
                                // Both sections carry the notch numerator s^2 + theta0 theta1, so
                                // the zero pair at the band centre appears twice.
                                t[0, 0] = theta[0] * theta[1];
                                t[0, 1] = 0;
                                t[0, 2] = 1;
                                r[1, 0] = Math.Pow(zr - szp, 2) + Math.Pow(zi - szm, 2);
                                r[1, 1] = 2.0 * (zr - szp);
                                r[1, 2] = 1;
                                t[1, 0] = theta[0] * theta[1];
                                t[1, 1] = 0;
                                t[1, 2] = 1;
                                SOS = 2;
                                break;
                        }
                        SectionOrder = 2;
                        break;
                }

                // Bilinear transform of each analog section: substituting s = 2(1 - z^-1)/(1 +
                // z^-1) and multiplying by (1 + z^-1)^2 turns coefficients c2, c1, c0 of s^2, s, 1
                // into 4c2 + 2c1 + c0, -8c2 + 2c0 and 4c2 - 2c1 + c0. i counts sections across all
                // s and advances with j.
                for (j = 0; j < SOS; i++, j++)
                {
                    switch (SectionOrder)
                    {
                        case 1:
                            // First-order form, multiplying by (1 + z^-1) only: 2c1 + c0 and -2c1
                            // + c0, with the z^-2 slots set to 0.
                            coeff[6 * i + 0] = 2.0 * t[j, 1] + t[j, 0];
                            coeff[6 * i + 1] = -2.0 * t[j, 1] + t[j, 0];
                            coeff[6 * i + 2] = 0;
                            coeff[6 * i + 3] = 2.0 * r[j, 1] + r[j, 0];
                            coeff[6 * i + 4] = -2.0 * r[j, 1] + r[j, 0];
                            coeff[6 * i + 5] = 0;
                            break;
                        case 2:
                            coeff[6 * i + 0] = 4.0 * t[j, 2] + 2.0 * t[j, 1] + t[j, 0];
                            coeff[6 * i + 1] = -8.0 * t[j, 2] + 2.0 * t[j, 0];
                            coeff[6 * i + 2] = 4.0 * t[j, 2] - 2.0 * t[j, 1] + t[j, 0];
                            coeff[6 * i + 3] = 4.0 * r[j, 2] + 2.0 * r[j, 1] + r[j, 0];
                            coeff[6 * i + 4] = -8.0 * r[j, 2] + 2.0 * r[j, 0];
                            coeff[6 * i + 5] = 4.0 * r[j, 2] - 2.0 * r[j, 1] + r[j, 0];
                            break;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Filters Data in place through every enabled filter, FilterEnabled holding one entry per
        /// filter. Lowpass and highpass get one design; bandpass and bandstop get one design per
        /// harmonic k, centred at k * Freq with width Band. All designs are Butterworth. Each
        /// section runs with zero initial conditions over the whole record and its output feeds the
        /// next section.
        /// </summary>
        public static void IIR_Filter(double[] Data, double SampFreq, IIR_FilterParams[] Filters, int[] FilterEnabled)
        {
            int i, j, k, n, Sections, Length;
            // The count built below serves only the Sections > 0 test; the multiplier Data.Length
            // / 5000 + 1 is at least 1 and does not change that outcome.
            Length = 5000;
            int maxharm = 0;
            double[] coeff = null;
            double[] x = new double[2];
            double[] din = new double[Data.Length];
            Sections = 0;

            for (j = 0; j < Filters.Length; j++)
            {
                // Only entries equal to LoadFilterOn with types 1 to 4 add sections.
                if (FilterEnabled[j] == (int)FilterStatus.LoadFilterOn)
                {
                    switch (Filters[j].Type)
                    {
                        case (int)TypeOfFilter.Lowpass:
                            Sections += (Filters[j].Order + 1) / 2;
                            break;
                        case (int)TypeOfFilter.Highpass:
                            Sections += (Filters[j].Order + 1) / 2;
                            break;
                        case (int)TypeOfFilter.Bandpass:
                            // Harmonics are limited so the top band edge k * Freq + Band / 2 stays
                            // at or below half the sample rate, e.g. SampFreq 1000, Band 20, Freq
                            // 100 gives 4.9, truncated to 4, so harmonics stop at 400 Hz even if
                            // Harm is larger.
                            maxharm = Math.Min(Filters[j].Harm, (int)(0.5 * (SampFreq - Filters[j].Band) / Filters[j].Freq));
                            Sections += maxharm * (Filters[j].Order + 1) / 2;
                            break;
                        case (int)TypeOfFilter.Bandstop:
                            maxharm = Math.Min(Filters[j].Harm, (int)(0.5 * (SampFreq - Filters[j].Band) / Filters[j].Freq));
                            Sections += maxharm * (Filters[j].Order + 1) / 2;
                            break;
                    }
                }
            }

            Sections *= Data.Length / Length + 1;

            if (Sections > 0)
            {
                for (j = 0; j < Filters.Length; j++)
                {
                    // Only types 1 to 4 are designed; the switches below have no case for other
                    // codes.
                    if ((Filters[j].Type > 0) && (Filters[j].Type < 5) && (FilterEnabled[j] == (int)FilterStatus.LoadFilterOn))
                    {
                        switch (Filters[j].Type)
                        {
                            case (int)TypeOfFilter.Lowpass:
                                maxharm = 1;
                                break;
                            case (int)TypeOfFilter.Highpass:
                                maxharm = 1;
                                break;
                            case (int)TypeOfFilter.Bandpass:
                                maxharm = Math.Min(Filters[j].Harm, (int)(0.5 * (SampFreq - Filters[j].Band) / Filters[j].Freq));
                                break;
                            case (int)TypeOfFilter.Bandstop:
                                maxharm = Math.Min(Filters[j].Harm, (int)(0.5 * (SampFreq - Filters[j].Band) / Filters[j].Freq));
                                break;
                        }

                        // A maxharm of 0 or less skips the filter entirely.
                        for (k = 1; k <= maxharm; k++)
                        {
                            switch (Filters[j].Type)
                            {
                                case (int)TypeOfFilter.Lowpass:
                                    // Hz to radians per sample, 2 pi f / SampFreq, e.g. 100 Hz at
                                    // 1000 Hz sampling is 0.628.
                                    x[0] = 2.0 * Math.PI * Filters[j].Freq / SampFreq;
                                    break;
                                case (int)TypeOfFilter.Highpass:
                                    x[0] = 2.0 * Math.PI * Filters[j].Freq / SampFreq;
                                    break;
                                case (int)TypeOfFilter.Bandpass:
                                    // Band edges of harmonic k: k * Freq minus and plus half of
                                    // Band.
                                    x[0] = 2.0 * Math.PI * (k * Filters[j].Freq - 0.5 * Filters[j].Band) / SampFreq;
                                    x[1] = 2.0 * Math.PI * (k * Filters[j].Freq + 0.5 * Filters[j].Band) / SampFreq;
                                    break;
                                case (int)TypeOfFilter.Bandstop:
                                    x[0] = 2.0 * Math.PI * (k * Filters[j].Freq - 0.5 * Filters[j].Band) / SampFreq;
                                    x[1] = 2.0 * Math.PI * (k * Filters[j].Freq + 0.5 * Filters[j].Band) / SampFreq;
                                    break;
                            }

                            // Design 0 and Ripple 0 select Butterworth.
                            IIR_FilterDesign(Filters[j].Type, Filters[j].Order, 0, 0, x, out coeff);
                            for (i = 0; i < coeff.Length / 6; i++)
                            {
                                // Divides each section by a0 so the recursion can omit it; a0 is
                                // overwritten last because the other divisions still read its
                                // original value.
                                coeff[0 + i * 6] = coeff[0 + i * 6] / coeff[3 + i * 6];
                                coeff[1 + i * 6] = coeff[1 + i * 6] / coeff[3 + i * 6];
                                coeff[2 + i * 6] = coeff[2 + i * 6] / coeff[3 + i * 6];
                                coeff[4 + i * 6] = coeff[4 + i * 6] / coeff[3 + i * 6];
                                coeff[5 + i * 6] = coeff[5 + i * 6] / coeff[3 + i * 6];
                                coeff[3 + i * 6] = 1.0;
                            }

                            for (i = 0; i < coeff.Length / 6; i++) // for each section
                            {
                                // The first two outputs use only samples that exist, treating
                                // input and output before index 0 as zero; Data must hold at least
                                // two samples.
                                din[0] = coeff[i * 6] * Data[0];
                                din[1] = coeff[0 + i * 6] * Data[1] + coeff[1 + i * 6] * Data[0] - coeff[4 + i * 6] * din[0];
                                for (n = 2; n < Data.Length; n++)
                                {
                                    // Direct form I: y[n] = b0 x[n] + b1 x[n-1] + b2 x[n-2] - a1
                                    // y[n-1] - a2 y[n-2]. din is a separate buffer because x[n-1]
                                    // and x[n-2] must stay unfiltered while y is written.
                                    din[n] = coeff[0 + i * 6] * Data[n] + coeff[1 + i * 6] * Data[n - 1] + coeff[2 + i * 6] * Data[n - 2] - coeff[4 + i * 6] * din[n - 1] - coeff[5 + i * 6] * din[n - 2];
                                }
                                // Copying back makes Data the input of the next section and, after
                                // the last one, the cascade's result.
                                for (n = 0; n < Data.Length; n++)
                                {
                                    Data[n] = din[n];
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Continues filtering from StartPoint on: RawData is the input, Output receives the
        /// result, and Output[StartPoint - 2] and Output[StartPoint - 1] act as previous outputs,
        /// so StartPoint must be at least 2 and Output as long as RawData. Filter selection,
        /// harmonic limits and designs follow IIR_Filter.
        /// </summary>
        public static void IIR_FilterContinue(int StartPoint, double[] Output, double[] RawData, double SampFreq, IIR_FilterParams[] Filters, int[] FilterEnabled)
        {
            int i, j, k, n, Sections, Length;
            Length = 5000;
            int maxharm = 0;
            double[] coeff = null;
            double[] Input = new double[RawData.Length];
            double[] x = new double[2];
            Sections = 0;

            // Input is copied from StartPoint - 2 on, so the first section reads its two earlier
            // input samples; entries before that stay zero and are never read.
            for (j = StartPoint - 2; j < Input.Length; j++)
            {
                Input[j] = RawData[j];
            }

            for (j = 0; j < Filters.Length; j++)
            {
                if (FilterEnabled[j] == (int)FilterStatus.LoadFilterOn)
                {
                    switch (Filters[j].Type)
                    {
                        case (int)TypeOfFilter.Lowpass:
                            Sections += (Filters[j].Order + 1) / 2;
                            break;
                        case (int)TypeOfFilter.Highpass:
                            Sections += (Filters[j].Order + 1) / 2;
                            break;
                        case (int)TypeOfFilter.Bandpass:
                            maxharm = Math.Min(Filters[j].Harm, (int)(0.5 * (SampFreq - Filters[j].Band) / Filters[j].Freq));
                            Sections += maxharm * (Filters[j].Order + 1) / 2;
                            break;
                        case (int)TypeOfFilter.Bandstop:
                            maxharm = Math.Min(Filters[j].Harm, (int)(0.5 * (SampFreq - Filters[j].Band) / Filters[j].Freq));
                            Sections += maxharm * (Filters[j].Order + 1) / 2;
                            break;
                    }
                }
            }

            Sections *= Input.Length / Length + 1;

            if (Sections > 0)
            {
                for (j = 0; j < Filters.Length; j++)
                {
                    if ((Filters[j].Type > 0) && (Filters[j].Type < 5) && (FilterEnabled[j] == (int)FilterStatus.LoadFilterOn))
                    {
                        switch (Filters[j].Type)
                        {
                            case (int)TypeOfFilter.Lowpass:
                                maxharm = 1;
                                break;
                            case (int)TypeOfFilter.Highpass:
                                maxharm = 1;
                                break;
                            case (int)TypeOfFilter.Bandpass:
                                maxharm = Math.Min(Filters[j].Harm, (int)(0.5 * (SampFreq - Filters[j].Band) / Filters[j].Freq));
                                break;
                            case (int)TypeOfFilter.Bandstop:
                                maxharm = Math.Min(Filters[j].Harm, (int)(0.5 * (SampFreq - Filters[j].Band) / Filters[j].Freq));
                                break;
                        }

                        for (k = 1; k <= maxharm; k++)
                        {
                            switch (Filters[j].Type)
                            {
                                case (int)TypeOfFilter.Lowpass:
                                    x[0] = 2.0 * Math.PI * Filters[j].Freq / SampFreq;
                                    break;
                                case (int)TypeOfFilter.Highpass:
                                    x[0] = 2.0 * Math.PI * Filters[j].Freq / SampFreq;
                                    break;
                                case (int)TypeOfFilter.Bandpass:
                                    x[0] = 2.0 * Math.PI * (k * Filters[j].Freq - 0.5 * Filters[j].Band) / SampFreq;
                                    x[1] = 2.0 * Math.PI * (k * Filters[j].Freq + 0.5 * Filters[j].Band) / SampFreq;
                                    break;
                                case (int)TypeOfFilter.Bandstop:
                                    x[0] = 2.0 * Math.PI * (k * Filters[j].Freq - 0.5 * Filters[j].Band) / SampFreq;
                                    x[1] = 2.0 * Math.PI * (k * Filters[j].Freq + 0.5 * Filters[j].Band) / SampFreq;
                                    break;
                            }

                            // Same design call and normalisation as in IIR_Filter.
                            IIR_FilterDesign(Filters[j].Type, Filters[j].Order, 0, 0, x, out coeff);
                            for (i = 0; i < coeff.Length / 6; i++)
                            {
                                coeff[0 + i * 6] = coeff[0 + i * 6] / coeff[3 + i * 6];
                                coeff[1 + i * 6] = coeff[1 + i * 6] / coeff[3 + i * 6];
                                coeff[2 + i * 6] = coeff[2 + i * 6] / coeff[3 + i * 6];
                                coeff[4 + i * 6] = coeff[4 + i * 6] / coeff[3 + i * 6];
                                coeff[5 + i * 6] = coeff[5 + i * 6] / coeff[3 + i * 6];
                                coeff[3 + i * 6] = 1.0;
                            }

                            for (i = 0; i < coeff.Length / 6; i++) // for each section
                            {
                                for (n = StartPoint; n < Input.Length; n++)
                                {
                                    // Same difference equation as IIR_Filter, but at n =
                                    // StartPoint the history comes from Input and Output at
                                    // StartPoint - 1 and StartPoint - 2 rather than zeros.
                                    Output[n] = coeff[i * 6] * Input[n] + coeff[1 + i * 6] * Input[n - 1] + coeff[2 + i * 6] * Input[n - 2] - coeff[4 + i * 6] * Output[n - 1] - coeff[5 + i * 6] * Output[n - 2];
                                }

                                // Copying from StartPoint - 2 makes the next section's input this
                                // section's output from StartPoint on, with the values Output
                                // holds before StartPoint as its history.
                                for (n = StartPoint - 2; n < Input.Length; n++)
                                {
                                    Input[n] = Output[n];
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Filters Output in place from StartPoint to its end, keeping each section's two-sample
        /// history in States between calls so consecutive blocks continue the same filter state.
        /// Filter selection and designs are as in IIR_Filter. The block must hold at least two
        /// samples.
        /// </summary>
        public static void IIR_FilterContinueInPlace(int StartPoint, double[] Output, double SampFreq, IIR_FilterParams[] Filters, int[] FilterEnabled, ref double[,] States)
        {
            int i, j, k, n, Sections, Length;
            Length = 5000;
            int maxharm = 0;
            double[] coeff = null;
            double[] x = new double[2];
            Sections = 0;

            double[] Input = new double[Output.Length];
            // Only samples from StartPoint on are copied; history comes from States, not from
            // earlier entries of the array.
            for (j = StartPoint; j < Input.Length; j++)
            {
                Input[j] = Output[j];
            }

            for (j = 0; j < Filters.Length; j++)
            {
                if (FilterEnabled[j] == (int)FilterStatus.LoadFilterOn)
                {
                    switch (Filters[j].Type)
                    {
                        case (int)TypeOfFilter.Lowpass:
                            Sections += (Filters[j].Order + 1) / 2;
                            break;
                        case (int)TypeOfFilter.Highpass:
                            Sections += (Filters[j].Order + 1) / 2;
                            break;
                        case (int)TypeOfFilter.Bandpass:
                            maxharm = Math.Min(Filters[j].Harm, (int)(0.5 * (SampFreq - Filters[j].Band) / Filters[j].Freq));
                            Sections += maxharm * (Filters[j].Order + 1) / 2;
                            break;
                        case (int)TypeOfFilter.Bandstop:
                            maxharm = Math.Min(Filters[j].Harm, (int)(0.5 * (SampFreq - Filters[j].Band) / Filters[j].Freq));
                            Sections += maxharm * (Filters[j].Order + 1) / 2;
                            break;
                    }
                }
            }

            Sections *= Input.Length / Length + 1;

            if (Sections > 0)
            {
                // Recounts sections exactly as the filtering pass will produce them; this pass and
                // that one must visit filters and harmonics in the same order for States row
                // indices to match.
                Sections = 0;
                for (j = 0; j < Filters.Length; j++)
                {
                    if ((Filters[j].Type > 0) && (Filters[j].Type < 5) && (FilterEnabled[j] == (int)FilterStatus.LoadFilterOn))
                    {
                        switch (Filters[j].Type)
                        {
                            case (int)TypeOfFilter.Lowpass:
                                maxharm = 1;
                                break;
                            case (int)TypeOfFilter.Highpass:
                                maxharm = 1;
                                break;
                            case (int)TypeOfFilter.Bandpass:
                                maxharm = Math.Min(Filters[j].Harm, (int)(0.5 * (SampFreq - Filters[j].Band) / Filters[j].Freq));
                                break;
                            case (int)TypeOfFilter.Bandstop:
                                maxharm = Math.Min(Filters[j].Harm, (int)(0.5 * (SampFreq - Filters[j].Band) / Filters[j].Freq));
                                break;
                        }

                        for (k = 1; k <= maxharm; k++)
                        {
                            switch (Filters[j].Type)
                            {
                                case (int)TypeOfFilter.Lowpass:
                                    x[0] = 2.0 * Math.PI * Filters[j].Freq / SampFreq;
                                    break;
                                case (int)TypeOfFilter.Highpass:
                                    x[0] = 2.0 * Math.PI * Filters[j].Freq / SampFreq;
                                    break;
                                case (int)TypeOfFilter.Bandpass:
                                    x[0] = 2.0 * Math.PI * (k * Filters[j].Freq - 0.5 * Filters[j].Band) / SampFreq;
                                    x[1] = 2.0 * Math.PI * (k * Filters[j].Freq + 0.5 * Filters[j].Band) / SampFreq;
                                    break;
                                case (int)TypeOfFilter.Bandstop:
                                    x[0] = 2.0 * Math.PI * (k * Filters[j].Freq - 0.5 * Filters[j].Band) / SampFreq;
                                    x[1] = 2.0 * Math.PI * (k * Filters[j].Freq + 0.5 * Filters[j].Band) / SampFreq;
                                    break;
                            }

                            // Designed here only to count its sections; the coefficients are
                            // recomputed in the next pass.
                            IIR_FilterDesign(Filters[j].Type, Filters[j].Order, 0, 0, x, out coeff);

                            for (i = 0; i < coeff.Length / 6; i++)
                            {
                                Sections++;
                            }
                        }
                    }
                }

                // One extra row holds the last two samples of the final output.
                Sections++;

                // A null array or a different size allocates a new zeroed array, so a change in
                // total section count resets all history; otherwise the previous call's history is
                // reused.
                if (States == null || States.Length != (Sections * 2))
                {
                    States = new double[Sections, 2];
                }

                Sections = 0;
                for (j = 0; j < Filters.Length; j++)
                {
                    if ((Filters[j].Type > 0) && (Filters[j].Type < 5) && (FilterEnabled[j] == (int)FilterStatus.LoadFilterOn))
                    {
                        switch (Filters[j].Type)
                        {
                            case (int)TypeOfFilter.Lowpass:
                                maxharm = 1;
                                break;
                            case (int)TypeOfFilter.Highpass:
                                maxharm = 1;
                                break;
                            case (int)TypeOfFilter.Bandpass:
                                maxharm = Math.Min(Filters[j].Harm, (int)(0.5 * (SampFreq - Filters[j].Band) / Filters[j].Freq));
                                break;
                            case (int)TypeOfFilter.Bandstop:
                                maxharm = Math.Min(Filters[j].Harm, (int)(0.5 * (SampFreq - Filters[j].Band) / Filters[j].Freq));
                                break;
                        }

                        for (k = 1; k <= maxharm; k++)
                        {
                            switch (Filters[j].Type)
                            {
                                case (int)TypeOfFilter.Lowpass:
                                    x[0] = 2 * Math.PI * Filters[j].Freq / SampFreq;
                                    break;
                                case (int)TypeOfFilter.Highpass:
                                    x[0] = 2 * Math.PI * Filters[j].Freq / SampFreq;
                                    break;
                                case (int)TypeOfFilter.Bandpass:
                                    x[0] = 2 * Math.PI * (k * Filters[j].Freq - 0.5 * Filters[j].Band) / SampFreq;
                                    x[1] = 2 * Math.PI * (k * Filters[j].Freq + 0.5 * Filters[j].Band) / SampFreq;
                                    break;
                                case (int)TypeOfFilter.Bandstop:
                                    x[0] = 2 * Math.PI * (k * Filters[j].Freq - 0.5 * Filters[j].Band) / SampFreq;
                                    x[1] = 2 * Math.PI * (k * Filters[j].Freq + 0.5 * Filters[j].Band) / SampFreq;
                                    break;
                            }

                            IIR_FilterDesign(Filters[j].Type, Filters[j].Order, 0, 0, x, out coeff);
                            for (i = 0; i < coeff.Length / 6; i++)
                            {
                                coeff[0 + i * 6] = coeff[0 + i * 6] / coeff[3 + i * 6];
                                coeff[1 + i * 6] = coeff[1 + i * 6] / coeff[3 + i * 6];
                                coeff[2 + i * 6] = coeff[2 + i * 6] / coeff[3 + i * 6];
                                coeff[4 + i * 6] = coeff[4 + i * 6] / coeff[3 + i * 6];
                                coeff[5 + i * 6] = coeff[5 + i * 6] / coeff[3 + i * 6];
                                coeff[3 + i * 6] = 1.0;
                            }

                            for (i = 0; i < coeff.Length / 6; i++) // for each section
                            {
                                // Row Sections holds this section's last two inputs and row
                                // Sections + 1 its last two outputs, since each section's output
                                // is the next one's input; the first two samples of the block take
                                // their history from these rows.
                                Output[StartPoint] = coeff[i * 6] * Input[StartPoint] + coeff[1 + i * 6] * States[Sections, 0] + coeff[2 + i * 6] * States[Sections, 1] - coeff[4 + i * 6] * States[Sections + 1, 0] - coeff[5 + i * 6] * States[Sections + 1, 1];
                                Output[StartPoint + 1] = coeff[i * 6] * Input[StartPoint + 1] + coeff[1 + i * 6] * Input[StartPoint] + coeff[2 + i * 6] * States[Sections, 0] - coeff[4 + i * 6] * Output[StartPoint] - coeff[5 + i * 6] * States[Sections + 1, 0];
                                for (n = StartPoint + 2; n < Input.Length; n++)
                                {
                                    Output[n] = coeff[0 + i * 6] * Input[n] + coeff[1 + i * 6] * Input[n - 1] + coeff[2 + i * 6] * Input[n - 2] - coeff[4 + i * 6] * Output[n - 1] - coeff[5 + i * 6] * Output[n - 2];
                                }

                                // The saved inputs are the array's last two elements, so the
                                // history always refers to the end of Output.
                                States[Sections, 0] = Input[(Input.Length - 1)];
                                States[Sections, 1] = Input[(Input.Length - 2)];
                                Sections++;

                                for (n = StartPoint; n < Input.Length; n++)
                                {
                                    Input[n] = Output[n];
                                }
                            }
                        }
                    }
                }

                // The final row stores the cascade's last two outputs, read by the last section as
                // its output history on the next call.
                States[Sections, 0] = Output[(Input.Length - 1)];
                States[Sections, 1] = Output[(Input.Length - 2)];
            }
        }

        /// <summary>
        /// Removes a component periodic at RunoutFreq from each of Sections equal blocks of Data.
        /// Several periods are averaged on a 10000-point grid by linear interpolation, and the
        /// average is subtracted from every sample of the block. Returns the mean square of the
        /// residual over the first and last 2000 samples of the first block.
        /// </summary>
        public static double RunoutRemove(double[] Data, double SampFreq, double RunoutFreq, int Sections, double PreTrigTime)
        {
            double trans = 0;
            // Period in samples, not necessarily whole, e.g. 25600 Hz sampling with 25 Hz runout
            // gives 1024.
            double Period = SampFreq / RunoutFreq;
            double[] Average;
            double fraction;
            double fr;
            double xi = 0;

            int j, i, b1, b2, Section, sl;
            int runavg = 10;
            int AverPoints = 10000;

            //' First, an average runout signal is calculated from the the first N periods. N is 2 for PreTrigPts > 2 * Period,
            //' otherwise N = 10.
            //' The average runout signal is then subtracted from the data and for conditioned data we also try to get the transmisson factor tr,
            //' which gives us a possibility to find low amplitudes after the transducer is retracted on the next runs.

            Average = new double[AverPoints];

            Sections = Math.Max(1, Sections); // At least one Section
            // Samples beyond Sections * sl are left unchanged.
            sl = Data.Length / Sections;
            // 2 ms are taken off the pre-trigger time, clamped at zero, before conversion to
            // samples.
            PreTrigTime -= 0.002;
            PreTrigTime = (PreTrigTime > 0) ? PreTrigTime : 0;
            int PreTrigPts = (int)(SampFreq * PreTrigTime);

            for (Section = 0; Section < Sections; Section++)
            {
                b1 = Section * sl;               // Get the start index of the section
                b2 = (Section + 1) * sl - 1;      // Get the end index of the section as well

                // With more than two periods before the trigger, the two periods at the block
                // start are averaged with no phase offset. Otherwise ten periods ending at the
                // block end are averaged, reading back about ten periods from the block's last
                // sample.
                if (PreTrigPts > 2 * Period)
                {
                    runavg = 2;
                    fr = 0;
                }
                else
                {
                    runavg = 10;
                    // fr is Period minus the remainder of sl modulo Period, the offset that maps
                    // block index i into the average taken from the block end; Period 100.5 and sl
                    // 1000 give remainder 95.5 and fr 5.0.
                    fr = Period - Period * (sl / Period - (int)(sl / Period));
                }

                for (i = 0; i < AverPoints; i++) // initialize average array to zero
                {
                    Average[i] = 0;
                }

                for (j = 1; j <= runavg; j++) // average for runavg runout periods
                {
                    for (i = 0; i < AverPoints; i++) // calculate array with average runout
                    {
                        if (PreTrigPts > 2 * Period)
                        {
                            // Sample position of grid point i in period j, split into an integer
                            // index and the fraction for interpolating toward the next sample.
                            xi = (int)Math.Floor(b1 + Period * (j - 1) + i * Period / AverPoints);
                            fraction = b1 + Period * (j - 1) + i * Period / AverPoints - xi;
                        }
                        else
                        {
                            xi = (int)Math.Floor(b2 - Period * j + i * Period / AverPoints);
                            fraction = b2 - Period * j + i * Period / AverPoints - xi;
                        }
                        // Reads Data[xi + 1], so the averaged stretch needs one sample of margin
                        // past its end.
                        Average[i] += Data[(int)xi] * (1 - fraction) + Data[(int)xi + 1] * fraction;
                    }
                }

                for (i = 0; i < AverPoints; i++)
                {
                    Average[i] = Average[i] / runavg;
                }

                for (i = 0; i < sl; i++) // subtract average from Data
                {
                    // Position of block sample i within the averaged period on the 10000-point
                    // grid; Period 100 and fr 0 put i = 25 exactly at point 2500 with fraction 0.
                    xi = (int)Math.Floor((double)(i + fr) * AverPoints / Period);
                    fraction = ((double)(i + fr) * AverPoints / Period) - xi;
                    // Both grid indices wrap modulo AverPoints, so samples after the first period
                    // reuse the same average.
                    Data[i + b1] = Data[i + b1] - Average[(int)(((double)(i + fr) * AverPoints / Period) % AverPoints)] * (1 - fraction) - Average[(int)((xi + 1) % AverPoints)] * fraction;
                }

                // The residual level comes from the first block only; it needs sl of at least
                // 2000, and when sl is below 4000 the two 2000-sample windows overlap.
                if (Section == 0)
                {
                    int t1 = 0;
                    int t2 = (sl - 2000);
                    trans = 0;
                    for (i = 0; i < 2000; i++) // only trans for first section
                    {
                        trans += Data[t1 + i] * Data[t1 + i];
                        trans += Data[t2 + i] * Data[t2 + i];
                    }
                    trans = trans / 4000;
                }
            }

            return trans;
        }

        /// <summary>
        /// Scales the first Length values of a spectrum by bin frequency N * dF: integration
        /// divides by 2 pi N dF, once or squared, and differentiation multiplies by it. Only values
        /// are scaled, no phase is changed. Null or empty Data, or an unknown IntegrationType,
        /// leaves Data unchanged; Length is capped at Data.Length.
        /// </summary>
        public static void IntegrateFD(double[] Data, int Length, double dF, int IntegrationType)
        {
            if (Data == null)
            {
                return;
            }

            if (Data.GetLength(0) < 1)
            {
                return;
            }

            if (Data.Length < Length)
            {
                Length = Data.Length;
            }

            int N;
            double w0;

            switch (IntegrationType)
            {
                case (int)Integration.IntegratedDividede: // int
                    // Bin 0 would divide by zero, so the loop starts at 1 and DC is cleared
                    // afterwards; with dF 1 Hz, bin 10 is divided by 62.8.
                    w0 = 1 / (dF * 2 * Math.PI);
                    for (N = 1; N < Length; N++)
                    {
                        Data[N] = Data[N] * w0 / N;
                    }
                    Data[0] = 0;

                    break;
                case (int)Integration.DoubleIntegratedDivided: // int^2
                    w0 = 1 / (dF * 2 * Math.PI * (dF * 2 * Math.PI));
                    for (N = 1; N < Length; N++)
                    {
                        Data[N] = Data[N] * w0 / (N * N);
                    }
                    Data[0] = 0;

                    break;
                case (int)Integration.Differentiated: // diff
                    w0 = dF * 2 * Math.PI;
                    for (N = 0; N < Length; N++)
                    {
                        // Bin 0 is multiplied by zero here, so DC vanishes too.
                        Data[N] = Data[N] * w0 * N;
                    }

                    break;
                case (int)Integration.DoubleDifferentiated: // diff^2
                    w0 = dF * 2 * Math.PI * (dF * 2 * Math.PI);
                    for (N = 0; N < Length; N++)
                    {
                        Data[N] = Data[N] * w0 * (N * N);
                    }

                    break;
            }
        }

        /// <summary>
        /// Adds a phase ramp 2 pi * Delay * N * dF to the second half of the first Length entries,
        /// the half where FFT's magnitude-phase format puts phases; the first half is unchanged.
        /// Zero Delay or null Data returns at once. Phases are not wrapped back into -pi..pi.
        /// </summary>
        public static void DelayFD(double[] Data, int Length, double dF, double Delay)
        {
            int N;

            if (Delay == 0)
            {
                return;
            }

            if ((Data == null))
            {
                return;
            }

            if (Length > Data.Length)
            {
                Length = Data.Length;
            }

            int j = (int)(Length * 0.5);

            for (N = 0; N < j; N++)
            {
                // Example: Delay 0.001 s, dF 10 Hz and N 5 (50 Hz) add 2 pi * 0.05 = 0.314 rad to
                // Data[j + 5].
                Data[N + j] += 2 * Math.PI * (Delay * (N * dF));
            }
        }

        /// <summary>
        /// Transforms the whole array; its length counts doubles, twice the number of complex
        /// points.
        /// </summary>
        public static void Four1(double[] DataArray, int isign)
        {
            int FFTLength = DataArray.Length;
            Four1(DataArray, FFTLength, isign);
        }

        /// <summary>
        /// In-place complex FFT of FFTLength / 2 points stored as interleaved real and imaginary
        /// parts; FFTLength counts doubles, and the point count must be a power of two, which is
        /// not checked here. isign 1 or -1 picks the exponent sign; no 1/N scaling is applied
        /// either way. Indices are 1-based with - 1 offsets into the array.
        /// </summary>
        public static void Four1(double[] DataArray, int FFTLength, int isign)
        {
            int n, mmax, m, j, istep, i;
            double wtemp, wr, wpr, wpi, wi, theta;
            double tempr, tempi;

            n = FFTLength;
            // Bit-reversal reordering: j steps through the bit-reversed partner of i, and each
            // pair is swapped once, only when j > i.
            j = 1;
            for (i = 1; i < n; i += 2)
            {
                if (j > i)
                {
                    tempr = DataArray[j - 1];
                    DataArray[j - 1] = DataArray[i - 1];
                    DataArray[i - 1] = tempr;
                    tempi = DataArray[j - 1 + 1];
                    DataArray[j - 1 + 1] = DataArray[i - 1 + 1];
                    DataArray[i - 1 + 1] = tempi;
                }
                m = n >> 1;
                while (m >= 2 && j > m)
                {
                    j -= m;
                    m = m >> 1;
                }
                j += m;
            }
            mmax = 2;
            // Butterfly passes: each pass doubles the transform size mmax by combining pairs of
            // half-size transforms with twiddle factor wr + j wi.
            while (n > mmax)
            {
                istep = mmax << 1;
                theta = isign * (6.28318530717959f / mmax);
                wtemp = System.Math.Sin(0.5 * theta);
                // wpr = -2 sin^2(theta/2) = cos(theta) - 1 and wpi = sin(theta) let the twiddle
                // advance by theta per step using multiplications instead of new sin and cos
                // calls.
                wpr = -2.0 * wtemp * wtemp;
                wpi = System.Math.Sin(theta);
                wr = 1.0;
                wi = 0.0;
                for (m = 1; m < mmax; m += 2)
                {
                    for (i = m; i <= n; i += istep)
                    {
                        j = i + mmax;
                        tempr = wr * DataArray[j - 1] - wi * DataArray[j - 1 + 1];
                        tempi = wr * DataArray[j - 1 + 1] + wi * DataArray[j - 1];
                        DataArray[j - 1] = DataArray[i - 1] - tempr;
                        DataArray[j - 1 + 1] = DataArray[i - 1 + 1] - tempi;
                        DataArray[i - 1] += tempr;
                        DataArray[i - 1 + 1] += tempi;
                    }
                    // theta holds the old wr as a temporary, since the wi update needs it.
                    theta = wr;
                    wr = wr * wpr - wi * wpi + wr;
                    wi = wi * wpr + theta * wpi + wi;
                }
                mmax = istep;
            }
        }

        /// <summary>
        /// Uses the whole array as the transform length.
        /// </summary>
        public static void FFT(double[] DataArray, int WindowType, int Format)
        {
            if (DataArray == null)
            {
                return;
            }
            FFT(DataArray, DataArray.Length, WindowType, Format);
        }

        /// <summary>
        /// Real FFT of FFTLength samples in place: applies the chosen window, transforms the
        /// samples as FFTLength / 2 complex points with Four1, then separates the spectrum of the
        /// real signal. FFTLength must be a power of two no longer than the array, else nothing
        /// happens. Format 0 leaves magnitudes in the first half and phases in radians in the
        /// second, Format 1 power in place of magnitude; any other Format leaves the packed complex
        /// spectrum without window correction.
        /// </summary>
        public static void FFT(double[] DataArray, int FFTLength, int WindowType, int Format)
        {
            int i, j, k;
            double wr, wi, wpr, wpi, wtemp, theta;
            double c1, c2, h1r, h1i;
            int ndim, nn, n2p1;
            double Win = 0.5;
            double Win2 = -0.5;
            double WindowCorrection = 1.0;

            if (DataArray == null)
            {
                return;
            }

            if (DataArray.Length < FFTLength)
            {
                return;
            }

            // Rounded base-2 logarithm; 1000 rounds to 10, and 2^10 = 1024 differs, so 1000 is
            // rejected.
            nn = (int)(Math.Log(FFTLength) / Math.Log(2.0) + 0.5);

            if (Math.Pow(2.0, nn) != FFTLength)
            {
                return;
            }

            ndim = FFTLength / 2;

            switch (WindowType)
            {
                case 0:     //  USE_RECTANGULAR:
                    WindowCorrection = 1;
                    break;
                case 1:     //  USE_HAMMING:
                    for (i = 0; i < FFTLength; i++)
                    {
                        theta = 2.0 * Math.PI * ((double)i / FFTLength);
                        DataArray[i] = DataArray[i] * (0.54 - 0.46 * (double)Math.Cos(theta));
                    }
                    // Each correction is the inverse of the window's constant term, its mean
                    // value, which restores the amplitude of a bin-centred sinusoid; Hann, with
                    // mean 0.5, gets 2.
                    WindowCorrection = 1.0 / 0.54;
                    break;
                case 2:     // USE_HANN:
                    for (i = 0; i < FFTLength; i++)
                    {
                        theta = 2.0 * Math.PI * ((double)i / FFTLength);
                        DataArray[i] = DataArray[i] * (0.5 - 0.5 * (double)Math.Cos(theta));
                    }
                    WindowCorrection = 2;
                    break;
                case 3:     // USE_BLACKMAN:
                    for (i = 0; i < FFTLength; i++)
                    {
                        theta = 2.0 * Math.PI * (i / (double)FFTLength);
                        DataArray[i] = DataArray[i] * (0.42 - 0.5 * (double)Math.Cos(theta) + 0.08 * (double)Math.Cos(2.0 * theta));
                    }
                    WindowCorrection = 1.0 / 0.42;
                    break;
                case 4:     //  USE_NUTTALL:
                    for (i = 0; i < FFTLength; i++)
                    {
                        theta = 2.0 * Math.PI * ((double)i / FFTLength);
                        DataArray[i] = DataArray[i] * (0.2810639 - 0.5208972 * (double)Math.Cos(theta) + 0.1980399 * (double)Math.Cos(2.0 * theta));
                    }
                    WindowCorrection = 1.0 / 0.2810639;
                    break;
            }

            // Twiddle step pi / ndim for separating the spectrum after Four1.
            theta = 3.14159265f / ndim;
            Four1(DataArray, FFTLength, 1);
            wpi = Math.Sin(0.5 * theta);
            wpr = -2.0 * wpi * wpi;
            wi = Math.Sin(theta);
            wr = 1.0 + wpr;
            wpi = wi;
            n2p1 = FFTLength + 3;
            // Each bin pair k and ndim - k is split into the parts from even-indexed samples (c1,
            // c2) and odd-indexed samples (h1r, h1i), then recombined with the twiddle into the
            // spectrum of the real input.
            for (i = 2; i <= FFTLength >> 2; i++)
            {
                j = 2 * i - 1;
                k = n2p1 - (j + 1);
                c1 = Win * (DataArray[j - 1] + DataArray[k - 1]);
                c2 = Win * (DataArray[j - 1 + 1] - DataArray[k - 1 + 1]);
                h1r = -Win2 * (DataArray[j - 1 + 1] + DataArray[k - 1 + 1]);
                h1i = Win2 * (DataArray[j - 1] - DataArray[k - 1]);
                DataArray[j - 1] = c1 + wr * h1r - wi * h1i;
                DataArray[j - 1 + 1] = c2 + wr * h1i + wi * h1r;
                DataArray[k - 1] = c1 - wr * h1r + wi * h1i;
                DataArray[k - 1 + 1] = -c2 + wr * h1i + wi * h1r;
                wtemp = wr;
                wr = wr * wpr - wi * wpi + wr;
                wi = wi * wpr + wtemp * wpi + wi;
            }

            // DC and Nyquist are both real, so they share one pair: index 0 gets the DC value and
            // index 1 the Nyquist value.
            DataArray[0] = (c1 = DataArray[0]) + DataArray[1];
            DataArray[1] = c1 - DataArray[1];

            // Negates the imaginary parts from bin 1 upward, flipping the phase sign of Four1's
            // forward result.
            for (i = 4; i <= FFTLength; i += 2)
            {
                DataArray[i - 1] = -DataArray[i - 1];
            }

            double[] Complex = new double[FFTLength];

            for (i = 0; i < FFTLength; i++)
            {
                Complex[i] = DataArray[i] * WindowCorrection;
            }

            if (Format == 0) // magnitude - phase
            {
                for (i = 0; i < ndim; i++)
                {
                    // Dividing by ndim turns a bin-centred sinusoid of amplitude A, whose bin
                    // magnitude is A * ndim, back into A: 1024 points and amplitude 1 give 512 /
                    // 512 = 1. For i = 0 the packed DC and Nyquist values are treated as one
                    // complex value.
                    DataArray[i] = Math.Sqrt(Complex[i * 2] * Complex[i * 2] + Complex[i * 2 + 1] * Complex[i * 2 + 1]) / ndim;
                    DataArray[i + ndim] = Math.Atan2(Complex[i * 2 + 1], Complex[i * 2]);
                }
            }

            if (Format == 1) // power - phase 
            {
                for (i = 0; i < (ndim); i++)
                {
                    // Squared magnitude with the matching scale, divided by ndim squared.
                    DataArray[i] = (Complex[i * 2] * Complex[i * 2] + Complex[i * 2 + 1] * Complex[i * 2 + 1]) / ((double)ndim * ndim);
                    DataArray[i + ndim] = Math.Atan2(Complex[i * 2 + 1], Complex[i * 2]);
                }
            }
        }

        /// <summary>
        /// Inverse of FFT's packed real transform over the whole array, whose length must be a
        /// power of two. Format 0 first turns the magnitude and phase halves back into interleaved
        /// complex values; any other Format takes the array as already packed complex. Real samples
        /// are left in place, and no division by the length is applied here.
        /// </summary>
        public static void IFFT(double[] DataArray, int Format)
        {
            int i, j, k, n;
            double wr, wi, wpr, wpi, wtemp, theta;
            double c1, c2, h1r, h1i;
            int ndim, nn, n2p1;
            double Win = 0.5;

            if (DataArray == null)
            {
                return;
            }

            n = DataArray.Length;

            nn = (int)(Math.Log(n) / Math.Log(2.0) + 0.5);

            if (Math.Pow(2.0, nn) != n)
            {
                return;
            }

            ndim = n / 2;

            if (Format == 0) // magnitude - phase
            {
                double[] Complex = new double[n];
                for (i = 0; i < ndim; i++)
                {
                    // Bin 0's magnitude and phase become the packed DC and Nyquist pair, as FFT
                    // stores them.
                    Complex[i * 2] = DataArray[i] * Math.Cos(DataArray[i + ndim]);
                    Complex[i * 2 + 1] = DataArray[i] * Math.Sin(DataArray[i + ndim]);
                }
                for (i = 0; i < n; i++)
                {
                    DataArray[i] = Complex[i];
                }
            }

            // The negative twiddle angle runs FFT's separation step backwards, rebuilding the
            // packed half-length complex form that the inverse Four1 expects.
            theta = -3.14159265f / (n >> 1);
            wpi = Math.Sin(0.5 * theta);
            wpr = -2.0 * wpi * wpi;
            wi = Math.Sin(theta);
            wr = 1.0 + wpr;
            wpi = wi;
            n2p1 = n + 3;
            for (i = 2; i <= n >> 2; i++)
            {
                j = 2 * i - 1;
                k = n2p1 - (j + 1);
                c1 = 0.5 * (DataArray[j - 1] + DataArray[k - 1]);
                c2 = 0.5 * (DataArray[j - 1 + 1] - DataArray[k - 1 + 1]);
                h1r = -Win * (DataArray[j - 1 + 1] + DataArray[k - 1 + 1]);
                h1i = Win * (DataArray[j - 1] - DataArray[k - 1]);
                DataArray[j - 1] = c1 + wr * h1r - wi * h1i;
                DataArray[j - 1 + 1] = c2 + wr * h1i + wi * h1r;
                DataArray[k - 1] = c1 - wr * h1r + wi * h1i;
                DataArray[k - 1 + 1] = -c2 + wr * h1i + wi * h1r;
                wtemp = wr;
                wr = wr * wpr - wi * wpi + wr;
                wi = wi * wpr + wtemp * wpi + wi;
            }

            // Undoes FFT's DC and Nyquist packing, halving both before the inverse transform.
            DataArray[0] = Win * ((c1 = DataArray[0]) + DataArray[1]);
            DataArray[1] = Win * (c1 - DataArray[1]);
            Four1(DataArray, -1);
        }
    }
    /// <summary>
    /// Type codes 1 to 4, matched by the Type switches in IIR_FilterDesign and the filter loops.
    /// </summary>
    public enum TypeOfFilter
    {
        Lowpass = 1,
        Highpass = 2,
        Bandpass = 3,
        Bandstop = 4
    }

    /// <summary>
    /// Each FilterEnabled entry is compared with LoadFilterOn; any other value excludes that
    /// filter.
    /// </summary>
    public enum FilterStatus
    {
        LoadFilterOff = 0,
        LoadFilterOn = 1
    }

    /// <summary>
    /// ChannelIntegrate codes; 0 leaves the spectrum as it is.
    /// </summary>
    public enum Integration
    {
        /// <summary>
        /// Values select IntegrateFD's branches: 1 and 2 divide by the bin frequency in rad/s once
        /// or squared, 3 and 4 multiply by it once or squared.
        /// </summary>
        IntegratedDividede = 1,
        DoubleIntegratedDivided = 2,
        Differentiated = 3,
        DoubleDifferentiated = 4
    }
}
