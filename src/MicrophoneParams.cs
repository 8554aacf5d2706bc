/*
 * Stores the chosen recording and playback device IDs and a full-scale calibration value, and
 * writes or reads them as a MicrophonePreferences XML element. FileWrite and FileRead use the same
 * element and child names. Both switch the thread culture to a '.' decimal separator, and FileRead
 * restores it on each of its exit paths.
 */
using System.Xml;

namespace harmonizer_mobile;
public class MicrophoneParams
{
    public Guid RecordingDevice;              // Selected recording device ID
    public Guid PlaybackDevice;               // Selected playback device ID
    public double FullScaleValue;             // Expected file value when mike at 1 Pascal

    public MicrophoneParams()
    {
        RecordingDevice = Guid.Empty;
        PlaybackDevice = Guid.Empty;
        FullScaleValue = 100000.0;     //Default accounts for preamp gain    
    }
    public void Copy(MicrophoneParams mp)
    {
        RecordingDevice = mp.RecordingDevice;
        PlaybackDevice = mp.PlaybackDevice;
        FullScaleValue = mp.FullScaleValue;
    }
    public void FileWrite(XmlTextWriter w)
    {
        System.Globalization.CultureInfo inv = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
        System.Globalization.CultureInfo oldCulture = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
        inv.NumberFormat.NumberDecimalSeparator = ".";
        System.Threading.Thread.CurrentThread.CurrentCulture = inv;

        w.WriteStartElement("", "MicrophonePreferences", "");
        w.WriteElementString("MikePlaybackDevice", this.PlaybackDevice.ToString());
        w.WriteElementString("MikeRecordDevice", this.RecordingDevice.ToString());
        // With "F4", the default 100000.0 is written as "100000.0000".
        w.WriteElementString("MikeFullScale", this.FullScaleValue.ToString("F4"));
        w.WriteEndElement();

        System.Threading.Thread.CurrentThread.CurrentCulture = oldCulture;
    }
    /// <summary>
    /// Takes the MicrophonePreferences node itself rather than a document. Returns -1 if the node
    /// has another name or any child fails to parse, and 0 otherwise.
    /// </summary>
    public int FileRead(XmlNode Node)
    {
        System.Globalization.CultureInfo inv = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
        System.Globalization.CultureInfo oldCulture = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
        inv.NumberFormat.NumberDecimalSeparator = ".";
        System.Threading.Thread.CurrentThread.CurrentCulture = inv;

        if (Node.Name != "MicrophonePreferences")
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = oldCulture;
            return (-1);
        }

        XmlNode param_node;
        // A single try wraps the whole loop, so the first bad child, such as a malformed GUID,
        // stops the reading of any later children; fields already read keep their new values.
        try
        {
            for (param_node = Node.FirstChild; param_node != null; param_node = param_node.NextSibling)
            {
                switch (param_node.Name)
                {
                    case ("MikePlaybackDevice"):
                        // Guid.ToString() writes the hyphenated 32-hex-digit form, which this
                        // constructor parses back.
                        this.PlaybackDevice = new Guid(param_node.InnerXml);
                        break;
                    case ("MikeRecordDevice"):
                        this.RecordingDevice = new Guid(param_node.InnerXml);
                        break;
                    case ("MikeFullScale"):
                        this.FullScaleValue = ParseXML.GetDouble(param_node.InnerXml);
                        break;
                }
            }
        }
        catch
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = oldCulture;
            return (-1);
        }

        System.Threading.Thread.CurrentThread.CurrentCulture = oldCulture;
        return (0);
    }
}
