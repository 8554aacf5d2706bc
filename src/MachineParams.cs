/*
 * Holds the descriptive and performance values for one machine, reads and writes them as XML, and
 * grades how closely two instances agree. The static Mapping table links each field name to an XML
 * element name and a format code, and FileRead and FileWrite pass those to ParseData to move
 * values between the XML text and the fields. FileRead applies FixInterface and
 * ClearNegativeValues after a successful pass, and FileWrite also runs ClearNegativeValues, so
 * stored numbers are never negative. Compare splits the fields into an identity group and a
 * machine group and returns a grade from 0 to 3; CompareSearch does the same with this instance
 * acting as a pattern, usually after ClearForSearch. Both XML methods switch the thread culture to
 * a clone whose decimal separator is '.', then restore the saved culture.
 */
using System;
using System.Xml;
using System.Threading;
using System.Globalization;

namespace harmonizer_mobile
{
	public class MachineParams
	{
		/// <summary>
		/// Each row gives the field name passed to ParseData (column 0), the XML element name used
		/// by both FileRead and FileWrite (column 2) and the format code ("S", "I", "F6", "F8")
		/// (column 3). FileWrite skips rows whose element name is empty, so the TorqueSpeed,
		/// TorqueValue and last rows are never written through this table; the torque arrays go
		/// through the TorqueLimits element instead.
		/// </summary>
		public static string[,] Mapping = new string[,]
		{
			{"CustName","Customer Name", "CustName", "S", "", "" },
			{"Comments","Comments", "Comments", "S", "", "" },
			{"Manufacturer","Manufacturer", "Manufacturer", "S", "Manufacturer", "U" },
			{"Model","Model","Model", "S", "Model", "U" },
			{"Vintage","Vintage","Vintage", "S", "Vintage", "U" },
			{"SerialNumber","Serial Number","SerialNumber", "S", "SerialNumber", "U" },
			{"MachineOption","Machine Option","MachineOption", "S", "MachineOption", "U" },
			{"MachType","Machine Type","MachType", "S", "MachineType", "" },
			{"Interface","Spindle Interface","Interface", "S", "SpindleInterface", "" },
			{"SpindleNumber","Spindle Number","SpindleNumber", "S", "SpindleNumber", "" },
			{"MaxSpeed","Spindle Speed Max","SpeedMax_rpm", "I", "SpindleSpeedMax", "" },
			{"MinSpeed","Spindle Speed Min","SpeedMin_rpm", "I", "SpindleSpeedMin", "" },
			{"Bandwidth","Bandwidth", "Bandwidth_hz", "F8", "", "" },
			{"Inertia","Inertia", "Inertia_kgm2", "F8", "", "" },
			{"Power","Power Max","PowerMax_W", "F8", "PowerMax", "" },
			{"TorqueMax","Torque Max","TorqueMax_N-m", "F6", "TorqueMax", "" },
			{"TorqueSpeed","","", "", "", "" },	// Don't map
			{"TorqueValue","","", "", "", "" },	// Don't map
			{"MaxMoment","Bending Moment Max","MomentMax_N-m","F6", "MomentMax", "" },
			{"MaxLinFeed","Linear Feedrate Max","LinFeedMax_mpers", "F6", "LinearFeedrateMax", "" },
			{"MaxLinAccel","Linear Acceleration Max","LinAccelMax_mpers2", "F6", "LinearAccelerationMax", "" },
			{"MaxRotFeed","Rotary Feedrate Max","RotFeedMax_degpers", "F6", "RotaryFeedrateMax", "" },
			{"MaxRotAccel","Rotary Acceleration Max","RotAccelMax_degpers2", "F6", "RotaryAccelerationMax", "" },
			{"FrontBearing","Front Bearing Distance","FrontBearing_m", "F6", "FrontBearingDistance", "" },
			{"BearingSpan","Bearing Span","BearingSpan_m", "F6", "BearingSpan", "" },
			{"Rate","Machine Rate","Rate", "F6", "MachineRate", "" },
			{"RateUnits","Machine Rate Units","RateUnits", "S", "MachineRateUnits", "" },
			{"UUID","UUID", "UUID", "S", "", "" },
			{"","", "", "S", "ArtifactMeasure", "" },
		};


