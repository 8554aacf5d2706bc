/*
 * Holds up to four channels of 16-bit samples together with their sample rate, index, timestamp
 * and per-channel scale factor, and stores them in two formats. The XML pair writes and reads a
 * SoundParameters element with samples as base64 of little-endian bytes, switching the thread
 * culture to a point decimal separator while it runs and restoring it afterwards. The binary pair
 * writes a versioned record that carries only channels A and B and the first two scale factors;
 * its reader accepts records without a version field by treating a first value of 1500 or more as
 * the year. Copy moves the metadata and scaling but never the sample arrays.
 */
using System;
using System.Xml;
using System.Threading;
using System.Globalization;
using System.IO;

namespace harmonizer_mobile
{
    public class SoundParams
    {
        public int RecordingComplete;
        public int SoundFreq;
        public int SoundIndex;
        public DateTime Time;

        /// <summary>
        /// Channels A to D; null means no data, and it is what both readers leave for channels they
        /// do not find.
        /// </summary>
        public short[] SoundDataA = null;
        public short[] SoundDataB = null;
        public short[] SoundDataC = null;
        public short[] SoundDataD = null;

        /// <summary>
        /// One factor per channel, indexed 0 to 3 for A to D; only indices 0 and 1 survive the
        /// binary format.
        /// </summary>
        public double[] SoundScaling = new double[4];

        public SoundParams()
        {
            RecordingComplete = 0;
            SoundFreq = 44100;
            SoundIndex = 0;
            Time = DateTime.Now;

            SoundDataA = null;
            SoundDataB = null;
            SoundDataC = null;
            SoundDataD = null;

            // 32768 is the default for every channel and is also what the binary reader restores
            // for channels its format cannot hold.
            for (int c = 0; c < 4; c++)
            {
                SoundScaling[c] = 32768;
            }
        }


        public void Copy(SoundParams sp)
        {
            Time = sp.Time;
            RecordingComplete = sp.RecordingComplete;
            SoundFreq = sp.SoundFreq;
            SoundIndex = sp.SoundIndex;

            // The target's sample arrays are cleared rather than shared or copied, so after Copy
            // it holds no audio; SoundScaling is copied element by element, so the two objects
            // keep separate arrays.
            SoundDataA = null;
            SoundDataB = null;
            SoundDataC = null;
            SoundDataD = null;

            for (int c = 0; c < 4; c++)
            {
                SoundScaling[c] = sp.SoundScaling[c];
            }
        }


        /// <summary>
        /// Writes a SoundParameters element that FileRead(XmlDocument, int) reads back; a channel
        /// whose array is null is left out and therefore reads back as null.
        /// </summary>
        public void FileWrite(XmlTextWriter w)
        {
            int c;
            byte[] b;

            // The current culture is cloned twice: one copy to restore at the end and one whose
            // decimal separator is forced to a point, so that F6 values such as 32768.000000 come
            // out the same under any culture.
            CultureInfo oldCI = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            CultureInfo newCI = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            newCI.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = newCI;

            w.WriteStartElement("", "SoundParameters", "");
            w.WriteElementString("RecordingComplete", RecordingComplete.ToString());
            w.WriteElementString("SoundFreq", SoundFreq.ToString());
            w.WriteElementString("SoundIndex", SoundIndex.ToString());
            w.WriteElementString("SoundScalingA", SoundScaling[0].ToString("F6"));
            w.WriteElementString("SoundScalingB", SoundScaling[1].ToString("F6"));
            w.WriteElementString("SoundScalingC", SoundScaling[2].ToString("F6"));
            w.WriteElementString("SoundScalingD", SoundScaling[3].ToString("F6"));
            // Only the time of day is written, in the current culture's format; FileRead parses it
            // with Convert.ToDateTime, which fills in the current date, so the date part after
            // reading is the day of reading.
            w.WriteElementString("Time", Time.ToLongTimeString());

            if (SoundDataA != null)
            {
                // Each sample becomes two bytes, low byte first: -2 (0xFFFE) is stored as 0xFE,
                // 0xFF. The mask works on the sign-extended int, so negative samples keep their
                // high byte.
                b = new byte[SoundDataA.Length * 2];
                for (c = 0; c < SoundDataA.Length; c++)
                {
                    b[c*2] = (byte)(SoundDataA[c] & 0xFF);
                    b[c * 2+1] = (byte)((SoundDataA[c] & 0xFF00) >> 8);
                }
                w.WriteStartElement("", "SoundDataA", "");
                w.WriteBase64(b, 0, SoundDataA.Length * 2);
                w.WriteEndElement();
            }

            if (SoundDataB != null)
            {
                b = new byte[SoundDataB.Length * 2];
                for (c = 0; c < SoundDataB.Length; c++)
                {
                    b[c * 2] = (byte)(SoundDataB[c] & 0xFF);
                    b[c * 2 + 1] = (byte)((SoundDataB[c] & 0xFF00) >> 8);
                }
                w.WriteStartElement("", "SoundDataB", "");
                w.WriteBase64(b, 0, SoundDataB.Length * 2);
                w.WriteEndElement();
            }

            if (SoundDataC != null)
            {
                b = new byte[SoundDataC.Length * 2];
                for (c = 0; c < SoundDataC.Length; c++)
                {
                    b[c * 2] = (byte)(SoundDataC[c] & 0xFF);
                    b[c * 2 + 1] = (byte)((SoundDataC[c] & 0xFF00) >> 8);
                }
                w.WriteStartElement("", "SoundDataC", "");
                w.WriteBase64(b, 0, SoundDataC.Length * 2);
                w.WriteEndElement();
            }

            if (SoundDataD != null)
            {
                b = new byte[SoundDataD.Length * 2];
                for (c = 0; c < SoundDataD.Length; c++)
                {
                    b[c * 2] = (byte)(SoundDataD[c] & 0xFF);
                    b[c * 2 + 1] = (byte)((SoundDataD[c] & 0xFF00) >> 8);
                }
                w.WriteStartElement("", "SoundDataD", "");
                w.WriteBase64(b, 0, SoundDataD.Length * 2);
                w.WriteEndElement();

            }
            w.WriteEndElement();

            Thread.CurrentThread.CurrentCulture = oldCI;
        }


