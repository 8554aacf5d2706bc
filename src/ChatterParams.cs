/*
 * Holds one run's chatter detection settings and results, sets their defaults, copies them, and
 * saves and loads them as a ChatterParameters XML element. The Mapping table drives the scalar
 * fields: FileWrite writes one element per row through ParseData.ToString, and FileRead hands each
 * matching element to ParseData.FromString. The array fields are written and parsed by hand as
 * space-separated lists. Both methods switch the thread's culture to a copy with "." as decimal
 * separator while they run and then restore the caller's culture, so a file reads the same
 * whatever separator the machine uses.
 */
using System;
using System.Linq;
using System.Xml;
using System.Threading;
using System.Globalization;

namespace harmonizer_mobile
{
    /// <summary>
    /// Chatter detection settings and results of one run. Frequencies are in Hz; FFTSize is the
    /// exponent of the FFT length (14, 16 or 18). These are fields, because callers pass them as
    /// ref and out.
    /// </summary>
    public class ChatterParams
    {
        /// <summary>
        /// Each row holds the field name, a label, the element name and a format code; columns 0
        /// and 2 differ only where the element carries a unit suffix such as _hz, _rpm or _pct. The
        /// array fields have no row and are handled by name in FileRead and FileWrite, so a new
        /// scalar field needs only a row here to be saved and loaded, while a new array needs code
        /// in both methods.
        /// </summary>
        public static string[,] Mapping = new string[,]
        {
            {"ChatterStatus","Chatter Status","ChatterStatus", "I"},
            {"HarmonizerSpeed","Harmonizer Speed","HarmonizerSpeed_rpm", "I"},
            {"ResonanceFreq","Resonance Frequency","ResonanceFreq_hz", "F6"},
            {"ResonanceMag","Resonance Magnitude","ResonanceMag", "F6"},
            {"RegulationStrategy","Regulation Strategy","RegulationStrategy", "I"},
            {"FFTSize","FFT Size","FFTSize", "I"},
            {"FFTStepOver","FFT Step Over","FFTStepOver", "I"},
            {"DynamicThreshold","Threshold Method","DynamicThreshold", "I"},
            {"EstimationFactor","Estimation Factor","EstimationFactor", "F6"},
            {"ChatterMin","Chatter Frequency Min","ChatterMin_hz", "I"},
            {"ChatterMax","Chatter Frequency Max","ChatterMax_hz", "I"},
            {"AlarmCrosses","Alarm Crosses","AlarmCrosses", "I"},
            {"SpindleSpeedTune","Spindle Speed Tune","SpindleSpeedTune", "I"},
            {"SpindleFilterEnable","Spindle Filter Enable","SpindleFilterEnable", "I"},
            {"BackgroundFiltersEnable","Background Filters Enable","BackgroundFiltersEnable", "I"},
            {"SpindleFilterWidth","Spindle Filter Width","SpindleFilterWidth_pct", "I"},
            {"SigProcWindow","Window","SigProcWindow", "I"},
            {"PSDFilter","Spectrum Format","PSDFilter", "I"},
            {"ChannelCombineTime","Channel Combine","ChannelCombineTime", "I"},
            {"ResonanceHarmonics","Resonance Harmonics","ResonanceHarmonics", "I"},
            {"ResonanceAlarmCrosses","Resonance Alarm Crosses","ResonanceAlarmCrosses", "I"},
            {"ResonanceSOH","Resonance Sum Of Harmonics","ResonanceSOH", "F6"},
            {"ResonanceValue","Resonance Value","ResonanceValue", "F6"},
            {"ResonanceRatio","Resonance Ratio","ResonanceRatio", "F6"},
            {"ResonanceLobeWidth","Resonance Lobe Width","ResonanceLobeWidth_pct", "F6"},
            {"ResonanceRPMIncrements","Resonance RPM Increments","ResonanceRPMIncrements_pct", "F6"},
            {"MaxLobe","Max Lobe","MaxLobe", "I"},
            {"LobeSizeMin","Lobe Size Min","LobeSizeMin", "F6"},
            {"LobeSizeMax","Lobe Size Max","LobeSizeMax", "F6"},
            {"PDSpeedFactor","PD Speed Factor","PDSpeedFactor", "F6"},
        };

        // Results
        public int ChatterStatus;           // 0 stable, 1 chatter, 2 resonance, else uncertain
        public int HarmonizerSpeed;         // recommended speed, rpm
        /// <summary>
        /// Holds five zeros until a run fills it; FileRead replaces the array with as many values
        /// as the file lists.
        /// </summary>
        public double[] ChatterFreq;
        public double[] ChatterMag;
        public double ResonanceFreq;
        public double ResonanceMag;

