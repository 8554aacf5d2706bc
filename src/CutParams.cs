/*
 * Holds the settings of one milling pass and moves them between instances, an XML element and a
 * tolerance-based equality test, and turns the width of cut and the tool diameter into the tool's
 * engagement angles. FileRead and FileWrite share one set of tag names, so a written element reads
 * back into the same fields. GetCutAngles returns its angles through out parameters, but for cut
 * types 0 to 4 it also may rewrite FacingOffset, so calling it before FileWrite or Compare changes
 * what they see. EnforceLimits clamps a subset of fields into fixed ranges, and nothing in this
 * class calls it.
 */
using System;
using System.Xml;

namespace harmonizer_mobile
{
    /// <summary>
    /// Settings of one milling pass. The XML tag suffixes show lengths in metres, angles in degrees
    /// and speeds in rpm. The RenteroUp/Down best and worst fields are not set in the constructor,
    /// copied, compared or saved by this class.
    /// </summary>
    public class CutParams
    {
        /// <summary>
        /// Compared exactly in Compare, unlike the double settings; EnforceLimits keeps it between
        /// 1 and 100000.
        /// </summary>
        public int SpindleSpeed;
        /// <summary>
        /// Selects the GetCutAngles branch, 0 to 4; any other value keeps the -90 to 90 default and
        /// leaves FacingOffset alone. EnforceLimits clamps it into 0..4.
        /// </summary>
        public int CutType;
        public string CutType2;
        public double CutDirection;
        public int DirectionSweepEnable;
        public int DirectionSweepSteps;
        public double DepthOfCut;
        /// <summary>
        /// WidthOfCut is the Woc that GetCutAngles measures against the tool diameter; a width at
        /// or above the diameter gives the full -90 to 90 bounds.
        /// </summary>
        public double WidthOfCut;
        /// <summary>
        /// Read with InnerText rather than InnerXml and written with two decimals.
        /// </summary>
        public double MaxWocPct;
        public int WidthSweepEnable;
        public int WidthSweepSteps;
        public double ChipLoad;
        public double SturzAlpha;
        public double SturzBeta;
        public double PlungeStepover;
        public int DisplayFeedrate;
        /// <summary>
        /// Stored under the tag Offset_m. GetCutAngles overwrites it: zero for types 0 and 2,
        /// ToolDiameter minus WidthOfCut for type 1, and clamped into range for types 3 and 4.
        /// </summary>
        public double FacingOffset;
        public double PlungeStartAngle;
        public double PlungeEndAngle;
        public double LimitDepth;

        /// <summary>
        /// Each RenteroSweep group is an int switch followed by two bounds; none of them takes part
        /// in Compare or EnforceLimits.
        /// </summary>
        public int RenteroSweepSS;
        public double RenteroSweepSS1;
        public double RenteroSweepSS2;
        public int RenteroSweepChip;
        public double RenteroSweepChip1;
        public double RenteroSweepChip2;
        public int RenteroSweepDir;
        public double RenteroSweepDir1;
        public double RenteroSweepDir2;

        public double RenteroUpBestMRR;
        public double RenteroUpBestSS;
        public double RenteroUpBestDepth;
        public double RenteroUpBestWidth;
        public double RenteroUpBestDirection;

        /// <summary>
        /// The Worst MRR and Depth results are arrays while the other result fields are scalars;
        /// nothing here allocates them, so they hold null until a caller assigns them.
        /// </summary>
        public double[] RenteroUpWorstMRR;
        public double RenteroUpWorstSS;
        public double[] RenteroUpWorstDepth;
        public double RenteroUpWorstDirection;

        public double RenteroDownBestMRR;
        public double RenteroDownBestSS;
        public double RenteroDownBestDepth;
        public double RenteroDownBestWidth;
        public double RenteroDownBestDirection;

        public double[] RenteroDownWorstMRR;
        public double RenteroDownWorstSS;
        public double[] RenteroDownWorstDepth;
        public double RenteroDownWorstDirection;

