/*
 * Sets the window's dark title bar through the DWM API once the window has a native handle, trying
 * the newer attribute id first and falling back to the older one.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace StemCellResearch.Controls;

/// <summary>Asks Windows (DWM) for the dark title bar, so the frame matches the dark theme.</summary>
public static class DarkTitleBar
{
    const int ImmersiveDarkMode = 20, ImmersiveDarkModeBefore20H1 = 19;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    public static void Apply(Window window)
    {
        IntPtr hwnd = new WindowInteropHelper(window).Handle;
        // Before the window has a native handle this is zero, so calling Apply too early does
        // nothing.
        if (hwnd == IntPtr.Zero) return;
        int on = 1;
        try
        {
            // A nonzero HRESULT means the id was refused, so the older id is tried; if that also
            // fails, or dwmapi is absent, the frame stays light.
            if (DwmSetWindowAttribute(hwnd, ImmersiveDarkMode, ref on, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, ImmersiveDarkModeBefore20H1, ref on, sizeof(int));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
