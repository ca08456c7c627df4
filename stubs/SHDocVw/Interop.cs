// Stand-in for Internet Explorer's interop types (SHDocVw and mshtml): IE is the host and does not
// run here. Only the members the helper calls are declared; Browser.cs implements them.
namespace SHDocVw
{
	public delegate void DWebBrowserEvents2_BeforeNavigate2EventHandler(object pDisp, ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers, ref bool Cancel);
	public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler(object pDisp, ref object URL);
	public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object pDisp, ref object URL);
	public delegate void DWebBrowserEvents2_NewWindow3EventHandler(ref object ppDisp, ref bool Cancel, uint dwFlags, string bstrUrlContext, string bstrUrl);
	public delegate void DWebBrowserEvents2_NavigateErrorEventHandler(object pDisp, ref object URL, ref object Frame, ref object StatusCode, ref bool Cancel);
	public delegate void DWebBrowserEvents2_OnQuitEventHandler();

	public interface DWebBrowserEvents2_Event
	{
		event DWebBrowserEvents2_BeforeNavigate2EventHandler BeforeNavigate2;
		event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;
		event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
		event DWebBrowserEvents2_NewWindow3EventHandler NewWindow3;
		event DWebBrowserEvents2_NavigateErrorEventHandler NavigateError;
		event DWebBrowserEvents2_OnQuitEventHandler OnQuit;
	}

	public interface IWebBrowser2
	{
		void Stop();
		void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers);
	}

	/// <summary>
	/// Here this is a plain interface that Browser implements. In IE's interop assembly,
	/// InternetExplorer is a coclass interface, so new InternetExplorer() starts IE there but does
	/// not compile here.
	/// </summary>
	public interface InternetExplorer : IWebBrowser2, DWebBrowserEvents2_Event
	{
		string FullName { get; }
		bool Busy { get; }
		string LocationURL { get; }
		int ToolBar { get; set; }
		object Application { get; }
		bool Visible { get; set; }
		object Document { get; }
		void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers);
		void GoHome();
		void Quit();
	}
}

namespace mshtml
{
	public interface IHTMLDocument2
	{
		void clear();
		void writeln(string text);
		void close();
	}
}
