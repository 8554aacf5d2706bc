/*
 * Builds the MAUI app and defines a preferences record that is filled with defaults, copied field
 * by field, and saved to or loaded from one XML element. CreateMauiApp registers fonts, a handler
 * for two custom shape types and the recording service. While FileWrite and FileRead run, each
 * switches the thread culture to a '.' decimal separator, so numbers keep one format whatever the
 * device locale. FileWrite sends the two password fields to SecureStorage instead of the XML, and
 * FileRead lets stored values override any in the XML. TI and FI turn a small integer into six hex
 * digits with three check digits, and back.
 */
using Microsoft.Extensions.Logging;
using harmonizer_mobile.Platforms.Android.Recording;
using System;

namespace harmonizer_mobile
{
    public static class MauiProgram
    {
        /// <summary>
        /// Registrations must come before Build, since the service provider is created from the
        /// collection at that point.
        /// </summary>
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .ConfigureFonts(fonts =>
                {
                    // Each font file is registered under an alias, and XAML font families refer to
                    // the alias rather than the file name.
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                })
                .ConfigureMauiHandlers(handlers =>
                {
                    // These shape types get no handler of their own, so they are mapped to MAUI's
                    // stock ShapeViewHandler for rendering.
                    handlers.AddHandler(typeof(JCPolygon), typeof(Microsoft.Maui.Handlers.ShapeViewHandler));
                    handlers.AddHandler(typeof(JCPolyline), typeof(Microsoft.Maui.Handlers.ShapeViewHandler));
                });

