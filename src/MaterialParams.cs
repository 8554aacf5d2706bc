/*
 * Holds a material-and-tool record and an IIR_FilterParams record, and both can be written to and
 * read from XML. MaterialParams exposes public fields that callers set directly. CalcFPT picks an
 * FPT value from the space-separated ToolDiameters list and one of three FPT lists, pairing
 * entries by position. Compare gives an exact-match code and CompareSearch a wildcard-match code;
 * ClearForSearch fills a search template with empty strings and -1 values that CompareSearch
 * treats as "any", and ClearNegativeValues turns those -1 values back into zeros. FileRead and
 * FileWrite walk the static Mapping table, so only fields with a non-empty XML name there are
 * persisted, and FileWrite skips values equal to a newly constructed instance.
 */
using System;

namespace harmonizer_mobile {

    /// <summary>
    /// Every field is public and has no validation, so the string fields must stay non-null:
    /// LongName, CalcFPT and the compare helpers call methods on them directly.
    /// </summary>
    public class MaterialParams {

        /// <summary>
        /// CustName through ToolInsertGrade are the five strings that Compare and CompareSearch
        /// fold into ParamMatch; every other field feeds FavMatch.
        /// </summary>
        public string CustName;
        public string Group;
        public string ToolMake;
        public string ToolSeries;
        public string ToolInsertGrade;
        /// <summary>
        /// Also folded into FavMatch by both compare methods, not into ParamMatch with the other
        /// naming strings above it.
        /// </summary>
        public string Name;
        public double Ks;   //maximum value
        public double LowImmersionKs;
        public double ForceAngle;       //0.0 takes a default
        /// <summary>
        /// Its Mapping row has an empty XML name, so FileWrite never writes it and FileRead can
        /// never match it.
        /// </summary>
        public int IncludePD;
        public double PDcoeff;
        public double PDlambda;
        public double ThermalConduct;
        public double SpecificHeat;
        public double SurfaceSpeed; //maximum value
        public double SurfaceMin;
        public double HardnessMax;
        public double HardnessMin;
        /// <summary>
        /// Space-separated diameters in ascending order; CalcFPT pairs the nth entry with the nth
        /// entry of the chosen FPT list and returns 0.0 if the counts differ.
        /// </summary>
        public string ToolDiameters;

        //ap/ae window specific
        public int ChipThinning;
        //ap/ae adjustment values for different "Ranges"
        public double SlotAp;
        public double SlotAe;
        public double SlotAB;
        public double SlotMaxVel;
        /// <summary>
        /// Space-separated FPT values used for the "rough" and "slot" cut types in CalcFPT, one per
        /// ToolDiameters entry.
        /// </summary>
        public string SlotFPTs;

        //ap/ae adjustment values for different "Ranges"
        public double ProfileAp;
        public double ProfileAe;
        public double ProfileAB;
        public double ProfileMaxVel;
        /// <summary>
        /// FPT list CalcFPT uses for the "profile" cut type, one value per ToolDiameters entry.
        /// </summary>
        public string ProfileFPTs;

        //ap/ae adjustment values for different "Ranges"
        public double FinishAp;
        public double FinishAe;
        public double FinishAB;
        public double FinishMaxVel;
        /// <summary>
        /// FPT list CalcFPT uses for the "finish" cut type, one value per ToolDiameters entry.
        /// </summary>
        public string FinishFPTs;

        /// <summary>
        /// Compared like the other strings, so two records with different UUID values never give
        /// Compare result 3.
        /// </summary>
        public string UUID;


        //**********************DEFAULT Constructor****************************
        public MaterialParams() {
            CustName = "";
            Group = "";
            ToolMake = "";
            ToolSeries = "";
            ToolInsertGrade = "";

            // FileWrite treats these constructor values as the defaults it leaves out of the XML.
            // Changing them changes which elements get written, and it changes what a file missing
            // those elements reads back as.
            Name = "Default Material";
            Ks = 7.0E06;            //maximum value
            LowImmersionKs = 0.0;
            ForceAngle = 0.0;       //0.0 takes a default
            ThermalConduct = 0.0;
            SpecificHeat = 0.0;
            SurfaceSpeed = 0.0;     //maximum value
            SurfaceMin = 0.0;
            HardnessMax = 0.0;
            HardnessMin = 0.0;

            PDcoeff = 0.0;
            PDlambda = 0.0;

            ChipThinning = 0;
            ToolDiameters = "";
            //ap/ae window specific variables
            SlotAp = 0.0;
            SlotAe = 0.0;
            SlotAB = 0.0;
            SlotMaxVel = 0.0;
            SlotFPTs = "";
            ProfileAp = 0.0;
            ProfileAe = 0.0;
            ProfileAB = 0.0;
            ProfileMaxVel = 0.0;
            ProfileFPTs = "";
            FinishAp = 0.0;
            FinishAe = 0.0;
            FinishAB = 0.0;
            FinishMaxVel = 0.0;
            FinishFPTs = "";

            UUID = "";

        }


