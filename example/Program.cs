// Stand-in for the home-automation host, which can't be had here: it loads the plug-in as the host
// does and hands it each line of its input, "NAME [TEXT]", as a command.
using System;
using PH_FireTV;

namespace example
{
	class Program
	{
		static void Main(string[] args)
		{
			phfiretv plugin = new phfiretv();
			string sID = "FIRETV";
			string sINIpath = args.Length > 0 ? args[0] : "src/firetv.ini";
			string sLine;

			plugin.PHPI_Init(0, 1, ref sID);
			Console.WriteLine(plugin.PHPI_GetPIInfo() + " " + plugin.PHPI_GetPIVersion() + " " + plugin.PHPI_SDKVersion());
			plugin.PHPI_InitData(ref sINIpath);
			plugin.PHPI_Enable();
			while ((sLine = Console.ReadLine()) != null)
			{
				string[] parts = sLine.Split(' ', 2);
				string sName = parts[0];
				string sText = parts.Length > 1 ? parts[1] : "";
				int.TryParse(sText, out int iData);
				Console.WriteLine(plugin.PHPI_Command(0, iData, 0, ref sName, ref sText));
			}
			plugin.PHPI_Disable();
			plugin.PHPI_Close();
		}
	}
}
