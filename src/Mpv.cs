/*
 * Runs libmpv in-process: the constructor sets options, initialises the context and starts a
 * background thread that blocks on mpv's event queue, raising Loaded when a file loads or ends
 * with an error. Commands and properties pass NUL-terminated UTF-8 strings through P/Invoke.
 * Dispose sends quit, waits briefly for that thread, then destroys the context. VideoHost provides
 * the native child window whose handle is passed as wid.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Interop;
namespace Alletia;

/// Player via libmpv i.p.v. mpv.exe als extern proces: de window handle wordt direct aan
/// mpv doorgegeven (`wid`).
sealed class Mpv : IDisposable
{
	const string Lib = "libmpv-2.dll";
	/// Values from mpv.h.
	const int EventShutdown = 1, EventEndFile = 7, EventFileLoaded = 8, EndReasonError = 4;
	IntPtr ctx;
	readonly Thread events;
	/// <summary>
	/// Raised on the mpv event thread, not on the caller's thread.
	/// </summary>
	public event Action<bool>? Loaded;   // false: opening failed

	[DllImport(Lib)] static extern IntPtr mpv_create();
	[DllImport(Lib)] static extern int mpv_initialize(IntPtr ctx);
	[DllImport(Lib)] static extern void mpv_terminate_destroy(IntPtr ctx);
	[DllImport(Lib)] static extern int mpv_set_option_string(IntPtr ctx, byte[] name, byte[] value);
	[DllImport(Lib)] static extern int mpv_set_property_string(IntPtr ctx, byte[] name, byte[] value);
	[DllImport(Lib)] static extern IntPtr mpv_get_property_string(IntPtr ctx, byte[] name);
	[DllImport(Lib)] static extern void mpv_free(IntPtr data);
	[DllImport(Lib)] static extern int mpv_command(IntPtr ctx, IntPtr[] args);
	[DllImport(Lib)] static extern IntPtr mpv_wait_event(IntPtr ctx, double timeout);
	[DllImport(Lib)] static extern void mpv_wakeup(IntPtr ctx);

	/// <summary>
	/// mpv's C API reads NUL-terminated strings, so a terminator is appended before UTF-8 encoding.
	/// </summary>
	static byte[] U(string s) => Encoding.UTF8.GetBytes(s + "\0");

	public Mpv(IntPtr wid)
	{
		ctx = mpv_create();
		if (ctx == IntPtr.Zero) throw new InvalidOperationException("libmpv start niet");
		// A zero handle disables video output and window creation; the return codes of the options
		// are ignored.
		foreach (var (k, v) in new[] {
			wid == 0 ? ("vo", "null") : ("wid", wid.ToInt64().ToString()),
			("hwdec", "auto-safe"), ("keep-open", "yes"),
			("input-default-bindings", "no"), ("input-vo-keyboard", "no"),
			("osc", "no"), ("cursor-autohide", "no"), ("network-timeout", "15"),
			("force-window", wid == 0 ? "no" : "yes"),
			("background", "#000000"), ("background-color", "#000000") })
			mpv_set_option_string(ctx, U(k), U(v));
		if (mpv_initialize(ctx) < 0) throw new InvalidOperationException("libmpv initialiseert niet");
		events = new Thread(Loop) { IsBackground = true, Name = "mpv" };
		events.Start();
	}

	void Loop()
	{
		while (true)
		{
			// A timeout of -1 blocks until an event arrives; mpv_event begins with its int event
			// id.
			var p = mpv_wait_event(ctx, -1);
			int id = Marshal.ReadInt32(p);
			if (id == EventShutdown) return;
			if (id == EventFileLoaded) Loaded?.Invoke(true);
			if (id == EventEndFile)
			{
				// Offset 16 skips the event id, the error code and the 64-bit reply id; the
				// end-file data then starts with its int reason.
				nint data = Marshal.ReadIntPtr(p, 16);   // mpv_event.data → mpv_event_end_file { reason }
				if (data != 0 && Marshal.ReadInt32(data) == EndReasonError) Loaded?.Invoke(false);
			}   // EOF/stop is not an error
		}
	}

	public void Command(params string[] args)
	{
		// The array must end with a null pointer; freeing that zero entry does nothing.
		var ptrs = args.Select(Marshal.StringToCoTaskMemUTF8).Append(IntPtr.Zero).ToArray();
		try { mpv_command(ctx, ptrs); }
		finally { foreach (var a in ptrs) Marshal.FreeCoTaskMem(a); }
	}

	public void Set(string name, string value) => mpv_set_property_string(ctx, U(name), U(value));

	public string Get(string name)
	{
		var p = mpv_get_property_string(ctx, U(name));
		if (p == IntPtr.Zero) return "";
		try { return Marshal.PtrToStringUTF8(p) ?? ""; } finally { mpv_free(p); }
	}

	/// <summary>
	/// Invariant culture parses a decimal dot whatever the user's locale is; values that fail to
	/// parse give 0.
	/// </summary>
	public double GetNum(string name) => double.TryParse(Get(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

	public void Dispose()
	{
		if (ctx == IntPtr.Zero) return;
		// quit leads to the shutdown event that ends Loop; the join is capped at three seconds
		// before the context is destroyed.
		Command("quit");
		events.Join(3000);
		mpv_terminate_destroy(ctx);
		ctx = IntPtr.Zero;
	}
}

/// Native child window that mpv draws into (`wid`).
sealed class VideoHost : HwndHost
{
	const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_DISABLED = 0x08000000, WS_CLIPSIBLINGS = 0x04000000;
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern IntPtr CreateWindowEx(int ex, string cls, string name, int style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
	[DllImport("user32.dll")] static extern bool DestroyWindow(IntPtr h);

	/// <summary>
	/// SS_BLACKRECT makes the static control paint itself black; HwndHost resizes it from the
	/// initial 16×16.
	/// </summary>
	protected override HandleRef BuildWindowCore(HandleRef parent)
		=> new(this, CreateWindowEx(0, "static", "", WS_CHILD | WS_VISIBLE | WS_DISABLED | WS_CLIPSIBLINGS | 0x4 /* SS_BLACKRECT */, 0, 0, 16, 16, parent.Handle, 0, 0, 0));
	protected override void DestroyWindowCore(HandleRef h) => DestroyWindow(h.Handle);
}
