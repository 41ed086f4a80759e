/*
 * A command-line helper that reads and changes the current user's WinINet proxy settings, and can
 * also stop a console process, report administrator membership and print the machine GUID. Main
 * dispatches on the first argument and turns the result into an exit code: 0 for success, 2 when
 * the WinINet call fails, 3 when stopping fails, 1 for any exception, and 64 for an unknown
 * command. Every proxy change goes through Apply, which passes the per-connection options to
 * WinINet, mirrors them into the Internet Settings registry key, then sends refresh notifications.
 * Get prints the same registry values that Apply writes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

internal static class Helper {
	const int INTERNET_OPTION_REFRESH = 37;
	const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
	const int INTERNET_OPTION_PER_CONNECTION_OPTION = 75;
	const int INTERNET_OPTION_PROXY_SETTINGS_CHANGED = 95;
	const int INTERNET_PER_CONN_FLAGS = 1;
	const int INTERNET_PER_CONN_PROXY_SERVER = 2;
	const int INTERNET_PER_CONN_PROXY_BYPASS = 3;
	const int INTERNET_PER_CONN_AUTOCONFIG_URL = 4;
	/// <summary>
	/// These are bit flags that get OR-ed together, and every caller in Main includes DIRECT.
	/// </summary>
	const int PROXY_TYPE_DIRECT = 1;
	const int PROXY_TYPE_PROXY = 2;
	const int PROXY_TYPE_AUTO_PROXY_URL = 4;
	const string Key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

	[DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

	/// <summary>
	/// All fields overlay offset 0, like a native union. The FILETIME makes it 8 bytes with the
	/// native 4-byte alignment, so Option's size and stride match WinINet's layout (12 bytes in a
	/// 32-bit process, 16 in a 64-bit one).
	/// </summary>
	[StructLayout(LayoutKind.Explicit)] struct OptionValue {
		[FieldOffset(0)] public int dwValue;
		[FieldOffset(0)] public IntPtr pszValue;
		[FieldOffset(0)] public System.Runtime.InteropServices.ComTypes.FILETIME ftValue;
	}
	struct Option { public int dwOption; public OptionValue Value; }
	/// <summary>
	/// Apply fills dwSize from this struct's own marshalled size and leaves pszConnection zero.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct OptionList {
		public int dwSize; public IntPtr pszConnection; public int dwOptionCount;
		public int dwOptionError; public IntPtr pOptions;
	}

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool AttachConsole(uint pid);
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool FreeConsole();
	[DllImport("kernel32.dll")]
	static extern bool SetConsoleCtrlHandler(IntPtr handler, bool add);
	[DllImport("kernel32.dll")]
	static extern bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint groupId);

	static int Main(string[] a) {
		try {
			// With no arguments cmd is "", which falls to the default case. A command that needs
			// a[1] but lacks it throws IndexOutOfRangeException, which the catch turns into exit
			// code 1.
			string cmd = a.Length > 0 ? a[0] : "";
			switch (cmd) {
				case "get": Get(); return 0;
				// The bypass list defaults to "<local>".
				case "set": return Apply(PROXY_TYPE_DIRECT | PROXY_TYPE_PROXY, a[1], a.Length > 2 ? a[2] : "<local>", null) ? 0 : 2;
				case "clear": return Apply(PROXY_TYPE_DIRECT, null, null, null) ? 0 : 2;
				case "clear-ours":
					using (var r = Registry.CurrentUser.OpenSubKey(Key)) {
						object en = r == null ? null : r.GetValue("ProxyEnable");
						string srv = (r != null ? r.GetValue("ProxyServer") as string : "") ?? "";
						return (en is int && (int)en == 1 && System.Text.RegularExpressions.Regex.IsMatch(srv, @"^127\.0\.0\.1:17[89]\d\d$"))
							? (Apply(PROXY_TYPE_DIRECT, null, null, null) ? 0 : 2) : 0;
					}
				case "restore": {
					bool enabled = a[1] == "1"; string server = Arg(a, 2), bypass = Arg(a, 3), pac = Arg(a, 4);
					int flags = PROXY_TYPE_DIRECT | (enabled && server != null ? PROXY_TYPE_PROXY : 0) | (pac != null ? PROXY_TYPE_AUTO_PROXY_URL : 0);
					return Apply(flags, server, bypass, pac) ? 0 : 2;
				}
				case "stop": return Stop(uint.Parse(a[1])) ? 0 : 3;
				case "isadmin": return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator) ? 0 : 1;
				case "machineid":
					using (var r = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
						Console.WriteLine(r != null ? (r.GetValue("MachineGuid") as string ?? "") : "");
					return 0;
				default: Console.Error.WriteLine("unknown command"); return 64;
			}
		} catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
	}

	/// <summary>
	/// Returns null for a missing, empty or "-" argument, so Apply leaves that registry value
	/// untouched.
	/// </summary>
	static string Arg(string[] a, int i) { return a.Length > i && a[i] != "" && a[i] != "-" ? a[i] : null; }

	static void Get() {
		using (var r = Registry.CurrentUser.OpenSubKey(Key)) {
			object en = r == null ? null : r.GetValue("ProxyEnable");
			// Prints "1" only for a DWORD value of exactly 1. A missing key or a value of any
			// other type prints "0".
			Console.WriteLine(en is int && (int)en == 1 ? "1" : "0");
			Console.WriteLine(r != null ? (r.GetValue("ProxyServer") as string ?? "") : "");
			Console.WriteLine(r != null ? (r.GetValue("ProxyOverride") as string ?? "") : "");
			Console.WriteLine(r != null ? (r.GetValue("AutoConfigURL") as string ?? "") : "");
		}
	}

	static bool Apply(int flags, string server, string bypass, string pac) {
		var opts = new List<Option>();
		var strings = new List<IntPtr>();
		// A null string is sent as an empty string rather than a null pointer. Each allocation is
		// recorded so it can be freed after the native call.
		Func<int, string, Option> add = (id, s) => {
			IntPtr p = Marshal.StringToHGlobalUni(s ?? "");
			strings.Add(p);
			Option o = new Option { dwOption = id };
			o.Value.pszValue = p;
			return o;
		};
		opts.Add(new Option { dwOption = INTERNET_PER_CONN_FLAGS, Value = { dwValue = flags } });
		opts.Add(add(INTERNET_PER_CONN_PROXY_SERVER, server));
		opts.Add(add(INTERNET_PER_CONN_PROXY_BYPASS, bypass));
		opts.Add(add(INTERNET_PER_CONN_AUTOCONFIG_URL, pac));

		// The size includes padding, so each element starts at i * sz. Adding offsets through
		// ToInt64 works in both 32-bit and 64-bit processes.
		int sz = Marshal.SizeOf(typeof(Option));
		IntPtr arr = Marshal.AllocCoTaskMem(sz * opts.Count);
		for (int i = 0; i < opts.Count; i++) Marshal.StructureToPtr(opts[i], new IntPtr(arr.ToInt64() + i * sz), false);
		var list = new OptionList { dwSize = Marshal.SizeOf(typeof(OptionList)), pszConnection = IntPtr.Zero,
			dwOptionCount = opts.Count, pOptions = arr };
		IntPtr lp = Marshal.AllocCoTaskMem(list.dwSize);
		Marshal.StructureToPtr(list, lp, false);
		// Only this call's result is returned. The registry write and the notifications below run
		// whether it succeeded or not.
		bool ok = InternetSetOption(IntPtr.Zero, INTERNET_OPTION_PER_CONNECTION_OPTION, lp, list.dwSize);
		Marshal.FreeCoTaskMem(lp);
		Marshal.FreeCoTaskMem(arr);
		foreach (var p in strings) Marshal.FreeHGlobal(p);

		// A null argument keeps the existing registry value. The one exception is AutoConfigURL,
		// which is deleted when no PAC URL is given and the auto-proxy flag is off. For example,
		// "clear" sets ProxyEnable to 0, keeps ProxyServer and removes AutoConfigURL.
		using (var o = Registry.CurrentUser.CreateSubKey(Key)) {
			o.SetValue("ProxyEnable", (flags & PROXY_TYPE_PROXY) != 0 ? 1 : 0, RegistryValueKind.DWord);
			if (server != null) o.SetValue("ProxyServer", server);
			if (bypass != null) o.SetValue("ProxyOverride", bypass);
			if (pac != null) o.SetValue("AutoConfigURL", pac);
			else if (o.GetValue("AutoConfigURL") != null && (flags & PROXY_TYPE_AUTO_PROXY_URL) == 0)
				o.DeleteValue("AutoConfigURL", false);
		}
		InternetSetOption(IntPtr.Zero, INTERNET_OPTION_PROXY_SETTINGS_CHANGED, IntPtr.Zero, 0);
		InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
		InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
		return ok;
	}

	/// <summary>
	/// Leaves this process's console and attaches to the target's console, which fails with exit
	/// code 3 if the process has none. A null handler makes this helper ignore Ctrl+C itself. Event
	/// 0 (Ctrl+C) sent to group 0 reaches every process sharing that console. The 300 ms wait
	/// allows the event to be delivered before the helper detaches.
	/// </summary>
	static bool Stop(uint pid) {
		FreeConsole();
		if (!AttachConsole(pid)) return false;
		SetConsoleCtrlHandler(IntPtr.Zero, true);
		bool ok = GenerateConsoleCtrlEvent(0, 0);
		Thread.Sleep(300);
		FreeConsole();
		return ok;
	}
}
