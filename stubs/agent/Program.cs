// Stand-in for the teacher's agent, the server that commands the student machines: it listens on
// the receiver's port on this machine, prints each browser that connects and each line a browser
// sends, and sends each typed line (fields separated by tabs) to every connected browser.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

static class Program
{
	static readonly List<StreamWriter> browsers = new List<StreamWriter>();

	static void Main()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, Receiver.CReceiver.AgentPort);
		listener.Start();
		Console.WriteLine("Agent listening on port " + Receiver.CReceiver.AgentPort);
		new Thread(() =>
		{
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				string name = client.Client.RemoteEndPoint.ToString();
				Console.WriteLine("Browser connected: " + name);
				lock (browsers)
					browsers.Add(new StreamWriter(client.GetStream()) { AutoFlush = true });
				new Thread(() =>
				{
					try
					{
						StreamReader reader = new StreamReader(client.GetStream());
						string line;
						while ((line = reader.ReadLine()) != null)
							Console.WriteLine(name + ": " + line);
					}
					catch (IOException)
					{ }
					Console.WriteLine("Browser left: " + name);
				}) { IsBackground = true }.Start();
			}
		}) { IsBackground = true }.Start();

		string command;
		while ((command = Console.ReadLine()) != null)
			lock (browsers)
				foreach (StreamWriter browser in browsers.ToArray())
				{
					try
					{
						browser.WriteLine(command);
					}
					catch (IOException)
					{
						browsers.Remove(browser);
					}
				}
	}
}
