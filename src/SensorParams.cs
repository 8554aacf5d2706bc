/*
 * Stores a sensor's calibration and its numerator and denominator units, and converts between the
 * stored factor and a factor in user units. The three static tables Conv, Units and BaseUnits have
 * 29 entries each and share indices, so one UnitNum or UnitDen value selects a conversion factor,
 * a display label and a base unit name. Each conversion branches on UnitNum: index 2 or higher
 * means an engineering unit over volts, while 0 or 1 means volts in the numerator, in which case
 * the reciprocal and the denominator unit are used. Equals and Compare test settings with a
 * relative tolerance, and FileRead and FileWrite round-trip a SensorParams XML element.
 */
using System;
using System.Xml;
using System.Threading;
using System.Globalization;
using System.Resources;

namespace harmonizer_mobile
{
    public class SensorParams
    {

        public string Name;                                     //User defined sensor name
        public double CalFactor;                                //Calibration in Volts per engineering unit
        public double Offset;                                   //Sensor offset  
        public double Delay;                                    //Delay time constant

        /// <summary>
        /// Both unit fields index into Conv, Units and BaseUnits, so they must lie in 0 to 28 or
        /// the lookups throw IndexOutOfRangeException.
        /// </summary>
        public int UnitNum;                                     //Unit index
        public int UnitDen;                                     //Unit Index
        /// <summary>
        /// Each entry scales its unit to the base unit named at the same index of BaseUnits; for
        /// example index 8, inches, multiplies by 0.0254 to give metres.
        /// </summary>
        public static double[] Conv = new double[]{             //Unit conversions
        0.001,  //mV
        1,      //V
        1,      //N
        4.448222, //lb
        0.2780139, //oz

        1e-3,   //mm
        1e-2,   //cm
        1,      //m
        0.0254, //in
        0.3048, //ft

        1e-3,   //mm/s
        1e-2,   //cm/s
        1,      //m/s
        0.0254, //in/s
        0.3048, //ft/s

        1e-3,   //mm/s^2
        1e-2,   //cm/s^2
        1,      //m/s^2
        0.0254, //in/s^2
        0.3048, //ft/s^2

        9.81,   //gs
        1,      //Pa
        1.0e+3,   //kPa
        6895,   //psi
        1,       //Celsius

        1,       //Fahrenheit
        1.0e+3,  //kW
        745.6,   //hp
        1       //EU

        };
        /// <summary>
        /// Display labels, indexed identically to Conv; index 20 is the acceleration unit G.
        /// </summary>
        public static string[] Units = new string[]{            //Unit identifiers     
        "mV", "V", "N", "lb", "oz",
        "mm", "cm", "m", "in", "ft",
        "mm/s", "cm/s", "m/s", "in/s", "ft/s",
        "mm/s²", "cm/s²", "m/s²", "in/s²", "ft/s²",
        "G",
        "Pa", "kPa", "psi",  "°C",
        "°F", "kW", "hp", "EU"
        };

        /// <summary>
        /// Indices 0 and 1 are the voltage units, which have no engineering base and read as an
        /// invalid calibration.
        /// </summary>
        public static string[] BaseUnits = new string[]{ //Base unit names
        "Invalid Calibration","Invalid Calibration", //Volts
        "Newtons","Newtons","Newtons", //Force
        "m","m","m","m","m", //Displacement
        "m/s","m/s","m/s","m/s","m/s", //Velocity
        "m/s²","m/s²","m/s²","m/s²","m/s²",
        "m/s²",
        "Pa", "Pa", "Pa",  "°C",
        "°F", "W", "W", "EU"
        };

        public int ICP;                                         //Does sensors have integrated pre-amp (mV->V)
        public int HighPass;                                    //Is sensor high pass filetered for DC track and hold



