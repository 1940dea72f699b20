// Stand-in for Managed DirectX (Microsoft.DirectX.DirectInput): the keyboard reads the X display's
// key state through libX11, so keys pressed on the display reach loops that pump no messages.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.DirectX.DirectInput
{
	/// <summary>
	/// DirectInput's key codes, which follow the keyboard's rows.
	/// </summary>
	public enum Key
	{
		Escape = 1, Back = 14,
		Q = 16, W, E, R, T, Y, U, I, O, P,
		Return = 28,
		A = 30, S, D, F, G, H, J, K, L,
		Z = 44, X, C, V, B, N, M,
		LeftAlt = 56,
		UpArrow = 200, LeftArrow = 203, RightArrow = 205, DownArrow = 208, Delete = 211
	}

	public static class SystemGuid
	{
		public static readonly Guid Keyboard = new Guid(1, 0, 0, new byte[8]);
	}

	static class X11
	{
		[DllImport("libX11.so.6")] public static extern IntPtr XOpenDisplay(IntPtr name);
		[DllImport("libX11.so.6")] public static extern int XCloseDisplay(IntPtr display);
		[DllImport("libX11.so.6")] public static extern int XQueryKeymap(IntPtr display, byte[] keys);
		[DllImport("libX11.so.6")] public static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
	}

	public class KeyboardState
	{
		readonly IntPtr display;
		readonly byte[] keymap = new byte[32];

		internal KeyboardState(IntPtr display)
		{
			this.display = display;
			X11.XQueryKeymap(display, keymap);
		}

		static long KeySym(Key key)
		{
			switch(key)
			{
				case Key.Escape: return 0xff1b;
				case Key.Back: return 0xff08;
				case Key.Return: return 0xff0d;
				case Key.LeftAlt: return 0xffe9;
				case Key.LeftArrow: return 0xff51;
				case Key.UpArrow: return 0xff52;
				case Key.RightArrow: return 0xff53;
				case Key.DownArrow: return 0xff54;
				case Key.Delete: return 0xffff;
				default: return char.ToLower(key.ToString()[0]);
			}
		}

		public bool this[Key key]
		{
			get
			{
				int code = X11.XKeysymToKeycode(display, new IntPtr(KeySym(key)));
				return code != 0 && (keymap[code / 8] & (1 << (code % 8))) != 0;
			}
		}
	}

	public class Device : IDisposable
	{
		IntPtr display = IntPtr.Zero;

		/// <summary>
		/// The guid is ignored, so every Device here reads the X keyboard, whereas DirectInput
		/// makes the device the guid names.
		/// </summary>
		public Device(Guid deviceGuid) {}

		public void Acquire()
		{
			if(display == IntPtr.Zero)
				display = X11.XOpenDisplay(IntPtr.Zero);
			if(display == IntPtr.Zero)
				throw new InvalidOperationException("No X display for the keyboard.");
		}

		public KeyboardState GetCurrentKeyboardState()
		{
			return new KeyboardState(display);
		}

		public void Unacquire()
		{
			if(display != IntPtr.Zero)
				X11.XCloseDisplay(display);
			display = IntPtr.Zero;
		}

		public void Dispose()
		{
			Unacquire();
		}
	}
}