        //**********************Returns Long Name****************************
        public string LongName() {

            // Empty parts still get their ", " separators, so the count of commas stays fixed.
            // Example: CustName "Plant", Group "Steel", Name "1045", others empty gives "Plant
            // (Steel, , , , 1045)"; with CustName empty it gives "Steel, , , , 1045".
            string Temp = "";

            if (CustName.Length > 0)
                Temp = CustName + " (";

            if (Group.Length > 0)
                Temp += Group;

            Temp += ", ";

            if (ToolMake.Length > 0)
                Temp += ToolMake;

            Temp += ", ";

            if (ToolSeries.Length > 0)
                Temp += ToolSeries;

            Temp += ", ";

            if (ToolInsertGrade.Length > 0)
                Temp += ToolInsertGrade;

            Temp += ", ";

            if (Name.Length > 0)
                Temp += Name;

            if (CustName.Length > 0)
                Temp += ")";

            return (Temp);

        }

        //**********************Calculates FPT****************************
        public double CalcFPT(string CutType, double ToolDiameter) {

            // Returns 0.0 for an unknown cut type, for lists of different lengths, or when the
            // entry that decides the result fails to parse.
            int ToolCount;
            double TestDiameter;
            double FPT;

            string[] diameters = ToolDiameters.Split(' ');
            string[] fpts;

            // Cut type strings match case-sensitively; "rough" and "slot" both use the slot table.
            if (CutType == "rough" || CutType == "slot") {
                fpts = SlotFPTs.Split(' ');
            } else if (CutType == "profile") {
                fpts = ProfileFPTs.Split(' ');
            } else if (CutType == "finish") {
                fpts = FinishFPTs.Split(' ');
            } else {
                return (double)0.0;
            }

            // Requires one FPT per diameter. Example: three diameters with two FPTs returns 0.0
            // without any lookup.
            if (diameters == null || fpts == null
                || diameters.Length == 0 || fpts.Length == 0
                || diameters.Length != fpts.Length) {
                return (double)0.0;
            }

            FPT = 0.0;
            // Scans every entry and keeps the last one whose diameter is at or below ToolDiameter.
            // Example: diameters "6 10 20", FPTs "0.05 0.1 0.2", ToolDiameter 12 gives 0.1;
            // ToolDiameter 4 gives 0.05 from the first-entry rule; ToolDiameter 25 gives 0.2.
            for (ToolCount = 0; ToolCount < diameters.Length; ToolCount++) {

                try {
                    TestDiameter = Convert.ToDouble(diameters[ToolCount]);

                    //if Tool is less than smallest table value then use first table value
                    if (ToolCount == 0 && ToolDiameter < TestDiameter) {
                        FPT = Convert.ToDouble(fpts[0]);
                    }

                    //if Tool is GTE current table value then use current table value
                    //Will overwrite any prior table values used, only use last value
                    if (ToolDiameter >= TestDiameter) {
                        FPT = Convert.ToDouble(fpts[ToolCount]);
                    }

                } catch {
                    // A bad entry zeroes the result, but later entries that meet the >= test can
                    // still set it again, because the loop keeps going.
                    FPT = 0.0;
                }
            }

            return (FPT);

        }

        //**********************Clear****************************
        public void Clear() {

            // Unlike the constructor, this leaves Name empty and Ks at 0.0, so FileWrite will
            // write both fields afterwards because they now differ from the defaults.
            CustName = "";
            Group = "";
            ToolMake = "";
            ToolSeries = "";
            ToolInsertGrade = "";

            Name = "";
            Ks = 0.0;
            LowImmersionKs = 0.0;
            ForceAngle = 0.0;
            SurfaceSpeed = 0.0;
            SurfaceMin = 0.0;
            HardnessMax = 0.0;
            HardnessMin = 0.0;
            PDcoeff = 0.0;
            PDlambda = 0.0;
            ThermalConduct = 0.0;
            SpecificHeat = 0.0;
            ChipThinning = 0;
            ToolDiameters = "";
            SlotAp = 0.0;
            SlotAe = 0.0;
            SlotAB = 0.0;
            SlotMaxVel = 0.0;
            SlotFPTs = "";
            ProfileAp = 0.0;
            ProfileAe = 0.0;
            ProfileAB = 0.0;
            ProfileMaxVel = 0.0;
            ProfileFPTs = "";
            FinishAp = 0.0;
            FinishAe = 0.0;
            FinishAB = 0.0;
            FinishMaxVel = 0.0;
            FinishFPTs = "";

            UUID = "";

        }