        public CutParams()
        {
            SpindleSpeed = 10000;
            CutType = 0;
            CutType2 = "";
            CutDirection = 0;
            DirectionSweepEnable = 0;
            DirectionSweepSteps = 12;
            // Lengths are in metres, so 1.0e-3 is a 1 mm depth, 4.0e-3 a 4 mm width and 1.0e-4 a
            // 0.1 mm chip load.
            DepthOfCut = 1.0e-3;
            WidthOfCut = 4.0e-3;
            MaxWocPct = 100;
            WidthSweepEnable = 0;
            WidthSweepSteps = 10;
            ChipLoad = 1.0e-4;
            SturzAlpha = 0;
            SturzBeta = 0;
            DisplayFeedrate = 0;      // 0 - RPM, 1 - Feed

            FacingOffset = 0.0;
            // A 5 mm plunge stepover and a 10 mm depth limit, again in metres.
            PlungeStepover = 0.005;
            PlungeStartAngle = 0;
            PlungeEndAngle = 180;
            LimitDepth = 0.01;


            // Rentero sweeps start switched off; the chip range spans 1 mm to 10 mm and the
            // direction range a full 0 to 360 degrees.
            RenteroSweepSS = 0;
            RenteroSweepSS1 = 0;
            RenteroSweepSS2 = 0;
            RenteroSweepChip = 0;
            RenteroSweepChip1 = 1e-3;
            RenteroSweepChip2 = 1e-2;
            RenteroSweepDir = 0;
            RenteroSweepDir1 = 0.0;
            RenteroSweepDir2 = 360.0;
        }

        /// <summary>
        /// Copies every setting that FileRead and FileWrite handle. The RenteroUp/Down result
        /// fields are left untouched. cp must not be null.
        /// </summary>
        public void Copy(CutParams cp)
        {
            SpindleSpeed = cp.SpindleSpeed;
            CutType = cp.CutType;
            CutType2 = cp.CutType2;
            CutDirection = cp.CutDirection;
            DirectionSweepEnable = cp.DirectionSweepEnable;
            DirectionSweepSteps = cp.DirectionSweepSteps;
            DepthOfCut = cp.DepthOfCut;
            WidthOfCut = cp.WidthOfCut;
            MaxWocPct = cp.MaxWocPct;
            WidthSweepEnable = cp.WidthSweepEnable;
            WidthSweepSteps = cp.WidthSweepSteps;
            ChipLoad = cp.ChipLoad;
            SturzAlpha = cp.SturzAlpha;
            SturzBeta = cp.SturzBeta;
            DisplayFeedrate = cp.DisplayFeedrate;

            FacingOffset = cp.FacingOffset;
            PlungeStepover = cp.PlungeStepover;
            PlungeStartAngle = cp.PlungeStartAngle;
            PlungeEndAngle = cp.PlungeEndAngle;
            LimitDepth = cp.LimitDepth;

            RenteroSweepSS = cp.RenteroSweepSS;
            RenteroSweepSS1 = cp.RenteroSweepSS1;
            RenteroSweepSS2 = cp.RenteroSweepSS2;
            RenteroSweepChip = cp.RenteroSweepChip;
            RenteroSweepChip1 = cp.RenteroSweepChip1;
            RenteroSweepChip2 = cp.RenteroSweepChip2;
            RenteroSweepDir = cp.RenteroSweepDir;
            RenteroSweepDir1 = cp.RenteroSweepDir1;
            RenteroSweepDir2 = cp.RenteroSweepDir2;
        }