		public string CustName;
		public string Comments;
		public string Manufacturer;
		public string Model;
		public string Vintage;
		public string SerialNumber;
		public string MachineOption;
		public string MachType;
		public string Interface;
		public int SpindleNumber;
		public int MaxSpeed;
		public int MinSpeed;
		public double Bandwidth;
		public double Inertia;
		public double Power;
		public double TorqueMax;
		public double MaxMoment;
		public double MaxLinFeed;
		public double MaxLinAccel;
		public double MaxRotFeed;
		public double MaxRotAccel;
		public double FrontBearing;
		public double BearingSpan;
		public double Rate;
		public string RateUnits;
		public string UUID;
		/// <summary>
		/// TorqueSpeed and TorqueValue are parallel arrays, where index i pairs a speed with its
		/// torque; null means no torque curve. CalculateTorque expects the speeds in ascending
		/// order, and Compare and FileWrite read TorqueValue at every TorqueSpeed index.
		/// </summary>
		public int[] TorqueSpeed;
		public double[] TorqueValue;

		/// <summary>
		/// Unlike Clear, which zeroes everything, the constructor gives non-zero defaults to Model,
		/// the speed limits, FrontBearing, BearingSpan and MaxMoment. It also sets every string to
		/// "" so LongName and the compare methods can read Length and Equals without a null check.
		/// </summary>
		public MachineParams()
		{
			CustName = "";
			Comments = "";
			Manufacturer = "";
			Model = "Default Machine";
			Vintage = "";
			UUID = "";
			MachineOption = "";
			MachType = "";
			SerialNumber = "";
			SpindleNumber = 0;
			MinSpeed = 1000;
			MaxSpeed = 30000;
			Bandwidth = 0.0;
			Inertia = 0.0;
			MaxLinFeed = 0.0;
			MaxLinAccel = 0.0;
			MaxRotFeed = 0.0;
			MaxRotAccel = 0.0;
			FrontBearing = 0.5;
			BearingSpan = 1.0;
			MaxMoment = 5.0;
			Interface = "";
			Rate = 0;
			RateUnits = "";
			Power = 0;
			TorqueMax = 0;
			TorqueSpeed = null;
			TorqueValue = null;
		}

		/// <summary>
		/// Separators are always added so each part keeps its position even when it is empty.
		/// Example: CustName "Shop", Manufacturer "Maker", Model "M1", others empty gives "Shop
		/// (Maker, M1, , , )"; with CustName empty the same fields give "Maker, M1, , , ".
		/// </summary>
		public string LongName()
		{
			string N = "";
			if (CustName.Length > 0)
			{
				N = CustName + " (";
			}

			if (Manufacturer.Length > 0)
			{
				N += Manufacturer;
			}
			N += ", ";
			if (Model.Length > 0)
			{
				N += Model;
			}
			N += ", ";
			if (Vintage.Length > 0)
			{
				N += Vintage;
			}
			N += ", ";
			if (SerialNumber.Length > 0)
			{
				N += SerialNumber;
			}
			N += ", ";
			if (MachineOption.Length > 0)
			{
				N += MachineOption;
			}

			if (CustName.Length > 0)
			{
				N += ")";
			}

			return N;
		}

		/// <summary>
		/// Resets every field to zero, empty or null, without the constructor defaults.
		/// </summary>
		public void Clear()
		{
			CustName = "";
			Comments = "";
			Manufacturer = "";
			Model = "";
			UUID = "";
			Vintage = "";
			MachineOption = "";
			MachType = "";
			SerialNumber = "";
			SpindleNumber = 0;
			MinSpeed = 0;
			MaxSpeed = 0;
			MaxLinFeed = 0.0;
			MaxLinAccel = 0.0;
			MaxRotFeed = 0.0;
			MaxRotAccel = 0.0;
			FrontBearing = 0.0;
			BearingSpan = 0.0;
			MaxMoment = 0.0;
			Interface = "";
			Rate = 0.0;
			RateUnits = "";
			Bandwidth = 0.0;
			Inertia = 0.0;
			Power = 0.0;
			TorqueMax = 0.0;
			TorqueSpeed = null;
			TorqueValue = null;
		}