        /// <summary>
        /// Reads the Index-th (zero-based) SoundParameters element of Doc. Returns -1 when there is
        /// no such element, 1 when any child failed to parse, else 0. Absent children leave their
        /// fields as they were, but the four sound arrays start out null.
        /// </summary>
        public int FileRead(XmlDocument Doc, Int32 Index)
        {
            int er = 0;
            int c;
            byte[] b;

            // Parsing runs under the same point-separator culture that FileWrite used, and the
            // saved culture is put back before returning.
            CultureInfo oldCI = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            CultureInfo newCI = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            newCI.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = newCI;

            SoundDataA = null;
            SoundDataB = null;
            SoundDataC = null;
            SoundDataD = null;

            // GetElementsByTagName searches the whole document in document order, so Index counts
            // SoundParameters elements at any depth.
            XmlNodeList nodeList = Doc.GetElementsByTagName("SoundParameters");


            if (nodeList != null && nodeList.Count > Index)
            {
                for (XmlNode n = nodeList[Index].FirstChild; n != null; n = n.NextSibling)
                {
                    try
                    {
                        switch (n.Name)
                        {
                            case "RecordingComplete":
                                RecordingComplete = Convert.ToInt32(n.InnerXml);
                                break;
                            case "SoundFreq":
                                SoundFreq = Convert.ToInt32(n.InnerXml);
                                break;
                            case "SoundIndex":
                                SoundIndex = Convert.ToInt32(n.InnerXml);
                                break;
                            case "SoundScalingA":
                                SoundScaling[0] = ParseXML.GetDouble(n.InnerXml);
                                break;
                            case "SoundScalingB":
                                SoundScaling[1] = ParseXML.GetDouble(n.InnerXml);
                                break;
                            case "SoundScalingC":
                                SoundScaling[2] = ParseXML.GetDouble(n.InnerXml);
                                break;
                            case "SoundScalingD":
                                SoundScaling[3] = ParseXML.GetDouble(n.InnerXml);
                                break;
                            case "Time":
                                Time = Convert.ToDateTime(n.InnerXml);
                                break;

                            case "SoundDataA":

                                // FromBase64String throws on malformed text; the catch then sets
                                // er, and this channel stays null from the reset above.
                                b = Convert.FromBase64String(n.InnerXml);
                                if (b == null)
                                {
                                    SoundDataA = null;
                                } else
                                {
                                    SoundDataA = new short[b.Length / 2];
                                    for (c = 0; c < b.Length/2; c++)
                                    {
                                        // Rebuilds each sample from its low and high byte: 0xFE +
                                        // 0xFF*256 = 65534, which the short cast wraps to -2 in
                                        // the default unchecked context. An odd trailing byte is
                                        // dropped by the division by two.
                                        SoundDataA[c] = (short)(b[c*2] + b[c*2+1] * 256);
                                    }
                                }
                                break;

                            case "SoundDataB":
                                b = Convert.FromBase64String(n.InnerXml);
                                if (b == null)
                                {
                                    SoundDataB = null;
                                } else
                                {
                                    SoundDataB = new short[b.Length / 2];
                                    for (c = 0; c < b.Length / 2; c++)
                                    {
                                        SoundDataB[c] = (short)(b[c * 2] + b[c * 2 + 1] * 256);
                                    }
                                }
                                break;

                            case "SoundDataC":
                                b = Convert.FromBase64String(n.InnerXml);
                                if (b == null)
                                {
                                    SoundDataC = null;
                                }
                                else
                                {
                                    SoundDataC = new short[b.Length / 2];
                                    for (c = 0; c < b.Length / 2; c++)
                                    {
                                        SoundDataC[c] = (short)(b[c * 2] + b[c * 2 + 1] * 256);
                                    }
                                }
                                break;

                            case "SoundDataD":
                                b = Convert.FromBase64String(n.InnerXml);
                                if (b == null)
                                {
                                    SoundDataD = null;
                                }
                                else
                                {
                                    SoundDataD = new short[b.Length / 2];
                                    for (c = 0; c < b.Length / 2; c++)
                                    {
                                        SoundDataD[c] = (short)(b[c * 2] + b[c * 2 + 1] * 256);
                                    }
                                }
                                break;


                        }

                    }
                    catch
                    {
                        er = 1;
                    }
                }
            }
            else
            {
                er = -1;
            }

            Thread.CurrentThread.CurrentCulture = oldCI;

            return er;
        }


