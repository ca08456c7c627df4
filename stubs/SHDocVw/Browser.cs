// Stand-in for Internet Explorer's browser window: a form that does IE's part for the helper and
// no more. Nothing is fetched: a navigation raises IE's events and shows the URL, or the HTML the
// helper wrote into the document.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace SHDocVw
{
	public class Browser : Form, InternetExplorer
	{
		readonly TextBox address = new TextBox { Dock = DockStyle.Top };
		readonly TextBox page = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };
		readonly Queue<Action> waiting = new Queue<Action>();
		readonly Dictionary<string, Frame> frames = new Dictionary<string, Frame>();
		bool busy, stopped;
		int toolBar = 1;
		string location = "";
		HtmlDocument document;

		public event DWebBrowserEvents2_BeforeNavigate2EventHandler BeforeNavigate2;
		public event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;
		public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
		public event DWebBrowserEvents2_NewWindow3EventHandler NewWindow3;
		/// <summary>
		/// No code here raises NavigateError, whereas IE raises it when a navigation fails, so its
		/// handlers never run in this stub.
		/// </summary>
		public event DWebBrowserEvents2_NavigateErrorEventHandler NavigateError;
		public event DWebBrowserEvents2_OnQuitEventHandler OnQuit;

		/// <summary>
		/// GoHome opens this settable property, which is about:home unless changed; IE instead
		/// opens the home page from the user's Internet settings.
		/// </summary>
		public string HomePage { get; set; } = "about:home";
		/// <summary>
		/// This defaults to this program's own path, whereas IE reports the path of iexplore.exe;
		/// NewWindow starts whatever this names.
		/// </summary>
		public string FullName { get; set; } = Application.ExecutablePath;
		public bool Busy => busy;
		public string LocationURL => location;
		public object Document => document;
		object InternetExplorer.Application => this;
		bool InternetExplorer.Visible { get => Visible; set => Run(() => Visible = value); }
		public int ToolBar
		{
			get => toolBar;
			set { toolBar = value; Run(() => address.Visible = value != 0); }
		}

		public Browser()
		{
			Width = 800;
			Height = 600;
			Controls.Add(page);
			Controls.Add(address);
			address.KeyDown += (sender, e) =>
			{
				if (e.KeyCode != Keys.Enter)
					return;
				e.SuppressKeyPress = true;
				if (e.Control)
					NewWindow(address.Text);
				else
					Navigate(address.Text);
			};
			FormClosed += (sender, e) => OnQuit?.Invoke();
			CreateHandle();
		}

		/// <summary>
		/// Calls from other threads run on the window's thread, as COM marshals them for IE.
		/// </summary>
		void Run(Action action)
		{
			if (InvokeRequired)
				Invoke(action);
			else
				action();
		}

		public void Navigate(string URL)
		{
			object missing = Type.Missing;
			Navigate(URL, ref missing, ref missing, ref missing, ref missing);
		}

		public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
		{
			object url = URL;
			Navigate2(ref url, ref Flags, ref TargetFrameName, ref PostData, ref Headers);
		}

		public void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
		{
			object url = URL, flags = Flags, postData = PostData, headers = Headers;
			string name = TargetFrameName as string;
			Run(() =>
			{
				waiting.Enqueue(() => Go(url, flags, name, postData, headers));
				// A navigation asked for while another's events run waits until they return.
				if (busy)
					return;
				while (waiting.Count > 0)
					waiting.Dequeue()();
			});
		}

		void Go(object url, object flags, string name, object postData, object headers)
		{
			bool cancel = false;
			object target = this, targetName = null;
			if (!string.IsNullOrEmpty(name))
			{
				if (!frames.ContainsKey(name))
					frames[name] = new Frame(this, name);
				target = frames[name];
				targetName = name;
			}
			busy = true;
			stopped = false;
			try
			{
				BeforeNavigate2?.Invoke(target, ref url, ref flags, ref targetName, ref postData, ref headers, ref cancel);
				if (cancel || stopped)
					return;
				// Only a top-level navigation changes LocationURL, Document and the shown text. A
				// frame's navigation raises the events but loads nothing, unlike IE.
				if (target == this)
				{
					location = (string)url;
					document = new HtmlDocument(this);
					Text = page.Text = address.Text = location;
				}
				NavigateComplete2?.Invoke(target, ref url);
				if (!stopped)
					DocumentComplete?.Invoke(target, ref url);
			}
			catch (COMException)
			{
				// A handler's failed HRESULT does not stop the browser.
			}
			finally
			{
				busy = false;
			}
		}

		public void Stop()
		{
			Run(() =>
			{
				waiting.Clear();
				stopped = true;
			});
		}

		public void GoHome()
		{
			Navigate(HomePage);
		}

		public void Quit()
		{
			Run(Close);
		}

		/// <summary>
		/// A page opening the URL in a new window; unless cancelled, this program starts again with it.
		/// </summary>
		public void NewWindow(string url)
		{
			object disp = null;
			bool cancel = false;
			NewWindow3?.Invoke(ref disp, ref cancel, 0, location, url);
			if (!cancel)
				Process.Start(FullName, url);
		}

		class Frame : IWebBrowser2
		{
			readonly Browser browser;
			readonly string name;

			public Frame(Browser browser, string name)
			{
				this.browser = browser;
				this.name = name;
			}

			public void Stop()
			{
				browser.Stop();
			}

			public void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
			{
				object self = name;
				browser.Navigate2(ref URL, ref Flags, ref self, ref PostData, ref Headers);
			}
		}

		class HtmlDocument : mshtml.IHTMLDocument2
		{
			readonly Browser browser;
			readonly StringBuilder html = new StringBuilder();

			public HtmlDocument(Browser browser)
			{
				this.browser = browser;
			}

			public void clear()
			{
				html.Clear();
			}

			public void writeln(string text)
			{
				html.AppendLine(text);
			}

			public void close()
			{
				browser.Run(() => browser.page.Text = html.ToString());
			}
		}
	}
}
