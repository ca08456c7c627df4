/*
 * Runs inside Internet Explorer as a browser helper object that watches the host window's
 * navigation events and lets a separate receiver component steer, restrict or reopen the browser.
 * SetSite takes the browser from the host, creates the receiver and hooks the DWebBrowserEvents2
 * events. Receiver events are hooked later, from BeforeNavigate2, and a URL containing
 * "studentbrowser" switches the object into mode 1 and turns on filtering. From then on
 * BeforeNavigate2 decides for each navigation whether to cancel it, redirect it to about:blank or
 * start a timer thread that hides the browser behind an info form. DocumentComplete ends that
 * timer and writes generated HTML into about:blank according to the receiver's follow and browsing
 * modes. Fields such as followRequest, goHome, ignoreWebEvents and timerThread carry state between
 * these handlers.
 */
#region Using directives

using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;
using SHDocVw;

#endregion
namespace Observer
{
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("5998A938-7937-11E3-8D18-03F26188709B")]
	public partial class NewBrowserMonitor :  IObjectWithSite
	{
		#region BrowserMonitor inline variables
		/// <summary>
		/// HRESULT thrown through Marshal.ThrowExceptionForHR when BeforeNavigate2 or
		/// DocumentComplete catch an exception; unchecked keeps the high bit, so the value is
		/// negative as an int.
		/// </summary>
		const int E_FAIL = unchecked((int)0x80004005); //- 2147467259;

		const int E_NOINTERFACE = unchecked((int)0x80004002); //- 2147467262;
		#endregion

		#region BrowserMonitor member variables
		/// <summary>
		/// Shown while the browser window is hidden during a strict-mode check; created in SetSite
		/// and hidden again by TimerRun or DocumentComplete.
		/// </summary>
		private InfoForm nonAllowedPageInfoForm;
		public static readonly Guid IID_IWebBrowserApp = new Guid("{0002DF05-0000-0000-C000-000000000046}");
		public static readonly Guid IID_IUnknown = new Guid("{00000000-0000-0000-C000-000000000046}");

		/// <summary>
		/// Host browser set in SetSite; Release frees it with FinalReleaseComObject and then sets
		/// it to null.
		/// </summary>
		private InternetExplorer m_WebBrowser = null;
		/// <summary>
		/// The same browser object seen through its event interface, so the DWebBrowserEvents2
		/// events can be subscribed.
		/// </summary>
		protected DWebBrowserEvents2_Event m_WebBrowserEvents;
		
		/// <summary>
		/// Set just before a navigation the receiver asked for, so the deny and mode checks in
		/// BeforeNavigate2 and DocumentComplete let it through; DocumentComplete clears it when the
		/// top-level document finishes.
		/// </summary>
		protected bool followRequest;

		/// <summary>
		/// URL of the last navigation that got past the frame check in BeforeNavigate2; SetSite
		/// navigates to it again when it is not empty.
		/// </summary>
		string currentURL = "";
		/// <summary>
		/// True until a studentbrowser URL is seen; while true, NavigateError, NavigateComplete2,
		/// DocumentComplete and NewWindow3 return at once and BeforeNavigate2 stops after the
		/// receiver setup.
		/// </summary>
		private bool ignoreWebEvents = true;
		/// <summary>
		/// While still true, the first filtered navigation is cancelled and replaced by
		/// about:blank; SetSite and the studentbrowser redirect clear it so their own navigation is
		/// kept.
		/// </summary>
		private bool goHome = true;
		/// <summary>
		/// Milliseconds TimerRun waits before giving up; Receiver_BrowsingTimeout replaces the
		/// value.
		/// </summary>
		private int navigationTimeout = 15000;

		protected Receiver.CReceiver receiver = null;

		const string REG_REGISTRYPATH = @"Software\Pridelio\Shared Components\Browser Control";
		const string REG_PROCESSID = "BrowserProcessID";
		const string REG_PROCESSTIMESTAMP = "BrowserProcessStarted";
		/// <summary>
		/// 1 once a studentbrowser URL has been seen, 0 when receiver events were hooked from an
		/// ordinary URL; reported to the receiver through GetBHOMode and checked by OnQuit.
		/// </summary>
		private int BHOMode = 0;
		/// <summary>
		/// Set by Receiver_IEQuitEventHandler so that OnQuit does not reopen a window whose quit
		/// the receiver requested.
		/// </summary>
		bool CloseIE = false;
		/// <summary>
		/// Together with receiverEventsHooked, makes each hook method add its handlers at most
		/// once, so no handler runs twice per event.
		/// </summary>
		private bool m_WebBrowserEventsHooked = false;
		private bool receiverEventsHooked = false;

		/// <summary>
		/// At most one timer runs: BeforeNavigate2 starts one only when this is null, and
		/// DocumentComplete aborts it and sets it back to null.
		/// </summary>
		System.Threading.Thread timerThread = null;
		/// <summary>
		/// Set when the activating URL contains "hasparent", which NewWindow3 appends for the
		/// windows it launches; OnQuit does not reopen such windows.
		/// </summary>
		private bool bHasParent = false;
		/// <summary>
		/// Set through the receiver's ChangeHomePage; while null, the about:blank fallback in
		/// DocumentComplete uses the browser's own home page instead.
		/// </summary>
		private string myHomePage = null;
		#endregion

		#region Destructor
		/// <summary>
		/// Finalizer; Release does nothing once m_WebBrowser is null, so running it after an
		/// earlier Release has no effect.
		/// </summary>
		~NewBrowserMonitor()
		{
			SafeTrace("BrowserMonitor Destructor Releasing all resources");
			Release();
		}
		/// <summary>
		/// Logging must never break event handling, so any exception from the logger or from Trace
		/// is swallowed.
		/// </summary>
		private void SafeTrace(string message)
		{
            try
            {
                Logger.LoggerClient.Log.LogInformation("Observer", message);

                // Trace output is written only when IECheck reports that IE is not in protected
                // mode.
                if (!IECheck.IsIEInProtectedMode())
                {
                    Trace.WriteLine(message);
                }
            }
			catch
			{ }
		}
		#endregion

		#region Interface IObjectWithSite member functions
		/// <summary>
		/// Called by the host with the browser, or with null on detach, which does nothing here.
		/// Hosts whose FullName lacks IEXPLORE keep only the browser reference and the info form,
		/// with no receiver and no hooks. If creating the receiver throws, Release drops the
		/// browser and the object stays inactive.
		/// </summary>
		void IObjectWithSite.SetSite(object pUnkSite)
		{
			SafeTrace("SetSite called");

			if (pUnkSite != null)
			{
				m_WebBrowser = (InternetExplorer)pUnkSite;

				nonAllowedPageInfoForm = new InfoForm();
				
				if (!m_WebBrowser.FullName.ToUpperInvariant().Contains("IEXPLORE"))
				{
					SafeTrace("SetSite: HostName doesn't contain IEXPLORE, Releasing all resources");
					return;
				}

				try
				{
					SafeTrace("SetSite: Creating Receiver instance");
					receiver = new Receiver.CReceiver();
				}
				catch (Exception e)
				{
					SafeTrace("SetSite: Receiver instance creation failed: " + e.ToString());
					SafeTrace("SetSite: Releasing all resources");
					Release();
					return;
				}
				SafeTrace("SetSite: Hooking DWebBrowser events");
				HookWebbrowserEvents();
				// currentURL is empty on a first SetSite; when a URL was recorded before, goHome
				// is cleared first so BeforeNavigate2 does not replace this navigation with
				// about:blank.
				if(currentURL != "")
				{
					goHome = false;
					SafeTrace("SetSite: Navigation to currentURL " + currentURL);
					object myURL = currentURL;
					object missingValue = Type.Missing;
					m_WebBrowser.Navigate2(ref myURL,ref missingValue, ref missingValue, ref missingValue, ref missingValue);
				}
			}
		}

		/// <summary>
		/// Queries the stored browser for the requested interface and throws the HRESULT as an
		/// exception on failure; on success the pointer is released again, so ppvSite stays a plain
		/// new object.
		/// </summary>
		void IObjectWithSite.GetSite(ref Guid guid, out object ppvSite)
		{
			IntPtr pUnk = Marshal.GetIUnknownForObject(m_WebBrowser);
			ppvSite = new object();
			IntPtr pvSite;

			int hr = Marshal.QueryInterface(pUnk, ref guid, out pvSite);

			// The IUnknown is released before ThrowExceptionForHR can throw, so its reference is
			// dropped on both paths.
			Marshal.Release(pUnk);
			Marshal.ThrowExceptionForHR(hr); // hopefully this will fail...we dont want to support this anyway
			Marshal.Release(pvSite);

		}
		#endregion

		#region Private member functions
		/// <summary>
		/// Hookup Receiver events
		/// </summary>
		private void HookReceiverEvents()
		{
			if (receiverEventsHooked)
			{
				return;
			}

			if (receiver != null)
			{
				receiver.GoToFrameEventHandler += new Receiver.CReceiver.EventHandlerGoToFrame(Receiver_GoToFrameEventHandler);
				receiver.SetToolBarEventHandler += new Receiver.CReceiver.EventHandlerSetToolBar(Receiver_SetToolBarEventHandler);
				receiver.IEQuitEventHandler += new Receiver.CReceiver.EventHandlerIEQuit(Receiver_IEQuitEventHandler);
				receiver.GoHomeEventHandler += new Receiver.CReceiver.EventHandlerGoHome(Receiver_GoHomeEventHandler);
				receiver.StopNavigation += new Receiver.CReceiver.EventHandlerStopNavigation(Receiver_StopNavigationEventHandler);
				receiver.GetBHOMode += new Receiver.CReceiver.EventHandlerGetBHOMode(Receiver_GetBHOMode);
				receiver.BrowsingModeChanged += new Receiver.CReceiver.EventBrowsingModeChanged(Receiver_BrowsingModeChanged);
				receiver.BrowsingTimeout += new Receiver.CReceiver.EventBrowseTimeout(Receiver_BrowsingTimeout);
				receiver.ChangeHomePage += new Receiver.CReceiver.EventChangeCurrentHomePage(Receiver_ChangeHomepage);
				// With no receiver the browser is released instead, so the flag stays false and a
				// later call tries again.
				receiverEventsHooked = true;
			}
			else
			{
				SafeTrace("HookReceiverEvents: Receiver NULL, Release()");
				Release();
			}
		}

		/// <summary>
		/// Hookup DWebBrowser events
		/// </summary>
		private void HookWebbrowserEvents()
		{
			if (m_WebBrowserEventsHooked)
			{
				return;
			}

			// The InternetExplorer object implements the event interface, so assigning it gives
			// the event source directly.
			m_WebBrowserEvents = m_WebBrowser;
			m_WebBrowserEvents.BeforeNavigate2 += new DWebBrowserEvents2_BeforeNavigate2EventHandler(BeforeNavigate2_EventHandler);
			m_WebBrowserEvents.NavigateComplete2 += new DWebBrowserEvents2_NavigateComplete2EventHandler(NavigateComplete2_EventHandler);
			m_WebBrowserEvents.DocumentComplete += new DWebBrowserEvents2_DocumentCompleteEventHandler(DocumentComplete_EventHandler);
			m_WebBrowserEvents.NewWindow3 += new DWebBrowserEvents2_NewWindow3EventHandler(NewWindow3_EventHandler);
			m_WebBrowserEvents.NavigateError += new DWebBrowserEvents2_NavigateErrorEventHandler(NavigateError_EventHandler);
			m_WebBrowserEvents.OnQuit += new DWebBrowserEvents2_OnQuitEventHandler(OnQuit);
			m_WebBrowserEventsHooked = true;
		}

		private void Receiver_ChangeHomepage(string homePage)
		{
			SafeTrace("Receiver_ChangeHomepage: " + homePage);
			// Only read by the about:blank fallback in DocumentComplete.
			myHomePage = homePage;
		}

		private void Receiver_BrowsingTimeout(int timeout)
		{
			// TimerRun reads the value once when its loop starts, so a change affects only timers
			// started afterwards.
			navigationTimeout = timeout;
		}

		/// <summary>
		/// Waits up to a second for the browser to be idle before stopping it. In non-strict mode
		/// the current page is reloaded if its URL is longer than ten characters. Otherwise the
		/// browser goes to about:blank, whose DocumentComplete draws the page for the new mode.
		/// </summary>
		private void Receiver_BrowsingModeChanged(bool a_bStrict)
		{
			SafeTrace("Receiver_BrowsingModeChanged(" + a_bStrict + ")");
			int timeout = 100;
			while (m_WebBrowser.Busy && timeout > 0)
			{
				timeout--;
				System.Threading.Thread.Sleep(10);
			}

			// The length test already excludes the empty string; about:blank has 11 characters, so
			// in non-strict mode it is reloaded as well. Strict mode always goes to about:blank.
			if (a_bStrict == false && m_WebBrowser.LocationURL != "" && m_WebBrowser.LocationURL.Length > 10)
			{
				object missingValue = Type.Missing;
				// The location is copied before Stop, and the copy is what is navigated to.
				object tmpLocationURL = m_WebBrowser.LocationURL;
				SafeTrace("Receiver_BrowsingModeChanged() Stopping browser");
				m_WebBrowser.Stop();
				SafeTrace("Receiver_BrowsingModeChanged() Navigating to " + tmpLocationURL);
				m_WebBrowser.Navigate2(ref tmpLocationURL, ref missingValue, ref missingValue, ref missingValue, ref missingValue);
			}
			else
			{
				object missingValue = Type.Missing;
				object wantedLocationURL = "about:blank";
				SafeTrace("Receiver_BrowsingModeChanged() Stopping browser");
				m_WebBrowser.Stop();
				SafeTrace("Receiver_BrowsingModeChanged() Navigating to " + wantedLocationURL);
				m_WebBrowser.Navigate2(ref wantedLocationURL, ref missingValue, ref missingValue, ref missingValue, ref missingValue);
			}
		}

		public int Receiver_GetBHOMode()
		{
			// 1 after a studentbrowser URL, otherwise 0.
			return BHOMode;
		}

		/// <summary>
		/// handler of Receiver's GoToFrameEventHandler, used to navigate corresponding frame with its corresponding URL
		/// </summary>
		/// <param name="aURL">URL to be navigated</param>
		/// <param name="aFrame">frame name</param>
		/// <param name="aFramePostData">post data needs to be as argument</param>
		/// <param name="aHeader">header infomation needs to be as argument</param>
		public void Receiver_GoToFrameEventHandler(string aURL, string aFrame, string aFramePostData, string aHeader, bool reset)
		{
			SafeTrace("Receiver_GoToFrameEventHandler(" + aURL + ")");

			SafeTrace("Receiver_GoToFrameEventHandler() LocationURL " + m_WebBrowser.LocationURL);
			SafeTrace("Receiver_GoToFrameEventHandler() IWebBrowser_LocationURL " + m_WebBrowser.LocationURL);

			// Polls Busy 100 times at 10 ms, so it waits at most about a second, then continues
			// even if the browser is still busy.
			int timeout = 100;
			while (m_WebBrowser.Busy && timeout > 0)
			{
				timeout--;
				System.Threading.Thread.Sleep(10);
			}

			// With reset, the current navigation is stopped and the method pauses 500 ms before
			// starting the next one.
			if (reset)
			{
				SafeTrace("Receiver_GoToFrameEventHandler Reset == true, stopping current browsing");
				m_WebBrowser.Stop();
				System.Threading.Thread.Sleep(500);
			}

			if (aURL.CompareTo("refresh") == 0) // refresh command:only happened in InstantSupport
			{
				SafeTrace("Receiver_GoToFrameEventHandler() refresh command received");
				object missingValue = Type.Missing;

				try
				{
					if (m_WebBrowser.LocationURL == "" || m_WebBrowser.LocationURL == "http:///")
					{
						SafeTrace("Receiver_GoToFrameEventHandler() Navigating to about:blank");
						object tmpURL = "about:blank";
						m_WebBrowser.Navigate2(ref tmpURL, ref missingValue, ref missingValue, ref missingValue, ref missingValue);
					}
					else
					{
						SafeTrace("Receiver_GoToFrameEventHandler() Navigating to " + m_WebBrowser.LocationURL);
						object tmpURL = m_WebBrowser.LocationURL;
						m_WebBrowser.Navigate2(ref tmpURL, ref missingValue, ref missingValue, ref missingValue, ref missingValue);
					}
				}
				catch { }

			}
			else
			{
				SafeTrace("Receiver_GoToFrameEventHandler set followRequest true");
				// Set before Navigate2 so that the BeforeNavigate2 it raises is not cancelled by
				// the deny or follow-mode checks.
				followRequest = true;
				object myTargetFrameName = aFrame;
				object myURL = aURL;
				object missingValue = Type.Missing;
				object myFlags = missingValue;

				// Navigate2 header lines end in CR LF, so one is appended to the given header.
				object myHeader = aHeader + "\r\n";

				// Only one trailing NUL is removed, e.g. "a=1&b=2\0" becomes "a=1&b=2" before
				// being ASCII-encoded into the byte array Navigate2 posts.
				if (aFramePostData.EndsWith("\0"))
				{
					aFramePostData = aFramePostData.Remove(aFramePostData.Length - 1, 1);
				}

				object myPostData = System.Text.Encoding.ASCII.GetBytes(aFramePostData);


				// "_MyMainFrame_" stands for the whole window, so no target frame is passed; any
				// other name is used as the target frame.
				if (aFrame.CompareTo("_MyMainFrame_") == 0)
				{
					SafeTrace("Receiver_GoToFrameEventHandler() frameName is _MyMainFrame_");
					SafeTrace("Receiver_GoToFrameEventHandler() Navigate2() URL: " + myURL.ToString());
					m_WebBrowser.Navigate2(ref myURL, ref myFlags, ref missingValue, ref myPostData, ref myHeader);
				}
				else
				{
					SafeTrace("Receiver_GoToFrameEventHandler() frameName is not _MyMainFrame_, Navigate2() URL: " + myURL.ToString());
					m_WebBrowser.Navigate2(ref myURL, ref myFlags, ref myTargetFrameName, ref myPostData, ref myHeader);
				}
			}
		}

		/// <summary>
		/// handler of Receiver's SetToolBarEventHandler, used to show/hide menu bar and tool bar
		/// </summary>
		public void Receiver_SetToolBarEventHandler(int aValue)
		{
			int toolBar = m_WebBrowser.ToolBar;
			// Only a switch between 0 and 1 is applied; any other value, or a current setting
			// other than 0 or 1, leaves ToolBar unchanged.
			if ((aValue == 1 && toolBar == 0) || (aValue == 0 && toolBar == 1))
			{
				m_WebBrowser.ToolBar = aValue;
			}
		}

		public void Receiver_StopNavigationEventHandler()
		{
			m_WebBrowser.Stop();
		}

		/// <summary>
		/// handler of Receiver's IEQuitEventHandler, used to quit IE
		/// </summary>
		public void Receiver_IEQuitEventHandler()
		{
			// Set before Quit so that OnQuit, raised by the quit, sees it and does not reopen the
			// window.
			CloseIE = true;
			m_WebBrowser.Quit();
		}

		/// <summary>
		/// handler of Receiver's GoHomeEventHandler, navigates to about:blank
		/// </summary>
		public void Receiver_GoHomeEventHandler()
		{
			SafeTrace("Receiver_GoHomeEventHandler()");
			object missingValue = Type.Missing;

			SafeTrace("Receiver_GoHomeEventHandler() Navigating to about:blank");
			object tmpURL = "about:blank";
			// The resulting DocumentComplete fills about:blank according to the current mode.
			m_WebBrowser.Navigate2(ref tmpURL, ref missingValue, ref missingValue, ref missingValue, ref missingValue);
		}

		/// <summary>
		/// Implements release of BrowserMonitor member variables
		/// </summary>
		protected void Release()
		{
			// When the browser is already null nothing is done, the receiver included; errors from
			// ReleaseReceiver are ignored and the receiver is dropped either way.
			if (m_WebBrowser != null)
			{
				try
				{
					if (receiver != null)
					{
						receiver.ReleaseReceiver();
					}
				}
				catch
				{ }

				receiver = null;
				Marshal.FinalReleaseComObject(m_WebBrowser);
				m_WebBrowser = null;
			}
		}
		#endregion

		#region Event handlers
		protected void NavigateError_EventHandler(object pDisp, ref object URL, ref object TargetFrameName, ref object StatusCode, ref bool Cancel)
		{
			// Only logs, and only after a studentbrowser URL has switched event handling on.
			if(ignoreWebEvents)
				return;
			try
			{
				SafeTrace("NavigateError(), URL: " + URL.ToString() + " Status Code: " + StatusCode.ToString());
			}
			catch
			{ }
		}

		private bool IsStudentBrowserUrl(string url)
		{
			// Case-sensitive substring test anywhere in the URL, query included; "StudentBrowser"
			// does not match.
			if (url.Contains("studentbrowser"))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Runs on its own thread and is aborted by DocumentComplete once the top-level page
		/// finishes. The finally block runs on timeout or abort alike: it hides the info form on
		/// the thread that created it and shows the browser again. In strict mode it also blanks
		/// the page if it is still unlisted.
		/// </summary>
		private void TimerRun()
		{
			try {
				// Sleeps in whole seconds, so the wait rounds up: 15000 gives 15 sleeps, 2500
				// gives 3 (2500, 1500, 500), and zero or less gives none.
				for (int i = navigationTimeout; i > 0; i = i - 1000)
				{
					System.Threading.Thread.Sleep(1000);
				}
				SafeTrace("TimerRun() Timeout occured");
			}
			catch (System.Threading.ThreadAbortException)
			{
				SafeTrace("TimerRun() Thread aborted");
			}
			finally
			{
				nonAllowedPageInfoForm.Invoke(new MethodInvoker(nonAllowedPageInfoForm.Hide));
				try
				{
					m_WebBrowser.Visible = true;

					if (receiver != null && receiver.GetFollowMode() == 0 && receiver.GetBrowsingMode() == 0 && m_WebBrowser != null && !receiver.FindUrlFromList(m_WebBrowser.LocationURL))
					{
						object missingValue = Type.Missing;
						SafeTrace("TimerRun() Stopping browsing");
						m_WebBrowser.Stop();
						m_WebBrowser.Navigate("about:blank", ref missingValue, ref missingValue, ref missingValue, ref missingValue);
					}
				}
				catch (Exception e)
				{
					SafeTrace("TimerRun() " + e.ToString());
				}
			}
		}

		/// <summary>
		/// This function is an event handler handling BeforeNavigate2 occurences
		/// </summary>
		protected void BeforeNavigate2_EventHandler(object pDisp, ref object url,
			ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers, ref bool Cancel)
		{
			try
			{
				SafeTrace("BeforeNavigate2_EventHandler(), URL: " + url.ToString());
			}
			catch
			{ }

			// The locked part does the receiver setup: a studentbrowser URL always cancels the
			// navigation and returns, and any other URL connects the receiver once, with BHOMode
			// 0.
			lock (receiver)
			{
				// Activation sets mode 1, hooks receiver events, passes the full URL to Init,
				// cancels and stops the navigation and switches event handling on by clearing
				// ignoreWebEvents.
				if (IsStudentBrowserUrl((string)url))
				{
					string navUrl = "";
					SafeTrace("BeforeNavigate2_EventHandler() Studentbrowser parameter detected");

					// "hasparent" is appended by NewWindow3 to windows it opens.
					if(((string)url).Contains("hasparent"))
					{
						bHasParent = true;
					}

					BHOMode = 1;
					HookReceiverEvents();

					SafeTrace("BeforeNavigate2_EventHandler() Initializing Receiver...");
					try
					{
						receiver.Init((string)url);
					}
					catch (Exception e)
					{
						SafeTrace(e.Message);
					}

					Cancel = true;
					ignoreWebEvents = false;

					SafeTrace("BeforeNavigate2_EventHandler() Stop browser");
					m_WebBrowser.Stop();

					if (((string)url).StartsWith("http://studentbrowser"))
					{
						SafeTrace("BeforeNavigate2_EventHandler() Go home");
						Receiver_GoHomeEventHandler();
					}
					else {
	
						string cmc_id = "";

						if(receiver.IsCMCConnection(ref cmc_id, ref cmc_id))
						{
							var splittedUrl = ((string)url).Split(new string[] { "?mode=studentbrowser" }, StringSplitOptions.None);
							// Split always returns at least one element, so navUrl is the text
							// before the first marker, or the whole URL when there is no marker.
							if(splittedUrl.Length > 0)
							{
								navUrl = splittedUrl[0];
							}
						}
						else
						{
							var splittedUrl = ((string)url).Split(new string[] { "%20studentbrowser" }, StringSplitOptions.None);
							if(splittedUrl.Length > 0)
							{
								navUrl = splittedUrl[0];
							}
						}

						if (navUrl != "")
						{
							SafeTrace("BeforeNavigate2_EventHandler() Navigate to " + navUrl);
							// Cleared so the goHome step does not replace this redirect with
							// about:blank.
							goHome = false;
							object missingValue = Type.Missing;
							object tmpURL = navUrl;
							m_WebBrowser.Navigate2(ref tmpURL, ref missingValue, ref missingValue, ref missingValue, ref missingValue);
						}
					}
				
					return;
				}

				// The first ordinary navigation connects the receiver in mode 0; afterwards this
				// block does nothing.
				if (!receiverEventsHooked)
				{
					SafeTrace("BeforeNavigate2_EventHandler() no studentbrowser and receiver events not hooked. Connecting...");
					BHOMode = 0;
					HookReceiverEvents();
					receiver.Init((string)url);
				}
				else
				{
					SafeTrace("BeforeNavigate2_EventHandler() No studentbrowser parameter and receiver events were hooked. NO action.");
				}
			}

			string cmc_connection_id = "";
			// On every navigation where the receiver reports this connection, events are hooked (a
			// no-op once done) and Init is called with an empty string.
			if(receiver.IsCMCConnection(ref cmc_connection_id, ref cmc_connection_id))
			{
				HookReceiverEvents();
				receiver.Init("");
			}

			// Until a studentbrowser URL has been seen, no filtering takes place.
			if (ignoreWebEvents)
				return;
			// javascript: URLs pass without any check.
			if(((string)url).StartsWith("javascript:"))
			{
				SafeTrace("BeforeNavigate2_EventHandler() Javascript in URL detected, no processing just let continue");
				return;
			}

			System.Collections.ArrayList frameList = receiver.GetFrameList().GetArrayList();
			string frameUrl = "";
			string frameName = "";

			try
			{
				bool frameFound = false;
				// The entry whose name matches the target frame records pDisp. The main-frame
				// entry counts as a match for any navigation but records pDisp only for the
				// top-level browser. Exceptions are logged and filtering goes on.
				for (int i = 0; i < frameList.Count; i++)
				{
					CFrame frame = (CFrame)frameList[i];
					frameUrl = frame.GetFrameUrl();
					frameName = frame.GetFrameName();

					SafeTrace("BeforeNavigate2_EventHandler() Framelist details:");
					SafeTrace("BeforeNavigate2_EventHandler() URL       : " + frameUrl);
					SafeTrace("BeforeNavigate2_EventHandler() Frame name: " + frameName);

					if (TargetFrameName != null && frameName.Equals(TargetFrameName.ToString()))
					{
						SafeTrace("BeforeNavigate2_EventHandler() Updating disp for frame " + frameName);
						frameFound = true;
						frame.SetFrameDisp(pDisp);
					}
					else if (frameName.Equals("_MyMainFrame_"))
					{
						frameFound = true;
						if (pDisp == m_WebBrowser.Application)
						{
							SafeTrace("BeforeNavigate2_EventHandler() Updating disp for MAINFRAME");
							frame.SetFrameDisp(pDisp);
						}
					}
				}

				// In follow mode 1, a navigation that matches no entry is cancelled.
				if (receiver.GetFollowMode() == 1 && !frameFound)
				{
					Cancel = true;
					return;
				}
			}
			catch (Exception e)
			{
				SafeTrace("BeforeNavigate2_EventHandler(), " + e.ToString());
			}

			if (receiver.GetFollowMode() == 1)
			{
				SafeTrace("BeforeNavigate2_EventHandler() follow mode is true");
			}
			else
			{
				SafeTrace("BeforeNavigate2_EventHandler() follow mode is false");
			}

			// Recorded only for navigations that passed the frame check.
			currentURL = (string)url;

			// The first filtered navigation is cancelled and replaced with about:blank; the checks
			// below still run for the cancelled URL.
			if (goHome)
			{
				SafeTrace("BeforeNavigate2_EventHandler() goHome is true");
				goHome = false;
				Cancel = true;
				Receiver_GoHomeEventHandler();
			}

			// When the receiver denies browsing in follow mode 0 and the navigation was not
			// requested, every URL except about:blank is cancelled and replaced.
			if ((receiver.GetDenyBrowsing() && receiver.GetFollowMode() == 0) && !followRequest)
			{
				SafeTrace("BeforeNavigate2_EventHandler() browsing is denied");
				if (((string)url).CompareTo("about:blank") != 0)
				{
					Cancel = true;
					object missingValue = Type.Missing;
					m_WebBrowser.Navigate("about:blank", ref missingValue, ref missingValue, ref missingValue, ref missingValue);
				}
			}

			try
			{
				string tmpUrl = (string)url;

				if (receiver.GetFollowMode() == 0)
				{
					// Strict mode: an unlisted top-level URL starts the timer, hides the browser
					// and shows the info form, but the navigation goes on; DocumentComplete or
					// TimerRun then decides whether it stays.
					if (receiver.GetBrowsingMode() == 0)
					{
						SafeTrace("BeforeNavigate2_EventHandler() followmode is false and browsing mode is strict");

						if (tmpUrl.CompareTo("about:blank") != 0
							&& !receiver.FindUrlFromList(tmpUrl)
							&& timerThread == null
							&& m_WebBrowser != null
							&& pDisp == m_WebBrowser.Application)
						{
							timerThread = new System.Threading.Thread(TimerRun);
							timerThread.Start();
							m_WebBrowser.Visible = false;
							nonAllowedPageInfoForm.Show();
						}
					}
					else if (receiver.GetBrowsingMode() == 1)
					{
						if (tmpUrl.CompareTo("about:blank") != 0
							&& receiver.FindUrlFromList(tmpUrl)
							&& !followRequest)
						{
							object missingValue = Type.Missing;
							m_WebBrowser.Stop();
							m_WebBrowser.Navigate("about:blank", ref missingValue, ref missingValue, ref missingValue, ref missingValue);
							Cancel = true;
						}
					}
					else if (receiver.GetBrowsingMode() == -1)
					{
					}
				}
				else
				{
					// In follow mode only navigations the receiver requested may proceed.
					SafeTrace("BeforeNavigate2_EventHandler() test followrequest");
					if (!followRequest)
					{
						SafeTrace("BeforeNavigate2_EventHandler() followrequest is false, stop navigation");
						m_WebBrowser.Stop();
						Cancel = true;
					}
					else
					{
						SafeTrace("BeforeNavigate2_EventHandler() followrequest is true, continue navigation");
					}
				}

			}
			catch (Exception e)
			{
				SafeTrace("BeforeNavigate2_EventHandler() Exception: " + e.ToString());
				// Rethrown as E_FAIL to the COM caller after logging.
				Marshal.ThrowExceptionForHR(E_FAIL);
			}
		}

		protected void NewWindow3_EventHandler(ref object ppDisp, ref bool Cancel,
			uint dwFlags, string bstrUrlContext, string bstrUrl)
		{
			SafeTrace("NewWindow3_EventHandler: URL " + bstrUrl);
			//	URL "about:blank" is issued after clicking a Post button, so it needs to be ignored
			SafeTrace("NewWindow3_EventHandler: ignoreWebEvents == " + ignoreWebEvents.ToString());
			if (ignoreWebEvents)
				return;

			// The new window is always cancelled; when the receiver's GetPopUp is false the URL
			// opens in a new iexplore process with " studentbrowser hasparent" appended, so that
			// process activates with a parent and is not reopened on quit.
			ppDisp = m_WebBrowser.Application;
			Cancel = true;

			if (receiver.GetPopUp() == false)
			{
				Process.Start("iexplore.exe", ToCommandLineUrl(bstrUrl) + " studentbrowser hasparent");
			}
		}

		private static string ToCommandLineUrl(string url)
		{
			// Escapes quote, space and tab so the URL stays a single argument, e.g. a b"c becomes
			// a%20b%22c; null gives an empty string.
			if (url == null)
				return "";
			return url.Replace("\"", "%22").Replace(" ", "%20").Replace("\t", "%09");
		}

		private bool IsTopLevelDocument(object pDisp)
		{
			// True when pDisp is the top-level browser rather than a frame.
			return m_WebBrowser.Application.Equals(pDisp);
		}
		/// <summary>
		/// This functions verify whether a URL belongs to certain frame
		/// </summary>
		private bool VerifyFrame(object pDisp, ref object URL)
		{
			IWebBrowser2 frameWB = (IWebBrowser2)pDisp;

			System.Collections.ArrayList tmpArray = receiver.GetFrameList().GetArrayList();
			SafeTrace("NavigateComplete2_EventHandler(), frameList count " + tmpArray.Count);

			string tmpURL, tmpFrameName;
			object tmpFramepDisp;

			foreach (CFrame tmpFrame in tmpArray)
			{
				tmpURL = tmpFrame.GetFrameUrl();
				tmpFrameName = tmpFrame.GetFrameName();
				tmpFramepDisp = tmpFrame.GetFramepDisp();

				try
				{
					SafeTrace("DocumentComplete_EventHandler(), Frame details:");
					SafeTrace("DocumentComplete_EventHandler(),\t\tFrame name      : " + tmpFrameName);
					SafeTrace("DocumentComplete_EventHandler(),\t\tOriginal URL    : " + URL.ToString());
					SafeTrace("DocumentComplete_EventHandler(),\t\tCorrect URL     : " + tmpURL);
				}
				catch
				{ }

				if (pDisp.Equals(tmpFramepDisp) && !tmpURL.Equals(URL.ToString()))
				{
					if ((tmpFrameName.Equals("_MyMainFrame_") && ((m_WebBrowser.Application != tmpFramepDisp))) || (!tmpFrameName.Equals("_MyMainFrame_")))
					{
						SafeTrace("DocumentComplete() Completed URL: " + URL.ToString());
						SafeTrace("DocumentComplete() FrameList URL: " + tmpURL);

						object myURL = tmpURL;
						object TargetFrameName = tmpFrameName;
						object missingValue = Type.Missing;

						// For the main frame the target name is omitted, so the frame's own
						// browser object is navigated.
						if (tmpFrameName.Equals("_MyMainFrame_"))
							TargetFrameName = missingValue;

						frameWB.Stop();
						frameWB.Navigate2(ref myURL, ref missingValue, ref TargetFrameName,
							ref missingValue, ref missingValue);
						return false;
					}
				}
			}
			return true;
		}

		protected void NavigateComplete2_EventHandler(object pDisp, ref object URL)
		{
			if (ignoreWebEvents)
				return;

			SafeTrace("NavigateComplete2_EventHandler(), URL: " + URL.ToString());
			// Frame URLs are checked only in follow mode or for a navigation the receiver
			// requested.
			if (followRequest || receiver.GetFollowMode() == 1)
			{
				VerifyFrame(pDisp, ref URL);
				return;
			}
		}

		protected void DocumentComplete_EventHandler(object pDisp, ref object URL)
		{
			if (ignoreWebEvents)
				return;

			// Returns before any check when the URL is null or empty.
			if (URL == null || (string) URL == "")  return;
			try
			{
				SafeTrace("DocumentComplete_EventHandler(), URL: " + URL.ToString());
			}
			catch
			{ }

			// While browsing is denied in follow mode 0, about:blank gets the receiver's deny
			// page, the timer is stopped and the browser shown; any other URL is forced to
			// about:blank, whose completion comes back here.
			if ((receiver.GetDenyBrowsing() && (receiver.GetFollowMode() == 0)))
			{
				SafeTrace("DocumentComplete_EventHandler(): Browsing is denied and follow mode is false");

				if (((string)URL).CompareTo("about:blank") == 0)
				{
					SafeTrace("DocumentComplete_EventHandler(): Browsing is denied and URL: about:blank");

					#region Define content of about:blank
					string path = System.Reflection.Assembly.GetExecutingAssembly().Location;

					int index = path.LastIndexOf('\\');
					path = path.Substring(0, index + 1);
					path = HTTPEncode(path);

					mshtml.IHTMLDocument2 doc = m_WebBrowser.Document as mshtml.IHTMLDocument2;
					doc.clear();

					doc.writeln(receiver.GetDenyBrowsingPageContent(path));

					doc.close();
					#endregion

					if (timerThread != null && timerThread.IsAlive)
					{
						timerThread.Abort();
					}
					timerThread = null;
					nonAllowedPageInfoForm.Hide();
					m_WebBrowser.Visible = true;
				}
				else
				{
					SafeTrace("DocumentComplete_EventHandler(): Browsing is denied, force to navigate to about:blank");
					object missingValue = Type.Missing;
					m_WebBrowser.Stop();
					m_WebBrowser.Navigate("about:blank", ref missingValue, ref missingValue, ref missingValue, ref missingValue);
				}
			}
			else
			{
				try
				{
					string tmpURL = (string)URL;
					// Only the top-level completion ends the timer and applies the mode checks;
					// frame completions are only logged.
					if (pDisp == m_WebBrowser.Application)
					{
						SafeTrace("DocumentComplete_EventHandler() frame is the topmost frame, meaning this was last frame/page to load");
						if (timerThread != null && timerThread.IsAlive)
						{
							timerThread.Abort();
						}
						timerThread = null;
						nonAllowedPageInfoForm.Hide();
						m_WebBrowser.Visible = true;

						if (tmpURL != null && tmpURL.CompareTo("about:blank") != 0 && receiver.GetFollowMode() == 0)
						{

							// Mode 1 blanks a listed URL and mode 0 an unlisted one, in both cases
							// only when the receiver did not request the navigation.
							if (receiver.FindUrlFromList(tmpURL) && receiver.GetBrowsingMode() == 1 && !followRequest)
							{
								followRequest = false;
								object missingValue = Type.Missing;
								m_WebBrowser.Stop();
								m_WebBrowser.Navigate("about:blank", ref missingValue, ref missingValue, ref missingValue, ref missingValue);
							}

							if (!receiver.FindUrlFromList(tmpURL) && receiver.GetBrowsingMode() == 0 && !followRequest)
							{
								followRequest = false;
								object missingValue = Type.Missing;
								m_WebBrowser.Stop();
								m_WebBrowser.Navigate("about:blank", ref missingValue, ref missingValue, ref missingValue, ref missingValue);
							}
						}

						// Cleared before about:blank is rendered, so it no longer affects that
						// page.
						followRequest = false;
						// In follow mode 0, about:blank becomes the receiver's allowed-page HTML
						// in mode 0 or a fixed denied page in mode 1; in any other mode the
						// browser goes to myHomePage or to its own home page.
						if (tmpURL != null && tmpURL.CompareTo("about:blank") == 0 && receiver.GetFollowMode() == 0)
						{
							// read from html files and define content of about:blank
							if (receiver.GetBrowsingMode() == 0)
							{
								#region Define content of about:blank
								string path = System.Reflection.Assembly.GetExecutingAssembly().Location;

								int index = path.LastIndexOf('\\');
								path = path.Substring(0, index + 1);
								path = HTTPEncode(path);

								SafeTrace("Path: " + path);

								mshtml.IHTMLDocument2 doc = m_WebBrowser.Document as mshtml.IHTMLDocument2;
								doc.clear();

								doc.writeln(receiver.GetAllowedHtml(path));

								doc.close();
								#endregion
							}
							else if (receiver.GetBrowsingMode() == 1)
							{
								// The receiver is told that its settings are not refreshed before
								// the denied page is written.
								receiver.SetSettingsRefreshed(false);

								string path = System.Reflection.Assembly.GetExecutingAssembly().Location;

								int index = path.LastIndexOf('\\');
								path = path.Substring(0, index + 1);
								path = HTTPEncode(path);

								mshtml.IHTMLDocument2 doc = m_WebBrowser.Document as mshtml.IHTMLDocument2;
								doc.clear();

								doc.writeln("<html>");
								doc.writeln("<head><title>Sorry, this link is not allowed to use!</title></head>");
								doc.writeln("<body style=\"margin:0\">");
								doc.writeln("<table border=0 cellspacing=0 cellpadding=0 width=\"100%\">");
								doc.writeln("<tr><td height=\"55\" bgcolor=\"#66a1db\"><img src=\"res://Receiver.dll/JPG/109\" border=0></td></tr>");
								doc.writeln("</table>");
								doc.writeln("<br><br>");
								doc.writeln("<table border=0 cellspacing=0 cellpadding=10 width=\"400\">");
								doc.writeln("<tr><td width=50></td><td width=350 style=\"border: 1 solid #000000\" bgcolor=\"#f7c43b\"><img src=\"res://Receiver.dll/GIF/108\" border=0><br><h3><center>Access to this web site has been denied.</center></h3></td></tr>");
								doc.writeln("</table>");
								doc.writeln("</body>");
								doc.writeln("</html>");

								doc.close();
							}
							else
							{
								SafeTrace("DocumentComplete_EventHandler() about:blank with no mode set -> Pat, GoHome()");
								object missingValue = Type.Missing;
								m_WebBrowser.Stop();
								if (myHomePage == null)
								{
									m_WebBrowser.GoHome();
								}
								else
								{
									m_WebBrowser.Navigate(myHomePage, ref missingValue, ref missingValue, ref missingValue, ref missingValue);
								}
							}
						}
					}
					else
					{
						SafeTrace("DocumentComplete_EventHandler(): Frame isn't the topmost frame, meaning this wasn't the last frame/page to load");
					}
				}
				catch (Exception e)
				{
					SafeTrace("DocumentComplete_EventHandler() " + e.ToString());
					// Rethrown as E_FAIL after logging.
					Marshal.ThrowExceptionForHR(E_FAIL);
				}
			}

			// Runs after every branch, so each top-level completion clears followRequest,
			// including in the deny branch.
			if (m_WebBrowser.Application == pDisp)
			{
				followRequest = false;
			}
		}

		private string HTTPEncode(string url)
		{
			return "file:///" + Uri.EscapeUriString(url.Replace('\\', '/'));
		}

		#endregion

		/// <summary>
		/// Handler for IE window close
		/// </summary>
		protected void OnQuit()
		{
			try
			{
				// If we are still running this instance of IE, reopen it in new window
				if (!CloseIE && BHOMode == 1 && !bHasParent)
				{
					string cmcConnId = "";
					string cmcConnDomain = "";
					// With this connection, the domain and id go into a "?mode=studentbrowser"
					// query, the same marker BeforeNavigate2 splits on; otherwise "
					// studentbrowser" is appended. Either way the new process activates through
					// BeforeNavigate2.
					if (receiver.IsCMCConnection(ref cmcConnDomain, ref cmcConnId))
					{
						Process.Start("iexplore.exe", ToCommandLineUrl(this.m_WebBrowser.LocationURL) + 
							"?mode=studentbrowser&domain=" + cmcConnDomain + "&id=" + cmcConnId);
					}
					else
					{
						Process.Start("iexplore.exe", ToCommandLineUrl(m_WebBrowser.LocationURL) + " studentbrowser");
					}
				}
			}
			catch (Exception e)
			{
				SafeTrace("OnQuit caused an exception: " + e.ToString());
			}
		}


		#region Registration Members
		[ComRegisterFunction]
		public static void Register(Type t)
		{
			// The CLSID in braces names the key under Browser Helper Objects; NoExplorer set to 1
			// keeps Windows Explorer from loading the object, so only Internet Explorer loads it.
			string clsid = t.GUID.ToString("B");
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\" + clsid);
			key.SetValue("NoExplorer", 1, RegistryValueKind.DWord);
			key.Close();
		}

		[ComUnregisterFunction]
		public static void Unregister(Type t)
		{
			// Removes the same key; DeleteSubKey throws when the key does not exist.
			string clsid = t.GUID.ToString("B");
			Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\" + clsid);
		}

		#endregion
	}
}
