using System;
using System.IO;

namespace Logger
{
	/// <summary>
	/// The component's log: one time-stamped line an entry, in Observer.log in the temp folder.
	/// </summary>
	public class LoggerClient
	{
		public static readonly LoggerClient Log = new LoggerClient();
		public static readonly string FileName = Path.Combine(Path.GetTempPath(), "Observer.log");

		public void LogInformation(string source, string message)
		{
			lock (this)
			{
				using (var stream = new FileStream(FileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
				using (var writer = new StreamWriter(stream))
				{
					writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + source + "] " + message);
				}
			}
		}
	}
}
