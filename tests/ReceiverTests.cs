/*
 * Drives a CReceiver against a TcpListener on the agent port, sending the tab-separated lines an
 * agent would and checking the state they leave. The receiver is built on the Student UI thread,
 * so posted commands run there. Tests poll with Student.Until because Execute runs after the send
 * returns.
 */
using System.IO;
using System.Linq;
using Observer;
using Receiver;
using Xunit;

public class ReceiverTests
{
	[Fact]
	public void BrowsingModeCommandSetsTheListThatUrlsAreMatchedAgainst()
	{
		// Passing null only starts the listener; it opens no browser and loads no helper.
		using (Student agent = new Student(null))
		{
			CReceiver receiver = Student.On(() => new CReceiver());
			bool? strict = null;
			receiver.BrowsingModeChanged += value => strict = value;
			receiver.Init("");
			// By now the receiver's connection is already queued on the listener, so
			// AcceptTcpClient returns at once.
			agent.Accept();
			agent.Send("BrowsingMode", "0", "www.School.edu", "https://library.org/books");
			// The event fires only after Execute has stored the mode and the list, so the asserts
			// below see both.
			Student.Until(() => strict == true);
			Assert.Equal(0, receiver.GetBrowsingMode());
			Assert.True(receiver.FindUrlFromList("http://school.edu/maths"));
			Assert.True(receiver.FindUrlFromList("HTTP://WWW.SCHOOL.EDU"));
			Assert.True(receiver.FindUrlFromList("ftp://library.org/books/1"));
			Assert.False(receiver.FindUrlFromList("http://library.org/films"));
			// An entry has to match at the start of the address after its scheme; school.edu
			// further along does not count.
			Assert.False(receiver.FindUrlFromList("http://games.example/school.edu"));
		}
	}

	[Fact]
	public void GoToFrameFillsTheFrameListAndResetEmptiesItFirst()
	{
		using (Student agent = new Student(null))
		{
			CReceiver receiver = Student.On(() => new CReceiver());
			receiver.Init("");
			agent.Accept();
			agent.Send("GoToFrame", "http://a.example", "left", "", "", "0");
			agent.Send("GoToFrame", "http://b.example", "right", "", "", "0");
			agent.Send("GoToFrame", "http://c.example", "left", "", "", "0");
			// The third line reuses the frame named left, so the count stays at two and the first
			// entry holds the newer URL.
			Student.Until(() => receiver.GetFrameList().GetArrayList().Count == 2 && ((CFrame)receiver.GetFrameList().GetArrayList()[0]).GetFrameUrl() == "http://c.example");
			agent.Send("GoToFrame", "http://d.example", "main", "", "", "1");
			Student.Until(() => receiver.GetFrameList().GetArrayList().Cast<CFrame>().Select(frame => frame.GetFrameName() + " " + frame.GetFrameUrl()).SequenceEqual(new[] { "main http://d.example" }));
		}
	}

	[Fact]
	public void ACmcUrlRecordsDomainAndIdThatAnEmptyInitKeeps()
	{
		CReceiver receiver = new CReceiver();
		string domain = "", id = "";
		Assert.False(receiver.IsCMCConnection(ref domain, ref id));
		receiver.Init("http://site.example?mode=studentbrowser&domain=school&id=42");
		// An Init with no CMC fields keeps the domain and id recorded before.
		receiver.Init("");
		Assert.True(receiver.IsCMCConnection(ref domain, ref id));
		Assert.Equal("school 42", domain + " " + id);
	}
}