        // Settings
        public int RegulationStrategy;      // RegStrategy
        public int FFTSize;
        public int FFTStepOver;
        public int DynamicThreshold;        // 0 fixed, 1 estimated from the cut, 2 background noise
        /// <summary>
        /// Holds one value by default; after a read its length comes from the file, not from this
        /// default.
        /// </summary>
        public double[] ThresholdValues;
        public double OldThreshold;         // single threshold of older files, -1 when absent
        public double EstimationFactor;
        public int ChatterMin;
        public int ChatterMax;
        public int AlarmCrosses;
        public int SpindleSpeedTune;
        public int SpindleFilterEnable;
        public int BackgroundFiltersEnable;
        public int SpindleFilterWidth;      // percent
        public int SigProcWindow;
        public int PSDFilter;
        /// <summary>
        /// Each of these arrays has two entries by default, but each of the four takes its own
        /// length from the file, so nothing here keeps them equal.
        /// </summary>
        public double[] ChannelScaling;
        public int[] ChannelUnits;
        public int[] ChannelIntegrate;
        public double[] ChannelDelay;
        public int ChannelCombineTime;
        public int ResonanceHarmonics;
        public int ResonanceAlarmCrosses;
        public double ResonanceSOH;
        public double ResonanceValue;
        public double ResonanceRatio;
        public double ResonanceLobeWidth;
        public double ResonanceRPMIncrements;
        public int MaxLobe;
        public double LobeSizeMin;
        public double LobeSizeMax;
        public double PDSpeedFactor;

        /// <summary>
        /// After a read, these defaults stay wherever the file has no matching element, since
        /// FileRead only assigns the elements it finds.
        /// </summary>
        public ChatterParams()
        {
            ChatterStatus = 0;
            HarmonizerSpeed = 0;
            ChatterFreq = new double[5];
            ChatterMag = new double[5];
            ResonanceFreq = 0;
            ResonanceMag = 0;

            RegulationStrategy = (int)RegStrategy.Simple;
            FFTSize = 14;
            FFTStepOver = 2;
            DynamicThreshold = 0;
            ThresholdValues = new double[] { 20000 };
            OldThreshold = -1;
            EstimationFactor = 5;
            ChatterMin = 100;
            ChatterMax = 5000;
            AlarmCrosses = 1;
            SpindleSpeedTune = 1;
            SpindleFilterEnable = 1;
            BackgroundFiltersEnable = 1;
            SpindleFilterWidth = 5;
            SigProcWindow = 2;
            PSDFilter = 0;
            ChannelScaling = new double[] { 1, 1 };
            ChannelUnits = new int[] { 1, 1 };
            ChannelIntegrate = new int[] { 0, 0 };
            ChannelDelay = new double[] { 0, 0 };
            ChannelCombineTime = 0;
            ResonanceHarmonics = 10;
            ResonanceAlarmCrosses = 1;
            ResonanceSOH = 200000;
            ResonanceValue = 100000;
            ResonanceRatio = 2;
            ResonanceLobeWidth = 10;
            ResonanceRPMIncrements = 5;
            MaxLobe = 5;
            LobeSizeMin = 0.8;
            LobeSizeMax = 1.2;
            PDSpeedFactor = 1;
        }

        /// <summary>
        /// Any value other than 0, 1 or 2, negatives included, gives Uncertain.
        /// </summary>
        public string ChatterStatusString()
        {
            switch (ChatterStatus)
            {
                case 0: return "Stable";
                case 1: return "Chatter";
                case 2: return "Resonance";
                default: return "Uncertain";
            }
        }

        /// <summary>
        /// Deep copy; copying an object onto itself leaves it as it was.
        /// </summary>
        public void Copy(ChatterParams cp)
        {
            // Walks the public fields by reflection, so a field added to the class is copied
            // without changing this method. A null cp throws on the first instance field.
            foreach (var field in typeof(ChatterParams).GetFields())
            {
                // Static fields such as Mapping belong to the class, not to either object, so they
                // are left alone.
                if (field.IsStatic) continue;
                object value = field.GetValue(cp);
                // Arrays are cloned so the two objects do not share them. A shallow clone is
                // enough because every array field holds numbers, and a null array is copied as
                // null.
                field.SetValue(this, value is Array a ? a.Clone() : value);
            }
        }

