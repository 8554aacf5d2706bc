/*
 * Holds one project's settings: free-text project, machine and tool details, recording and
 * quick-mode options, axis ranges and divisions for two graphs, display toggles and ten compare
 * slots. The constructor sets defaults, and Copy takes values from another instance. FileWrite and
 * FileRead convert to and from a HarmonizerParameters XML element, and the reader matches the
 * child names one by one. Both XML methods force a '.' decimal separator on the thread culture and
 * restore the caller's culture before returning. The reader only overwrites fields whose tags it
 * finds, so a file that lacks a tag keeps the earlier value for that field.
 */
using System.Xml;

namespace harmonizer_mobile;
public class HarmonizerParams
{
    public string Description;          // Free text project description
    public string Customer;             // Free text projectcustomer info
    public string CustomerNo;           // Free text project customer number
    public string EMail;                // Free text customer email address
    public int QuickFileDuration;       // Quick mode record time in seconds
    public string QuickFileName;        // Most recently used Quick mode file name
    public int QuickSaveOn;             // 0=do not save Quick mode files, 1= save Quick mode files     
    public int    Graph1Scale;          // 0=Linear, 1=Log, FFT graph vertical axis
    public double Graph1Max;            // Time and FFT graph top axis value
    public double Graph1Min;            // Time and FFT graph bottom axis value
    public int    Graph2Scale;          // 0=Linear, 1=Log, spectrogram vertical axis
    public double Graph2Max;            // Spectrogram graph top axis value
    public double Graph2Min;            // Spectrogram graph bottom axis value
    public int    Graph1Divs;           // FFT graph requested number of vertical axis increments
    public int Graph1HDivs;             // FFT graph requested number of horiztonal axis increments
    public int    Graph1HScale;         // 0=Linear, 1=Log, FFT graph horizontal axis
    public double Graph1HMin;           // FFT graph horizontal axis minimum value
    public double Graph1HMax;           // FFT graph horizontal axis maximum value
    public int    Graph2Divs;           // Spectrogram graph vertical axis requested increments
    public int RecordLooping;           // 0=no looping, 1=Infinite Looping, 2=Back-to-Back
    public int RecordFrequency;         // Recording frequency in Hz
    public double RecordTime;           // Record Time in seconds
    public int Graph1Log;               // 0=Linear, 1=Log
    public int QuickRecordOn;           // 0=Harmonizer.mu Record Mode, 1=Quick Mode
    public double QuickFileSeconds;     // Seconds file recording when bottom left grid is disabled
    public int ShowA;                   // 0/1 = disabled/enabled
    public int ShowB;                   // 0/1 = disabled/enabled
    public int ShowC;                   // 0/1 = disabled/enabled
    public int DisplayHarmonics;        // Maximum number of harmonics to display, zero if all
    public string MachMake;             // free text, spindle manufacturer and model
    public string MachCustNo;           // free text, spindle serial or customer number
    public string MachSerial;           // free text, spindle serial or customer number
    public string HolderMake;           // free text, tool holder/adapter/arbor manufacturer and model
    public string HolderCutNo;
    public string ToolMake;             // free text, cutter manufacturer and model
    public string ToolCustNo;           // free text, cutter serial or customer number
    public string ToolPocket;           // free text, tool holder location
    public string MaterialMake;         // free text, workpiece material
    public string TxfOverlay;           // free text, recording feedback outputs
    /// <summary>
    /// The three Compare arrays are parallel and indexed 0 to 9; entry c of each describes the same
    /// compare slot.
    /// </summary>
    public string[] CompareFile;        // Name of file to display in compare graph
    public int[] CompareType;           // Comparison type
    public int[] CompareRun;            // 0/1 = disabled/enabled
    /// <summary>
    /// Sets the values every field starts with; FileRead relies on them for any tag a file omits.
    /// </summary>
    public HarmonizerParams()
    {
        // n sets the length of the Compare arrays. Copy and FileWrite loop over a fixed ten, and
        // FileRead has cases for indices 0 to 9, so all of these must agree.
        int c, n=10;

        // Only Description gets placeholder text; the other free-text fields start empty.
        Description = "Project Description";
        Customer = "";
        CustomerNo = "";
        EMail = "";

        // Quick-mode defaults are a 300-second file duration, with saving of quick files off.
        QuickFileDuration = 300;
        QuickFileName = "";
        QuickSaveOn = 0;

        // Both graphs default to scale mode 1 (Log), with the FFT graph spanning 0 to 500 and the
        // spectrogram -100 to 100.
        Graph1Scale = 1;
        Graph1Max = 500;
        Graph1Min = 0;

        Graph2Scale = 1;
        Graph2Max = 100;
        Graph2Min = -100;

        Graph1Divs = 8;

        // The FFT horizontal axis defaults to Log scale over 0 to 10000, with 10 requested
        // divisions.
        Graph1HScale = 1;
        Graph1HDivs = 10;
        Graph1HMin = 0;
        Graph1HMax = 10000;
                
        Graph2Divs = 5;

        // Recording defaults are no looping, 44100 Hz and 5 seconds.
        RecordLooping = 0;
        RecordFrequency = 44100;
        RecordTime = 5;

        Graph1Log = 0;

        QuickRecordOn = 0;
        QuickFileSeconds = 30;

        // All three display toggles start enabled; FileRead later turns ShowA back on if both A
        // and B are read as 0.
        ShowA = 1;
        ShowB = 1;
        ShowC = 1;

        // Shows ten harmonics by default; per the field comment, zero would mean all.
        DisplayHarmonics = 10;

        MachMake = "";
        MachCustNo = "";
        MachSerial = "";
        HolderMake = "";
        ToolMake = "";
        ToolCustNo = ""; 
        ToolPocket = "";
        MaterialMake = "";
        TxfOverlay = "";

        // The arrays are allocated only here; Copy and FileRead write into them in place and never
        // replace them.
        CompareFile = new string[n];
        CompareType = new int[n];
        CompareRun = new int[n];
        // Each compare slot starts with no file name, type 1 and run flag 1.
        for (c=0; c<n; c++)
        {
            CompareFile[c] = "";
            CompareType[c] = 1;
            CompareRun[c] =1;
        }
    }
    /// <summary>
    /// Copies field by field. The compare arrays are copied element by element into this instance's
    /// own arrays rather than shared, so later edits to hp's arrays do not reach this object. hp's
    /// arrays need at least ten entries.
    /// </summary>
    public void Copy(HarmonizerParams hp)
    {
        int c, n=10;

        Description = hp.Description;
        Customer = hp.Customer;
        CustomerNo = hp.CustomerNo;
        EMail = hp.EMail;
    
        QuickFileName = hp.QuickFileName;
        QuickFileDuration = hp.QuickFileDuration;
        QuickSaveOn = hp.QuickSaveOn;

        Graph1Scale = hp.Graph1Scale;
        Graph1Max = hp.Graph1Max;
        Graph1Min = hp.Graph1Min;

        Graph2Scale = hp.Graph2Scale;
        Graph2Max = hp.Graph2Max;
        Graph2Min = hp.Graph2Min;

        Graph1Divs = hp.Graph1Divs;

        Graph1HScale = hp.Graph1HScale;
        Graph1HDivs = hp.Graph1HDivs;
        Graph1HMax = hp.Graph1HMax;
        Graph1HMin = hp.Graph1HMin;
        
        Graph2Divs = hp.Graph2Divs;

        RecordLooping = hp.RecordLooping;
        RecordFrequency = hp.RecordFrequency;
        RecordTime = hp.RecordTime;

        Graph1Log = hp.Graph1Log;

        QuickRecordOn = hp.QuickRecordOn;
        QuickFileSeconds = hp.QuickFileSeconds;

        DisplayHarmonics = hp.DisplayHarmonics;

        ShowA = hp.ShowA;
        ShowB = hp.ShowB;
        ShowC = hp.ShowC;

        MachMake = hp.MachMake;
        MachCustNo = hp.MachCustNo;
        MachSerial = hp.MachSerial;
        HolderMake = hp.HolderMake;
        ToolMake = hp.ToolMake;
        ToolCustNo = hp.ToolCustNo;
        ToolPocket = hp.ToolPocket;
        MaterialMake = hp.MaterialMake;
        TxfOverlay = hp.TxfOverlay;

        for (c=0; c<n; c++)
        {
            CompareFile[c] = hp.CompareFile[c];
            CompareType[c] = hp.CompareType[c];
            CompareRun[c]= hp.CompareRun[c];
        }
   }
    /// <summary>
    /// Writes each listed field as a child element of HarmonizerParameters. Doubles use fixed
    /// decimals, so RecordTime 5 becomes "5.000" and Graph1Max 500 becomes "500.000000". Strings
    /// are written as given: the writer escapes markup characters, and FileRead's use of InnerText
    /// decodes them again.
    /// </summary>
    public void FileWrite(XmlTextWriter w)
    {
        int c;

        System.Globalization.CultureInfo inv = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
        System.Globalization.CultureInfo oldCulture = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
        inv.NumberFormat.NumberDecimalSeparator = ".";
        System.Threading.Thread.CurrentThread.CurrentCulture = inv;

        // The order of the children does not matter to FileRead, which dispatches on each
        // element's name.
        w.WriteStartElement("", "HarmonizerParameters", "");
        w.WriteElementString("Description", Description);
        w.WriteElementString("Customer", Customer);
        w.WriteElementString("CustomerNo", CustomerNo);
        w.WriteElementString("EMail", EMail);

        // RecordFrequency is an int and is written without decimals, as "44100"; RecordTime is a
        // double with three decimals.
        w.WriteElementString("RecordLooping", RecordLooping.ToString());
        w.WriteElementString("RecordFrequency_Hz", RecordFrequency.ToString());
        w.WriteElementString("RecordTime_s", RecordTime.ToString("F3"));

        w.WriteElementString("QuickFileName", QuickFileName);
        w.WriteElementString("QuickSaveOn", QuickSaveOn.ToString());
        w.WriteElementString("QuickFileSeconds_s", QuickFileSeconds.ToString("F3"));
        // QuickFileDuration is an int written as a plain integer, while QuickFileSeconds above is
        // a double written with three decimals; the reader parses them differently to match.
        w.WriteElementString("QuickFileDuration_s", QuickFileDuration.ToString());

        w.WriteElementString("Graph1Scale", Graph1Scale.ToString());
        // Axis limits use six decimals, so -100 is written as "-100.000000"; divisions and scale
        // flags are plain integers.
        w.WriteElementString("Graph1Max", Graph1Max.ToString("F6"));
        w.WriteElementString("Graph1Min", Graph1Min.ToString("F6"));
        w.WriteElementString("Graph1Divs", Graph1Divs.ToString());
        w.WriteElementString("Graph1Log", Graph1Log.ToString());

        w.WriteElementString("Graph1HScale", Graph1HScale.ToString());
        w.WriteElementString("Graph1HMax", Graph1HMax.ToString("F6"));
        w.WriteElementString("Graph1HMin", Graph1HMin.ToString("F6"));
        w.WriteElementString("Graph1HDivs", Graph1HDivs.ToString());

        w.WriteElementString("Graph2Scale", Graph2Scale.ToString());
        w.WriteElementString("Graph2Max", Graph2Max.ToString("F6"));
        w.WriteElementString("Graph2Min", Graph2Min.ToString("F6"));
        w.WriteElementString("Graph2Divs", Graph2Divs.ToString());

        w.WriteElementString("ShowA", ShowA.ToString());
        w.WriteElementString("ShowB", ShowB.ToString());
        w.WriteElementString("ShowC", ShowC.ToString());

        w.WriteElementString("DisplayHarmonics", DisplayHarmonics.ToString());
       
        // An empty string produces an empty element, which FileRead reads back as "".
        w.WriteElementString("MachMake", MachMake);
        w.WriteElementString("MachCustNo", MachCustNo);
        w.WriteElementString("MachSerial", MachSerial);
        w.WriteElementString("HolderMake", HolderMake);
        w.WriteElementString("ToolMake", ToolMake);
        w.WriteElementString("ToolCustNo", ToolCustNo);
        w.WriteElementString("ToolPocket", ToolPocket);
        w.WriteElementString("MaterialMake", MaterialMake);
        w.WriteElementString("TxfOverlay", TxfOverlay);

        // Names are built by appending the index: CompareFile0, CompareType0, CompareRun0, then
        // CompareFile1 and so on up to index 9. Each must match a case in FileRead's switch.
        for (c=0; c<10; c++)
        {
            w.WriteElementString("CompareFile"+c.ToString(), CompareFile[c]);
            w.WriteElementString("CompareType"+c.ToString(), CompareType[c].ToString());
            w.WriteElementString("CompareRun" + c.ToString(), CompareRun[c].ToString());
        }
        
        // Closes HarmonizerParameters; this method writes only this one element, and anything
        // around it is left to the writer's caller.
        w.WriteEndElement();

        System.Threading.Thread.CurrentThread.CurrentCulture = oldCulture;	 
    }
    /// <summary>
    /// Reads the Index-th (zero-based) HarmonizerParameters element in document order. Returns 0
    /// when all children parsed, 1 if at least one child threw, or -1 if no such element exists.
    /// When a child throws, that field keeps its prior value and reading goes on with the next
    /// child.
    /// </summary>
    public int FileRead(XmlDocument Doc, int Index)
    {
        int err=0;
    
        System.Globalization.CultureInfo inv = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
        System.Globalization.CultureInfo oldCulture = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
        inv.NumberFormat.NumberDecimalSeparator = ".";
        System.Threading.Thread.CurrentThread.CurrentCulture = inv;

        XmlNodeList elemList = Doc.GetElementsByTagName("HarmonizerParameters");

        // GetElementsByTagName searches the whole document, so Index counts every
        // HarmonizerParameters element in document order, however deeply nested.
        if (elemList != null && (elemList.Count > Index))
        {
            // Only direct children of the chosen element are examined; deeper descendants are not
            // visited.
            for (XmlNode params_node = elemList[Index].FirstChild; params_node != null; params_node = params_node.NextSibling)
            {
                // The try sits inside the loop, so a malformed value loses only its own field and
                // the remaining siblings are still read.
                try
                {
                    switch (params_node.Name)
                    {
                        // Text fields use InnerText, which returns decoded text, so a saved
                        // "A&amp;B" comes back as "A&B".
                        case ("Description"):
                            this.Description = params_node.InnerText;
                            break;
                        case ("Customer"):
                            this.Customer = params_node.InnerText;
                            break;
                        case ("CustomerNo"):
                            this.CustomerNo = params_node.InnerText;
                            break;
                        case ("EMail"):
                            this.EMail = params_node.InnerText;
                            break;
                        case ("RecordLooping"):
                            // Integer fields pass the raw InnerXml to Convert.ToInt32, which
                            // throws for empty or non-integer content such as "1.5"; the catch
                            // below records that.
                            this.RecordLooping = Convert.ToInt32(params_node.InnerXml);
                             break;
                        case ("RecordFrequency_Hz"):
                            this.RecordFrequency = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("RecordTime_s"):
                            // Double fields are parsed by ParseXML.GetDouble while the '.'
                            // separator culture set above is active, which matches the "F3" and
                            // "F6" text that FileWrite produces.
                            this.RecordTime = ParseXML.GetDouble(params_node.InnerXml);
                            break;
                        case ("QuickFileName"):
                            this.QuickFileName = params_node.InnerText;
                            break;
                        case ("QuickSaveOn"):
                            this.QuickSaveOn = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("QuickFileSeconds_s"):
                            this.QuickFileSeconds = ParseXML.GetDouble(params_node.InnerXml);
                            break;
                        case ("QuickFileDuration_s"):
                            this.QuickFileDuration = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("Graph1Scale"):
                            this.Graph1Scale = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("Graph1Max"):
                            this.Graph1Max = ParseXML.GetDouble(params_node.InnerXml);
                            break;
                        case ("Graph1Min"):
                            this.Graph1Min = ParseXML.GetDouble(params_node.InnerXml);
                            break;
                        case ("Graph1Divs"):
                            this.Graph1Divs = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("Graph1Log"):
                            this.Graph1Log = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("Graph1HScale"):
                            this.Graph1HScale = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("Graph1HMax"):
                            this.Graph1HMax = ParseXML.GetDouble(params_node.InnerXml);
                            break;
                        case ("Graph1HMin"):
                            this.Graph1HMin = ParseXML.GetDouble(params_node.InnerXml);
                            break;
                        case ("Graph1HDivs"):
                            this.Graph1HDivs = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("Graph2Scale"):
                            this.Graph2Scale = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("Graph2Max"):
                            this.Graph2Max = ParseXML.GetDouble(params_node.InnerXml);
                            break;
                        case ("Graph2Min"):
                            this.Graph2Min = ParseXML.GetDouble(params_node.InnerXml);
                            break;
                        case ("Graph2Divs"):
                            this.Graph2Divs = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("ShowA"):
                            this.ShowA = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("ShowB"):
                            this.ShowB = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("ShowC"):
                            this.ShowC = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("DisplayHarmonics"):
                            this.DisplayHarmonics = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("MachMake"):
                            this.MachMake = params_node.InnerText;
                            break;
                        case ("MachCustNo"):
                            this.MachCustNo = params_node.InnerText;
                            break;
                        case ("MachSerial"):
                            this.MachSerial = params_node.InnerText;
                            break;
                        case ("HolderMake"):
                            this.HolderMake = params_node.InnerText;
                            break;
                        case ("ToolMake"):
                            this.ToolMake = params_node.InnerText;
                            break;
                        case ("ToolCustNo"):
                            this.ToolCustNo = params_node.InnerText;
                            break;
                        case ("ToolPocket"):
                            this.ToolPocket = params_node.InnerText;
                            break;
                        case ("MaterialMake"):
                            this.MaterialMake = params_node.InnerText;
                            break;
                        case ("TxfOverlay"):
                            this.TxfOverlay = params_node.InnerText;
                            break;
                        // These cases map the names built in FileWrite's loop back to array index
                        // N; a name with an index above 9 falls to default and is ignored.
                        case ("CompareFile0"):
                            this.CompareFile[0] = params_node.InnerText;
                            break;
                        case ("CompareFile1"):
                            this.CompareFile[1] = params_node.InnerText;
                            break;
                        case ("CompareFile2"):
                            this.CompareFile[2] = params_node.InnerText;
                            break;
                        case ("CompareFile3"):
                            this.CompareFile[3] = params_node.InnerText;
                            break;
                        case ("CompareFile4"):
                            this.CompareFile[4] = params_node.InnerText;
                            break;
                        case ("CompareFile5"):
                            this.CompareFile[5] = params_node.InnerText;
                            break;
                        case ("CompareFile6"):
                            this.CompareFile[6] = params_node.InnerText;
                            break;
                        case ("CompareFile7"):
                            this.CompareFile[7] = params_node.InnerText;
                            break;
                        case ("CompareFile8"):
                            this.CompareFile[8] = params_node.InnerText;
                            break;
                        case ("CompareFile9"):
                            this.CompareFile[9] = params_node.InnerText;
                            break;
                        case ("CompareType0"):
                            this.CompareType[0] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareType1"):
                            this.CompareType[1] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareType2"):
                            this.CompareType[2] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareType3"):
                            this.CompareType[3] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareType4"):
                            this.CompareType[4] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareType5"):
                            this.CompareType[5] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareType6"):
                            this.CompareType[6] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareType7"):
                            this.CompareType[7] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareType8"):
                            this.CompareType[8] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareType9"):
                            this.CompareType[9] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareRun0"):
                            this.CompareRun[0] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareRun1"):
                            this.CompareRun[1] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareRun2"):
                            this.CompareRun[2] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareRun3"):
                            this.CompareRun[3] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareRun4"):
                            this.CompareRun[4] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareRun5"):
                            this.CompareRun[5] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareRun6"):
                            this.CompareRun[6] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareRun7"):
                            this.CompareRun[7] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareRun8"):
                            this.CompareRun[8] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        case ("CompareRun9"):
                            this.CompareRun[9] = Convert.ToInt32(params_node.InnerXml);
                            break;
                        // Unknown element names, and non-element children such as comments (named
                        // "#comment"), fall through here without changing any field or the error
                        // code.
                        default:
                            break;
                    }
                }
                catch
                {
                    // Only records that something failed. Fields read before and after still take
                    // effect, so a return of 1 leaves a partly updated object.
                    err = 1;
                }
            }
        }
        else
        {
            err = -1;
        }
        // Keeps at least one of A and B visible by turning A back on when both are 0. This also
        // runs when the element was not found, and then acts on the values already held.
        if (ShowA == 0 && ShowB == 0)
        {
            ShowA = 1;
        }

        // One restore covers both the found and not-found paths, because parse exceptions are
        // caught inside the loop.
        System.Threading.Thread.CurrentThread.CurrentCulture = oldCulture;	
        return (err);
    }
}