        /// <summary>
        /// Writes Version, then the date and time as six Int32 values with milliseconds dropped,
        /// then three Int32 fields, then channel A as an Int32 count followed by Int16 samples,
        /// with a null array written as count 0. From Version 1001 on, channel B and
        /// SoundScaling[0] and [1] follow; channels C and D and their factors are never written.
        /// The binary reader depends on Version staying below 1500.
        /// </summary>
        public void FileWrite(BinaryWriter bw, int Version)
        {
            bw.Write(Version);
            bw.Write(Time.Year);
            bw.Write(Time.Month);
            bw.Write(Time.Day);
            bw.Write(Time.Hour);
            bw.Write(Time.Minute);
            bw.Write(Time.Second);
            bw.Write(RecordingComplete);
            bw.Write(SoundFreq);
            bw.Write(SoundIndex);

            int c, len;

            if (SoundDataA == null)
            {
                len = 0;
                bw.Write(len);
            } else
            {
                len = SoundDataA.Length;
                bw.Write(len);
                for (c=0; c<len; c++)
                {
                    bw.Write(SoundDataA[c]);
                }
            }
            
            // Added in v1.001
            if (Version >= 1001)
            {
                if (SoundDataB == null)
                {
                    len = 0;
                    bw.Write(len);
                }
                else
                {
                    len = SoundDataB.Length;
                    bw.Write(len);
                    for (c = 0; c < len; c++)
                    {
                        bw.Write(SoundDataB[c]);
                    }
                }
                bw.Write(SoundScaling[0]);
                bw.Write(SoundScaling[1]);
            }
        }


        /// <summary>
        /// Reads the record written by FileWrite(BinaryWriter, int). A first Int32 of 1500 or more
        /// is taken as the year of a record without a version field, and the version is then set to
        /// 1000, so no channel B block is expected. From 1001 on, channel B and two scale factors
        /// are read; otherwise B is null and both factors go back to 32768.
        /// </summary>
        public void FileRead(BinaryReader br)
        {
            int c, len;
            int v, year;

            v = br.ReadInt32();
            if (v >= 1500)
            {
                year = v;
                v = 1000;
            } else
            {
                year = br.ReadInt32();
            }
            int month = br.ReadInt32();
            int day = br.ReadInt32();
            int hr = br.ReadInt32();
            int min = br.ReadInt32();
            int sec = br.ReadInt32();
            // new DateTime throws ArgumentOutOfRangeException for an impossible date, in which
            // case the fields after it are not read.
            Time = new DateTime(year, month, day, hr, min, sec, 0);
            RecordingComplete = br.ReadInt32();
            SoundFreq = br.ReadInt32();
            SoundIndex = br.ReadInt32();

            len = br.ReadInt32();
            // A count of 0 gives null rather than an empty array, so an empty channel written by
            // FileWrite comes back as null.
            if (len == 0)
            {
                SoundDataA = null;
            } else
            {
                SoundDataA = new short[len];
                for (c=0; c<len; c++)
                {
                    SoundDataA[c] = br.ReadInt16();
                }
            }

            // Added in v1.001
            if (v >= 1001)
            {
                len = br.ReadInt32();
                if (len == 0)
                {
                    SoundDataB = null;
                }
                else
                {
                    SoundDataB = new short[len];
                    for (c = 0; c < len; c++)
                    {
                        SoundDataB[c] = br.ReadInt16();
                    }
                }
                SoundScaling[0] = br.ReadDouble();
                SoundScaling[1] = br.ReadDouble();
            } else
            {
                SoundDataB = null;
                SoundScaling[0] = 32768;
                SoundScaling[1] = 32768;
            }

            // The binary format has no C or D channel, so these are cleared and their scale
            // factors reset on every read.
            SoundDataC = null;
            SoundDataD = null;
            SoundScaling[2] = 32768;
            SoundScaling[3] = 32768;
        }
    }
}