        /// <summary>
        /// Reads the Index-th ChatterParameters element. Returns 0, 1 if an element failed to
        /// parse (the others still load), or -1 if there is no such element.
        /// </summary>
        public int FileRead(XmlDocument Doc, int Index)
        {
            int bad = 0;
            // Counts ChatterParameters elements in document order across the whole document, so
            // Index 1 is the second such block, for example the second run's.
            XmlNodeList Nodes = Doc.GetElementsByTagName("ChatterParameters");
            if (Nodes == null || Nodes.Count <= Index) return (-1);

            // Two clones are needed: fmt gets the "." separator and becomes current, while actual
            // keeps the caller's settings so they can be restored at the end.
            CultureInfo fmt = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            CultureInfo actual = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            fmt.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = fmt;

            for (XmlNode child = Nodes[Index].FirstChild; child != null; child = child.NextSibling)
            {
                try
                {
                    // Splits on spaces and drops empty entries, so "1.5  2" gives two items and an
                    // empty element gives an empty array in the list cases below.
                    string[] items = child.InnerXml.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    switch (child.Name)
                    {
                        // The older single-value element goes to OldThreshold and leaves
                        // ThresholdValues as it was.
                        case "Threshold": OldThreshold = ParseXML.GetDouble(child.InnerXml); break;
                        case "ThresholdValues": ThresholdValues = items.Select(ParseXML.GetDouble).ToArray(); break;
                        case "ChatterFreq_hz": ChatterFreq = items.Select(ParseXML.GetDouble).ToArray(); break;
                        case "ChatterMag": ChatterMag = items.Select(ParseXML.GetDouble).ToArray(); break;
                        case "ChannelScaling": ChannelScaling = items.Select(ParseXML.GetDouble).ToArray(); break;
                        case "ChannelDelay_s": ChannelDelay = items.Select(ParseXML.GetDouble).ToArray(); break;
                        // Integer lists go through Convert.ToInt32, so a value such as "1.0"
                        // throws and marks the read bad.
                        case "ChannelUnits": ChannelUnits = items.Select(s => Convert.ToInt32(s)).ToArray(); break;
                        case "ChannelIntegrate": ChannelIntegrate = items.Select(s => Convert.ToInt32(s)).ToArray(); break;
                        // Any other element is looked up by its name in column 2; an element with
                        // no matching row is skipped without setting bad.
                        default:
                            for (int i = 0; i < Mapping.GetLength(0); i++)
                            {
                                if (Mapping[i, 2] == child.Name)
                                    ParseData.FromString(this, Mapping[i, 0], child.InnerText, Mapping[i, 3]);
                            }
                            break;
                    }
                }
                catch
                {
                    bad = 1;
                }
            }
            // Runs after the loop; the per-element catch keeps a parse error from skipping this
            // restore.
            Thread.CurrentThread.CurrentCulture = actual;
            return bad;
        }

        public void FileWrite(XmlTextWriter w)
        {
            CultureInfo fmt = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            CultureInfo actual = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            fmt.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = fmt;

            // Scalars from Mapping come first, then the arrays; the order does not matter to
            // FileRead, which matches elements by name.
            w.WriteStartElement("", "ChatterParameters", "");
            for (int i = 0; i < Mapping.GetLength(0); i++)
                w.WriteElementString(Mapping[i, 2], ParseData.ToString(this, Mapping[i, 0], Mapping[i, 2], Mapping[i, 3]));
            // Arrays are joined by single spaces in the "R" round-trip format, so FileRead gets
            // back the same doubles; for example, {1, 0.5} becomes "1 0.5". OldThreshold is not
            // written, so a file saved here carries only ThresholdValues.
            w.WriteElementString("ThresholdValues", string.Join(" ", ThresholdValues.Select(v => v.ToString("R"))));
            w.WriteElementString("ChatterFreq_hz", string.Join(" ", ChatterFreq.Select(v => v.ToString("R"))));
            w.WriteElementString("ChatterMag", string.Join(" ", ChatterMag.Select(v => v.ToString("R"))));
            w.WriteElementString("ChannelScaling", string.Join(" ", ChannelScaling.Select(v => v.ToString("R"))));
            w.WriteElementString("ChannelDelay_s", string.Join(" ", ChannelDelay.Select(v => v.ToString("R"))));
            w.WriteElementString("ChannelUnits", string.Join(" ", ChannelUnits));
            w.WriteElementString("ChannelIntegrate", string.Join(" ", ChannelIntegrate));
            w.WriteEndElement();

            Thread.CurrentThread.CurrentCulture = actual;
        }
    }
}
