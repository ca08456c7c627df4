using System;
using System.Runtime.InteropServices;

namespace Observer
{
	/// <summary>
	/// The COM interface through which IE hands a browser helper its site.
	/// </summary>
	[ComImport]
	[Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IObjectWithSite
	{
		void SetSite([MarshalAs(UnmanagedType.IUnknown)] object pUnkSite);
		void GetSite(ref Guid guid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvSite);
	}
}