        /// <summary>
        /// Builds a search template for CompareSearch: empty strings match any text, and -1 numbers
        /// match any value because Near is called with IgnoreNegative true.
        /// </summary>
        public void ClearForSearch() {

            CustName = "";
            Group = "";
            ToolMake = "";
            ToolSeries = "";
            ToolInsertGrade = "";

            Name = "";
            // -1 is the "any value" marker; ClearNegativeValues reverts these markers to 0 when
            // the template must become a real record.
            Ks = -1.0;
            LowImmersionKs = -1.0;
            ForceAngle = -1.0;
            SurfaceSpeed = -1.0;
            SurfaceMin = -1.0;
            HardnessMax = -1.0;
            HardnessMin = -1.0;
            PDcoeff = -1.0;
            PDlambda = -1.0;
            ThermalConduct = -1.0;
            SpecificHeat = -1.0;
            ChipThinning = -1;
            ToolDiameters = "";
            SlotAp = -1.0;
            SlotAe = -1.0;
            SlotAB = -1.0;
            SlotMaxVel = -1.0;
            SlotFPTs = "";
            ProfileAp = -1.0;
            ProfileAe = -1.0;
            ProfileAB = -1.0;
            ProfileMaxVel = -1.0;
            ProfileFPTs = "";
            FinishAp = -1.0;
            FinishAe = -1.0;
            FinishAB = -1.0;
            FinishMaxVel = -1.0;
            FinishFPTs = "";

            UUID = "";

        }

        /// <summary>
        /// Clamps every numeric field that ClearForSearch sets to -1 up to zero and leaves the
        /// string fields untouched.
        /// </summary>
        public void ClearNegativeValues() {

            if (Ks < 0.0)
                Ks = 0.0;

            if (LowImmersionKs < 0.0) {
                LowImmersionKs = 0;
            }

            if (ForceAngle < 0.0) {
                ForceAngle = 0;
            }

            if (SurfaceSpeed < 0.0) {
                SurfaceSpeed = 0;
            }

            if (SurfaceMin < 0.0) {
                SurfaceMin = 0;
            }

            if (HardnessMax < 0.0) {
                HardnessMax = 0;
            }

            if (HardnessMin < 0.0) {
                HardnessMin = 0;
            }

            if (PDcoeff < 0.0) {
                PDcoeff = 0;
            }

            if (PDlambda < 0.0) {
                PDlambda = 0;
            }

            if (ThermalConduct < 0.0) {
                ThermalConduct = 0;
            }

            if (SpecificHeat < 0.0) {
                SpecificHeat = 0;
            }

            if (ChipThinning < 0) {
                ChipThinning = 0;
            }

            if (SlotAp < 0.0) {
                SlotAp = 0;
            }

            if (SlotAe < 0.0) {
                SlotAe = 0;
            }

            if (SlotAB < 0.0) {
                SlotAB = 0;
            }

            if (SlotMaxVel < 0.0) {
                SlotMaxVel = 0;
            }

            if (ProfileAp < 0.0) {
                ProfileAp = 0;
            }

            if (ProfileAe < 0.0) {
                ProfileAe = 0;
            }

            if (ProfileAB < 0.0) {
                ProfileAB = 0;
            }

            if (ProfileMaxVel < 0.0) {
                ProfileMaxVel = 0;
            }

            if (FinishAp < 0.0) {
                FinishAp = 0;
            }

            if (FinishAe < 0.0) {
                FinishAe = 0;
            }

            if (FinishAB < 0.0) {
                FinishAB = 0;
            }

            if (FinishMaxVel < 0.0) {
                FinishMaxVel = 0;
            }
        }

        //**********************Copies Data****************************
        public void Copy(MaterialParams Mat) {

            // Copying onto itself is a no-op; a null Mat throws at the first field read.
            if (Mat == this) {
                return;
            }

            CustName = Mat.CustName;
            Group = Mat.Group;
            ToolMake = Mat.ToolMake;
            ToolSeries = Mat.ToolSeries;
            ToolInsertGrade = Mat.ToolInsertGrade;

            Name = Mat.Name;
            Ks = Mat.Ks;          //maximum value
            LowImmersionKs = Mat.LowImmersionKs;
            ForceAngle = Mat.ForceAngle;          //0.0 takes a default
            PDcoeff = Mat.PDcoeff;
            PDlambda = Mat.PDlambda;
            ThermalConduct = Mat.ThermalConduct;
            SpecificHeat = Mat.SpecificHeat;
            SurfaceSpeed = Mat.SurfaceSpeed;          //maximum value
            SurfaceMin = Mat.SurfaceMin;
            HardnessMax = Mat.HardnessMax;
            HardnessMin = Mat.HardnessMin;

            ChipThinning = Mat.ChipThinning;
            ToolDiameters = Mat.ToolDiameters;
            //ap/ae window specific variables
            SlotAp = Mat.SlotAp;
            SlotAe = Mat.SlotAe;
            SlotAB = Mat.SlotAB;
            SlotMaxVel = Mat.SlotMaxVel;
            SlotFPTs = Mat.SlotFPTs;
            ProfileAp = Mat.ProfileAp;
            ProfileAe = Mat.ProfileAe;
            ProfileAB = Mat.ProfileAB;
            ProfileMaxVel = Mat.ProfileMaxVel;
            ProfileFPTs = Mat.ProfileFPTs;
            FinishAp = Mat.FinishAp;
            FinishAe = Mat.FinishAe;
            FinishAB = Mat.FinishAB;
            FinishMaxVel = Mat.FinishMaxVel;
            FinishFPTs = Mat.FinishFPTs;

            UUID = Mat.UUID;

        }


