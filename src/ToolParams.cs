/*
 * Holds the cutter and holder descriptions of one run, each with defaults, a Copy method, and XML
 * load and save. ToolParams drives its load and save from the Mapping table, handing each field to
 * ParseData under a culture with "." as decimal separator. HolderParams keeps only a name, stored
 * as plain text.
 */
using System;
using System.Xml;
using System.Threading;
using System.Globalization;

namespace harmonizer_mobile
{
    /// <summary>
    /// The cutter of one run. Lengths are in metres and the helix angle in degrees.
    /// </summary>
    public class ToolParams
    {
        /// <summary>
        /// Each row holds the field name, a label, the element name and a format code; a field
        /// needs a row here to be saved and loaded.
        /// </summary>
        public static string[,] Mapping = new string[,]
        {
            {"CutDiameter","Cutting Diameter","CutDiameter_m", "F8"},
            {"Flutes","Flutes","Flutes", "I"},
            {"HelixAngle","Helix Angle","HelixAngle_deg", "F6"},
            {"VariablePitch","Variable Pitch","VariablePitch", "I"},
            {"VariableHelix","Variable Helix","VariableHelix", "I"},
            {"VariableEdge","Variable Edge","VariableEdge", "I"},
        };

        public double CutDiameter;
        public int Flutes;
        public double HelixAngle;
        public int VariablePitch;
        public int VariableHelix;
        public int VariableEdge;

        public ToolParams()
        {
            // 0.01905 m is 19.05 mm.
            CutDiameter = 0.01905;
            SetFlutes(3);
            HelixAngle = 30.0;
            VariablePitch = 0;
            VariableHelix = 0;
            VariableEdge = 0;
        }

        /// <summary>
        /// Accepts any value, including zero and negatives; the constructor and Copy both set
        /// Flutes through this method.
        /// </summary>
        public void SetFlutes(int N)
        {
            Flutes = N;
        }

        public void Copy(ToolParams T)
        {
            CutDiameter = T.CutDiameter;
            SetFlutes(T.Flutes);
            HelixAngle = T.HelixAngle;
            VariablePitch = T.VariablePitch;
            VariableHelix = T.VariableHelix;
            VariableEdge = T.VariableEdge;
        }

        /// <summary>
        /// A single element that fails to parse aborts the whole read with -1, leaving the fields
        /// read before it already changed; an unknown element is skipped.
        /// </summary>
        public int FileRead(XmlNode Node)
        {
            if (Node == null || Node.Name != "ToolParameters") return (-1);
            CultureInfo dotCulture = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            CultureInfo oldCulture = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            dotCulture.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = dotCulture;
            try
            {
                for (XmlNode child = Node.FirstChild; child != null; child = child.NextSibling)
                {
                    for (int i = 0; i < Mapping.GetLength(0); i++)
                    {
                        if (Mapping[i, 2] == child.Name)
                            ParseData.FromString(this, Mapping[i, 0], child.InnerText, Mapping[i, 3]);
                    }
                }
            }
            catch
            {
                // The caller's culture is restored on both the failure path and the normal path.
                Thread.CurrentThread.CurrentCulture = oldCulture;
                return (-1);
            }
            Thread.CurrentThread.CurrentCulture = oldCulture;
            return (0);
        }

        public void FileWrite(XmlTextWriter w)
        {
            CultureInfo dotCulture = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            CultureInfo oldCulture = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            dotCulture.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = dotCulture;
            w.WriteStartElement("", "ToolParameters", "");
            // Element names come from column 2; for example, CutDiameter is written as
            // CutDiameter_m.
            for (int i = 0; i < Mapping.GetLength(0); i++)
                w.WriteElementString(Mapping[i, 2], ParseData.ToString(this, Mapping[i, 0], Mapping[i, 2], Mapping[i, 3]));
            w.WriteEndElement();
            Thread.CurrentThread.CurrentCulture = oldCulture;
        }
    }

    /// <summary>
    /// The tool holder of one run. Only its name is kept; no calculation reads it.
    /// </summary>
    public class HolderParams
    {
        public string Name;

        public HolderParams()
        {
            Name = "Default Holder";
        }

        public void Copy(HolderParams H)
        {
            Name = H.Name;
        }

        /// <summary>
        /// Fails only for a missing or misnamed node. With several Name elements the last one wins,
        /// and with none the name stays as it was.
        /// </summary>
        public int FileRead(XmlNode Node)
        {
            if (Node == null || Node.Name != "HolderParameters") return (-1);
            for (XmlNode child = Node.FirstChild; child != null; child = child.NextSibling)
            {
                if (child.Name == "Name") Name = child.InnerText;
            }
            return (0);
        }

        public void FileWrite(XmlTextWriter w)
        {
            w.WriteStartElement("", "HolderParameters", "");
            w.WriteElementString("Name", Name);
            w.WriteEndElement();
        }
    }
}
