/*
 * Runs the plug-in through the same entry points the host calls, with a fake adb that runs nothing
 * and only appends its arguments to a log. The tests then check which adb calls were made, and in
 * what order, by reading that log. Enable must run before Command or Log is used, because it
 * writes the INI file and the script that the plug-in reads.
 */
using System.IO;
using System.Threading;
using PH_FireTV;
using Xunit;

namespace tests
{
	public class PHFireTVTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own temp folder, log
		/// and plug-in.
		/// </summary>
		private string sDir = Directory.CreateTempSubdirectory().FullName;
		private phfiretv plugin = new phfiretv();

		// Enables the plug-in from an INI file, with adbpath at a folder whose adb logs its arguments.
		private void Enable(string sKill)
		{
			string sID = "FIRETV";
			string sINIpath = sDir + "/firetv.ini";
			File.WriteAllText(sDir + "/adb", "#!/bin/sh\necho \"$*\" >> \"${0%/*}/log\"\n");
			File.SetUnixFileMode(sDir + "/adb", UnixFileMode.UserRead | UnixFileMode.UserExecute);
			// The kill value lets a test choose whether enabling starts with kill-server: with
			// "yes" the log gains that line first, as EnableConnectsFromIniSettings checks.
			File.WriteAllText(sINIpath, "[settings]\nip = 127.0.0.1:5600\nadbpath=" + sDir + "\nkill=" + sKill + "\n");
			plugin.PHPI_Init(0, 1, ref sID);
			plugin.PHPI_InitData(ref sINIpath);
			plugin.PHPI_Enable();
		}

		private string Command(string sName, string sText = "", int lData1 = 0)
		{
			return plugin.PHPI_Command(0, lData1, 0, ref sName, ref sText);
		}

		// The adb calls logged, once there are iLines of them or a few seconds have passed.
		private string[] Log(int iLines)
		{
			string sLog = sDir + "/log";
			string[] lines = new string[0];
			// Polls up to 50 times at 100 ms each, about five seconds, and returns whatever was
			// read if fewer lines arrive, so the assertion shows the shortfall.
			for (int i = 0; i < 50 && lines.Length < iLines; i++)
			{
				Thread.Sleep(100);
				lines = File.Exists(sLog) ? File.ReadAllLines(sLog) : lines;
			}
			return lines;
		}

		[Fact]
		public void HostQueriesBeforeEnable()
		{
			string sID = "FIRETV", sAction = "", sAuth = "", sIP = "", sParms = "";
			plugin.PHPI_Init(0, 1, ref sID);
			Assert.Equal(0, plugin.PHPI_Status());
			Assert.Equal("*ERROR* - Disabled", Command("up"));
			Assert.Contains("FIRETV", plugin.PHPI_WebCmd(ref sAction, 0, ref sAuth, ref sIP, ref sParms));
		}

		[Fact]
		public void EnableConnectsFromIniSettings()
		{
			Enable("yes");
			Assert.Equal(new[] { "kill-server", "start-server", "connect 127.0.0.1:5600" }, Log(3));
			Assert.Equal(1, plugin.PHPI_Status());
		}

		[Fact]
		public void KeysSendKeyEvents()
		{
			Enable("no");
			Assert.Equal("SUCCESS", Command("up"));
			Assert.Equal("SUCCESS", Command("Select"));
			Assert.Equal("SUCCESS", Command("voldn"));
			Assert.Equal("*ERROR* - Invalid key", Command("bogus"));
			Assert.Equal("*ERROR* - Invalid key", Command(""));
			// The first two lines come from enabling. The invalid keys log nothing, so exactly
			// three keyevent lines follow them.
			Assert.Equal(new[] { "shell input keyevent 19", "shell input keyevent 66", "shell input keyevent 25" }, Log(5)[2..]);
		}

		[Fact]
		public void KeyTypesTextAndSkipsUnknownCharacters()
		{
			Enable("no");
			Assert.Equal("SUCCESS", Command("key", "Hi 5!"));
			// "Hi 5!" gives four events (H 36, i 37, space 62, 5 12), and "!" gives none.
			Assert.Equal(new[] { "shell input keyevent 36", "shell input keyevent 37", "shell input keyevent 62", "shell input keyevent 12" }, Log(6)[2..]);
		}

		[Fact]
		public void RawRunsTheLine()
		{
			Enable("no");
			Assert.Equal("SUCCESS", Command("raw", "adb devices"));
			Assert.Equal("SUCCESS", Command("raw", "seq 20000"));
			Assert.Equal("SUCCESS", Command("up"));
			// "adb devices" reaches the fake adb as just "devices", while "seq 20000" logs no adb
			// call at all.
			Assert.Equal(new[] { "devices", "shell input keyevent 19" }, Log(4)[2..]);
		}

		[Fact]
		public void DisableDisconnectsAndKillsServerOnlyWithTheSwitch()
		{
			Enable("no");
			plugin.PHPI_Disable();
			Assert.Equal(0, plugin.PHPI_Status());
			Assert.Equal(new[] { "start-server", "connect 127.0.0.1:5600", "disconnect 127.0.0.1:5600" }, Log(3));
			plugin.PHPI_Enable();
			// Passing lData1 = 1 with killserver is what makes the next Disable also log
			// kill-server.
			Assert.Equal("SUCCESS", Command("killserver", "", 1));
			plugin.PHPI_Disable();
			Assert.Equal(0, plugin.PHPI_Status());
			Assert.Equal(new[] { "disconnect 127.0.0.1:5600", "kill-server" }, Log(7)[5..7]);
		}
	}
}