        /// <summary>
        /// Returns 3 when every compared setting matches, otherwise 0. Integers and CutType2 must
        /// be equal, and doubles must agree within 0.02% through Near. DisplayFeedrate and the
        /// RenteroSweep fields are not compared, so objects differing only there still return 3.
        /// obj must be a CutParams, or the cast throws.
        /// </summary>
        public int Compare(object obj)
        {
            // f1 is never changed, so the result depends on f2 alone; every check runs even after
            // a mismatch has been found.
            int f1 = 1;
            int f2 = 1;
            CutParams cp = (CutParams)obj;

            // Near scales the reference value by these factors: for DepthOfCut 1.0e-3 the accepted
            // range is 0.9998e-3 to 1.0002e-3. A reference of exactly zero gives a zero-width
            // range, so only an exact zero matches it, e.g. CutDirection 0 against 0.001 is a
            // mismatch.
            double min = 0.9998;
            double max = 1.0002;

            if (cp.SpindleSpeed != this.SpindleSpeed)
            {
                f2 = 0;
            }

            if (cp.CutType != this.CutType)
            {
                f2 = 0;
            }

            // Ordinal string comparison, so a null CutType2 and an empty one count as different.
            if (cp.CutType2 != this.CutType2)
            {
                f2 = 0;
            }

            // IgnoreNegative is false in every call here, so a negative reference gets a mirrored
            // tolerance window instead of being skipped.
            if (Near(cp.CutDirection, this.CutDirection, min, max, false) == false)
            {
                f2 = 0;
            }

            if (cp.DirectionSweepEnable != this.DirectionSweepEnable)
            {
                f2 = 0;
            }

            if (cp.DirectionSweepSteps != this.DirectionSweepSteps)
            {
                f2 = 0;
            }

            if (Near(cp.DepthOfCut, this.DepthOfCut, min, max, false) == false)
            {
                f2 = 0;
            }

            if (Near(cp.WidthOfCut, this.WidthOfCut, min, max, false) == false)
            {
                f2 = 0;
            }

            if (Near(cp.MaxWocPct, this.MaxWocPct, min, max, false) == false)
            {
                f2 = 0;
            }

            if (cp.WidthSweepEnable != this.WidthSweepEnable)
            {
                f2 = 0;
            }

            if (cp.WidthSweepSteps != this.WidthSweepSteps)
            {
                f2 = 0;
            }

            if (Near(cp.ChipLoad, this.ChipLoad, min, max, false) == false)
            {
                f2 = 0;
            }

            if (Near(cp.SturzAlpha, this.SturzAlpha, min, max, false) == false)
            {
                f2 = 0;
            }

            if (Near(cp.SturzBeta, this.SturzBeta, min, max, false) == false)
            {
                f2 = 0;
            }

            if (Near(cp.PlungeStepover, this.PlungeStepover, min, max, false) == false)
            {
                f2 = 0;
            }

            if (Near(cp.FacingOffset, this.FacingOffset, min, max, false) == false)
            {
                f2 = 0;
            }

            if (Near(cp.PlungeStartAngle, this.PlungeStartAngle, min, max, false) == false)
            {
                f2 = 0;
            }

            if (Near(cp.PlungeEndAngle, this.PlungeEndAngle, min, max, false) == false)
            {
                f2 = 0;
            }

            if (Near(cp.LimitDepth, this.LimitDepth, min, max, false) == false)
            {
                f2 = 0;
            }

            int rt = 0;
            if (f1 == 1 && f2 == 1)
            {
                rt = 3;
            }

            return rt;
        }


        // If IgnoreNegative is true, the test ignores the sign of Val1.  This
        // is to avoid constant changing of fixtures due to Rentero negative widths of cut
        private bool Near(double Val1, double Val2, double Min, double Max, bool IgnoreNegative)
        {
            // For a non-negative reference Val1 must lie in [Val2*Min, Val2*Max]; Val2 = 5 with
            // the factors from Compare accepts 4.999 to 5.001.
            if (Val2 >= 0)
            {
                if (Val1 < Val2 * Min) return false;
                if (Val1 > Val2 * Max) return false;
            } else
            {
                // Multiplying a negative Val2 swaps the bounds, so both tests are flipped: Val2 =
                // -10 accepts -10.002 to -9.998. With IgnoreNegative set, any Val1 is accepted
                // when Val2 is negative.
                if (!IgnoreNegative)
                {
                    if (Val1 > Val2 * Min) return false;
                    if (Val1 < Val2 * Max) return false;
                }
            }

            return true;
        }



