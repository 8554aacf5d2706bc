/*
 * Describes one vibration mode by its natural frequency, stiffness and damping ratio, and derives
 * modal mass and the damping coefficient from them. Mass and DampingValue are computed properties,
 * so the three stored values are the only source of truth and setting a derived value rewrites a
 * stored one. FileRead fills the struct from a Mode XML element and FileWrite produces the same
 * element. Both switch the thread culture to a period decimal separator and restore it before
 * returning.
 */
using System;
using System.Xml;
using System.Threading;
using System.Globalization;
using System.IO;

namespace harmonizer_mobile
{
    public struct ModeShape
    {
        public double Frequency;                //Frequency in hertz
        public double Stiffness;                //Stiffness in N/m
        public double Damping;                  //Damping
        public int Enabled;                     //Is mode enabled
        public int RotatingFrame;               //Is mode a rotating frame mode
        public double UpperBound;               //Upper frequency
        public double LowerBound;               //Lower frequency
        public int AutoCalculate;               //Auto calculate upper and lower freqs
        public double Mass                      //Mass in kg
        {
            get
            {
                // Mass is m = k / (2 pi f)^2; for example f = 100 Hz and k = 1e6 N/m give omega
                // about 628.32 rad/s and m about 2.533 kg. With Frequency 0 the double division
                // gives infinity rather than an exception.
                return Stiffness / Math.Pow(2 * Math.PI * Frequency, 2);
            }
            set
            {
                // Keeps Frequency fixed and rewrites Stiffness, so Frequency must already hold its
                // final value before Mass is assigned.
                Stiffness = value * Math.Pow(2 * Math.PI * Frequency, 2);

            }
        }
        public double DampingValue              //Damping in Ns/m
        {
            get
            {
                // Converts the ratio to c = zeta * 2 * m * omega; with zeta 0.02, m 2.533 kg and
                // omega 628.32 rad/s this gives about 63.7 Ns/m.
                return Damping * (2 * Mass * (2 * Math.PI * Frequency));
            }
            set
            {
                // Divides by the current Mass, so Frequency and Stiffness must be set before this
                // setter or the stored ratio will not match the intended coefficient.
                Damping = value / (2 * Mass * (2 * Math.PI * Frequency));

            }
        }
        /// <summary>
        /// Because ModeShape is a struct, this method must be called on the variable itself; called
        /// on a copy, such as a value from a collection indexer, the parsed fields are lost.
        /// </summary>
        public int FileRead(XmlNode N)
        {
            XmlNode child;
            CultureInfo fmt;
            CultureInfo actual;

            child = N.FirstChild;
            // Enabled defaults to 1 when the element lacks an Enabled child; other missing fields
            // keep whatever the struct already held.
            Enabled = 1;

            fmt = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            actual = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();

            //Force period decimal seperators
            fmt.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = fmt;

            //Parse File
            try
            {
                while (child != null)
                {
                    switch (child.Name)
                    {
                        case "Enabled":
                            Enabled = Convert.ToInt32(child.InnerXml);
                            break;

                        case "Frequency_Hz":
                            Frequency = ParseXML.GetDouble(child.InnerXml);
                            break;

                        case "Stiffness_Nperm":
                            Stiffness = ParseXML.GetDouble(child.InnerXml);
                            break;
   
                        case "DampingRatio":
                            Damping = ParseXML.GetDouble(child.InnerXml);
                            break;

                        case "RotatingFrame":
                            RotatingFrame = Convert.ToInt32(child.InnerXml);
                            break;

                        case "UpperBound_Hz":
                            UpperBound = ParseXML.GetDouble(child.InnerXml);
                            break;

                        case "LowerBound_Hz":
                            LowerBound = ParseXML.GetDouble(child.InnerXml);
                            break;

                        case "AutoCalculate":
                            AutoCalculate = Convert.ToInt32(child.InnerXml);
                            break;
                    }
                    child = child.NextSibling;
                }

                //If Bounds there weren't set assigned values based on frequency
                if (UpperBound < Frequency)
                    UpperBound = Frequency;

                // The bounds only widen to include Frequency: with Frequency 250 and no bound
                // elements, UpperBound rises from 0 to 250 while LowerBound stays 0.
                if (LowerBound > Frequency)
                    LowerBound = Frequency;

            }
            catch
            {
                Thread.CurrentThread.CurrentCulture = actual;
                // Unlike a per-element skip, any conversion failure abandons the rest of the
                // element; fields parsed before it keep their new values.
                return -1;
            }

            Thread.CurrentThread.CurrentCulture = actual;
            return 0;
        }
        public void FileWrite(XmlTextWriter w)
        {
            CultureInfo fmt;
            CultureInfo actual;

            fmt = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            actual = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();

            //Force period decimal seperators
            fmt.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = fmt;

            //Write to file
            w.WriteStartElement("", "Mode", "");
            w.WriteElementString("Enabled", Enabled.ToString());
            // Frequency, stiffness and bounds are written to 2 decimals and the damping ratio to
            // 6, so a write then read can round these values.
            w.WriteElementString("Frequency_Hz", Frequency.ToString("F2"));
            w.WriteElementString("Stiffness_Nperm", Stiffness.ToString("F2"));
            w.WriteElementString("DampingRatio", Damping.ToString("F6"));
            w.WriteElementString("RotatingFrame", RotatingFrame.ToString());
            w.WriteElementString("UpperBound_Hz", UpperBound.ToString("F2"));
            w.WriteElementString("LowerBound_Hz", LowerBound.ToString("F2"));
            w.WriteElementString("AutoCalculate", AutoCalculate.ToString());
            w.WriteEndElement();


            Thread.CurrentThread.CurrentCulture = actual;
        }


    }
}
