// Stand-in for Windows' regasm, which does not run under Mono: "regasm [/u] Assembly.dll" calls
// each public type's [ComRegisterFunction] method, or [ComUnregisterFunction] with /u.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

static class Program
{
	static void Main(string[] args)
	{
		bool unregister = args.Contains("/u");
		Type attribute = unregister ? typeof(ComUnregisterFunctionAttribute) : typeof(ComRegisterFunctionAttribute);
		Assembly assembly = Assembly.LoadFrom(args.Last());
		foreach (Type type in assembly.GetExportedTypes())
			foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
				if (method.IsDefined(attribute))
				{
					method.Invoke(null, new object[] { type });
					Console.WriteLine((unregister ? "Unregistered " : "Registered ") + type.FullName);
				}
	}
}
