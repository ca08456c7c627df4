namespace Observer
{
	/// <summary>
	/// One frame the teacher navigates: its name, the URL it must show and the browser object
	/// that last navigated it.
	/// </summary>
	public class CFrame
	{
		private string frameName;
		private string frameUrl = "";
		private object framepDisp;

		public CFrame(string name)
		{
			frameName = name;
		}

		public string GetFrameName()
		{
			return frameName;
		}

		public string GetFrameUrl()
		{
			return frameUrl;
		}

		public void SetFrameUrl(string url)
		{
			frameUrl = url;
		}

		public object GetFramepDisp()
		{
			return framepDisp;
		}

		public void SetFrameDisp(object pDisp)
		{
			framepDisp = pDisp;
		}
	}
}
