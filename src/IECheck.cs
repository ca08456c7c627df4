using System.Runtime.InteropServices;

namespace Observer
{
	static class IECheck
	{
		[DllImport("ieframe.dll")]
		static extern int IEIsProtectedModeProcess(out bool pbResult);

		/// <summary>
		/// Asks IE whether this process runs in protected mode.
		/// </summary>
		public static bool IsIEInProtectedMode()
		{
			bool result;
			Marshal.ThrowExceptionForHR(IEIsProtectedModeProcess(out result));
			return result;
		}
	}
}
