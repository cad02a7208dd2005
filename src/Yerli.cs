/*
 * Native declarations used by the capture code: process and handle calls for passing textures to
 * another process, a window check, DPI and monitor lookups, and the bridge from a DXGI device to a
 * WinRT device.
 */
using System.Runtime.InteropServices;

namespace BrilaLix;

static class Yerli
{
    public static readonly Guid IID_ItemInterop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    public static readonly Guid IID_Item = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    public static readonly Guid IID_DxgiAccess = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");

    /// <summary>
    /// Returns an HRESULT and a pointer to a WinRT device, on which the caller holds one reference.
    /// </summary>
    [DllImport("d3d11.dll")]
    public static extern int CreateDirect3D11DeviceFromDXGIDevice(
        nint dxgiDevice, out nint graphicsDevice);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromPoint(Nokta nokta, uint varsayilan);

    public struct Nokta { public int X, Y; }
    public static readonly nint DPI_MONITOR_BASINA_V2 = new(-4);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetProcessDpiAwarenessContext(nint baglam);

    /// <summary>
    /// Returns zero on failure; SetLastError lets the caller read the error code.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint OpenProcess(uint yetki, [MarshalAs(UnmanagedType.Bool)] bool miras, uint kimlik);

    /// <summary>
    /// Returns a pseudo-handle for the current process that does not need closing.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern nint GetCurrentProcess();

    /// <summary>
    /// Used both to copy a handle into another process and, with CLOSE_SOURCE and no target, to
    /// close a handle inside another process.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DuplicateHandle(
        nint kaynak, nint tutamac, nint hedef, out nint yeniTutamac,
        uint yetki, [MarshalAs(UnmanagedType.Bool)] bool miras, uint ayar);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseHandle(nint h);

    /// <summary>
    /// True only while the handle still names an existing window.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindow(nint h);
}