        /// <summary>
        /// Returns the tool's engagement arc in degrees for WidthOfCut against ToolDiameter, using
        /// asin(Woc / radius - 1), so a Woc of 0 maps to -90 and a Woc equal to the diameter maps
        /// to 90. The angles keep their -90 and 90 defaults when CutType is outside 0..4 or, for
        /// types 3 and 4, when Woc is not below the diameter. The method also writes FacingOffset,
        /// so the object itself changes along with the out values.
        /// </summary>
        public void GetCutAngles(double ToolDiameter, out double StartAngle, out double EndAngle)
        {
            StartAngle = -90;
            EndAngle = 90;

            double Woc = WidthOfCut;

            // Compute start and end angles depending on if cut is reverse climb or climb (rentero)
            switch (CutType)
            {
                case 0:     // Center
                    StartAngle = -90;
                    EndAngle = 90;

                    FacingOffset = 0.0;
                    break;

                case 1:     // Climb cut

                    StartAngle = -90;
                    // Woc at or above the diameter means full engagement; below it the asin
                    // argument stays at most 1. Example with D = 10 mm and Woc = 2.5 mm: 2.5/5 - 1
                    // = -0.5, asin gives -30, so the arc runs from -90 to -30.
                    if (Woc >= ToolDiameter)
                    {
                        EndAngle = 90;
                    } else
                    {
                        EndAngle = 180.0 / Math.PI * Math.Asin(Woc / (ToolDiameter * 0.5) - 1.0);
                    }

                    // The stored offset is the part of the diameter not cut, 7.5 mm in that
                    // example; it goes negative when Woc exceeds the diameter.
                    FacingOffset = ToolDiameter - Woc;
                    break;

                case 2:     // Reverse cut climb

                    if (Woc >= ToolDiameter)
                    {
                        StartAngle = -90;
                    }
                    else
                    {
                        // Mirror of the climb case with the sign flipped: D = 10 and Woc = 2.5
                        // give StartAngle = -(-30) = 30, so the arc runs from 30 to 90.
                        StartAngle = -180.0 / Math.PI * Math.Asin(Woc / (ToolDiameter * 0.5) - 1.0);
                    }

                    EndAngle = 90;

                    FacingOffset = 0.0;
                    break;

                case 3:

                    // The offset is first pulled back so that offset plus Woc fits inside the
                    // diameter, then floored at zero; when Woc exceeds the diameter the first step
                    // goes negative and the second resets it to 0.
                    if (FacingOffset + Woc > ToolDiameter)
                    {
                        FacingOffset = ToolDiameter - Woc;
                    }

                    if (FacingOffset < 0) FacingOffset = 0;

                    if (Woc < ToolDiameter)
                    {
                        if (Woc + FacingOffset < ToolDiameter)
                        {
                            // Both bounds use the negated asin form. D = 10, Woc = 2.5, offset =
                            // 2.5: start = -asin(5/5 - 1) = 0 and end = -asin(2.5/5 - 1) = 30, so
                            // the arc runs from 0 to 30 degrees.
                            StartAngle = -180.0 / Math.PI * Math.Asin((Woc + FacingOffset) / (ToolDiameter * 0.5) - 1.0);
                        } else
                        {
                            // After the clamp, only Woc plus offset equal to the diameter reaches
                            // here; -90 is also what the asin form yields at that point.
                            StartAngle = -90;
                        }
                        EndAngle = -180.0 / Math.PI * Math.Asin(FacingOffset / (ToolDiameter * 0.5) - 1.0);
                    }

                    break;

                case 4:

                    // Here the offset is limited by Woc rather than by the diameter, then floored
                    // at zero.
                    if (FacingOffset > Woc)
                    {
                        FacingOffset = Woc;
                    }

                    if (FacingOffset < 0) FacingOffset = 0;

                    if (Woc < ToolDiameter)
                    {
                        if (FacingOffset <= Woc)
                        {
                            // Start uses the positive asin of the part of Woc beyond the offset,
                            // end the negated asin of the offset. D = 10, Woc = 5, offset = 2.5:
                            // start = asin(2.5/5 - 1) = -30 and end = -asin(-0.5) = 30.
                            StartAngle = 180.0 / Math.PI * Math.Asin((Woc - FacingOffset) / (ToolDiameter * 0.5) - 1.0);
                        } else
                        {
                            StartAngle = -90;
                        }

                        EndAngle = -180.0 / Math.PI * Math.Asin(FacingOffset / (ToolDiameter * 0.5) - 1.0);


                    }

                    break;


            }
        }