		/// <summary>
		/// Sets every number to -1 and every string to "". When this instance is the pattern in
		/// CompareSearch, those values match any candidate, so callers fill in only the fields they
		/// want to filter on.
		/// </summary>
		public void ClearForSearch()
		{
			CustName = "";
			Comments = "";
			Manufacturer = "";
			Model = "";
			UUID = "";
			Vintage = "";
			MachineOption = "";
			MachType = "";
			SerialNumber = "";
			SpindleNumber = -1;
			MinSpeed = -1;
			MaxSpeed = -1;
			MaxLinFeed = -1.0;
			MaxLinAccel = -1.0;
			MaxRotFeed = -1.0;
			MaxRotAccel = -1.0;
			FrontBearing = -1.0;
			BearingSpan = -1.0;
			MaxMoment = -1.0;
			Interface = "";
			Rate = -1.0;
			RateUnits = "";
			Bandwidth = -1.0;
			Inertia = -1.0;
			Power = -1.0;
			TorqueMax = -1.0;
			TorqueSpeed = null;
			TorqueValue = null;
		}

		/// <summary>
		/// Clamps each negative number to zero, which removes ClearForSearch's -1 markers before a
		/// write. The torque arrays are left unchanged.
		/// </summary>
		public void ClearNegativeValues()
		{
			if (SpindleNumber < 0)
			{
				SpindleNumber = 0;
			}
			if (MinSpeed < 0)
			{
				MinSpeed = 0;
			}
			if (MaxSpeed < 0)
			{
				MaxSpeed = 0;
			}
			if (MaxLinFeed < 0.0)
			{
				MaxLinFeed = 0.0;
			}
			if (MaxLinAccel < 0.0)
			{
				MaxLinAccel = 0.0;
			}
			if (MaxRotFeed < 0.0)
			{
				MaxRotFeed = 0.0;
			}
			if (MaxRotAccel < 0.0)
			{
				MaxRotAccel = 0.0;
			}
			if (FrontBearing < 0.0)
			{
				FrontBearing = 0.0;
			}
			if (BearingSpan < 0.0)
			{
				BearingSpan = 0.0;
			}
			if (MaxMoment < 0.0)
			{
				MaxMoment = 0.0;
			}
			if (Rate < 0)
			{
				Rate = 0;
			}
			if (Bandwidth < 0)
			{
				Bandwidth = 0;
			}
			if (Inertia < 0)
			{
				Inertia = 0;
			}
			if (Power < 0)
			{
				Power = 0;
			}
			if (TorqueMax < 0)
			{
				TorqueMax = 0;
			}
		}

		/// <summary>
		/// Copying onto itself returns at once. The torque arrays are copied element by element, so
		/// the two instances never share an array afterwards.
		/// </summary>
		public void Copy(MachineParams M)
		{
			if (M == this)
			{
				return;
			}
			CustName = M.CustName;
			Comments = M.Comments;
			Manufacturer = M.Manufacturer;
			Model = M.Model;
			UUID = M.UUID;
			Vintage = M.Vintage;
			MachineOption = M.MachineOption;
			MachType = M.MachType;
			SerialNumber = M.SerialNumber;
			SpindleNumber = M.SpindleNumber;
			MinSpeed = M.MinSpeed;
			MaxSpeed = M.MaxSpeed;
			MaxLinFeed = M.MaxLinFeed;
			MaxLinAccel = M.MaxLinAccel;
			MaxRotFeed = M.MaxRotFeed;
			MaxRotAccel = M.MaxRotAccel;
			FrontBearing = M.FrontBearing;
			BearingSpan = M.BearingSpan;
			MaxMoment = M.MaxMoment;
			Interface = M.Interface;
			Rate = M.Rate;
			RateUnits = M.RateUnits;
			Bandwidth = M.Bandwidth;
			Inertia = M.Inertia;
			Power = M.Power;
			TorqueMax = M.TorqueMax;
			if (M.TorqueSpeed == null)
			{
				TorqueSpeed = null;
			}
			else
			{
				TorqueSpeed = new int[M.TorqueSpeed.Length];
				for (int i = 0; i < M.TorqueSpeed.Length; i++)
				{
					TorqueSpeed[i] = M.TorqueSpeed[i];
				}
			}
			if (M.TorqueValue == null)
			{
				TorqueValue = null;
			}
			else
			{
				TorqueValue = new double[M.TorqueValue.Length];
				for (int i = 0; i < M.TorqueValue.Length; i++)
				{
					TorqueValue[i] = M.TorqueValue[i];
				}
			}
		}

