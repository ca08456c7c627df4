using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Observer;
using SHDocVw;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A student's browser window with the helper loaded as the iexplore example joins them, on a
/// thread that pumps messages like the browser's own, and a TcpListener on the receiver's port
/// playing the teacher's agent.
/// </summary>
sealed class Student : IDisposable
{
	static readonly Control ui = StartUi();
	public readonly TcpListener Agent = new TcpListener(IPAddress.Loopback, Receiver.CReceiver.AgentPort);
	public readonly Browser Browser;
	public readonly long LogStart = new FileInfo(Logger.LoggerClient.FileName).Exists ? new FileInfo(Logger.LoggerClient.FileName).Length : 0;
	TcpClient connection;
	StreamWriter commands;
	StreamReader answers;

	public Student(string start = "http://studentbrowser", string host = @"C:\Program Files\Internet Explorer\iexplore.exe")
	{
		Agent.Start();
		if (start == null)
			return;
		Browser = On(() => new Browser { FullName = host });
		On(() =>
		{
			Browser.Show();
			((IObjectWithSite)new NewBrowserMonitor()).SetSite(Browser);
			return 0;
		});
		Browser.Navigate(start);
		if (Agent.Pending())
			Accept();
	}

	static Control StartUi()
	{
		Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
		NewBrowserMonitor.Register(typeof(NewBrowserMonitor));
		Control control = null;
		ManualResetEvent ready = new ManualResetEvent(false);
		Thread thread = new Thread(() =>
		{
			control = new Control();
			control.CreateControl();
			ready.Set();
			Application.Run();
		}) { IsBackground = true };
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		ready.WaitOne();
		return control;
	}

	/// <summary>
	/// Runs on the browser's thread.
	/// </summary>
	public static T On<T>(Func<T> action)
	{
		return (T)ui.Invoke(action);
	}

	public static void Until(Func<bool> condition, int seconds = 10)
	{
		DateTime end = DateTime.Now.AddSeconds(seconds);
		while (!On(condition) && DateTime.Now < end)
			Thread.Sleep(20);
		Assert.True(On(condition));
	}

	public void Accept()
	{
		connection?.Close();
		connection = Agent.AcceptTcpClient();
		connection.ReceiveTimeout = 20000;
		commands = new StreamWriter(connection.GetStream()) { AutoFlush = true };
		answers = new StreamReader(connection.GetStream());
	}

	public void Send(params string[] fields)
	{
		commands.WriteLine(string.Join("\t", fields));
	}

	/// <summary>
	/// The browser's BHO mode; its answer also shows every command sent before has run.
	/// </summary>
	public string BHOMode()
	{
		Send("GetBHOMode");
		return answers.ReadLine();
	}

	public string Page => On(() => Browser.Controls.OfType<TextBox>().Single(box => box.Multiline).Text);

	public string Log()
	{
		using (FileStream log = new FileStream(Logger.LoggerClient.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
		{
			log.Seek(LogStart, SeekOrigin.Begin);
			return new StreamReader(log).ReadToEnd();
		}
	}

	/// <summary>
	/// Waits for an iexplore the helper started to connect, checks the address it was started
	/// with, and quits it.
	/// </summary>
	public void ExpectNewBrowser(string address)
	{
		Until(() => Agent.Pending(), 30);
		Accept();
		Assert.Contains("BeforeNavigate2_EventHandler(), URL: " + address + "\n", Log());
		Send("Quit");
		Assert.Null(answers.ReadLine());
	}

	public void Dispose()
	{
		connection?.Close();
		Agent.Stop();
		On(() =>
		{
			Browser?.Dispose();
			return 0;
		});
	}
}
