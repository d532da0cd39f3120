/*
 * Declares the Win32 monitor, window, cursor-clip, window-property, hotkey and shell-notify entry
 * points the program calls, plus the structs they marshal. Display is the one helper with logic:
 * it looks up a monitor's bounds by device name, using a callback that writes its result into
 * locals captured from the enclosing method.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

internal static class Native
{
  internal const uint SWP_NOSIZE=0x0001,SWP_NOMOVE=0x0002,SWP_NOZORDER=0x0004,SWP_NOACTIVATE=0x0010,SWP_SHOWWINDOW=0x0040,SWP_NOOWNERZORDER=0x0200;
  internal const int SW_HIDE=0;
  internal delegate bool MonitorCallback(IntPtr monitor,IntPtr dc,IntPtr rect,IntPtr data);
  /// <summary>
  /// Field order must match the native left, top, right, bottom layout. The Rectangle constructor
  /// copies edges, so Right and Bottom are edge positions, not a width and height.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] internal struct Rect{internal int Left,Top,Right,Bottom;internal Rect(Rectangle r){Left=r.Left;Top=r.Top;Right=r.Right;Bottom=r.Bottom;}}
  /// <summary>
  /// Size must hold the marshalled struct size before GetMonitorInfo is called. Device is a fixed
  /// 32-character inline buffer that receives the monitor's device name, which Display compares
  /// exactly.
  /// </summary>
  [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] internal struct MonitorInfo{internal int Size;internal Rect Monitor,Work;internal uint Flags;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)]internal string Device;}
  [DllImport("user32.dll")] internal static extern bool EnumDisplayMonitors(IntPtr dc,IntPtr rect,MonitorCallback callback,IntPtr data);
  [DllImport("user32.dll",CharSet=CharSet.Unicode)] internal static extern bool GetMonitorInfo(IntPtr monitor,ref MonitorInfo info);
  [DllImport("user32.dll")] internal static extern bool ShowWindow(IntPtr window,int command);
  [DllImport("user32.dll")] internal static extern bool IsWindowVisible(IntPtr window);
  [DllImport("user32.dll")] internal static extern bool GetWindowRect(IntPtr window,out Rect rect);
  [DllImport("user32.dll",CharSet=CharSet.Unicode)] internal static extern bool SetProp(IntPtr window,string name,IntPtr value);
  [DllImport("user32.dll",CharSet=CharSet.Unicode)] internal static extern IntPtr GetProp(IntPtr window,string name);
  [DllImport("user32.dll")] internal static extern bool SetProcessDPIAware();
  [DllImport("user32.dll")] internal static extern bool SetWindowPos(IntPtr h,IntPtr after,int x,int y,int w,int height,uint flags);
  [DllImport("user32.dll")] internal static extern bool ClipCursor(ref Rect r);
  /// <summary>
  /// This binds the same native ClipCursor entry point, but takes a raw pointer. Passing
  /// IntPtr.Zero lets the cursor move freely again.
  /// </summary>
  [DllImport("user32.dll",EntryPoint="ClipCursor")] internal static extern bool ReleaseCursor(IntPtr r);
  [DllImport("user32.dll")] internal static extern bool GetClipCursor(out Rect r);
  [DllImport("user32.dll")] internal static extern bool RegisterHotKey(IntPtr h,int id,uint mod,uint key);
  [DllImport("user32.dll")] internal static extern bool UnregisterHotKey(IntPtr h,int id);
  [DllImport("shell32.dll")] internal static extern void SHChangeNotify(uint e,uint f,IntPtr a,IntPtr b);
  [DllImport("user32.dll",CharSet=CharSet.Unicode)] internal static extern IntPtr FindWindow(string c,string title);
  [DllImport("user32.dll")] internal static extern bool PostMessage(IntPtr h,uint m,IntPtr w,IntPtr l);
  [StructLayout(LayoutKind.Sequential)] internal struct WindowPos {internal IntPtr Window,After;internal int X,Y,Width,Height;internal uint Flags;}

  /// <summary>
  /// Returns true with the full monitor rectangle (not the work area) when a monitor's device name
  /// equals device. When allowPrimary is false, a monitor whose lowest flag bit is set is rejected.
  /// The callback always returns true, so enumeration never stops early, and the last matching
  /// monitor wins. With no match, bounds is all zeros and the result is false.
  /// </summary>
  internal static bool Display(string device,bool allowPrimary,out Rect bounds)
  {
    Rect found=new Rect();bool valid=false;
    // Enumeration runs synchronously inside this call, so found and valid are final by the time
    // bounds is assigned.
    EnumDisplayMonitors(IntPtr.Zero,IntPtr.Zero,delegate(IntPtr m,IntPtr dc,IntPtr r,IntPtr data)
    {
      MonitorInfo info=new MonitorInfo();info.Size=Marshal.SizeOf(typeof(MonitorInfo));
      if(GetMonitorInfo(m,ref info)&&info.Device==device&&(allowPrimary||(info.Flags&1)==0))
      {
        found=info.Monitor;valid=true;
      }
      return true;
    },IntPtr.Zero);
    bounds=found;return valid;
  }
}
