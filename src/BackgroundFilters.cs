/*
 * Holds a bank of ten filter slots, each an on/off flag with a centre frequency and a width, and
 * moves them to and from XML and binary streams. All four transfer methods use the same index
 * across the three parallel arrays, so slot c in one array always belongs with slot c in the
 * others. The XML pair switches the thread culture to a '.' decimal separator and restores it
 * before returning. The binary pair must read fields in exactly the order they were written.
 * EnforceLimits clamps the values into fixed ranges.
 */
using System.Xml;

namespace harmonizer_mobile;
public class BackgroundFilters
{
    public int[] Type;                    //0=off, 1=on, active background filters
    public double[] Frequency;            //Center frequency of background filters
    public double[] Width;                //-3dB width of background filters

    public BackgroundFilters()
    {
        // All three arrays are sized to ten, and every loop in the class assumes this length.
        Type = new int[10];
        Frequency = new double[10];
        Width = new double[10];
    }
    /// <summary>
    /// Copies element by element into this instance's own arrays, so the two objects do not share
    /// arrays afterward; bf's arrays need at least ten entries.
    /// </summary>
    public void Copy(BackgroundFilters bf)
    {
        for (int c = 0; c < 10; c++)
        {
            Type[c] = bf.Type[c];
            Frequency[c] = bf.Frequency[c];
            Width[c] = bf.Width[c];
        }
    }
    public void FileWrite(XmlTextWriter w)
    {
        int i;

        // One clone is changed to use '.' so that, for example, 1234.5 in "F3" is written as
        // "1234.500" even under a comma locale; the other clone restores the caller's culture.
        System.Globalization.CultureInfo inv = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
        System.Globalization.CultureInfo oldCulture = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
        inv.NumberFormat.NumberDecimalSeparator = ".";
        System.Threading.Thread.CurrentThread.CurrentCulture = inv;

        w.WriteStartElement("", "BackgroundFilters", "");
        for (i = 0; i < 10; i++)
        {
            w.WriteStartElement("", "BackgroundFilter", "");
            w.WriteElementString("Type", this.Type[i].ToString());
            w.WriteElementString("Frequency_Hz", this.Frequency[i].ToString("F3"));
            w.WriteElementString("Width_Hz", this.Width[i].ToString("F3"));
            w.WriteEndElement();
        }
        w.WriteEndElement();

        System.Threading.Thread.CurrentThread.CurrentCulture = oldCulture;
    }
    /// <summary>
    /// Writes ten records of one 4-byte int and two 8-byte doubles, 200 bytes in all, in the order
    /// the binary FileRead reads them.
    /// </summary>
    public void FileWrite(BinaryWriter bw)
    {
        for (int c = 0; c < 10; c++)
        {
            bw.Write(this.Type[c]);
            bw.Write(this.Frequency[c]);
            bw.Write(this.Width[c]);
        }
    }

    /// <summary>
    /// Fills slots from the Index-th (zero-based) BackgroundFilters element in document order.
    /// Returns 0 on success, 1 if parsing any entry threw, or -1 if no such element exists.
    /// </summary>
    public int FileRead(XmlDocument Doc, int Index)
    {
        int c = 0;
        int err = 0;

        System.Globalization.CultureInfo inv = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
        System.Globalization.CultureInfo oldCulture = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
        inv.NumberFormat.NumberDecimalSeparator = ".";
        System.Threading.Thread.CurrentThread.CurrentCulture = inv;

        XmlNodeList elemList = Doc.GetElementsByTagName("BackgroundFilters");

        if (elemList != null && (elemList.Count > Index))
        {
            for (XmlNode params_node = elemList[Index].FirstChild; params_node != null; params_node = params_node.NextSibling)
            {
                try
                {
                    // Only the first ten BackgroundFilter children are stored and other child
                    // elements are skipped; a tag missing from an entry leaves that slot's earlier
                    // value in place.
                    if (params_node.Name == "BackgroundFilter" && c < 10)
                    {
                        for (XmlNode filter_node = params_node.FirstChild; filter_node != null; filter_node = filter_node.NextSibling)
                        {
                            if (filter_node.Name == "Type")
                            {
                                this.Type[c] = Convert.ToInt32(filter_node.InnerXml);
                            }
                            if (filter_node.Name == "Frequency_Hz")
                            {
                                this.Frequency[c] = ParseXML.GetDouble(filter_node.InnerXml);
                            }
                            if (filter_node.Name == "Width_Hz")
                            {
                                this.Width[c] = ParseXML.GetDouble(filter_node.InnerXml);
                            }
                        }
                        c++;
                    }
                }
                catch
                {
                    err = 1;
                }
            }
        }
        else
        {
            err = -1;
        }

        System.Threading.Thread.CurrentThread.CurrentCulture = oldCulture;
        return (err);
    }
    public void FileRead(BinaryReader br)
    {
        for (int c = 0; c < 10; c++)
        {
            this.Type[c] = br.ReadInt32();
            this.Frequency[c] = br.ReadDouble();
            this.Width[c] = br.ReadDouble();
        }
    }
    /// <summary>
    /// Clamps each slot: Type to 0..1, Frequency to 0..100000, Width to 0..100. A frequency of
    /// 150000 becomes 100000, and a width of -2 becomes 0.
    /// </summary>
    public void EnforceLimits()
    {
        for (int c = 0; c < 10; c++)
        {
            this.Type[c] = Math.Min(Math.Max(this.Type[c], 0), 1);
            this.Frequency[c] = Math.Min(Math.Max(this.Frequency[c], 0), 100000.0);
            this.Width[c] = Math.Min(Math.Max(this.Width[c], 0), 100.0);
        }
    }
}
