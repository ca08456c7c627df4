/*
 * Loads the helper the way the example program does, then checks its registration and its start-up
 * behaviour for different host paths and start addresses. Checks go through the Student harness's
 * browser, agent listener and log. The close and pop-up tests wait for the second process the
 * helper starts, then quit it through the agent.
 */
using Microsoft.Win32;
using Observer;
using Xunit;

public class StartTests
{
	[Fact]
	public void RegisterWritesTheHelperKeyAndUnregisterRemovesIt()
	{
		string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\{5998a938-7937-11e3-8d18-03f26188709b}";
		// Unregistering first means the test passes only if Register itself creates the key.
		NewBrowserMonitor.Unregister(typeof(NewBrowserMonitor));
		Assert.Null(Registry.LocalMachine.OpenSubKey(key));
		NewBrowserMonitor.Register(typeof(NewBrowserMonitor));
		// The test expects a NoExplorer value of 1 under the helper's key.
		Assert.Equal(1, Registry.LocalMachine.OpenSubKey(key).GetValue("NoExplorer"));
	}

	[Fact]
	public void AHostThatIsNotIEGetsNoReceiverAndNoHooks()
	{
		// With a host path other than iexplore.exe, the test expects no connection to the agent,
		// while the start address still loads.
		using (Student student = new Student("http://studentbrowser", "/usr/bin/other-browser"))
		{
			Assert.False(student.Agent.Pending());
			Assert.Equal("http://studentbrowser", student.Browser.LocationURL);
		}
	}

	[Fact]
	public void StudentBrowserStartConnectsGoesHomeAndLogsEachStep()
	{
		using (Student student = new Student())
		{
			Assert.Equal("about:home", student.Browser.LocationURL);
			// The test expects mode 1 after starting on the studentbrowser address; getting any
			// answer also proves the receiver connected.
			Assert.Equal("BHOMode 1", student.BHOMode());
			Assert.Contains("SetSite: Hooking DWebBrowser events", student.Log());
			Assert.Contains("DocumentComplete_EventHandler(), URL: about:home", student.Log());
		}
	}

	[Fact]
	public void AnAddressBeforeStudentBrowserIsOpened()
	{
		// The part after the encoded space is left out of the address that loads.
		using (Student student = new Student("http://site.example%20studentbrowser"))
			Assert.Equal("http://site.example", student.Browser.LocationURL);
	}

	[Fact]
	public void AStartWithoutStudentBrowserConnectsInMode0AndFiltersNothing()
	{
		using (Student student = new Student("http://plain.example"))
		{
			student.Send("Deny", "1");
			Assert.Equal("BHOMode 0", student.BHOMode());
			student.Browser.Navigate("http://games.example");
			Assert.Equal("http://games.example", student.Browser.LocationURL);
		}
	}

	[Fact]
	public void APopUpIsCancelledAndOpensInANewStudentBrowserWithAParent()
	{
		using (Student student = new Student())
		{
			Student.On(() =>
			{
				student.Browser.NewWindow("http://popup.example");
				return 0;
			});
			// The test expects the pop-up address with studentbrowser and hasparent appended, each
			// after an encoded space.
			student.ExpectNewBrowser("http://popup.example%20studentbrowser%20hasparent");
		}
	}

	[Fact]
	public void ClosingReopensTheStudentBrowserAtTheSameAddress()
	{
		using (Student student = new Student("http://site.example%20studentbrowser"))
		{
			Student.On(() =>
			{
				student.Browser.Close();
				return 0;
			});
			student.ExpectNewBrowser("http://site.example%20studentbrowser");
		}
		// A CMC address loads without its query, yet the reopened browser is started with the full
		// original address.
		using (Student student = new Student("http://site.example?mode=studentbrowser&domain=school&id=42"))
		{
			Assert.Equal("http://site.example", student.Browser.LocationURL);
			Student.On(() =>
			{
				student.Browser.Close();
				return 0;
			});
			student.ExpectNewBrowser("http://site.example?mode=studentbrowser&domain=school&id=42");
		}
	}
}