		/// <summary>
		/// Interpolates torque linearly along the curve, where the first segment starts from an
		/// implied point of (speed 0, torque 0). Example: speeds {1000, 3000} and torques {10, 20}:
		/// Speed 2000 gives 10 + 10 * (1000 / 2000) = 15, and Speed 500 gives 0 + 10 * (500 / 1000)
		/// = 5. A speed above the last point, a negative speed, or a missing or empty curve returns
		/// 0.
		/// </summary>
		public double CalculateTorque(double Speed)
		{
			if(TorqueSpeed == null || TorqueValue == null)
			{
				return 0;
			}
			if(TorqueSpeed.Length < 1 || TorqueValue.Length < 1)
			{
				return 0;
			}
			int i;
			double prevSpeed = 0, prevTorque = 0;
			// find the two values that bracket speed
			for (i = 0; i < TorqueSpeed.Length; i++)
			{
				// The first segment whose end speed reaches Speed is used, so a Speed exactly on a
				// breakpoint returns that point's torque.
				if (prevSpeed <= Speed && TorqueSpeed[i] >= Speed)
				{
					// Found the point that Speed lies between.  Interpolate
					return (prevTorque + ((TorqueValue[i] - prevTorque) * ((Speed - prevSpeed) / (TorqueSpeed[i] - prevSpeed))));
				}
				prevSpeed = TorqueSpeed[i];
				prevTorque = TorqueValue[i];
			}
			return 0;
		}

