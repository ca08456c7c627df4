// Does Internet Explorer's part: loads the registered helper into the stand-in browser window and
// opens the address given on the command line.
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using Observer;

static class Program
{
	[STAThread]
	static void Main(string[] args)
	{
		// The helper starts new windows as "iexplore.exe", found in the current folder.
		Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
		SHDocVw.Browser browser = new SHDocVw.Browser();
		string clsid = typeof(NewBrowserMonitor).GUID.ToString("B");
		if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\" + clsid) != null)
			((IObjectWithSite)new NewBrowserMonitor()).SetSite(browser);
		if (args.Length == 0)
			browser.GoHome();
		else
			browser.Navigate(string.Join(" ", args).Replace(" ", "%20"));
		Application.Run(browser);
	}
}