        /// <summary>
        /// True only when Compare returns 3, meaning both the naming strings and all parameters
        /// match; obj must be a MaterialParams, because Compare casts it.
        /// </summary>
        public override bool Equals(object obj) {
            if (Compare(obj) == 3)
                return true;
            return false;
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }


        /// <summary>
        /// Case-insensitive ordinal equality; S1 must be non-null or Equals throws.
        /// </summary>
        public bool CompareStrings(string S1, string S2) {
            if (S1.Equals(S2, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }


        /// <summary>
        /// S2 is the search pattern: empty matches anything, otherwise S1 must contain S2 ignoring
        /// case. Example: S1 "Steel 1045", S2 "steel" is true; S2 "alu" is false.
        /// </summary>
        public bool CompareSearchStrings(string S1, string S2) {
            // CompareTo("") is zero only for an empty S2.
            if (S2.CompareTo("") == 0 || S1.IndexOf(S2, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }

        //****************Exact match used to find unique materials***********************
        public int Compare(Object obj) {
            // ParamMatch ends as 1 only if all five naming strings match; FavMatch ends as 1 only
            // if Name and every numeric, list and UUID field match.
            int ParamMatch = 1;
            int FavMatch = 1;
            // A non-MaterialParams argument throws InvalidCastException here; a null one throws on
            // the first field access below.
            MaterialParams Mat = (MaterialParams)obj;   //Cast to proper type
            // Ratios of ±0.03% around this object's value. Example: Ks 7.0E06 accepts 6,997,900
            // through 7,002,100.
            double MinRatio = 0.9997;           //Exact match required
            double MaxRatio = 1.0003;           //Exact match required

            //Favorites
            if (!CompareStrings(Mat.CustName, CustName))  ParamMatch = 0;
            // Strings are compared ignoring case, so "Steel" and "STEEL" count as equal.
            if (!CompareStrings(Mat.Group, Group))  ParamMatch = 0;
            if (!CompareStrings(Mat.ToolMake, ToolMake))  ParamMatch = 0;
            if (!CompareStrings(Mat.ToolSeries, ToolSeries))  ParamMatch = 0;
            if (!CompareStrings(Mat.ToolInsertGrade, ToolInsertGrade))  ParamMatch = 0;

            //Material Parameters
            if (!CompareStrings(Mat.Name, Name))  FavMatch = 0;


            // IgnoreNegative is false here, so a negative stored value must be matched by a
            // negative value within the same ratio band rather than acting as a wildcard.
            if (!Near(Mat.Ks, Ks, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!Near(Mat.LowImmersionKs, LowImmersionKs, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!Near(Mat.ForceAngle, ForceAngle, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!Near(Mat.SurfaceSpeed, SurfaceSpeed, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!Near(Mat.SurfaceMin, SurfaceMin, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!Near(Mat.HardnessMax, HardnessMax, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!Near(Mat.HardnessMin, HardnessMin, MinRatio, MaxRatio, false))  FavMatch = 0;

            if (!Near(Mat.SlotAp, SlotAp, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!Near(Mat.SlotAe, SlotAe, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!Near(Mat.SlotAB, SlotAB, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!Near(Mat.SlotMaxVel, SlotMaxVel, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!CompareStrings(Mat.SlotFPTs, SlotFPTs))  FavMatch = 0;
            if (!Near(Mat.ProfileAp, ProfileAp, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!Near(Mat.ProfileAe, ProfileAe, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!Near(Mat.ProfileAB, ProfileAB, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!Near(Mat.ProfileMaxVel, ProfileMaxVel, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!CompareStrings(Mat.ProfileFPTs, ProfileFPTs))  FavMatch = 0;
            if (!Near(Mat.FinishAp, FinishAp, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!Near(Mat.FinishAe, FinishAe, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!Near(Mat.FinishAB, FinishAB, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!Near(Mat.FinishMaxVel, FinishMaxVel, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!CompareStrings(Mat.FinishFPTs, FinishFPTs))  FavMatch = 0;

            if (!CompareStrings(Mat.ToolDiameters, ToolDiameters))  FavMatch = 0;
            if (!Near(Mat.PDcoeff, PDcoeff, MinRatio, MaxRatio, false))  FavMatch = 0;
            // PDlambda is checked by absolute difference, not by ratio; example 0.00200 accepts
            // 0.00199 through 0.00201.
            if (!Within(Mat.PDlambda, PDlambda, (double)0.00001))  FavMatch = 0;
            if (!Near(Mat.ThermalConduct, ThermalConduct, MinRatio, MaxRatio, false))  FavMatch = 0;
            if (!Near(Mat.SpecificHeat, SpecificHeat, MinRatio, MaxRatio, false))  FavMatch = 0;


            // Integer field, compared exactly.
            if (Mat.ChipThinning != ChipThinning)  FavMatch = 0;

            if (!CompareStrings(Mat.UUID, UUID))  FavMatch = 0;

            // Codes: 3 = both groups match, 2 = only the parameter group (FavMatch) matches, 1 =
            // only the naming strings match, 0 = neither.
            if (ParamMatch == 1 && FavMatch == 1) return (3);  //Match!
            if (ParamMatch == 0 && FavMatch == 1) return (2);  //Match!
            if (ParamMatch == 1 && FavMatch == 0) return (1);  //Match!
            return (0);     //No Match!
        }



        //*************Approx match used to find closest material for importing************
        public int CompareSearch(Object obj) {
            // Same layout and return codes as Compare, but this object is the search template and
            // Mat is the candidate being tested.
            int ParamMatch = 1;
            int FavMatch = 1;
            // Same cast rule as Compare: obj must be a non-null MaterialParams.
            MaterialParams Mat = (MaterialParams)obj;   //Cast to proper type
            double MinRatio = (double)0.9997;           //Exact match required
            double MaxRatio = (double)1.0003;           //Exact match required

            //Favorites
            if (!CompareSearchStrings(Mat.CustName, CustName))  ParamMatch = 0;
            // Each template string that is empty matches any candidate text; a non-empty one must
            // appear inside the candidate's text, ignoring case.
            if (!CompareSearchStrings(Mat.Group, Group))  ParamMatch = 0;
            if (!CompareSearchStrings(Mat.ToolMake, ToolMake))  ParamMatch = 0;
            if (!CompareSearchStrings(Mat.ToolSeries, ToolSeries))  ParamMatch = 0;
            if (!CompareSearchStrings(Mat.ToolInsertGrade, ToolInsertGrade))  ParamMatch = 0;

            //Material Parameters
            if (!CompareSearchStrings(Mat.Name, Name))  FavMatch = 0;


            // IgnoreNegative true makes a negative template value, such as the -1 from
            // ClearForSearch, accept any candidate value.
            if (!Near(Mat.Ks, Ks, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!Near(Mat.LowImmersionKs, LowImmersionKs, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!Near(Mat.ForceAngle, ForceAngle, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!Near(Mat.SurfaceSpeed, SurfaceSpeed, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!Near(Mat.SurfaceMin, SurfaceMin, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!Near(Mat.HardnessMax, HardnessMax, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!Near(Mat.HardnessMin, HardnessMin, MinRatio, MaxRatio, true))  FavMatch = 0;

            if (!Near(Mat.SlotAp, SlotAp, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!Near(Mat.SlotAe, SlotAe, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!Near(Mat.SlotAB, SlotAB, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!Near(Mat.SlotMaxVel, SlotMaxVel, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!CompareSearchStrings(Mat.SlotFPTs, SlotFPTs))  FavMatch = 0;
            if (!Near(Mat.ProfileAp, ProfileAp, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!Near(Mat.ProfileAe, ProfileAe, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!Near(Mat.ProfileAB, ProfileAB, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!Near(Mat.ProfileMaxVel, ProfileMaxVel, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!CompareSearchStrings(Mat.ProfileFPTs, ProfileFPTs))  FavMatch = 0;
            if (!Near(Mat.FinishAp, FinishAp, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!Near(Mat.FinishAe, FinishAe, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!Near(Mat.FinishAB, FinishAB, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!Near(Mat.FinishMaxVel, FinishMaxVel, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!CompareSearchStrings(Mat.FinishFPTs, FinishFPTs))  FavMatch = 0;

            if (!CompareSearchStrings(Mat.ToolDiameters, ToolDiameters))  FavMatch = 0;
            if (!Near(Mat.PDcoeff, PDcoeff, MinRatio, MaxRatio, true))  FavMatch = 0;
            // PDlambda must pass both the ratio band and the 0.00001 absolute window; a negative
            // template value passes both.
            if (!Near(Mat.PDlambda, PDlambda, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!Within(Mat.PDlambda, PDlambda, (double)0.00001))  FavMatch = 0;
            if (!Near(Mat.ThermalConduct, ThermalConduct, MinRatio, MaxRatio, true))  FavMatch = 0;
            if (!Near(Mat.SpecificHeat, SpecificHeat, MinRatio, MaxRatio, true))  FavMatch = 0;


            if (ChipThinning > 0 && ChipThinning != Mat.ChipThinning)  FavMatch = 0;  //considers 0 to be wildcard (no search requirement)

            // An empty template UUID matches any candidate UUID.
            if (!CompareSearchStrings(Mat.UUID, UUID))  FavMatch = 0;

            // Callers can rank candidates by this code, with 3 the strongest.
            if (ParamMatch == 1 && FavMatch == 1) return (3);  //Match!
            if (ParamMatch == 0 && FavMatch == 1) return (2);  //Match!
            if (ParamMatch == 1 && FavMatch == 0) return (1);  //Match!
            return (0);     //No Match!
        }



        //**********************Force Angle****************************
        public double GetForceAngle() {

            // Zero or negative falls back to 30.0, so a template value of -1 also reads as 30.0
            // here.
            if (ForceAngle <= 0.0)
                return ((double)30.0);
            return (ForceAngle);
        }




        //**********************Near****************************
        private bool Near(double Val1, double Val2, double Min, double Max, bool IgnoreNegative) {

            // For a non-negative reference, Val1 must lie in [Val2*Min, Val2*Max]; with Val2 = 0
            // both bounds are 0, so only an exact 0 passes.
            if (Val2 >= 0.0) {
                if (Val1 < Val2 * Min)  return (false);
                if (Val1 > Val2 * Max)  return (false);
            } else {
                // Multiplying a negative reference flips the bounds, so the tests swap; example
                // Val2 -1000 accepts -1000.3 through -999.7. With IgnoreNegative any Val1 passes.
                if (!IgnoreNegative) {
                    if (Val1 > Val2 * Min)  return (false);
                    if (Val1 < Val2 * Max)  return (false);
                }
            }

            return (true);
        }

        //**********************Within****************************
        private bool Within(double Val1, double Val2, double Range) {
            // A negative reference skips the check entirely, so -1 acts as a wildcard here too.
            if (Val2 >= 0.0 && Math.Abs(Val1 - Val2) > Range)  return (false);
            return (true);
        }


        //**********************File Read****************************
        public int FileRead(System.Xml.XmlNode Node) {

            // Returns -1 without touching any field if handed an element other than
            // MaterialParameters.
            if (Node.Name != "MaterialParameters")  return (-1);

            int Count;
            System.Xml.XmlNode ChildNode = Node.FirstChild;
            System.Globalization.CultureInfo CultureTemp;
            System.Globalization.CultureInfo CultureOld;

            // Two clones are taken: one gets a period decimal separator and is installed, the
            // other is kept unchanged so it can be put back on both exit paths.
            CultureTemp = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
            CultureOld = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
            CultureTemp.NumberFormat.NumberDecimalSeparator = ".";                  //Change to use period instead of comma
            // Set before the loop so any culture-sensitive number handling while reading sees "."
            // as the decimal point regardless of the user's locale.
            System.Threading.Thread.CurrentThread.CurrentCulture = CultureTemp;

            try {

                while (ChildNode != null) {
                    // Each child element is checked against every Mapping row; unknown elements
                    // are skipped, and fields with no element keep whatever value they held before
                    // the call.
                    for (Count = 0; Count < Mapping.GetLength(0); Count++) {  //Find matching variable
                        // Only the XML name column is matched, case-sensitively; the alternate XML
                        // column is not consulted here.
                        if (Mapping[Count, 2] == ChildNode.Name) {
                            // Passes the internal field name, the element text and the type code
                            // so the value lands in the field named in column 0.
                            ParseData.FromString(this, Mapping[Count, 0], ChildNode.InnerText, Mapping[Count, 3]);
                        }
                    }

                    ChildNode = ChildNode.NextSibling;
                }
            } catch {
                // Fields set before the failure keep their new values; only the culture is
                // restored before returning -1.
                System.Threading.Thread.CurrentThread.CurrentCulture = CultureOld;
                return (-1);
            }

            System.Threading.Thread.CurrentThread.CurrentCulture = CultureOld;              //Reset locale
            return (0);

        }
        //**********************File Write****************************
        public void FileWrite(System.Xml.XmlTextWriter w) {

            int Count;
            string TempStr1;
            string TempStr2;
            // A new instance holds the constructor defaults used as the baseline for the skip test
            // below. A file written this way reads back correctly only into an object that starts
            // with those same defaults.
            MaterialParams Mat = new MaterialParams();
            System.Globalization.CultureInfo CultureTemp;
            System.Globalization.CultureInfo CultureOld;

            CultureTemp = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
            CultureOld = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
            CultureTemp.NumberFormat.NumberDecimalSeparator = ".";                  //Change to use period instead of comma
            System.Threading.Thread.CurrentThread.CurrentCulture = CultureTemp;

            // Empty prefix and namespace give a plain MaterialParameters element, the name
            // FileRead checks for.
            w.WriteStartElement("", "MaterialParameters", "");

            for (Count = 0; Count < Mapping.GetLength(0); Count++) {  //Find matching variable
                // Rows with an empty XML name, such as IncludePD and the label-only rows, are
                // never written.
                if (Mapping[Count, 2].Length > 0) {                         //if XML name exists
                    TempStr1 = ParseData.ToString(this, Mapping[Count, 0], Mapping[Count, 2], Mapping[Count, 3]);
                    TempStr2 = ParseData.ToString(Mat, Mapping[Count, 0], Mapping[Count, 2], Mapping[Count, 3]);
                    // Compares the formatted text, not the raw values, so two values that format
                    // the same count as default. Example: Name "Default Material" with Ks 7.0E06
                    // writes neither element.
                    if (TempStr1.CompareTo(TempStr2) != 0) {  //Only save if not equal to default values
                        w.WriteElementString(Mapping[Count, 2], TempStr1);
                    }
                }
            }

            w.WriteEndElement();
            System.Threading.Thread.CurrentThread.CurrentCulture = CultureOld;              //Reset locale

        }




        //*********************Mapping Table*********************
        static public string[,] Mapping = new string[,] {

    //Internal,                 External                    XML                             Type    Alt XML                     Pub - variables saved to public share

    {"CustName"                ,"Customer Name"            ,"CustName"                     ,"S"    ,""                        , "R"},
    {"Group"                   ,"Material Group"           ,"Group"                        ,"S"    ,"MaterialGroup"           , "U"},
    {"ToolMake"                ,"Tool Manufacturer"        ,"ToolManufacturer"             ,"S"    ,"ToolManufacturer"        , "U"},
    {"ToolSeries"              ,"Insert/Tool Series"       ,"InsertToolSeries"             ,"S"    ,"ToolInsertSeries"        , "U"},
    {"ToolInsertGrade"         ,"Coating Property/Grade"   ,"ToolInsertCoatingGrade"       ,"S"    ,"ToolInsertCoatingGrade"  , "U"},

    {"Name"                    ,"Material Name"            ,"Name"                         ,"S"    ,"MaterialName"            , "R"},
    {"Ks"                      ,"Cutting Stiffness"        ,"CuttingStiffness_Nperm2"      ,"F6"   ,"CuttingStiffness"        , "R"},
    {"LowImmersionKs"          ,"Low Immersion Stiffness"  ,"LowImmersionStiffness_Pct"    ,"F6"   ,"LowImmersionStiffness"   , "R"},
    {"ForceAngle"              ,"Cutting Force Angle"      ,"CuttingForceAngle_deg"        ,"F6"   ,"CuttingForceAngle"       , "R"},
    {"IncludePD"               ,""                         ,""                             ,"B"    ,""                        , "R"},  //IncludeProcessDamping, not changeable by users
    {"PDcoeff"                 ,"PD Coefficient"           ,"ProcessDampingCoeff"          ,"F6"   ,"PDCoefficient"           , "R"},
    {"PDlambda"                ,"PD Wavelength"            ,"ProcessDampingWavelength_m"   ,"F6"   ,"PDWavelength"            , "R"},
    {"ThermalConduct"          ,"Thermal Conductivity"     ,"ThermalConductivity_WpermK"   ,"F6"   ,"ThermalConductivity"     , "R"},
    {"SpecificHeat"            ,"Volumetric Specific Heat" ,"SpecificHeat_Jperm3K"         ,"F6"   ,"SpecificHeat"            , "R"},
    {"SurfaceSpeed"            ,"Surface Speed Max"        ,"MaxSurfaceSpeed_mpers"        ,"F6"   ,"SpeedMax"                , "R"},
    {"SurfaceMin"              ,"Surface Speed Min"        ,"MinSurfaceSpeed_mpers"        ,"F6"   ,""                        , "R"},
    {"HardnessMin"             ,"Hardness Min"             ,"HardnessMin_Vickers"          ,"F6"   ,"HardnessMin"             , "R"},
    {"HardnessMax"             ,"Hardness Max"             ,"HardnessMax_Vickers"          ,"F6"   ,"HardnessMax"             , "R"},
    {"ChipThinning"            ,"Chip Thinning"            ,"ChipThinning"                 ,"B"    ,"ChipThinning"            , "R"},
    {"ToolDiameters"           ,"Tool Diameters"           ,"ToolDiameters"                ,"S"    ,"ToolDiameters"           , "R"},  //allows fine tuning of FPT to tool diameters

    {"SlotAp"                  ,"SlotAp"                   ,"SlotAp_M"                     ,"F6"   ,"SlotAp"                  , "R"},
    {"SlotAe"                  ,"SlotAe"                   ,"SlotAe_m"                     ,"F6"   ,"SlotAe"                  , "R"},
    {"SlotAB"                  ,"SlotAB"                   ,"SlotAB_m"                     ,"F6"   ,"SlotAB"                  , "R"},
    {"SlotMaxVel"              ,"SlotMaxVelocity"          ,"SlotMaxVel_mpers"             ,"F6"   ,"SlotMaxVelocity"         , "R"},
    {"SlotFPTs"                ,"SlotFPTs"                 ,"SlotFPTs_m"                   ,"S"    ,"SlotFPTs"                , "R"},
    {"ProfileAp"               ,"ProfileAp"                ,"ProfileAp_M"                  ,"F6"   ,"ProfileAp"               , "R"},
    {"ProfileAe"               ,"ProfileAe"                ,"ProfileAe_m"                  ,"F6"   ,"ProfileAe"               , "R"},
    {"ProfileAB"               ,"ProfileAB"                ,"ProfileAB_m"                  ,"F6"   ,"ProfileAB"               , "R"},
    {"ProfileMaxVel"           ,"ProfileMaxVelocity"       ,"ProfileMaxVel_mpers"          ,"F6"   ,"ProfileMaxVelocity"      , "R"},
    {"ProfileFPTs"             ,"ProfileFPTs"              ,"ProfileFPTs_m"                ,"S"    ,"ProfileFPTs"             , "R"},
    {"FinishAp"                ,"FinishAp"                 ,"FinishAp_M"                   ,"F6"   ,"FinishAp"                , "R"},
    {"FinishAe"                ,"FinishAe"                 ,"FinishAe_m"                   ,"F6"   ,"FinishAe"                , "R"},
    {"FinishAB"                ,"FinishAB"                 ,"FinishAB_m"                   ,"F6"   ,"FinishAB"                , "R"},
    {"FinishMaxVel"            ,"FinishMaxVelocity"        ,"FinishMaxVel_mpers"           ,"F6"   ,"FinishMaxVelocity"       , "R"},
    {"FinishFPTs"              ,"FinishFPTs"               ,"FinishFPTs_m"                 ,"S"    ,"FinishFPTs"              , "R"},

    { ""                       ,"SlotAB Scale"             ,""                             ,""     ,""                        , ""},   //Original XML SlotABScale saved as CoeffFormat
    { ""                       ,"Slot Feed Per Tooth Scale",""                             ,""     ,""                        , ""},   //Original XML SlotFeedPerTooth saved as CoeffLimit
    { ""                       ,"ProfileAB Scale"          ,""                             ,""     ,""                        , ""},   //Original XML ProfileABScale saved as DefaultValues
    { ""                       ,"Profile Feed Per Tooth Scale",""
                                                                                           ,""     ,""                        , ""},   //Original XML ProfileFeedPerTooth saved as DefaultValues2
    { ""                       ,"FinishAB Scale"           ,""                             ,""     ,""                        , ""},   //Original XML FinishABScale saved as Filter1
    { ""                       ,"Finish Feed Per Tooth Scale",""
                                                                                           ,""     ,""                        , ""},   //Original XML  FinishFeedPerTooth saved as Filter2

    {"UUID"                    ,"UUID"                     ,"UUID"                         ,"S"    ,""                        , "R"},
};




    }





    /// <summary>
    /// Plain settings holder with a field-by-field Copy and a fixed-element XML writer and reader.
    /// </summary>
    public class IIR_FilterParams {

        /// <summary>
        /// Type, Order and Harm are written and read as integers; a non-integer element text makes
        /// FileRead fail.
        /// </summary>
        public int Type;
        public int Order;
        public int Harm;            //0 for correct harmonic, 1 for half harmonic, 2 for twice harmonic
        /// <summary>
        /// Freq and Band are written with the default double format, unlike the three time fields
        /// that use F6.
        /// </summary>
        public double Freq;
        public double Band;
        public double StartTime;
        public double Duration;
        public double TimeConst;

        /// <summary>
        /// Copies all eight fields; a null Source throws on the first read.
        /// </summary>
        public void Copy(IIR_FilterParams Source) {

            Type = Source.Type;
            Order = Source.Order;
            Harm = Source.Harm;
            Freq = Source.Freq;
            Band = Source.Band;
            StartTime = Source.StartTime;
            Duration = Source.Duration;
            TimeConst = Source.TimeConst;

        }

        /// <summary>
        /// Writes every field on each call; no default values are skipped, in contrast to
        /// MaterialParams.FileWrite.
        /// </summary>
        public void FileWrite(System.Xml.XmlTextWriter w) {
            w.WriteStartElement("", "FilterParameters", "");
            w.WriteElementString("Type", Type.ToString());
            w.WriteElementString("Order", Order.ToString());
            w.WriteElementString("Harm", Harm.ToString());
            // Default ToString uses the thread's current culture, which this class never changes,
            // so the decimal separator follows the user's locale.
            w.WriteElementString("Freq", Freq.ToString());
            w.WriteElementString("Band", Band.ToString());
            // F6 rounds to six decimal places, so a StartTime of 0.0000004 is written as 0.000000
            // and reads back as zero.
            w.WriteElementString("StartTime", StartTime.ToString("F6"));
            w.WriteElementString("Duration", Duration.ToString("F6"));
            w.WriteElementString("TimeConstant", TimeConst.ToString("F6"));
            w.WriteEndElement();
        }
        /// <summary>
        /// Returns -1 for a different element name or on any parse failure; 0 otherwise.
        /// </summary>
        public int FileRead(System.Xml.XmlNode Node) {
            if (Node.Name != "FilterParameters")  return (-1);

            System.Xml.XmlNode ChildNode = Node.FirstChild;

            try {

                while (ChildNode != null) {
                    // Element names match case-sensitively; unknown children are ignored, and
                    // missing ones leave their fields unchanged.
                    switch (ChildNode.Name) {
                        // Convert.ToInt32 throws on text such as "1.5", which the catch below
                        // turns into -1.
                        case "Type": Type = Convert.ToInt32(ChildNode.InnerXml); break;
                        case "Order": Order = Convert.ToInt32(ChildNode.InnerXml); break;
                        case "Harm": Harm = Convert.ToInt32(ChildNode.InnerXml); break;
                        // Doubles go through ParseXML.GetDouble, not Convert, while integers use
                        // Convert.ToInt32.
                        case "Freq": Freq = ParseXML.GetDouble(ChildNode.InnerXml); break;
                        case "Band": Band = ParseXML.GetDouble(ChildNode.InnerXml); break;
                        case "StartTime": StartTime = ParseXML.GetDouble(ChildNode.InnerXml); break;
                        case "Duration": Duration = ParseXML.GetDouble(ChildNode.InnerXml); break;
                        case "TimeConstant": TimeConst = ParseXML.GetDouble(ChildNode.InnerXml); break;
                    }
                    ChildNode = ChildNode.NextSibling;
                }
            } catch {
                // Fields read before the failing element keep their new values.
                return (-1);
            }

            return (0);

        }

    }


}