        /// <summary>
        /// Fills fields from the children of a CuttingParameters element and returns -1 if Node has
        /// any other name, 1 if any child failed to convert, else 0. Each child is parsed in its
        /// own try, so a bad value leaves just that field unchanged and reading goes on; unknown
        /// tags are skipped and absent tags keep the current values. Integers go through
        /// Convert.ToInt32, which uses the current culture and rejects text such as 1.5.
        /// </summary>
        public int FileRead(XmlNode Node)
        {
            int er = 0;

            if (Node.Name != "CuttingParameters")
            {
                return -1;
            }

            for (XmlNode n = Node.FirstChild; n != null; n = n.NextSibling)
            {
                try
                {
                    switch (n.Name)
                    {
                        case "SpindleSpeed_rpm":
                            SpindleSpeed = Convert.ToInt32(n.InnerXml);
                            break;

                        case "CutType":
                            CutType = Convert.ToInt32(n.InnerXml);
                            break;

                        case "CutType2":
                            // CutType2 and MaxWocPct use InnerText, the rest InnerXml; the two
                            // differ only when the child holds markup or entities, e.g. a&amp;b is
                            // returned as a&b only by InnerText.
                            CutType2 = n.InnerText;
                            break;

                        case "CutDirection_deg":
                            CutDirection = ParseXML.GetDouble(n.InnerXml);
                            break;

                        case "DirectionSweepEnable":
                            DirectionSweepEnable = Convert.ToInt32(n.InnerXml);
                            break;

                        case "DirectionSweepSteps":
                            DirectionSweepSteps = Convert.ToInt32(n.InnerXml);
                            break;

                        case "DepthOfCut_m":
                            DepthOfCut = ParseXML.GetDouble(n.InnerXml);
                            break;

                        case "WidthOfCut_m":
                            WidthOfCut = ParseXML.GetDouble(n.InnerXml);
                            break;

                        case "MaxWocPct":
                            MaxWocPct = ParseXML.GetDouble(n.InnerText);
                            break;

                        case "WidthSweepEnable":
                            WidthSweepEnable = Convert.ToInt32(n.InnerXml);
                            break;

                        case "WidthSweepSteps":
                            WidthSweepSteps = Convert.ToInt32(n.InnerXml);
                            break;

                        case "ChipLoad_m":
                            ChipLoad = ParseXML.GetDouble(n.InnerXml);
                            break;

                        case "SturzAlpha_deg":
                            SturzAlpha = ParseXML.GetDouble(n.InnerXml);
                            break;

                        case "SturzBeta_deg":
                            SturzBeta = ParseXML.GetDouble(n.InnerXml);
                            break;

                        case "DisplayFeedrate":
                            DisplayFeedrate = Convert.ToInt32(n.InnerXml);
                            break;

                        // The tag is Offset_m, not FacingOffset, matching what FileWrite produces.
                        case "Offset_m":
                            FacingOffset = ParseXML.GetDouble(n.InnerXml);
                            break;

                        case "PlungeStepover_m":
                            PlungeStepover = ParseXML.GetDouble(n.InnerXml);
                            break;

                        case "StartAngle_deg":
                            PlungeStartAngle = ParseXML.GetDouble(n.InnerXml);
                            break;

                        case "EndAngle_deg":
                            PlungeEndAngle = ParseXML.GetDouble(n.InnerXml);
                            break;

                        case "LimitDepth_m":
                            LimitDepth = ParseXML.GetDouble(n.InnerXml);
                            break;

                        case "RenteroSweepSS":
                            RenteroSweepSS = Convert.ToInt32(n.InnerXml);
                            break;

                        case "RenteroSweepSS1_rpm":
                            RenteroSweepSS1 = ParseXML.GetDouble(n.InnerXml);
                            break;

                        case "RenteroSweepSS2_rpm":
                            RenteroSweepSS2 = ParseXML.GetDouble(n.InnerXml);
                            break;

                        case "RenteroSweepChip":
                            RenteroSweepChip = Convert.ToInt32(n.InnerXml);
                            break;

                        case "RenteroSweepChip1_m":
                            RenteroSweepChip1 = ParseXML.GetDouble(n.InnerXml);
                            break;

                        case "RenteroSweepChip2_m":
                            RenteroSweepChip2 = ParseXML.GetDouble(n.InnerXml);
                            break;

                        case "RenteroSweepDir":
                            RenteroSweepDir = Convert.ToInt32(n.InnerXml);
                            break;

                        case "RenteroSweepDir1_deg":
                            RenteroSweepDir1 = ParseXML.GetDouble(n.InnerXml);
                            break;

                        case "RenteroSweepDir2_deg":
                            RenteroSweepDir2 = ParseXML.GetDouble(n.InnerXml);
                            break;
                    }
                }
                catch
                {
                    // Only a flag is kept, so the caller cannot tell which child failed.
                    er = 1;
                }
            }

            return er;
        }


