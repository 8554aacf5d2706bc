/*
 * Holds one set of milling cut settings and moves them between memory, XML, a binary stream and
 * another instance. The XML writer and reader are symmetric: FileWrite emits a CuttingParameters
 * element with unit-suffixed child names, and FileRead matches those same names. The binary pair
 * is also symmetric but carries only part of the state, mixed with tool and material values. Both
 * XML methods switch the thread culture to a period decimal separator while they work and then
 * restore it. EnforceLimits clamps fields to fixed ranges and ties WidthOfCut to the tool
 * diameter.
 */
using System;
using System.Xml;
using System.Threading;
using System.Globalization;
using System.IO;

namespace harmonizer_mobile
{
    public class MillingParams
    {
        public int SpindleSpeed;            //RPM
        /// <summary>
        /// Every read of SpindleSpeed, from XML or binary, also overwrites TunedSpeed; only the XML
        /// format stores TunedSpeed separately.
        /// </summary>
        public int TunedSpeed;              //RPM
        public int MaxSpeed;                //RPM
        public int MinSpeed;                //RPM                     
        public int CutType;                 //0 => Down  1 => Up  2 => Slotting
        public double CutDirection;         //Degrees
        public double DepthOfCut;           //m
        /// <summary>
        /// The constructor does not set this, so it stays 0 until Copy or an XML read supplies it;
        /// the binary format does not carry it.
        /// </summary>
        public double MaxDepthOfCut;        //m
        public double WidthOfCut;           //m
        public double ChipLoad;             //m/tooth
        /// <summary>
        /// Defaults are 10000 RPM spindle and tuned speed, a 0 to 100000 RPM speed range, down cut
        /// at 0 degrees, 1 mm depth, 25 mm width and 0.1 mm per tooth chip load.
        /// </summary>
        public MillingParams()
        {
            SpindleSpeed = 10000;
            TunedSpeed = 10000;
            MaxSpeed = 100000;
            MinSpeed = 0;
            CutType = 0;
            CutDirection = 0;
            DepthOfCut = 0.001;
            WidthOfCut = 0.025;
            ChipLoad = 0.0001;
        }

        /// <summary>
        /// Copies all ten value fields from mp, so the two instances share no state afterwards; mp
        /// must not be null.
        /// </summary>
        public void Copy(MillingParams mp)
        {
            SpindleSpeed = mp.SpindleSpeed;
            TunedSpeed = mp.TunedSpeed;
            MaxSpeed = mp.MaxSpeed;
            MinSpeed = mp.MinSpeed;
            CutType = mp.CutType;
            CutDirection = mp.CutDirection;
            DepthOfCut = mp.DepthOfCut;
            MaxDepthOfCut = mp.MaxDepthOfCut;
            WidthOfCut = mp.WidthOfCut;
            ChipLoad = mp.ChipLoad;
        }

        public void FileWrite(XmlTextWriter w)
        {
            CultureInfo fmt;
            CultureInfo actual;

            // Two clones are taken: one is edited to use a period separator, the other keeps the
            // caller's culture so it can be put back after writing.
            fmt = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            actual = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            fmt.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = fmt;

            w.WriteStartElement("", "CuttingParameters", "");
            w.WriteElementString("SpindleSpeed_rpm", SpindleSpeed.ToString());
            w.WriteElementString("TunedSpeed_rpm", TunedSpeed.ToString());
            w.WriteElementString("MaxSpeed_rpm", MaxSpeed.ToString());
            w.WriteElementString("MinSpeed_rpm", MinSpeed.ToString());
            w.WriteElementString("CutType", CutType.ToString());
            // The fixed-point formats set the stored precision: 3 decimals for degrees, 6 for
            // metre lengths (micrometres) and 8 for chip load.
            w.WriteElementString("CutDirection_deg", CutDirection.ToString("F3"));
            w.WriteElementString("DepthOfCut_m", DepthOfCut.ToString("F6"));
            w.WriteElementString("WidthOfCut_m", WidthOfCut.ToString("F6"));
            w.WriteElementString("MaxDepthOfCut_m", MaxDepthOfCut.ToString("F6"));
            w.WriteElementString("ChipLoad_m", ChipLoad.ToString("F8"));
            w.WriteEndElement();

            Thread.CurrentThread.CurrentCulture = actual;

        }

