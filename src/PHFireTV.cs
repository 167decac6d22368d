/*
 * Drives a device through adb commands typed into a hidden cmd.exe shell, behind a plugin
 * interface. The host calls PHPI_Init to store its window handle, index and ID, then PHPI_InitData
 * to read the IP address, adb folder and kill flag from an INI file, then PHPI_Enable, which
 * starts the shell and connects. PHPI_Command turns named buttons or typed text into "adb shell
 * input keyevent" lines written to the shell's standard input, and works only while the status is
 * 1. PHPI_Disable disconnects, optionally stops the adb server, and ends the shell process.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using System.IO;

namespace PH_FireTV
{
	public interface IPHFireTV
	{
		short PHPI_Init(int hPH, short iI, ref string sID);
		double PHPI_SDKVersion();
		string PHPI_GetPIVersion();
		string PHPI_GetPIInfo();
		short PHPI_Enable();
		short PHPI_Disable();
		short PHPI_Status();
		short PHPI_InitData(ref string sData);
		short PHPI_Close();
		string PHPI_Command(int lCmd, int lData1, int lData2, ref string sData1, ref string sData2);
		string PHPI_SysCommand(int lCmd, int lData1, int lData2, ref string sData1, ref string sData2);
		string PHPI_WebCmd(ref string sAction, short iAuth, ref string sB64Auth, ref string sIP, ref string sParms);
	}

	/// <summary>
	/// Win32 P/Invoke declarations and the data-copy struct used by the plugin class.
	/// </summary>
	internal class PHConstants
	{
		[DllImport("user32.dll")] public static extern int SendMessage(int hwnd, int msg, int wParam, ref COPYDATASTRUCT lParam);
		[DllImport("Kernel32.dll")] public static extern void RtlMoveMemory(ref int dest, int src, int size);
		[DllImport("Kernel32.dll")] public static extern void RtlMoveMemory(ref string dest, int src, int size);
		[DllImport("User32.dll")] public static extern int MessageBox(int h, string m, string c, int type);
		public enum MessageBoxResult : uint { Ok = 1, Cancel, Abort, Retry, Ignore, Yes, No, Close, Help, TryAgain, Continue, Timeout = 32000 }
		/// <summary>
		/// cbData is filled by ph_formula with the character count of the text in lpData.
		/// </summary>
		public struct COPYDATASTRUCT { public int dwData; public int cbData; [MarshalAs(UnmanagedType.LPStr)] public string lpData; }
	}

	public class phfiretv : IPHFireTV
	{

		[DllImport("kernel32")]
		private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);

		private int hPwrHome;
		private short iIndex;
		private string sPHID;
		private short iStatus;
		/// <summary>
		/// Reused by every ph_formula call and overwritten with the host's reply when one comes
		/// back.
		/// </summary>
		private PHConstants.COPYDATASTRUCT cds;
		private string sINIpath;
		private string sIP;
		private string sADBpath;
		/// <summary>
		/// Set from the INI kill key or the killserver command; decides whether Enable and Disable
		/// stop the adb server.
		/// </summary>
		private bool bKill;
		/// <summary>
		/// The shell and its input writer exist only between PHPI_Enable and PHPI_Disable;
		/// PHPI_Command writes through sw.
		/// </summary>
		private Process process;
		private StreamWriter sw;

		public short PHPI_Init(int hPH, short iI, ref string sID)
		{
			hPwrHome = hPH;
			iIndex = iI;
			sPHID = sID;
			iStatus = 0;
			return 0;
		}

		public double PHPI_SDKVersion()
		{
			return 1.20;
		}
		public string PHPI_GetPIVersion()
		{
			return "1.4";
		}

		public string PHPI_GetPIInfo()
		{
			return "PowerHome FireTV ADB plugin";
		}

		public short PHPI_Enable()
		{
			iStatus = 1;

			process = new Process();
			process.StartInfo.FileName = "cmd.exe";
			process.StartInfo.WorkingDirectory = sADBpath;
			process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
			process.StartInfo.RedirectStandardInput = true;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.CreateNoWindow = true;
			process.Start();
			process.BeginOutputReadLine();

			sw = process.StandardInput;
			// Each write is followed by a 200 ms pause, so Enable blocks for about 800 ms in
			// total.
			System.Threading.Thread.Sleep(200);
			if (bKill)
			{
				sw.WriteLine("adb kill-server");
			}
			System.Threading.Thread.Sleep(200);
			sw.WriteLine("adb start-server");
			System.Threading.Thread.Sleep(200);
			// Uses the IP read by PHPI_InitData, so that call must come before Enable.
			sw.WriteLine("adb connect " + sIP);
			System.Threading.Thread.Sleep(200);

			return 0;
		}

		public short PHPI_Disable()
		{
			// A second Disable finds status 0 and returns before touching sw or process, which are
			// already disposed.
			if (iStatus == 0)
			{
				return 0;
			}

			iStatus = 0;

			sw.WriteLine("adb disconnect " + sIP);
			System.Threading.Thread.Sleep(200);
			if (bKill)
			{
				sw.WriteLine("adb kill-server");
			}
			System.Threading.Thread.Sleep(200);
			// Sends exit, then closes the writer and kills the shell.
			sw.WriteLine("exit");
			sw.Close();
			process.Kill();
			process.Close();
			process.Dispose();

			// With bKill set, a second short-lived shell runs disconnect and kill-server again;
			// under cmd's && the kill-server step runs only if disconnect succeeds. That shell is
			// killed after 200 ms whether finished or not.
			if (bKill)
			{
				process = new Process();
				process.StartInfo.FileName = "cmd.exe";
				process.StartInfo.WorkingDirectory = sADBpath;
				process.StartInfo.Arguments = "/k \"adb disconnect " + sIP + "&&adb kill-server\"";
				process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
				process.StartInfo.RedirectStandardInput = true;
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.CreateNoWindow = true;
				process.Start();
				System.Threading.Thread.Sleep(200);
				process.Kill();
				process.Close();
				process.Dispose();
			}

			return 0;
		}

		public short PHPI_Status()
		{
			return iStatus;
		}

		public short PHPI_InitData(ref string sData)
		{
			int l = 256;
			StringBuilder s = new StringBuilder(l);
			string def = "";

			sINIpath = sData.Trim();
			// GetPrivateProfileString returns the number of characters copied, so with the empty
			// default a missing or empty key returns 0 and the field keeps its earlier value.
			// Values longer than the 256-character buffer are cut short.
			if (GetPrivateProfileString("settings", "ip", def, s, l, sINIpath) != 0)
			{
				sIP = s.ToString();
			}
			if (GetPrivateProfileString("settings", "adbpath", def, s, l, sINIpath) != 0)
			{
				sADBpath = s.ToString();
			}
			if (GetPrivateProfileString("settings", "kill", def, s, l, sINIpath) != 0)
			{
				string tmp = s.ToString().ToLower();
				// Matching is case-insensitive: "Yes" or "1" turns killing on; any other non-empty
				// value, such as "no" or "2", turns it off.
				if (tmp.CompareTo("yes") == 0 || tmp.CompareTo("1") == 0)
				{
					bKill = true;
				}
				else
				{
					bKill = false;
				}
			}

			return 0;
		}

		public short PHPI_Close()
		{
			return 0;
		}

		public string PHPI_Command(int lCmd, int lData1, int lData2, ref string sData1, ref string sData2)
		{
			// Only PHPI_Enable sets status 1, so commands fail with this text before enabling or
			// after disabling.
			if (iStatus != 1)
			{
				return "*ERROR* - Disabled";
			}
			// The lowered name is also handed back to the caller through ref.
			sData1 = sData1.ToLower();
			switch (sData1)
			{
				case "killserver":
					// Changes only the flag; its effect shows at the next PHPI_Disable or
					// PHPI_Enable.
					if (lData1 != 0)
					{
						bKill = true;
					}
					else
					{
						bKill = false;
					}
					break;
				case "up":
					sw.WriteLine("adb shell input keyevent 19");
					break;
				case "down":
					sw.WriteLine("adb shell input keyevent 20");
					break;
				case "left":
					sw.WriteLine("adb shell input keyevent 21");
					break;
				case "right":
					sw.WriteLine("adb shell input keyevent 22");
					break;
				case "enter":
				case "select":
					sw.WriteLine("adb shell input keyevent 66");
					break;
				case "back":
					sw.WriteLine("adb shell input keyevent 4");
					break;
				case "home":
					sw.WriteLine("adb shell input keyevent 3");
					break;
				case "menu":
					sw.WriteLine("adb shell input keyevent 82");
					break;
				case "play":
				case "pause":
					sw.WriteLine("adb shell input keyevent 85");
					break;
				case "prev":
					sw.WriteLine("adb shell input keyevent 88");
					break;
				case "next":
					sw.WriteLine("adb shell input keyevent 87");
					break;
				case "power":
					sw.WriteLine("adb shell input keyevent 26");
					break;
				case "volup":
					sw.WriteLine("adb shell input keyevent 24");
					break;
				case "voldn":
					sw.WriteLine("adb shell input keyevent 25");
					break;
				case "delete":
					sw.WriteLine("adb shell input keyevent 67");
					break;
				case "tab":
					sw.WriteLine("adb shell input keyevent 61");
					break;
				case "key":
					// Lower-casing makes "A" and "a" send the same key event, and the lowered text
					// goes back to the caller.
					sData2 = sData2.ToLower();
					for (int i = 0; i < sData2.Length; i++)
					{
						int tmp = sData2[i];
						// Letters shift down by 68: 'a' (97) becomes 29 and 'z' (122) becomes 54.
						if (tmp >= 97 && tmp <= 122) //a-z
						{
							tmp -= 68;
						}
						else if (tmp >= 48 && tmp <= 57) // 0-9
						{
							// Digits shift down by 41: '0' (48) becomes 7 and '9' (57) becomes 16.
							tmp -= 41;
						}
						else if (tmp >= 40 && tmp <= 41) // ( )
						{
							// '(' (40) becomes 162 and ')' (41) becomes 163.
							tmp += 122;
						}
						else if (tmp == 91) // [
						{
							tmp = 71;
						}
						else if (tmp == 93) // ]
						{
							tmp = 72;
						}
						else if (tmp == 42) // *
						{
							tmp = 17;
						}
						else if (tmp == 35) // #
						{
							tmp = 18;
						}
						else if (tmp == 44) // ,
						{
							tmp = 55;
						}
						else if (tmp == 46) // .
						{
							tmp = 56;
						}
						else if (tmp == 9) // tab
						{
							tmp = 61;
						}
						else if (tmp == 32) // space
						{
							tmp = 62;
						}
						else if (tmp == 45) // -
						{
							tmp = 69;
						}
						else if (tmp == 61) // =
						{
							tmp = 70;
						}
						else if (tmp == 92) // \
						{
							tmp = 73;
						}
						else if (tmp == 59) // ;
						{
							tmp = 74;
						}
						else if (tmp == 39) // '
						{
							tmp = 75;
						}
						else if (tmp == 47) // /
						{
							tmp = 76;
						}
						else if (tmp == 64) // @
						{
							tmp = 77;
						}
						else if (tmp == 43) // +
						{
							tmp = 81;
						}
						else
						{
							// Characters with no mapping are skipped silently, so "a!1" sends only
							// 29 and 8.
							continue;
						}
						// One adb line per mapped character, so a text of n mapped characters
						// sends n separate commands.
						sw.WriteLine("adb shell input keyevent " + tmp);
					}
					break;
				case "raw":
					// Passes sData2 to the shell unchanged, so any command line can be run this
					// way.
					sw.WriteLine(sData2);
					break;
				default:
					// Unknown names return an error; every other branch, killserver included,
					// reaches SUCCESS.
					return "*ERROR* - Invalid key";
			}

			return "SUCCESS";
		}

		public string PHPI_SysCommand(int lCmd, int lData1, int lData2, ref string sData1, ref string sData2)
		{

			// Returns an empty string for every system command.
			return "";
		}

		public string PHPI_WebCmd(ref string sAction, short iAuth, ref string sB64Auth, ref string sIP, ref string sParms)
		{

			// Returns the same page for any action, naming the ID given to PHPI_Init.
			return "<html><head><title>Not Supported</title></head><body><h2>No supported web pages for PowerHome Plugin: " + sPHID + "</h2></body></html>";
		}

		/// <summary>
		/// Sends text to the host window stored by PHPI_Init, with iIndex as wParam and lType in
		/// dwData. A nonzero result is read as a pointer to a reply struct that replaces cds; with
		/// a zero result the original sFormula comes back unchanged.
		/// </summary>
		private string ph_formula(ref string sFormula, int lType)
		{
			cds.dwData = lType;
			cds.cbData = sFormula.Length;
			cds.lpData = sFormula;
			int pTR = PHConstants.SendMessage(hPwrHome, 74, iIndex, ref cds);
			if (pTR != 0)
			{
				cds = (PHConstants.COPYDATASTRUCT)Marshal.PtrToStructure((IntPtr)pTR, typeof(PHConstants.COPYDATASTRUCT));
			}
			return cds.lpData;
		}

		private string f_fixquotes(string sData)
		{
			// Every single quote becomes the fixed sequence ~h7E~h27; other characters stay as
			// they are.
			sData = sData.Replace("'", "~h7E~h27");
			return sData;
		}
	}
}