		/// <summary>
		/// Two instances count as equal only when Compare grades them 3, which means every field
		/// group matches within tolerance.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is not MachineParams)
				return false;
			if (Compare(obj) == 3)  // Compares equal if everything matches (3)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		/// <summary>
		/// Uses a case-insensitive ordinal match, so "hsk63" equals "HSK63". S1 must not be null.
		/// </summary>
		public bool CompareStrings(string S1, string S2)
		{
			// Prefer case insensitive match
			if (S1.Equals(S2, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// S2 is the search pattern. An empty pattern matches anything; otherwise a
		/// case-insensitive substring match is enough, so "hsk" matches "HSK100".
		/// </summary>
		public bool CompareSearchStrings(string S1, string S2)
		{
			// Prefer case insensitive match
			if(S2.CompareTo("") == 0 || S1.IndexOf(S2, StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Result1 tracks the identity strings: customer, model, manufacturer, vintage, serial
		/// number and option. Result2 tracks all other fields. Grades: 3 when both groups match, 2
		/// when only the identity group differs, 1 when only the machine group differs, and 0 when
		/// both differ. Integers must match exactly. Doubles must lie within 0.02% of this
		/// instance's value; for example, with Power 1000 the other value must be between 999.8 and
		/// 1000.2.
		/// </summary>
		public int Compare(object obj)
		{
			int i;
			int Result1 = 1;
			int Result2 = 1;
			MachineParams M = (MachineParams)obj;
			double EPSmin = 0.9998;
			double EPSmax = 1.0002;

			if (!CompareStrings(M.CustName, this.CustName)) { Result1 = 0; }
			if (!CompareStrings(M.Model, this.Model)) { Result1 = 0; }
			if (!CompareStrings(M.Manufacturer, this.Manufacturer)) { Result1 = 0; }
			if (!CompareStrings(M.Vintage, this.Vintage)) { Result1 = 0; }
			if (!CompareStrings(M.SerialNumber, this.SerialNumber)) { Result1 = 0; }
			if (!CompareStrings(M.MachineOption, this.MachineOption)) { Result1 = 0; }

			if (!CompareStrings(M.Comments, this.Comments)) { Result2 = 0; }
			if (!CompareStrings(M.UUID, this.UUID)) { Result2 = 0; }
			if (!CompareStrings(M.MachType, this.MachType)) { Result2 = 0; }
			if (!Near(M.SpindleNumber, this.SpindleNumber, false)) { Result2 = 0; }
			if (!Near(M.MinSpeed, this.MinSpeed, false)) { Result2 = 0; }
			if (!Near(M.MaxSpeed, this.MaxSpeed, false)) { Result2 = 0; }
			if (!Near(M.MaxLinFeed, this.MaxLinFeed, EPSmin, EPSmax, false)) { Result2 = 0; }
			if (!Near(M.MaxLinAccel, this.MaxLinAccel, EPSmin, EPSmax, false)) { Result2 = 0; }
			if (!Near(M.MaxRotFeed, this.MaxRotFeed, EPSmin, EPSmax, false)) { Result2 = 0; }
			if (!Near(M.MaxRotAccel, this.MaxRotAccel, EPSmin, EPSmax, false)) { Result2 = 0; }
			if (!Near(M.FrontBearing, this.FrontBearing, EPSmin, EPSmax, false)) { Result2 = 0; }
			if (!Near(M.BearingSpan, this.BearingSpan, EPSmin, EPSmax, false)) { Result2 = 0; }
			if (!Near(M.MaxMoment, this.MaxMoment, EPSmin, EPSmax, false)) { Result2 = 0; }
			if (!Near(M.Bandwidth, this.Bandwidth, EPSmin, EPSmax, false)) { Result2 = 0; }
			if (!Near(M.Inertia, this.Inertia, EPSmin, EPSmax, false)) { Result2 = 0; }
			if (!Near(M.Power, this.Power, EPSmin, EPSmax, false)) { Result2 = 0; }
			if (!Near(M.TorqueMax, this.TorqueMax, EPSmin, EPSmax, false)) { Result2 = 0; }
			if (!Near(M.Rate, this.Rate, EPSmin, EPSmax, false)) { Result2 = 0; }

			if (!CompareStrings(M.Interface, this.Interface)) { Result2 = 0; }
			if (!CompareStrings(M.RateUnits, this.RateUnits)) { Result2 = 0; }

			// A torque curve on one side only is a mismatch, and so is a different point count.
			// Otherwise speeds must match exactly and torques must fall within the same relative
			// band.
			if (M.TorqueSpeed == null)
			{
				if (this.TorqueSpeed != null)
				{
					Result2 = 0;
				}
			}
			else
			{
				if (this.TorqueSpeed == null)
				{
					Result2 = 0;
				}
				else if (M.TorqueSpeed.Length != this.TorqueSpeed.Length)
				{
					Result2 = 0;
				}
				else
				{
					for (i = 0; i < M.TorqueSpeed.Length; i++)
					{
						if (M.TorqueSpeed[i] != this.TorqueSpeed[i])
						{
							Result2 = 0;
						}
						if (M.TorqueValue[i] < this.TorqueValue[i] * EPSmin || M.TorqueValue[i] > this.TorqueValue[i] * EPSmax)
						{
							Result2 = 0;
						}
					}
				}
			}
			if (Result1 == 1 && Result2 == 1)
			{
				return (3);		// Fields match indicating an exact match
			}
			if (Result1 == 0 && Result2 == 1)
			{
				return (2);		// ID fields do not match
			}
			if (Result1 == 1 && Result2 == 0)
			{
				return (1);		// Machine fields do not match
			}

			return (0);
		}

		/// <summary>
		/// This instance is the pattern and obj is the candidate. The check is looser than Compare
		/// because empty pattern strings and substrings match, and IgnoreNegative lets any negative
		/// pattern number accept any candidate value. It is also stricter, because non-negative
		/// doubles must lie within 0.0001%. The torque arrays are not compared. The return grades
		/// mean the same as in Compare.
		/// </summary>
		public int CompareSearch(object obj)
		{
			int Result1 = 1;
			int Result2 = 1;
			MachineParams M = (MachineParams)obj;
			double EPSmin = 0.999999;
			double EPSmax = 1.000001;

			if (!CompareSearchStrings(M.CustName, this.CustName)) { Result1 = 0; }
			if (!CompareSearchStrings(M.Model, this.Model)) { Result1 = 0; }
			if (!CompareSearchStrings(M.Manufacturer, this.Manufacturer)) { Result1 = 0; }
			if (!CompareSearchStrings(M.Vintage, this.Vintage)) { Result1 = 0; }
			if (!CompareSearchStrings(M.SerialNumber, this.SerialNumber)) { Result1 = 0; }
			if (!CompareSearchStrings(M.MachineOption, this.MachineOption)) { Result1 = 0; }

			if (!CompareSearchStrings(M.Comments, this.Comments)) { Result2 = 0; }
			if (!CompareSearchStrings(M.UUID, this.UUID)) { Result2 = 0; }
			if (!CompareSearchStrings(M.MachType, this.MachType)) { Result2 = 0; }
			if (!Near(M.SpindleNumber, this.SpindleNumber, true)) { Result2 = 0; }
			if (!Near(M.MinSpeed, this.MinSpeed, true)) { Result2 = 0; }
			if (!Near(M.MaxSpeed, this.MaxSpeed, true)) { Result2 = 0; }
			if (!Near(M.MaxLinFeed, this.MaxLinFeed, EPSmin, EPSmax, true)) { Result2 = 0; }
			if (!Near(M.MaxLinAccel, this.MaxLinAccel, EPSmin, EPSmax, true)) { Result2 = 0; }
			if (!Near(M.MaxRotFeed, this.MaxRotFeed, EPSmin, EPSmax, true)) { Result2 = 0; }
			if (!Near(M.MaxRotAccel, this.MaxRotAccel, EPSmin, EPSmax, true)) { Result2 = 0; }
			if (!Near(M.FrontBearing, this.FrontBearing, EPSmin, EPSmax, true)) { Result2 = 0; }
			if (!Near(M.BearingSpan, this.BearingSpan, EPSmin, EPSmax, true)) { Result2 = 0; }
			if (!Near(M.MaxMoment, this.MaxMoment, EPSmin, EPSmax, true)) { Result2 = 0; }
			if (!Near(M.Bandwidth, this.Bandwidth, EPSmin, EPSmax, true)) { Result2 = 0; }
			if (!Near(M.Inertia, this.Inertia, EPSmin, EPSmax, true)) { Result2 = 0; }
			if (!Near(M.Power, this.Power, EPSmin, EPSmax, true)) { Result2 = 0; }
			if (!Near(M.TorqueMax, this.TorqueMax, EPSmin, EPSmax, true)) { Result2 = 0; }
			if (!Near(M.Rate, this.Rate, EPSmin, EPSmax, true)) { Result2 = 0; }

			if (!CompareSearchStrings(M.Interface, this.Interface)) { Result2 = 0; }
			if (!CompareSearchStrings(M.RateUnits, this.RateUnits)) { Result2 = 0; }

			if (Result1 == 1 && Result2 == 1)
			{
				return (3);     // Fields match indicating an exact match
			}
			if (Result1 == 0 && Result2 == 1)
			{
				return (2);     // ID fields do not match
			}
			if (Result1 == 1 && Result2 == 0)
			{
				return (1);     // Machine fields do not match
			}

			return (0);
		}

		/// <summary>
		/// For a non-negative Val2 the accepted band is [Val2 * Min, Val2 * Max], so a Val2 of 0
		/// accepts only exactly 0. For a negative Val2 the bounds swap because the multiplication
		/// flips their order; for example, with Val2 -10 and Compare's factors the band is
		/// [-10.002, -9.998].
		/// </summary>
		private bool Near(double Val1, double Val2, double Min, double Max, bool IgnoreNegative)
		{
			// If Val2 is negative, compare Val1 to zero
			// ...unless IgnoreNegative is set, in which case always return True
			if (Val2 >= 0.0)
			{
				if (Val1 < Val2 * Min)
				{
					return (false);
				}
				if (Val1 > Val2 * Max)
				{
					return (false);
				}
			}
			else
			{
				if (IgnoreNegative == false)
				{
					if (Val1 > Val2 * Min)
					{
						return (false);
					}
					if (Val1 < Val2 * Max)
					{
						return (false);
					}
				}
			}
			return (true);
		}

		/// <summary>
		/// Requires exact equality, except when Val2 is negative and IgnoreNegative is set, in
		/// which case any Val1 passes.
		/// </summary>
		private bool Near(int Val1, int Val2, bool IgnoreNegative)
		{
			// If Val2 is negative, compare Val1 to zero
			// ...unless IgnoreNegative is set, in which case always return True
			if (Val2 >= 0)
			{
				if (Val1 != Val2)
				{
					return (false);
				}
			}
			else
			{
				if (IgnoreNegative == false)
				{
					if (Val1 != Val2)
					{
						return (false);
					}
				}
			}
			return (true);
		}

		/// <summary>
		/// Replaces the digit codes "0" to "5" with their interface names. Any other text is left
		/// unchanged, so a value that already holds a name passes through.
		/// </summary>
		public void FixInterface()
		{
			if (Interface == "0") { Interface = "Undefined"; }
			if (Interface == "1") { Interface = "HSK63"; }
			if (Interface == "2") { Interface = "HSK100"; }
			if (Interface == "3") { Interface = "CAT40"; }
			if (Interface == "4") { Interface = "CAT50"; }
			if (Interface == "5") { Interface = "KM"; }
		}

		/// <summary>
		/// Returns -1 when the node is not MachineParameters or when any parse throws; fields set
		/// before the failure keep their new values. Fields with no matching child element keep
		/// whatever they held before the call.
		/// </summary>
		public int FileRead(System.Xml.XmlNode Node)
		{
			int i;
			string[] Values;

			if (Node.Name != "MachineParameters")
			{
				return (-1);
			}
			// Establish a culture with decimal separator dot

			System.Xml.XmlNode MachNode = Node.FirstChild;
			// The current thread culture is changed so culture-dependent parsing inside ParseData
			// reads '.' as the decimal point. oldCulture keeps the original culture for restoring on
			// both the success and failure paths.
			CultureInfo dotCulture = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
			CultureInfo oldCulture = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
			dotCulture.NumberFormat.NumberDecimalSeparator = ".";
			Thread.CurrentThread.CurrentCulture = dotCulture;

			try
			{
				while (MachNode != null)
				{
					if (MachNode.Name == "TorqueLimits")
					{
						System.Xml.XmlNode n2;
						if (MachNode.ChildNodes == null)
						{
							TorqueSpeed = null;
							TorqueValue = null;
						}
						else
						{
							// Both arrays are sized from the child count. A child with a different
							// element name leaves its slot at 0 but still uses up an index.
							TorqueSpeed = new int[MachNode.ChildNodes.Count];
							TorqueValue = new double[MachNode.ChildNodes.Count];
							n2 = MachNode.FirstChild;
							i = 0;
							while (i < MachNode.ChildNodes.Count)
							{
								if (n2.Name == "Speed_and_Torque_N-m")
								{
									// The text is split on a single space into speed and torque,
									// for example "3000 12.500000", which is the form FileWrite
									// produces. A missing second token throws, and the catch below
									// turns that into -1.
									Values = n2.InnerXml.Split(' ');
									TorqueSpeed[i] = System.Convert.ToInt32(Values[0]);
									TorqueValue[i] = ParseXML.GetDouble(Values[1]);
								}
								n2 = n2.NextSibling;
								i++;
							}
						}
					}
					else if (MachNode.Name == "SpindleOption")
					{
						// These explicit branches accept element names that differ from the
						// table's column 2, such as MaxSpeed_rpm next to SpeedMax_rpm or Power
						// next to PowerMax_W. The Mapping loop below still runs for every node.
						MachineOption = MachNode.InnerText;
					}
					else if (MachNode.Name == "Power")
					{
						Power = System.Xml.XmlConvert.ToDouble(MachNode.InnerXml);
					}
					else if (MachNode.Name == "MinSpeed_rpm")
					{
						// The value is read as a double and then truncated toward zero, so
						// "1500.9" becomes 1500.
						MinSpeed = (int)System.Xml.XmlConvert.ToDouble(MachNode.InnerXml);
					}
					else if (MachNode.Name == "MaxSpeed_rpm")
					{
						MaxSpeed = (int)System.Xml.XmlConvert.ToDouble(MachNode.InnerXml);
					}
					else if (MachNode.Name == "MaxLinFeed_mpers")
					{
						MaxLinFeed = System.Xml.XmlConvert.ToDouble(MachNode.InnerXml);
					}
					else if (MachNode.Name == "MaxLinAccel_mpers2")
					{
						MaxLinAccel = System.Xml.XmlConvert.ToDouble(MachNode.InnerXml);
					}
					else if (MachNode.Name == "MaxRotFeed_degpers")
					{
						MaxRotFeed = System.Xml.XmlConvert.ToDouble(MachNode.InnerXml);
					}
					else if (MachNode.Name == "MaxRotAccel_degpers2")
					{
						MaxRotAccel = System.Xml.XmlConvert.ToDouble(MachNode.InnerXml);
					}
					// Each row whose element name equals this node's name passes the field name,
					// the node text and the format code to ParseData.FromString.
					for (i = 0; i < Mapping.GetLength(0); i++)
					{
						if (Mapping[i, 2] == MachNode.Name)
						{
							ParseData.FromString(this, Mapping[i, 0], MachNode.InnerText, Mapping[i, 3]);
						}
					}

					MachNode = MachNode.NextSibling;
				}
			}
			catch
			{
				// The culture must be restored before returning, otherwise the dot-decimal culture
				// stays on the calling thread.
				Thread.CurrentThread.CurrentCulture = oldCulture;   // Restore old culture
				return (-1);
			}
			Thread.CurrentThread.CurrentCulture = oldCulture;   // Restore old culture
			// Runs only after a successful read, turning digit interface codes into names and
			// clamping negatives to zero.
			FixInterface();
			ClearNegativeValues();
			return (0);
		}

		/// <summary>
		/// Changes this instance before writing, because ClearNegativeValues clamps any negative
		/// field to zero in place, including -1 search markers. Elements are written in the table's
		/// row order, followed by TorqueLimits.
		/// </summary>
		public void FileWrite(XmlTextWriter w)
		{
			int i;
			// Establish a culture with decimal separator dot
			CultureInfo dotCulture = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
			CultureInfo oldCulture = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
			dotCulture.NumberFormat.NumberDecimalSeparator = ".";
			Thread.CurrentThread.CurrentCulture = dotCulture;

			ClearNegativeValues();	// Make sure there are no negative or goofy numbers!
			w.WriteStartElement("", "MachineParameters", "");

			for(i=0; i<Mapping.GetLength(0); i++)
			{
				// Rows with an empty element name are skipped, and the torque arrays are written
				// separately below.
				if (Mapping[i, 2].Length > 0)
				{
					string tmp = ParseData.ToString(this, Mapping[i, 0], Mapping[i, 2], Mapping[i, 3]);
					w.WriteElementString(Mapping[i, 2], tmp);
				}
			}

			// Torque/Speed values...
			if (TorqueSpeed != null)
			{
				w.WriteStartElement("", "TorqueLimits", "");
				for (i = 0; i < TorqueSpeed.Length; i++)
				{
					// Each point is written as "speed torque" with six decimals, for example 3000
					// and 12.5 give "3000 12.500000". This matches the space split that FileRead
					// expects.
					w.WriteElementString("Speed_and_Torque_N-m",
						TorqueSpeed[i].ToString() + " " +
						TorqueValue[i].ToString("F6"));
				}
				w.WriteEndElement();
			}


			// End this element
			w.WriteEndElement();

			// Restore old culture
			Thread.CurrentThread.CurrentCulture = oldCulture;
		}
	}
}