        /// <summary>
        /// Writes six cut fields, then the tool diameter and flute count, then the material values
        /// and name; FileRead(BinaryReader, ...) must consume them in exactly this order and with
        /// the same types.
        /// </summary>
        public void FileWrite(BinaryWriter bw, ToolParams Tool, MaterialParams Mat)
        {

            bw.Write(SpindleSpeed);
            bw.Write(CutType);
            bw.Write(CutDirection);
            bw.Write(DepthOfCut);
            bw.Write(WidthOfCut);
            bw.Write(ChipLoad);

            bw.Write(Tool.CutDiameter);
            bw.Write(Tool.Flutes);

            bw.Write(Mat.Ks);
            bw.Write(Mat.PDlambda);
            bw.Write(Mat.Name);


        }
        /// <summary>
        /// Returns 0 when every child parsed, 1 if at least one child failed to convert, and -1
        /// when the document has no CuttingParameters element at position Index, counted in
        /// document order.
        /// </summary>
        public int FileRead(XmlDocument Doc, int Index)
        {
            int bad = 0;
            XmlNodeList MPNodes;
            XmlNode child;
            CultureInfo fmt;
            CultureInfo actual;

            MPNodes = Doc.GetElementsByTagName("CuttingParameters");
            fmt = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            actual = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();

            //Force period decimal seperators
            fmt.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = fmt;

            if (MPNodes != null && (MPNodes.Count > Index))
            {
                // Children are visited in file order, so a TunedSpeed_rpm element after
                // SpindleSpeed_rpm overrides the tuned speed that the spindle case copies in.
                child = MPNodes[Index].FirstChild;
                while (child != null)
                {
                    try
                    {
                        // Names that match no case are skipped, and fields with no element keep
                        // their current values.
                        switch (child.Name)
                        {
                            case "SpindleSpeed_rpm":
                                SpindleSpeed = Convert.ToInt32(child.InnerXml);
                                TunedSpeed = SpindleSpeed;
                                break;

                            case "TunedSpeed_rpm":
                                TunedSpeed = Convert.ToInt32(child.InnerXml);
                                break;

                            case "MaxSpeed_rpm":
                                MaxSpeed = Convert.ToInt32(child.InnerXml);
                                break;

                            case "MinSpeed_rpm":
                                MinSpeed = Convert.ToInt32(child.InnerXml);
                                break;

                            case "CutType":
                                CutType = Convert.ToInt32(child.InnerXml);
                                break;

                            case "CutDirection_deg":
                                CutDirection = ParseXML.GetDouble(child.InnerXml);
                                break;

                            case "DepthOfCut_m":
                                DepthOfCut = ParseXML.GetDouble(child.InnerXml);
                                break;

                            case "WidthOfCut_m":
                                WidthOfCut = ParseXML.GetDouble(child.InnerXml);
                                break;

                            case "ChipLoad_m":
                                ChipLoad = ParseXML.GetDouble(child.InnerXml);
                                break;
                            case "MaxDepthOfCut_m":
                                MaxDepthOfCut = ParseXML.GetDouble(child.InnerXml);
                                break;

                        }

                    }
                    catch
                    {

                        // A failed conversion leaves that field unchanged and parsing moves on to
                        // the next sibling rather than stopping.
                        bad = 1;
                    }
                    child = child.NextSibling;
                }
            }
            else
            {
                bad = -1;
            }

            Thread.CurrentThread.CurrentCulture = actual;

            return bad;
        }
        /// <summary>
        /// Mirrors the binary writer step by step; the tool diameter and flute count come back
        /// through out parameters, and a new MaterialParams is created for the material values.
        /// </summary>
        public void FileRead(BinaryReader br, out double Diam, out int Flutes, out MaterialParams Mat)
        {
            Mat = new MaterialParams();


            SpindleSpeed = br.ReadInt32();
            // The binary format has no tuned speed, so it is reset to the spindle speed just read.
            TunedSpeed = SpindleSpeed;
            CutType = br.ReadInt32();
            CutDirection = br.ReadDouble();
            DepthOfCut = br.ReadDouble();
            WidthOfCut = br.ReadDouble();
            ChipLoad = br.ReadDouble();



            Diam = br.ReadDouble();
            Flutes = br.ReadInt32();

            Mat.Ks = br.ReadDouble();
            Mat.PDlambda = br.ReadDouble();
            Mat.Name = br.ReadString();


        }

        /// <summary>
        /// Clamps each field into a fixed range; for example a WidthOfCut of 0.03 with a 0.025 tool
        /// diameter becomes 0.025, and a CutType of 5 becomes 2. MaxSpeed, MinSpeed and
        /// MaxDepthOfCut are left as they are.
        /// </summary>
        public void EnforceLimits(ToolParams Tool)
        {

            SpindleSpeed = Math.Min(Math.Max(SpindleSpeed, 1), 100000);
            TunedSpeed = Math.Min(Math.Max(TunedSpeed, 1), 100000);
            CutType = Math.Min(Math.Max(CutType, 0), 2);
            CutDirection = Math.Min(Math.Max(CutDirection, -360), 360);
            DepthOfCut = Math.Min(Math.Max(DepthOfCut, 0.0), 1.0);
            ChipLoad = Math.Min(Math.Max(ChipLoad, 0.0), 1.0);
            WidthOfCut = Math.Min(Math.Max(WidthOfCut, 0.0), Tool.CutDiameter);

        }

    }
}
