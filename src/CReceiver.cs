/*
 * Links the helper to the teacher's agent through a TCP socket on the loopback port, and turns the
 * agent's tab-separated lines into stored settings and events. Init records the CMC fields from a
 * URL and opens the socket once. A background task then reads lines: it answers GetBHOMode on the
 * socket itself and posts every other command to Execute on the context captured at construction.
 * Execute updates the frame list, the browsing mode and its site list, and the deny, follow and
 * pop-up values, then raises the matching event. The getters, FindUrlFromList and the two page
 * builders read that state later.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Observer;

namespace Receiver
{
	/// <summary>
	/// The component's link to the teacher's agent on this machine, and the settings the agent
	/// sends. Commands arrive one a line with tab-separated fields; their events run on the thread
	/// that created the receiver.
	/// </summary>
	public class CReceiver
	{
		public const int AgentPort = 5998;

		/// <summary>
		/// The five arguments are fields 1 to 5 of a GoToFrame line, in that order; reset is true
		/// only when field 5 is exactly "1".
		/// </summary>
		public delegate void EventHandlerGoToFrame(string aURL, string aFrame, string aFramePostData, string aHeader, bool reset);
		public delegate void EventHandlerSetToolBar(int aValue);
		public delegate void EventHandlerIEQuit();
		public delegate void EventHandlerGoHome();
		public delegate void EventHandlerStopNavigation();
		public delegate int EventHandlerGetBHOMode();
		public delegate void EventBrowsingModeChanged(bool a_bStrict);
		public delegate void EventBrowseTimeout(int timeout);
		public delegate void EventChangeCurrentHomePage(string homePage);

		public event EventHandlerGoToFrame GoToFrameEventHandler;
		public event EventHandlerSetToolBar SetToolBarEventHandler;
		public event EventHandlerIEQuit IEQuitEventHandler;
		public event EventHandlerGoHome GoHomeEventHandler;
		public event EventHandlerStopNavigation StopNavigation;
		/// <summary>
		/// This is the only event whose result is read: ReadCommands writes its value back to the
		/// agent, or 0 when no handler is attached.
		/// </summary>
		public event EventHandlerGetBHOMode GetBHOMode;
		public event EventBrowsingModeChanged BrowsingModeChanged;
		public event EventBrowseTimeout BrowsingTimeout;
		public event EventChangeCurrentHomePage ChangeHomePage;

		/// <summary>
		/// The context is captured when the receiver is built, so events run on that thread if it
		/// has one, such as a Windows Forms UI thread. Without one, the plain context runs posted
		/// commands on the thread pool, and Send runs inline on the reading task.
		/// </summary>
		private readonly SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();
		private TcpClient connection;
		private StreamWriter writer;
		private string cmcDomain;
		private string cmcId;
		private int followMode = 0;
		private int browsingMode = -1;
		private bool denyBrowsing = false;
		private bool popUp = false;
		private bool settingsRefreshed = false;
		private string[] urlList = new string[0];
		private readonly CFrameList frameList = new CFrameList();

		/// <summary>
		/// Connects to the agent unless connected, and records the CMC domain and id the URL holds.
		/// </summary>
		public void Init(string url)
		{
			// Domain and id are kept from the last URL that matched. A URL without the pattern
			// leaves them alone, so Init("") after a CMC URL still reports them. For
			// ...mode=studentbrowser&domain=school&id=42 the groups are "school" and "42".
			Match cmc = Regex.Match(url, "mode=studentbrowser&domain=([^&]*)&id=([^&]*)");
			if (cmc.Success)
			{
				cmcDomain = cmc.Groups[1].Value;
				cmcId = cmc.Groups[2].Value;
			}
			// A second Init while connected only refreshes the CMC fields. Connected reflects the
			// last socket operation, so a link the agent dropped is opened again.
			if (connection != null && connection.Connected)
				return;
			TcpClient client = new TcpClient();
			try
			{
				client.Connect(IPAddress.Loopback, AgentPort);
			}
			catch (SocketException)
			{
				// With no agent listening, the receiver stays unconnected and every setting keeps
				// its default; a later Init tries again.
				return;
			}
			connection = client;
			// AutoFlush sends each BHOMode reply the moment it is written, so the agent is not
			// left waiting on a buffered answer.
			writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
			// Read without a thread blocked in the socket, which would keep Mono from exiting.
			Task.Run(() => ReadCommands(client));
		}

		public void ReleaseReceiver()
		{
			if (connection != null)
				connection.Close();
			connection = null;
		}

		/// <summary>
		/// The loop ends when the agent closes the stream, which gives a null line, or when
		/// ReleaseReceiver closes the socket, which raises one of the two caught exceptions; the
		/// client is closed either way.
		/// </summary>
		private async Task ReadCommands(TcpClient client)
		{
			try
			{
				StreamReader reader = new StreamReader(client.GetStream());
				string line;
				while ((line = await reader.ReadLineAsync()) != null)
				{
					string[] command = line.Split('\t');
					if (command[0] == "GetBHOMode")
					{
						int mode = 0;
						// Send waits until the handler has run on the context's thread, so the
						// reply carries that handler's answer. Post does not wait: commands are
						// queued in the order received, while the reader moves on.
						context.Send(state => mode = GetBHOMode != null ? GetBHOMode() : 0, null);
						writer.WriteLine("BHOMode " + mode);
					}
					else
						context.Post(state => Execute(command), null);
				}
			}
			catch (IOException)
			{ }
			catch (ObjectDisposedException)
			{ }
			client.Close();
		}

		private void Execute(string[] command)
		{
			switch (command[0])
			{
				case "GoToFrame":
					// With reset, the whole list is emptied before the lookup, so it ends with
					// this one frame. Without reset, a frame of the same name keeps its place and
					// only its URL changes. Sending left, right, then left again leaves two
					// frames, with left holding the newer URL.
					bool reset = command[5] == "1";
					ArrayList frames = frameList.GetArrayList();
					if (reset)
						frames.Clear();
					CFrame frame = frames.Cast<CFrame>().FirstOrDefault(f => f.GetFrameName() == command[2]);
					if (frame == null)
					{
						frame = new CFrame(command[2]);
						frames.Add(frame);
					}
					frame.SetFrameUrl(command[1]);
					GoToFrameEventHandler?.Invoke(command[1], command[2], command[3], command[4], reset);
					break;
				case "ToolBar":
					SetToolBarEventHandler?.Invoke(int.Parse(command[1]));
					break;
				case "Quit":
					IEQuitEventHandler?.Invoke();
					break;
				case "GoHome":
					GoHomeEventHandler?.Invoke();
					break;
				case "Stop":
					StopNavigation?.Invoke();
					break;
				case "BrowsingMode":
					browsingMode = int.Parse(command[1]);
					// Fields from 2 on form the list, and empty fields, such as one a trailing tab
					// makes, are dropped. "BrowsingMode\t0\tschool.edu\t" gives mode 0 with the
					// single entry school.edu.
					urlList = command.Skip(2).Where(entry => entry != "").ToArray();
					settingsRefreshed = true;
					// The argument is true only in allowed-sites mode. Deny raises the event with
					// the same argument, which is false while the mode is still -1.
					BrowsingModeChanged?.Invoke(browsingMode == 0);
					break;
				case "Deny":
					denyBrowsing = command[1] == "1";
					settingsRefreshed = true;
					BrowsingModeChanged?.Invoke(browsingMode == 0);
					break;
				case "Follow":
					followMode = int.Parse(command[1]);
					settingsRefreshed = true;
					break;
				case "PopUp":
					popUp = command[1] == "1";
					settingsRefreshed = true;
					break;
				case "Timeout":
					BrowsingTimeout?.Invoke(int.Parse(command[1]));
					break;
				case "HomePage":
					ChangeHomePage?.Invoke(command[1]);
					break;
			}
		}

		/// <summary>
		/// Returns false and leaves both refs untouched until some Init URL has matched the CMC
		/// pattern.
		/// </summary>
		public bool IsCMCConnection(ref string domain, ref string id)
		{
			if (cmcDomain == null)
				return false;
			domain = cmcDomain;
			id = cmcId;
			return true;
		}

		public int GetFollowMode()
		{
			return followMode;
		}

		/// <summary>
		/// 0: the list holds the allowed sites, 1: the blocked sites, -1: no list applies.
		/// </summary>
		public int GetBrowsingMode()
		{
			return browsingMode;
		}

		public bool GetDenyBrowsing()
		{
			return denyBrowsing;
		}

		public bool GetPopUp()
		{
			return popUp;
		}

		public void SetSettingsRefreshed(bool refreshed)
		{
			settingsRefreshed = refreshed;
		}

		public CFrameList GetFrameList()
		{
			return frameList;
		}

		/// <summary>
		/// True when the URL, without its scheme and a leading "www.", begins with a list entry
		/// taken the same way, ignoring case.
		/// </summary>
		public bool FindUrlFromList(string url)
		{
			string site = WithoutScheme(url);
			return urlList.Any(entry => site.StartsWith(WithoutScheme(entry), StringComparison.OrdinalIgnoreCase));
		}

		private static string WithoutScheme(string url)
		{
			int scheme = url.IndexOf("://");
			if (scheme >= 0)
				url = url.Substring(scheme + 3);
			return url.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? url.Substring(4) : url;
		}

		public string GetAllowedHtml(string path)
		{
			StringBuilder links = new StringBuilder();
			foreach (string entry in urlList)
				links.Append("<a href=\"" + (entry.Contains("://") ? entry : "http://" + entry) + "\">" + entry + "</a><br>");
			return Page(path, "Allowed web sites", "<h3>Only these web sites may be opened:</h3>" + links);
		}

		public string GetDenyBrowsingPageContent(string path)
		{
			return Page(path, "Browsing is off", "<h3><center>Web browsing has been turned off.</center></h3>");
		}

		private static string Page(string path, string title, string body)
		{
			// The base element makes relative references in the page resolve against path; title
			// and body are inserted as given.
			return "<html>\r\n<head><base href=\"" + path + "\"><title>" + title + "</title></head>\r\n<body style=\"margin:0\">\r\n<br><br>\r\n"
				+ "<table border=0 cellspacing=0 cellpadding=10 width=\"400\">\r\n<tr><td width=50></td><td width=350 style=\"border: 1 solid #000000\" bgcolor=\"#f7c43b\">"
				+ body + "</td></tr>\r\n</table>\r\n</body>\r\n</html>";
		}
	}

	/// <summary>
	/// The frames the teacher sent, as CFrame objects.
	/// </summary>
	public class CFrameList
	{
		private readonly ArrayList frames = new ArrayList();

		/// <summary>
		/// This returns the list itself, so changes made by Execute and by callers act on the same
		/// frames.
		/// </summary>
		public ArrayList GetArrayList()
		{
			return frames;
		}
	}
}
