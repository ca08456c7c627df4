/*
 * Plays the teacher's commands to a student browser with the helper loaded, and checks what the
 * window shows and where it goes. Tests send lines through the Student harness and then wait in
 * one of two ways. BHOMode waits because its reply comes only after earlier commands have run;
 * Student.Until polls when the helper's reaction follows an event. Completed records
 * DocumentComplete calls and labels frame loads "notes", so a frame's loads can be told from the
 * window's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Observer;
using Xunit;

public class TeacherControlTests
{
	[Fact]
	public void AllowedSitesModeBlanksTheOpenPageAndOpensOnlyListedSites()
	{
		using (Student student = new Student())
		{
			student.Browser.Navigate("http://school.edu/maths");
			student.Send("BrowsingMode", "0", "school.edu");
			Student.Until(() => student.Page.Contains("<a href=\"http://school.edu\">school.edu</a>"));
			student.Browser.Navigate("http://www.school.edu/maths");
			Assert.Equal("http://www.school.edu/maths", student.Browser.LocationURL);
			student.Browser.Navigate("http://games.example");
			// An unlisted address ends on about:blank showing the list page again, and the window
			// is visible again after the check.
			Assert.Equal("about:blank", student.Browser.LocationURL);
			Assert.Contains("school.edu", student.Page);
			Assert.True(Student.On(() => student.Browser.Visible));
		}
	}

	[Fact]
	public void TheCheckOfAnUnlistedPageThatNeverCompletesEndsAfterTheTimeout()
	{
		using (Student student = new Student())
		{
			// Timeout is sent before the mode, and the BHOMode call below waits until both have
			// run.
			student.Send("Timeout", "1000");
			student.Send("BrowsingMode", "0", "school.edu");
			student.BHOMode();
			// Cancelling slow.example means its DocumentComplete never comes, so only the timeout
			// can end the check.
			student.Browser.BeforeNavigate2 += (object pDisp, ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers, ref bool Cancel) =>
				Cancel |= URL.Equals("http://slow.example");
			student.Browser.Navigate("http://slow.example");
			// During the check the browser is hidden and the InfoForm is shown; this must already
			// hold when Navigate returns.
			Func<bool> checking = () => !student.Browser.Visible && Application.OpenForms.OfType<InfoForm>().Any(form => form.Visible);
			Assert.True(Student.On(checking));
			Student.Until(() => !checking() && student.Browser.Visible && student.Browser.LocationURL == "about:blank");
		}
	}

	[Fact]
	public void BlockedSitesModeBlocksTheOpenListedPageAtOnceAndLetsOthersOpen()
	{
		using (Student student = new Student())
		{
			student.Browser.Navigate("http://games.example/play");
			student.Send("BrowsingMode", "1", "games.example");
			// In blocked-sites mode, an open page that is on the list is replaced with the denial
			// text at once, not at the next navigation.
			Student.Until(() => student.Page.Contains("Access to this web site has been denied."));
			Assert.Equal("about:blank", student.Browser.LocationURL);
			student.Browser.Navigate("http://news.example");
			Assert.Equal("http://news.example", student.Browser.LocationURL);
		}
	}

	[Fact]
	public void DeniedBrowsingShowsTheDenialPageUntilItIsLifted()
	{
		using (Student student = new Student())
		{
			student.Send("Deny", "1");
			// BHOMode waits until Deny has run, so the navigation below meets the new setting.
			student.BHOMode();
			student.Browser.Navigate("http://news.example");
			Assert.Equal("about:blank", student.Browser.LocationURL);
			Assert.Contains("Web browsing has been turned off.", student.Page);
			student.Send("Deny", "0");
			student.BHOMode();
			student.Browser.Navigate("http://news.example");
			Assert.Equal("http://news.example", student.Browser.LocationURL);
		}
	}

	[Fact]
	public void FollowModeCancelsTheStudentsNavigationsAndLoadsTheTeachersPages()
	{
		using (Student student = new Student())
		{
			List<string> completed = Completed(student);
			student.Send("Follow", "1");
			student.BHOMode();
			student.Browser.Navigate("http://student.example");
			// Under follow mode the student's own navigation is cancelled, so the start page
			// stays.
			Assert.Equal("about:home", student.Browser.LocationURL);
			student.Send("GoToFrame", "http://teacher.example/lesson", "_MyMainFrame_", "", "", "0");
			student.Send("GoToFrame", "http://teacher.example/notes", "notes", "", "", "0");
			// The notes frame completing shows that both GoToFrame lines have run, the main-frame
			// line first.
			Student.Until(() => completed.Contains("notes http://teacher.example/notes"));
			Assert.Equal("http://teacher.example/lesson", student.Browser.LocationURL);
		}
	}

	[Fact]
	public void AFrameThatCompletesOnAnotherUrlIsSentBackToTheTeachersUrl()
	{
		using (Student student = new Student())
		{
			List<string> completed = Completed(student);
			student.Send("GoToFrame", "http://teacher.example/notes", "notes", "", "", "0");
			Student.Until(() => completed.Contains("notes http://teacher.example/notes"));
			// The student sends the notes frame elsewhere. The test expects the last completion to
			// be the teacher's URL and none for the student's.
			object url = "http://student.example", frame = "notes", missing = Type.Missing;
			student.Browser.Navigate2(ref url, ref missing, ref frame, ref missing, ref missing);
			Assert.Equal("notes http://teacher.example/notes", completed.Last());
			Assert.DoesNotContain("notes http://student.example", completed);
		}
	}

	[Fact]
	public void NavigationCommandsPostWithHeaderRefreshAndGoHome()
	{
		using (Student student = new Student())
		{
			List<string> navigations = new List<string>();
			student.Browser.BeforeNavigate2 += (object pDisp, ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers, ref bool Cancel) =>
				navigations.Add(URL + (PostData is byte[] ? " " + Encoding.ASCII.GetString((byte[])PostData) + " " + Headers : ""));
			// The post data ends in a NUL and the header has no line end. The test expects the NUL
			// gone from the posted bytes, a carriage return and line feed added to the header, and
			// the list reset.
			student.Send("GoToFrame", "http://teacher.example/form", "_MyMainFrame_", "answer=42\0", "Referer: http://teacher.example", "1");
			// The expected order is: refresh loads the form again without post data, the home-page
			// change loads a blank page, and GoHome loads the new home page.
			student.Send("GoToFrame", "refresh", "_MyMainFrame_", "", "", "0");
			student.Send("HomePage", "http://school.example/start");
			student.Send("GoHome");
			Student.Until(() => student.Browser.LocationURL == "http://school.example/start");
			Assert.Equal(new[] { "http://teacher.example/form answer=42 Referer: http://teacher.example\r\n", "http://teacher.example/form", "about:blank", "http://school.example/start" }, navigations);
		}
	}

	[Fact]
	public void ToolBarCommandsHideAndShowTheAddressBoxAndOtherValuesChangeNothing()
	{
		using (Student student = new Student())
		{
			Func<bool> addressShown = () => student.Browser.Controls.OfType<TextBox>().Single(box => !box.Multiline).Visible;
			student.Send("ToolBar", "0");
			// The test expects a value other than 0 and 1 to leave the address box hidden.
			student.Send("ToolBar", "2");
			student.BHOMode();
			Assert.False(Student.On(addressShown));
			student.Send("ToolBar", "1");
			student.BHOMode();
			Assert.True(Student.On(addressShown));
		}
	}

	[Fact]
	public void QuitClosesTheWindowAndNoNewOneOpens()
	{
		using (Student student = new Student())
		{
			student.Send("Quit");
			Student.Until(() => student.Browser.IsDisposed);
			// Three seconds with no connection on the agent port show that Quit started no
			// replacement browser.
			Thread.Sleep(3000);
			Assert.False(student.Agent.Pending());
		}
	}

	static List<string> Completed(Student student)
	{
		List<string> completed = new List<string>();
		student.Browser.DocumentComplete += (object pDisp, ref object URL) =>
			completed.Add((pDisp == student.Browser ? "" : "notes ") + URL);
		return completed;
	}
}