        /// <summary>
        /// Defaults to units 2 over 1, newtons over volts, with a unit factor, no offset or delay,
        /// and both the ICP and high-pass flags on.
        /// </summary>
        public SensorParams()
        {
            Name = "Default Sensor";
            CalFactor = 1;
            Offset = 0;
            Delay = 0;
            UnitNum = 2;
            UnitDen = 1;
            ICP = 1;
            HighPass = 1;

        }
        public void Copy(SensorParams S)
        {

            Name = S.Name;
            CalFactor = S.CalFactor;
            Offset = S.Offset;
            Delay = S.Delay;
            UnitNum = S.UnitNum;
            UnitDen = S.UnitDen;
            ICP = S.ICP;
            HighPass = S.HighPass;
        }
        /// <summary>
        /// Numeric fields match within a relative 1e-6, and a zero value must match exactly. Passing a
        /// non-SensorParams throws InvalidCastException.
        /// </summary>
        public override bool Equals(object obj)
        {

            // The tolerance is scaled by this instance's values, not obj's, so a.Equals(b) and
            // b.Equals(a) can differ when the two values are near each other.
            SensorParams p2 = (SensorParams)obj;

            double lower = 1.000001;

            if (p2.Name != Name)
                return false;

            if (Math.Abs(p2.CalFactor - CalFactor) > Math.Abs(CalFactor) * (lower - 1))
                return false;

            if (Math.Abs(p2.Offset - Offset) > Math.Abs(Offset) * (lower - 1))
                return false;

            if (Math.Abs(p2.Delay - Delay) > Math.Abs(Delay) * (lower - 1))
                return false;

            if (p2.UnitNum != UnitNum)
                return false;

            if (p2.UnitDen != UnitDen)
                return false;

            if (p2.ICP != ICP)
                return false;

            if (p2.HighPass != HighPass)
                return false;

            return true;
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        /// <summary>
        /// Returns 3 when name and all values match, 2 when only the values match, 1 when only the
        /// name matches, and 0 when neither does; values use the same relative tolerance as Equals.
        /// </summary>
        public int Compare(object obj)
        {
            int equalName = 1;
            int equalValues = 1;

            SensorParams p2 = (SensorParams)obj;

            double lower = 1.000001;



            if (p2.Name.CompareTo(Name) != 0)
                equalName = 0;

            if (Math.Abs(p2.CalFactor - CalFactor) > Math.Abs(CalFactor) * (lower - 1))
                equalValues = 0;

            if (Math.Abs(p2.Offset - Offset) > Math.Abs(Offset) * (lower - 1))
                equalValues = 0;

            if (Math.Abs(p2.Delay - Delay) > Math.Abs(Delay) * (lower - 1))
                equalValues = 0;

            if (p2.UnitNum != UnitNum)
                equalValues = 0;

            if (p2.UnitDen != UnitDen)
                equalValues = 0;

            if (p2.ICP != ICP)
                equalValues = 0;

            if (p2.HighPass != HighPass)
                equalValues = 0;

            // For example, two sensors with equal settings but different names return 2.
            if (equalName == 1 && equalValues == 1) return 3;
            if (equalName == 0 && equalValues == 1) return 2;
            if (equalName == 1 && equalValues == 0) return 1;


            return 0;

        }


        public int FileRead(XmlNode Node)
        {
            // Returns -1 without reading anything when the node is not a SensorParameters element,
            // and also -1 if any conversion throws; fields read before the failure keep their new
            // values.
            if (Node.Name != "SensorParameters")
                return -1;


            XmlNode child;
            CultureInfo fmt;
            CultureInfo actual;

            child = Node.FirstChild;
            fmt = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            actual = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();

            //Force period as decimal seperator
            fmt.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = fmt;

            try
            {

                while (child != null)
                {

                    switch (child.Name)
                    {
                        case "Name":
                            // The name uses InnerText, so XML-escaped characters come back
                            // decoded, while numeric fields are parsed from InnerXml.
                            Name = child.InnerText;
                            break;

                        case "CalibrationFactor":
                            CalFactor = ParseXML.GetDouble(child.InnerXml);
                            break;

                        case "Offset":
                            Offset = ParseXML.GetDouble(child.InnerXml);
                            break;
                        case "Delay":
                            Delay = ParseXML.GetDouble(child.InnerXml);
                            break;

                        case "NumeratorUnits":
                            UnitNum = Convert.ToInt32(child.InnerXml);
                            break;

                        case "DenominatorUnits":
                            UnitDen = Convert.ToInt32(child.InnerXml);
                            break;

                        case "IcpSensor":
                            ICP = Convert.ToInt32(child.InnerXml);
                            break;

                        case "HighPassFilter":
                            HighPass = Convert.ToInt32(child.InnerXml);
                            break;
                    }

                    child = child.NextSibling;
                }


            }
            catch
            {
                Thread.CurrentThread.CurrentCulture = actual;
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

            //Force period decimal seperator
            fmt.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = fmt;

            w.WriteStartElement("", "SensorParameters", "");
            w.WriteElementString("Name", Name);
            // Exponential formats keep relative precision over a wide range of magnitudes: 7
            // significant digits for calibration and offset, 10 for the delay.
            w.WriteElementString("CalibrationFactor", CalFactor.ToString("E6"));
            w.WriteElementString("Offset", Offset.ToString("E6"));
            w.WriteElementString("Delay", Delay.ToString("E9"));
            w.WriteElementString("NumeratorUnits", UnitNum.ToString("D"));
            w.WriteElementString("DenominatorUnits", UnitDen.ToString("D"));
            w.WriteElementString("IcpSensor", ICP.ToString("D"));
            w.WriteElementString("HighPassFilter", HighPass.ToString("D"));
            w.WriteEndElement();

            Thread.CurrentThread.CurrentCulture = actual;


        }

        /// <summary>
        /// For an engineering numerator, the stored factor is rescaled by Conv[UnitDen] /
        /// Conv[UnitNum]; for example CalFactor 2 with UnitNum 5 (mm) and UnitDen 1 (V) gives 2 *
        /// (1 / 0.001) = 2000. For a voltage numerator, the reciprocal of CalFactor is scaled
        /// instead.
        /// </summary>
        public double GetUserCalibration()
        {
            double C = 1;
            if (UnitNum >= 2)
                C = CalFactor * (Conv[UnitDen] / Conv[UnitNum]);
            else
                C = (1 / CalFactor) * (Conv[UnitDen] / Conv[UnitNum]);

            return C;
        }
        /// <summary>
        /// With a voltage numerator the user-facing label comes from the denominator, matching the
        /// reciprocal used in GetUserCalibration.
        /// </summary>
        public string GetUserUnits()
        {
            string Res = "Error";

            if (UnitNum >= 2)
                Res = Units[UnitNum];
            else
                Res = Units[UnitDen];

            return Res;
        }
        /// <summary>
        /// Scales the offset by the unit ratio; the ratio is Conv[UnitDen] / Conv[UnitNum] on the
        /// engineering branch and Conv[UnitNum] / Conv[UnitDen] on the voltage branch.
        /// </summary>
        public double BaseOffset()
        {
            double Off = 0;

            if (UnitNum >= 2)
                Off = Offset * (Conv[UnitDen] / Conv[UnitNum]);
            else
                Off = (Offset) * (Conv[UnitNum] / Conv[UnitDen]);

            return Off;
        }
        /// <summary>
        /// Inverts GetUserCalibration on both branches; with UnitNum 5 and UnitDen 1, setting 2000
        /// stores 2000 * (0.001 / 1) = 2, and getting it back returns 2000. A Cal of 0 on the
        /// voltage branch stores infinity.
        /// </summary>
        public void SetUserCalibration(double Cal)
        {
            if (UnitNum >= 2)
                CalFactor = Cal * (Conv[UnitNum] / Conv[UnitDen]);
            else
                CalFactor = (1 / Cal) * (Conv[UnitDen] / Conv[UnitNum]);

        }

        /// <summary>
        /// Chooses between the numerator and denominator index by the same UnitNum test as
        /// GetUserUnits, but returns the base unit name instead of the display label.
        /// </summary>
        public string GetBaseUnits()
        {
            string Res = "Invalid Calibration";

            if (UnitNum >= 2)
                Res = BaseUnits[UnitNum];
            else
                Res = BaseUnits[UnitDen];

            return Res;
        }
        public double GetUnitsPerVolt()
        {
            double CalUPV = CalFactor;

            if (UnitNum >= 2)
            {
                // A millivolt denominator scales the factor by 1000 to express it per volt; for
                // example CalFactor 10 with units N over mV returns 10000.
                if (UnitDen == 0)
                    CalUPV *= 1000;
                else if (UnitNum == 1)
                    CalUPV *= 1000;
            }
            return CalUPV;
        }

    }
}