        /// <summary>
        /// Writes the element FileRead expects, with the same tag names. Decimal numbers follow the
        /// current thread culture; unlike SoundParams.FileWrite, this method does not force "." as
        /// the separator. The RenteroUp/Down result fields are not written.
        /// </summary>
        public void FileWrite(XmlTextWriter w)
        {
            w.WriteStartElement("", "CuttingParameters", "");
            w.WriteElementString("SpindleSpeed_rpm", SpindleSpeed.ToString());
            w.WriteElementString("CutType", CutType.ToString());
            w.WriteElementString("CutType2", CutType2);
            w.WriteElementString("CutDirection_deg", CutDirection.ToString("F3"));
            w.WriteElementString("DirectionSweepEnable", DirectionSweepEnable.ToString());
            w.WriteElementString("DirectionSweepSteps", DirectionSweepSteps.ToString());
            // F6 gives micrometre steps: the default DepthOfCut of 1.0e-3 is written as 0.001000
            // when the culture uses a point as its separator.
            w.WriteElementString("DepthOfCut_m", DepthOfCut.ToString("F6"));
            w.WriteElementString("WidthOfCut_m", WidthOfCut.ToString("F6"));
            w.WriteElementString("MaxWocPct", MaxWocPct.ToString("F2"));
            w.WriteElementString("WidthSweepEnable", WidthSweepEnable.ToString());
            w.WriteElementString("WidthSweepSteps", WidthSweepSteps.ToString());
            // F8 gives steps of 0.01 micrometre, so the default 1.0e-4 is written as 0.00010000.
            w.WriteElementString("ChipLoad_m", ChipLoad.ToString("F8"));
            w.WriteElementString("SturzAlpha_deg", SturzAlpha.ToString("F3"));
            w.WriteElementString("SturzBeta_deg", SturzBeta.ToString("F3"));
            w.WriteElementString("DisplayFeedrate", DisplayFeedrate.ToString());

            w.WriteElementString("Offset_m", FacingOffset.ToString("F6"));
            w.WriteElementString("PlungeStepover_m", PlungeStepover.ToString("F6"));
            w.WriteElementString("StartAngle_deg", PlungeStartAngle.ToString("F6"));
            w.WriteElementString("EndAngle_deg", PlungeEndAngle.ToString("F6"));
            w.WriteElementString("LimitDepth_m", LimitDepth.ToString("F6"));

            w.WriteElementString("RenteroSweepSS", RenteroSweepSS.ToString());
            // F0 rounds the sweep spindle speeds to whole rpm even though the fields are doubles.
            w.WriteElementString("RenteroSweepSS1_rpm", RenteroSweepSS1.ToString("F0"));
            w.WriteElementString("RenteroSweepSS2_rpm", RenteroSweepSS2.ToString("F0"));
            w.WriteElementString("RenteroSweepChip", RenteroSweepChip.ToString());
            w.WriteElementString("RenteroSweepChip1_m", RenteroSweepChip1.ToString("F6"));
            w.WriteElementString("RenteroSweepChip2_m", RenteroSweepChip2.ToString("F6"));
            w.WriteElementString("RenteroSweepDir", RenteroSweepDir.ToString());
            w.WriteElementString("RenteroSweepDir1_deg", RenteroSweepDir1.ToString("F3"));
            w.WriteElementString("RenteroSweepDir2_deg", RenteroSweepDir2.ToString("F3"));

            // Closes CuttingParameters only; the caller owns the writer and the document around
            // it.
            w.WriteEndElement();
        }

        /// <summary>
        /// Clamps nine fields to fixed ranges, e.g. a SpindleSpeed of 0 becomes 1 and 250000
        /// becomes 100000; the four lengths stay within 0 to 1 m, CutDirection within -360 to 360
        /// and the Sturz angles within 0 to 60 degrees. The sweep counts, MaxWocPct, FacingOffset,
        /// the plunge settings, CutType2, DisplayFeedrate and the Rentero fields are not clamped.
        /// </summary>
        public void EnforceLimits()
        {
            SpindleSpeed = Math.Min(Math.Max(SpindleSpeed, 1), 100000);
            CutType = Math.Min(Math.Max(CutType, 0), 4);
            CutDirection = Math.Min(Math.Max(CutDirection, -360), 360);
            DepthOfCut = Math.Min(Math.Max(DepthOfCut, 0), 1);
            ChipLoad = Math.Min(Math.Max(ChipLoad, 0), 1);
            WidthOfCut = Math.Min(Math.Max(WidthOfCut, 0), 1);
            LimitDepth = Math.Min(Math.Max(LimitDepth, 0), 1);
            SturzBeta = Math.Min(Math.Max(SturzBeta, 0), 60);
            SturzAlpha = Math.Min(Math.Max(SturzAlpha, 0), 60);
        }
    }
}