            // Transient means every resolution of IRecordingService creates a new
            // RecordingService, so consumers do not share one instance.
            builder.Services.AddTransient<IRecordingService, RecordingService>();
            return builder.Build();
        }
    }
    /// <summary>
    /// Holds user, hardware, file and network preferences as public mutable fields. The constructor
    /// sizes the sensor arrays at 4 and RecentFile at 5, and Copy, FileWrite and FileRead index
    /// them with those fixed counts.
    /// </summary>
    public class HarmonizerPreferenceParams
    {
        public int DllPassword;
        public int MetricUnits, UnitMultiplier;
        public int Language;
        public int SurfaceSpeed;
        public int NetworkDongle;
        public double PlaybackLevel;
        public int DaqType;
        public string DaqName;
        public int DaqChannels;
        /// <summary>
        /// These three arrays are parallel: index i in SensorAgnd, SensorRange and Sensor describes
        /// the same sensor slot, and FileWrite numbers it i + 1.
        /// </summary>
        public int[] SensorAgnd;
        public int[] SensorRange;
        public SensorParams[] Sensor;
        public string FirstName, LastName;
        public string Company, CompanyWeb, CompanyAddress1, CompanyAddress2;
        public string CompanyZip, CompanyCity, CompanyState, CompanyCountry;
        public string EMail;
        /// <summary>
        /// FileWrite puts this in SecureStorage under the key "Password" rather than in the XML.
        /// </summary>
        public string Password;
        public string DataDirectory;
        public string SetupFilename, MaterialFilename;
        public string MachineFilename, HolderFilename, ToolFilename;
        public string SensorFilename;
        public string RegistryLocation;
        /// <summary>
        /// Five slots, saved as RecentFile1 through RecentFile5.
        /// </summary>
        public string[] RecentFile;
        public int ProxyEnable, ProxyPort;
        public string ProxyServer, ProxyUser, ProxyPassword;
        public string ProxyDomain;
        public string FtpSite, FtpFolder;
        public string TxfFile;
        public string TmacLogFile;
        public string TmacRegulationFile;
        public int TmacUpdatePeriod;
        public int RegulationsPurchased;

        /// <summary>
        /// These defaults remain for any element missing from a file, because FileRead only assigns
        /// fields whose element it finds.
        /// </summary>
        public HarmonizerPreferenceParams()
        {
            DllPassword = -1;
            MetricUnits = 1;
            UnitMultiplier = 0;
            Language = 0;
            SurfaceSpeed = 0;
            NetworkDongle = 0;
            PlaybackLevel = 100.0;
            DaqType = 0;
            DaqName = "1";
            DaqChannels = 1;
            SensorAgnd = new int[4];
            SensorRange = new int[4];
            // Each slot gets its own instance here, because Copy and FileRead call into Sensor[i]
            // without creating one.
            Sensor = new SensorParams[4];
            for (int i = 0; i < 4; i++)
                Sensor[i] = new SensorParams();

            FirstName = "";
            LastName = "";
            Company = "";
            CompanyWeb = "";
            CompanyAddress1 = "";
            CompanyAddress2 = "";
            CompanyZip = "";
            CompanyCity = "";
            CompanyState = "";
            CompanyCountry = "";
            EMail = "";
            Password = "";
            DataDirectory = "Default";
            SetupFilename = "Default";
            MaterialFilename = "Default";
            MachineFilename = "Default";
            HolderFilename = "Default";
            ToolFilename = "Default";
            SensorFilename = "Default";
            RegistryLocation = @"Software\Example Instruments Co\MetalMAX\Harmonizer\4.0";
            // A new string array leaves all five entries null, not empty.
            RecentFile = new string[5];
            ProxyEnable = 0;
            ProxyPort = 80;
            ProxyServer = "";
            ProxyUser = "";
            ProxyPassword = "";
            ProxyDomain = "";
            FtpSite = "ftp://ftp.vendor.example/incoming";
            FtpFolder = "default";
            TxfFile = "";
            TmacLogFile = "";
            TmacRegulationFile = "";
            TmacUpdatePeriod = 5;
            RegulationsPurchased = 0;
        }

        /// <summary>
        /// Copies into this object's existing arrays element by element instead of taking pp's
        /// array references, so later changes to pp's arrays do not show up here. pp must be
        /// non-null, with at least 4 sensor entries and 5 recent files. Otherwise an exception
        /// stops the copy part way, and the fields before it have already been overwritten.
        /// </summary>
        public void Copy(HarmonizerPreferenceParams pp)
        {
            DllPassword = pp.DllPassword;
            MetricUnits = pp.MetricUnits;
            UnitMultiplier = pp.UnitMultiplier;
            Language = pp.Language;
            SurfaceSpeed = pp.SurfaceSpeed;
            NetworkDongle = pp.NetworkDongle;
            PlaybackLevel = pp.PlaybackLevel;
            DaqType = pp.DaqType;
            DaqName = pp.DaqName;
            DaqChannels = pp.DaqChannels;
            for (int i = 0; i < 4; i++)
            {
                SensorAgnd[i] = pp.SensorAgnd[i];
                SensorRange[i] = pp.SensorRange[i];
                // This calls SensorParams.Copy instead of assigning, so Sensor[i] stays this
                // object's own instance.
                Sensor[i].Copy(pp.Sensor[i]);
            }
            FirstName = pp.FirstName;
            LastName = pp.LastName;
            Company = pp.Company;
            CompanyWeb = pp.CompanyWeb;
            CompanyAddress1 = pp.CompanyAddress1;
            CompanyAddress2 = pp.CompanyAddress2;
            CompanyZip = pp.CompanyZip;
            CompanyCity = pp.CompanyCity;
            CompanyState = pp.CompanyState;
            CompanyCountry = pp.CompanyCountry;
            EMail = pp.EMail;
            Password = pp.Password;
            DataDirectory = pp.DataDirectory;
            SetupFilename = pp.SetupFilename;
            MaterialFilename = pp.MaterialFilename;
            MachineFilename = pp.MachineFilename;
            HolderFilename = pp.HolderFilename;
            ToolFilename = pp.ToolFilename;
            SensorFilename = pp.SensorFilename;
            RegistryLocation = pp.RegistryLocation;
            for (int i = 0; i < 5; i++)
                RecentFile[i] = pp.RecentFile[i];
            ProxyEnable = pp.ProxyEnable;
            ProxyPort = pp.ProxyPort;
            ProxyServer = pp.ProxyServer;
            ProxyUser = pp.ProxyUser;
            ProxyPassword = pp.ProxyPassword;
            ProxyDomain = pp.ProxyDomain;
            FtpSite = pp.FtpSite;
            FtpFolder = pp.FtpFolder;
            TxfFile = pp.TxfFile;
            TmacLogFile = pp.TmacLogFile;
            TmacRegulationFile = pp.TmacRegulationFile;
            TmacUpdatePeriod = pp.TmacUpdatePeriod;
            RegulationsPurchased = pp.RegulationsPurchased;
        }

        /// <summary>
        /// Writes one HarmonizerPreferences element whose children appear in a fixed order. The
        /// caller owns the writer and must have it positioned where an element may start. Numbers
        /// are formatted under a culture whose decimal separator is '.', so a PlaybackLevel of
        /// 100.0 becomes "100.0000" under F4.
        /// </summary>
        public void FileWrite(System.Xml.XmlTextWriter w)
        {
            int i;
            // Two clones are made: ci is altered and installed, and last keeps the caller's
            // culture so it can be put back at the end.
            System.Globalization.CultureInfo ci = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
            System.Globalization.CultureInfo last = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
            ci.NumberFormat.NumberDecimalSeparator = ".";
            System.Threading.Thread.CurrentThread.CurrentCulture = ci;
            w.WriteStartElement("", "HarmonizerPreferences", "");
            w.WriteElementString("DllPassword", DllPassword.ToString("D"));
            w.WriteElementString("MetricUnits", MetricUnits.ToString("D"));
            w.WriteElementString("UnitMultiplier", UnitMultiplier.ToString("D"));
            w.WriteElementString("Language", Language.ToString("D"));
            // The element name UseSurfaceSpeed differs from the field name. FileRead matches the
            // same element name, so both places must change together.
            w.WriteElementString("UseSurfaceSpeed", SurfaceSpeed.ToString("D"));
            w.WriteElementString("NetworkDongle", NetworkDongle.ToString("D"));
            w.WriteElementString("PlaybackLevel", PlaybackLevel.ToString("F4"));
            w.WriteElementString("DaqType", DaqType.ToString("D"));
            // DaqName is stored under the element DaqNumber, which FileRead also uses.
            w.WriteElementString("DaqNumber", DaqName);
            w.WriteElementString("DaqChannels", DaqChannels.ToString("D"));
            w.WriteElementString("FirstName", FirstName);
            w.WriteElementString("LastName", LastName);
            w.WriteElementString("Company", Company);
            w.WriteElementString("CompanyWeb", CompanyWeb);
            w.WriteElementString("CompanyAddress1", CompanyAddress1);
            w.WriteElementString("CompanyAddress2", CompanyAddress2);
            w.WriteElementString("CompanyZip", CompanyZip);
            w.WriteElementString("CompanyCity", CompanyCity);
            w.WriteElementString("CompanyState", CompanyState);
            w.WriteElementString("CompanyCountry", CompanyCountry);
            w.WriteElementString("EMail", EMail);
            // Wait blocks this thread until the store finishes, and a failure surfaces here as an
            // AggregateException.
            SecureStorage.Default.SetAsync("Password", Password).Wait();
            w.WriteElementString("DataDirectory", DataDirectory);
            w.WriteElementString("SetupFilename", SetupFilename);
            w.WriteElementString("MaterialFilename", MaterialFilename);
            w.WriteElementString("MachineFilename", MachineFilename);
            w.WriteElementString("HolderFilename", HolderFilename);
            w.WriteElementString("ToolFilename", ToolFilename);
            w.WriteElementString("SensorFilename", SensorFilename);
            // The loop counts from 1 so the element names run RecentFile1 to RecentFile5 while the
            // array is read at i - 1. For example, i = 3 writes RecentFile[2] as RecentFile3.
            for (i = 1; i <= 5; i++)
                w.WriteElementString("RecentFile" + i.ToString("D"), RecentFile[i - 1]);
            w.WriteElementString("ProxyEnable", ProxyEnable.ToString("D"));
            w.WriteElementString("ProxyPort", ProxyPort.ToString("D"));
            w.WriteElementString("ProxyServer", ProxyServer);
            w.WriteElementString("ProxyUser", ProxyUser);
            // Same as Password: stored under the key "ProxyPassword" and left out of the XML.
            SecureStorage.Default.SetAsync("ProxyPassword", ProxyPassword).Wait();
            w.WriteElementString("ProxyDomain", ProxyDomain);
            w.WriteElementString("FtpSite", FtpSite);
            w.WriteElementString("FtpFolder", FtpFolder);
            w.WriteElementString("TmacLogFile", TmacLogFile);
            w.WriteElementString("TmacRegulationFile", TmacRegulationFile);
            w.WriteElementString("TmacUpdatePeriod", TmacUpdatePeriod.ToString());
            // Each sensor's own output is wrapped in a DaqSensorN element. FileRead passes the
            // wrapper's first child to SensorParams.FileRead, so the sensor's content must begin
            // there.
            w.WriteStartElement("DaqSensor1");
            Sensor[0].FileWrite(w);
            w.WriteEndElement();
            w.WriteStartElement("DaqSensor2");
            Sensor[1].FileWrite(w);
            w.WriteEndElement();
            w.WriteStartElement("DaqSensor3");
            Sensor[2].FileWrite(w);
            w.WriteEndElement();
            w.WriteStartElement("DaqSensor4");
            Sensor[3].FileWrite(w);
            w.WriteEndElement();
            // The Agnd and Range values follow the sensor blocks and are numbered 1 to 4 for
            // indexes 0 to 3.
            w.WriteElementString("SensorAgnd1", SensorAgnd[0].ToString("D"));
            w.WriteElementString("SensorAgnd2", SensorAgnd[1].ToString("D"));
            w.WriteElementString("SensorAgnd3", SensorAgnd[2].ToString("D"));
            w.WriteElementString("SensorAgnd4", SensorAgnd[3].ToString("D"));
            w.WriteElementString("SensorRange1", SensorRange[0].ToString("D"));
            w.WriteElementString("SensorRange2", SensorRange[1].ToString("D"));
            w.WriteElementString("SensorRange3", SensorRange[2].ToString("D"));
            w.WriteElementString("SensorRange4", SensorRange[3].ToString("D"));
            w.WriteEndElement();
            // Puts the caller's culture back.
            System.Threading.Thread.CurrentThread.CurrentCulture = last;
        }

        /// <summary>
        /// Encodes part of N as six hex digits: three value digits, each shifted by a fixed offset
        /// modulo 16, interleaved with three check digits. Example: N = 240 gives c1 = 0, c2 = 15
        /// and c3 = 0. Then f3 = 15 and f1 = 45 % 16 = 13. After shifting, c1 = 3, c2 = 6 and c3 =
        /// 4, so f2 = 27 % 16 = 11. The result is "6F3B4D".
        /// </summary>
        public string TI(int N)
        {
            string s = "";

            // c1 is N modulo 15, while c2 and c3 are masked from bits 4–7 and 8–11. Bits above 11
            // never reach the output.
            int c1 = N % 0x0F;
            int c2 = (N & 0xF0) >> 4;
            int c3 = (N & 0xF00) >> 8;

            // f3 and f1 use the unshifted digits, while f2 is computed after the offsets. FI
            // checks them in the matching order.
            int f3 = (c1 * 2 + c2) % 0x10;
            int f1 = (c2 * 3 + c3) % 0x10;

            // Each step adds an offset (3, 7 or 4) and subtracts 16 when the sum passes 15,
            // keeping the digit in 0..15. For example, c2 = 15 becomes 22 - 16 = 6.
            c1 = c1 + 3;
            if (c1 > 0x0F)
                c1 = c1 - 0x010;
            c2 = c2 + 7;
            if (c2 > 0x0F)
                c2 = c2 - 0x010;
            c3 = c3 + 4;
            if (c3 > 0x0F)
                c3 = c3 - 0x010;
            int f2 = (c1 + c2 * 2 + c3 * 3) % 0x10;

            // The output order is c2, f3, c1, f2, c3, f1, and FI reads the characters back by
            // these positions.
            s = s + c2.ToString("X");
            s = s + f3.ToString("X");
            s = s + c1.ToString("X");
            s = s + f2.ToString("X");
            s = s + c3.ToString("X");
            s = s + f1.ToString("X");

            return s;
        }

        /// <summary>
        /// Reverses TI and returns the decoded value, or 113, 111 or 112 when the f2, f3 or f1
        /// check fails, or 114 when any step throws. FI's c2, c3 and c1 hold what TI called c1, c2
        /// and c3.
        /// </summary>
        public int FI(string s)
        {
            int rc = 115;

            try
            {
                // Positions 2, 0 and 4 hold the shifted value digits, and positions 3, 1 and 5
                // hold the checks. A null string, one shorter than six characters or a non-hex
                // digit throws here and ends in the catch.
                int c2 = int.Parse(s.Substring(2, 1), System.Globalization.NumberStyles.AllowHexSpecifier);
                int c3 = int.Parse(s.Substring(0, 1), System.Globalization.NumberStyles.AllowHexSpecifier);
                int c1 = int.Parse(s.Substring(4, 1), System.Globalization.NumberStyles.AllowHexSpecifier);

                int f2 = int.Parse(s.Substring(3, 1), System.Globalization.NumberStyles.AllowHexSpecifier);
                int f3 = int.Parse(s.Substring(1, 1), System.Globalization.NumberStyles.AllowHexSpecifier);
                int f1 = int.Parse(s.Substring(5, 1), System.Globalization.NumberStyles.AllowHexSpecifier);

                // f2 is checked before the offsets are removed, because TI computed it from the
                // shifted digits.
                if (f2 != ((c2 + c3 * 2 + c1 * 3) % 0x10))
                    return (113);
                // Each step removes TI's offset and wraps below zero. For example, 6 - 7 = -1
                // becomes 15.
                c2 = c2 - 3;
                if (c2 < 0)
                    c2 = c2 + 0x10;
                c3 = c3 - 7;
                if (c3 < 0)
                    c3 = c3 + 0x10;
                c1 = c1 - 4;
                if (c1 < 0)
                    c1 = c1 + 0x10;
                if (f3 != (c2 * 2 + c3) % 0x10)
                    return (111);
                if (f1 != (c3 * 3 + c1) % 0x10)
                    return (112);
                else
                {
                    // The digits go back to their places. For "6F3B4D" this gives c2 = 0, c3 = 15
                    // and c1 = 0, so the result is 0 + 240 + 0 = 240. Results above 4000 are
                    // clamped to 4000.
                    rc = c2 + c3 * 0x10 + c1 * 0x100;
                    if (rc < 0)
                        rc = 135;
                    if (rc > 4000)
                        rc = 4000;
                }
            }
            catch
            {
                // Any exception here, whether from a null or short string or a bad digit, returns
                // 114.
                rc = 114;
            }
            return rc;
        }

        /// <summary>
        /// Fills fields from the children of a HarmonizerPreferences node, in any order, and
        /// ignores unknown element names. Returns 0 on success. Returns -1 when the node has
        /// another name or any value fails to convert, and any fields set before the failing
        /// element keep their new values.
        /// </summary>
        public int FileRead(System.Xml.XmlNode Node)
        {
            System.Xml.XmlNode np;
            // The name check comes before the culture switch, so this early return has nothing to
            // restore.
            if (Node.Name != "HarmonizerPreferences")
                return (-1);
            System.Globalization.CultureInfo ci = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
            System.Globalization.CultureInfo last = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
            // This uses the same '.' separator as FileWrite, so "100.0000" parses as 100 under any
            // device locale.
            ci.NumberFormat.NumberDecimalSeparator = ".";
            System.Threading.Thread.CurrentThread.CurrentCulture = ci;
            np = Node.FirstChild;
            try
            {
                while (np != null)
                {
                    switch (np.Name)
                    {
                        // Numeric fields are read from InnerXml and text fields from InnerText. An
                        // empty or non-numeric number element throws and sends control to the
                        // catch.
                        case "DllPassword":
                            DllPassword = System.Convert.ToInt32(np.InnerXml);
                            break;
                        case "MetricUnits":
                            MetricUnits = System.Convert.ToInt32(np.InnerXml);
                            break;
                        case "UnitMultiplier":
                            UnitMultiplier = System.Convert.ToInt32(np.InnerXml);
                            break;
                        case "UseSurfaceSpeed":
                            SurfaceSpeed = System.Convert.ToInt32(np.InnerXml);
                            break;
                        case "Language":
                            Language = System.Convert.ToInt32(np.InnerXml);
                            break;
                        case "NetworkDongle":
                            NetworkDongle = System.Convert.ToInt32(np.InnerXml);
                            break;
                        case "PlaybackLevel":
                            PlaybackLevel = System.Convert.ToDouble(np.InnerXml);
                            break;
                        case "DaqType":
                            DaqType = System.Convert.ToInt32(np.InnerXml);
                            break;
                        case "DaqNumber":
                            DaqName = np.InnerText;
                            break;
                        case "DaqChannels":
                            DaqChannels = System.Convert.ToInt32(np.InnerXml);
                            break;
                        case "FirstName":
                            FirstName = np.InnerText;
                            break;
                        case "LastName":
                            LastName = np.InnerText;
                            break;
                        case "Company":
                            Company = np.InnerText;
                            break;
                        case "CompanyWeb":
                            CompanyWeb = np.InnerText;
                            break;
                        case "CompanyAddress1":
                            CompanyAddress1 = np.InnerText;
                            break;
                        case "CompanyAddress2":
                            CompanyAddress2 = np.InnerText;
                            break;
                        case "CompanyZip":
                            CompanyZip = np.InnerText;
                            break;
                        case "CompanyCity":
                            CompanyCity = np.InnerText;
                            break;
                        case "CompanyState":
                            CompanyState = np.InnerText;
                            break;
                        case "CompanyCountry":
                            CompanyCountry = np.InnerText;
                            break;
                        case "EMail":
                            EMail = np.InnerText;
                            break;
                        // A Password element is still accepted here, but the SecureStorage read
                        // after the loop replaces it whenever a value is stored.
                        case "Password":
                            Password = np.InnerText;
                            break;
                        case "DataDirectory":
                            DataDirectory = np.InnerText;
                            break;
                        case "SetupFilename":
                            SetupFilename = np.InnerText;
                            break;
                        case "MaterialFilename":
                            MaterialFilename = np.InnerText;
                            break;
                        case "MachineFilename":
                            MachineFilename = np.InnerText;
                            break;
                        case "HolderFilename":
                            HolderFilename = np.InnerText;
                            break;
                        case "ToolFilename":
                            ToolFilename = np.InnerText;
                            break;
                        case "SensorFilename":
                            SensorFilename = np.InnerText;
                            break;
                        case "RecentFile1":
                            RecentFile[0] = np.InnerText;
                            break;
                        case "RecentFile2":
                            RecentFile[1] = np.InnerText;
                            break;
                        case "RecentFile3":
                            RecentFile[2] = np.InnerText;
                            break;
                        case "RecentFile4":
                            RecentFile[3] = np.InnerText;
                            break;
                        case "RecentFile5":
                            RecentFile[4] = np.InnerText;
                            break;
                        case "ProxyEnable":
                            ProxyEnable = System.Convert.ToInt32(np.InnerXml);
                            break;
                        case "ProxyPort":
                            ProxyPort = System.Convert.ToInt32(np.InnerXml);
                            break;
                        case "ProxyServer":
                            ProxyServer = np.InnerText;
                            break;
                        case "ProxyUser":
                            ProxyUser = np.InnerText;
                            break;
                        case "ProxyPassword":
                            ProxyPassword = np.InnerText;
                            break;
                        case "ProxyDomain":
                            ProxyDomain = np.InnerText;
                            break;
                        case "FtpSite":
                            FtpSite = np.InnerText;
                            break;
                        case "FtpFolder":
                            FtpFolder = np.InnerText;
                            break;
                        case "TmacLogFile":
                            TmacLogFile = np.InnerText;
                            break;
                        case "TmacRegulationFile":
                            TmacRegulationFile = np.InnerText;
                            break;
                        case "TmacUpdatePeriod":
                            TmacUpdatePeriod = System.Convert.ToInt32(np.InnerXml);
                            break;
                        // The sensor's data is read from the first child of the wrapper that
                        // FileWrite emits.
                        case "DaqSensor1":
                            Sensor[0].FileRead(np.FirstChild);
                            break;
                        case "DaqSensor2":
                            Sensor[1].FileRead(np.FirstChild);
                            break;
                        case "DaqSensor3":
                            Sensor[2].FileRead(np.FirstChild);
                            break;
                        case "DaqSensor4":
                            Sensor[3].FileRead(np.FirstChild);
                            break;
                        case "SensorAgnd1":
                            SensorAgnd[0] = System.Convert.ToInt32(np.InnerXml);
                            break;
                        case "SensorAgnd2":
                            SensorAgnd[1] = System.Convert.ToInt32(np.InnerXml);
                            break;
                        case "SensorAgnd3":
                            SensorAgnd[2] = System.Convert.ToInt32(np.InnerXml);
                            break;
                        case "SensorAgnd4":
                            SensorAgnd[3] = System.Convert.ToInt32(np.InnerXml);
                            break;
                        case "SensorRange1":
                            SensorRange[0] = System.Convert.ToInt32(np.InnerXml);
                            break;
                        case "SensorRange2":
                            SensorRange[1] = System.Convert.ToInt32(np.InnerXml);
                            break;
                        case "SensorRange3":
                            SensorRange[2] = System.Convert.ToInt32(np.InnerXml);
                            break;
                        case "SensorRange4":
                            SensorRange[3] = System.Convert.ToInt32(np.InnerXml);
                            break;
                    }
                    np = np.NextSibling;
                }
                // This runs after the loop so a stored value wins over the XML, and ?? keeps the
                // XML or default value when nothing is stored. Result blocks until the read
                // finishes, and a failure lands in the catch and returns -1.
                Password = SecureStorage.Default.GetAsync("Password").Result ?? Password;
                ProxyPassword = SecureStorage.Default.GetAsync("ProxyPassword").Result ?? ProxyPassword;
            }
            catch
            {
                // The caller's culture is restored on the failure path as well as on success.
                System.Threading.Thread.CurrentThread.CurrentCulture = last;
                return (-1);
            }
            System.Threading.Thread.CurrentThread.CurrentCulture = last;
            return (0);
        }
    }
}
