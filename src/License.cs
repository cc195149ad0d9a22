using System;
using System.Web;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace GalriTor.PowUpload
{
	/// <summary>
	/// Summary description for License.
	/// </summary>
	public class License
	{
		/// <summary>
		/// Cached serial key. Null means it is not loaded yet or not configured, so every reader
		/// tries configuration again while it stays null.
		/// </summary>
		private static string _Serial = null;

		public static string LicenseType
		{
			get
			{
				string Days;
				int d = CountDays();
				
				// -1 from CountDays means the registry record is missing or unreadable.
				if (d == -1)
				{
					Days = @"Unknown (Cannot find the registery record)." + string.Format(@"The quota of {0} MB per file will be used!", 25);
				}
				else if (d > 30)
				{
					Days = @" 0!";
				}
				else
				{
					// For example, 12 days counted gives 18 remaining.
					Days = string.Format(@" {0}.", 30 - d);
				}

				if(_Serial == null) 
				{
					GetKeyFromConfig();
				}

				if(_Serial != null)
				{
					if(IsValidSerial(_Serial)) 
						return string.Format(@"Full License. Serial key: {0}", _Serial);
					else
						return string.Format(@"Trial License. Wrong key: {0}! Days remaining: {1}", _Serial, Days);
				}

				return string.Format(@"Trial License. Days remaining: {0}", Days);
			}
		}

		public static string SerialKey
		{
			get
			{
				if(_Serial == null) 
				{
					GetKeyFromConfig();
				}
				return _Serial;
			}
			set
			{
				License._Serial = value;
			}
		}

		public static int DaysRemaining
		{
			get
			{
				// A valid serial has no trial limit, so the largest int stands for unlimited days.
				if(Registered) return Int32.MaxValue;
				int days = CountDays();
				// A missing record (-1) and an expired trial both give 0.
				if(days >= 0 && days <= 30) return 30 - days;
				return 0;
			}
		}

		/// <summary>
		/// Check the serial value and determinate if the license is registered.
		/// </summary>
		internal static bool Registered
		{
			get
			{
				if(License._Serial == null)
				{
					GetKeyFromConfig();
				}

				if(_Serial != null && IsValidSerial(_Serial)) return true;
				return false;
			}
		}

		/// <summary>
		/// Check if it's the time to finish the trial
		/// </summary>
		internal static bool TrialEnd()
		{
			// Day 30 already counts as ended, the same day DaysRemaining first reports 0.
			if (CountDays() >= 30) 
			{
				return true;
			}
			else 
			{
				return false;
			}
		}

		/// <summary>
		/// Return true is the days are have been counted and the days are more or equal to 0 day.
		/// False when could not find the registery value.
		/// </summary>
		internal static bool IsValidRegistry
		{
			get
			{
				// -1 is the only failure value. Any non-negative count means the record was read.
				if (CountDays() == -1)
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Check if the serial key is valid.
		/// </summary>
		/// <param name="key">The key test. Pass null or "" value to use the value of the license.</param>
		internal static bool IsValidSerial(string key)
		{
			// Without a loaded serial every key is rejected, even a non-empty one passed in.
			if(License._Serial == null) return false;
			if(key == null || key == "")
			{
				key = _Serial;
			}
			string s = "";
			s = Decode(key, true);
			if(s == null) return false;

			try
			{
				// The key passes only if it decodes to a real calendar date in ddMMyyyy form. That
				// date is not compared with today.
				DateTime date = new DateTime(Convert.ToInt32(s.Substring(4,4)), Convert.ToInt32(s.Substring(2,2)), Convert.ToInt32(s.Substring(0,2)));
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Get the serial value from the web.config file and refresh the License._Serial value.
		/// </summary>
		internal static void GetKeyFromConfig()
		{
			try
			{
				// Any configuration failure leaves the serial unset instead of throwing to the
				// caller.
				License._Serial = (string)Common.GetConfigValue("settings", "serialKey", true, null);
			}
			catch
			{
				License._Serial = null;
			}
		}

		private static string FormatInt(int digit)
		{
			//Prefix the param 'digit' with 6 zero digits,
			//then take the last 6 digits and return them.
			string s = "000000" + digit.ToString();
			return s.Substring(s.Length - 6, 6);
		}

		/// <summary>
		/// Return the counted days since the date stored in the registry.
		/// If it returns -1 the registery is not valid and the quota is 25 MB. 0 if the date stored is later than the current date.
		/// </summary>
		private static int CountDays()
		{
			if(License._Serial == null)
			{
				GetKeyFromConfig();
			}
			//Define the default settings

			string state = "0";
			DateTime now = DateTime.Now;
			string DateEnd = "";
		
			//Now the registry

			try
			{
				RegistryKey rk =	Registry.LocalMachine.OpenSubKey("Software\\GalriTor\\PowUpload1");
				if(rk != null)
				{
					state = (string)rk.GetValue("state");
					// A key without the value is treated the same as a missing key.
					if(state == null) return -1;
					DateEnd = Decode(state, false);
					// The record is read as ddMMyyyy. A null from Decode makes Substring throw,
					// which ends in -1.
					now = new DateTime(Convert.ToInt32(DateEnd.Substring(4,4)), Convert.ToInt32(DateEnd.Substring(2,2)), Convert.ToInt32(DateEnd.Substring(0,2)));
					
					TimeSpan span = DateTime.Now.Subtract(now);
					if (span.TotalDays >= 0)
					{
						// The cast truncates, so 29.9 days counts as 29.
						return (int)span.TotalDays;
					}
					else
					{
						return 0;
					}
				}
				else
				{
					return -1;
				}
			}
			catch
			{
				return -1;
			}
		}

		/// <summary>
		/// flag true selects the serial key's divisor and false the registry record's. Returns null
		/// for empty input or anything that does not decode.
		/// </summary>
		internal static string Decode(string key, bool flag) //flag - determinate what key will be encode/decode
		{
			if(key == null || key == "") return null;

			string digit="";
			string sXspase="";
			long digA;
			int j=0;
			bool flag3=false;
			try
			{
				while (flag3==false)
				{
					// Each step reads a digit, skips that many characters plus one, and keeps the
					// character there. A non-digit or a read past the end throws and gives null.
					sXspase=key.Substring(j,1);
					j+=Convert.ToInt32(sXspase) + 1;
					digit+=key.Substring(j,1).ToString();
					j+=1;
					// The loop ends only when j lands exactly on the key length. Overshooting
					// fails on the next Substring and gives null.
					if (j==key.Length)
						flag3=true;
				}
				// The kept digits must fit in an int. A longer number throws and gives null.
				digA=Convert.ToInt32(digit);
				if (flag==false)
				{
					if (digA%536!=0) return null;
					digA = digA / 536;
				}
				else
				{
					if (digA%699!=0) return null;
					digA = digA / 699;
				}
				int year;
				if (flag==false)
				{
					year = (int)(digA/536)+2005;
					digA -= (year-2005)*536;
				}
				else
				{
					year = (int)(digA/699)+2005;
					digA -= (year-2005)*699;
				}
				int month = (int)(digA/32);
				digA -= month * 32;
				int day=(int)digA;
				if (day>31) return null;
				if (month>12) return null;
				if (year<2000 || year>2050) return null;
				// A day invalid for its month, such as 31 in April, throws here and gives null.
				return (new DateTime(year, month, day)).ToString("ddMMyyyy");
			}
			catch
			{
				return null;
			}
		}
	}
}
