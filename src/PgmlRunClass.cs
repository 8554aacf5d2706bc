/*
 * Holds one cutting test for the PGML model: its cut parameters, whether it chattered, the
 * weighted samples and a grid of stable probabilities. Copy makes an independent copy, and
 * FileWrite and FileRead save and load a PgmlRunParameters element with numbers in round-trip form
 * under a culture using "." as decimal separator. Lists are space-separated text built by Text and
 * split by Doubles. The grid is written as one Speed child per row, and each sample as a Sample
 * child carrying a Weight attribute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;

namespace harmonizer_mobile
{
    /// <summary>
    /// One PGML cutting test: the tested (or proposed) speed, depth, width and chip load, its
    /// outcome, the posterior samples and the shaded lobing diagram built from them.
    /// </summary>
    public class PgmlRunClass
    {
        /// <summary>
        /// Never null after construction; FileRead replaces it only when the file has a Samples
        /// element.
        /// </summary>
        public List<PgmlSampleClass> Samples;
        public double[,] ShadedLobes;       // stable probability, [RpmSteps, ApSteps]
        public int Stable;                  // 0 stable, 1 chatter
        public double RPM;
        public double Ap;                   // m
        public double Ae;                   // m
        public double Fz;                   // m/tooth
        public double MRR;
        public int FeedDirection;
        public double[] ChatterFrequency;   // Hz, null when none was measured

        public PgmlRunClass()
        {
            Samples = new List<PgmlSampleClass>();
            ShadedLobes = null;
            ChatterFrequency = null;
        }

        /// <summary>
        /// Deep copy; copying a run onto itself leaves it as it was.
        /// </summary>
        public void Copy(PgmlRunClass r)
        {
            // The copy is built in a separate list and assigned at the end, so r may be this
            // object without the loop reading the list it is filling.
            List<PgmlSampleClass> samples = new List<PgmlSampleClass>();
            foreach (PgmlSampleClass s in r.Samples)
            {
                // Each sample is created from the values of s and then takes the rest of s through
                // its own Copy.
                PgmlSampleClass c = new PgmlSampleClass(s.Values);
                c.Copy(s);
                samples.Add(c);
            }
            Samples = samples;
            // The ?. operator keeps a missing grid or frequency list null; otherwise the clone is
            // a full copy, since the arrays hold doubles.
            ShadedLobes = (double[,])r.ShadedLobes?.Clone();
            ChatterFrequency = (double[])r.ChatterFrequency?.Clone();
            Stable = r.Stable;
            RPM = r.RPM;
            Ap = r.Ap;
            Ae = r.Ae;
            Fz = r.Fz;
            MRR = r.MRR;
            FeedDirection = r.FeedDirection;
        }

        public int FileRead(XmlNode Node)
        {
            // Returns -1 for a missing node or one with another name; children with unknown names
            // are ignored.
            if (Node == null || Node.Name != "PgmlRunParameters") return (-1);
            CultureInfo fmt = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            CultureInfo actual = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            fmt.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = fmt;
            int bad = 0;
            for (XmlNode child = Node.FirstChild; child != null; child = child.NextSibling)
            {
                try
                {
                    switch (child.Name)
                    {
                        case "Stable": Stable = Convert.ToInt32(child.InnerXml); break;
                        case "Speed_rpm": RPM = ParseXML.GetDouble(child.InnerXml); break;
                        case "DepthOfCut_m": Ap = ParseXML.GetDouble(child.InnerXml); break;
                        case "WidthOfCut_m": Ae = ParseXML.GetDouble(child.InnerXml); break;
                        case "ChipLoad_m": Fz = ParseXML.GetDouble(child.InnerXml); break;
                        case "MRR": MRR = ParseXML.GetDouble(child.InnerXml); break;
                        case "FeedDirection": FeedDirection = Convert.ToInt32(child.InnerXml); break;
                        case "ChatterFrequency_hz": ChatterFrequency = Doubles(child.InnerXml); break;
                        case "ShadedLobes":
                            // Each child is one row, and the grid takes its width from the first
                            // row. Rows "0.1 0.2" and "0.3" give a 2 by 2 grid with a zero at [1,
                            // 1], while a row longer than the first throws and marks the read bad.
                            double[][] rows = child.ChildNodes.Cast<XmlNode>().Select(n => Doubles(n.InnerXml)).ToArray();
                            ShadedLobes = new double[rows.Length, rows.Length > 0 ? rows[0].Length : 0];
                            for (int i = 0; i < rows.Length; i++)
                                for (int j = 0; j < rows[i].Length; j++) ShadedLobes[i, j] = rows[i][j];
                            break;
                        case "Samples":
                            // The list is replaced, not extended. A Sample without a Weight
                            // attribute throws, which ends this element with only the samples
                            // before it kept.
                            Samples = new List<PgmlSampleClass>();
                            foreach (XmlNode n in child.ChildNodes)
                            {
                                PgmlSampleClass s = new PgmlSampleClass(Doubles(n.InnerXml));
                                s.Weight = Convert.ToInt32(n.Attributes["Weight"].Value);
                                Samples.Add(s);
                            }
                            break;
                    }
                }
                catch
                {
                    bad = 1;
                }
            }
            Thread.CurrentThread.CurrentCulture = actual;
            return bad;
        }

        public void FileWrite(XmlTextWriter w)
        {
            CultureInfo fmt = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            CultureInfo actual = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            fmt.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = fmt;

            w.WriteStartElement("", "PgmlRunParameters", "");
            w.WriteElementString("Stable", Stable.ToString());
            w.WriteElementString("Speed_rpm", RPM.ToString("R"));
            w.WriteElementString("DepthOfCut_m", Ap.ToString("R"));
            w.WriteElementString("WidthOfCut_m", Ae.ToString("R"));
            w.WriteElementString("ChipLoad_m", Fz.ToString("R"));
            w.WriteElementString("MRR", MRR.ToString("R"));
            w.WriteElementString("FeedDirection", FeedDirection.ToString());
            // An absent list is left out rather than written empty, so reading the file back
            // leaves the field as it was, which is null for a new run.
            if (ChatterFrequency != null)
                w.WriteElementString("ChatterFrequency_hz", Text(ChatterFrequency));
            if (ShadedLobes != null)
            {
                w.WriteStartElement("ShadedLobes");
                for (int i = 0; i < ShadedLobes.GetLength(0); i++)
                    w.WriteElementString("Speed", Text(Enumerable.Range(0, ShadedLobes.GetLength(1)).Select(j => ShadedLobes[i, j])));
                w.WriteEndElement();
            }
            // Always written, even when there are no samples.
            w.WriteStartElement("Samples");
            foreach (PgmlSampleClass s in Samples)
            {
                w.WriteStartElement("Sample");
                w.WriteAttributeString("Weight", s.Weight.ToString());
                w.WriteString(Text(s.Values));
                w.WriteEndElement();
            }
            w.WriteEndElement();
            w.WriteEndElement();

            Thread.CurrentThread.CurrentCulture = actual;
        }

        /// <summary>
        /// Text and Doubles undo each other: "R" round-trips each double, so {0.1, 2} gives "0.1 2"
        /// and back again, as long as both run under the "." culture set by FileWrite and FileRead.
        /// </summary>
        static string Text(IEnumerable<double> values) => string.Join(" ", values.Select(v => v.ToString("R")));

        static double[] Doubles(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(ParseXML.GetDouble).ToArray();
    }
}
