// Stand-in for Windows.Graphics.Capture and WinRT on Linux, with only the members the project calls. A window is
// the file "pencere-<hwnd>", a monitor "ekran-<handle>"; each line "W H" is a redraw; deleting it closes the item.
using System.Diagnostics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Security.Authorization.AppCapabilityAccess;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<T> AsTask<T>(this Task<T> islem) => islem;
    }
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        /// <summary>
        /// Always true in this stub; the real ApiInformation checks the installed Windows metadata.
        /// </summary>
        public static bool IsPropertyPresent(string tur, string ad) => true;
    }
}

namespace Windows.Security.Authorization.AppCapabilityAccess
{
    public enum AppCapabilityAccessStatus { Allowed }
}

namespace Windows.Graphics
{
    public record struct SizeInt32(int Width, int Height);
}

namespace Windows.Graphics.DirectX
{
    public enum DirectXPixelFormat { B8G8R8A8UIntNormalized }
}

namespace Windows.Graphics.DirectX.Direct3D11
{
    public interface IDirect3DDevice : IDisposable;
    public interface IDirect3DSurface;
}

namespace Windows.Graphics.Capture
{
    public enum GraphicsCaptureAccessKind { Borderless }

    public static class GraphicsCaptureAccess
    {
        /// <summary>
        /// Always Allowed here, while the real request can be denied.
        /// </summary>
        public static Task<AppCapabilityAccessStatus> RequestAccessAsync(GraphicsCaptureAccessKind tur) =>
            Task.FromResult(AppCapabilityAccessStatus.Allowed);
    }

    public sealed class GraphicsCaptureItem(string dosya)
    {
        internal string Dosya => dosya;
        public SizeInt32 Size { get; } = Boy(File.ReadLines(dosya).First());
        public event TypedEventHandler<GraphicsCaptureItem, object>? Closed;
        internal void Kapat() => Closed?.Invoke(this, null!);
        public static GraphicsCaptureItem FromAbi(nint p) => WinRT.Abi.Hedef<GraphicsCaptureItem>(p);

        internal static SizeInt32 Boy(string satir)
        {
            var p = satir.Split(' ');
            return new(int.Parse(p[0]), int.Parse(p[1]));
        }
    }

    public sealed class GraphicsCaptureSession(Direct3D11CaptureFramePool havuz, GraphicsCaptureItem oge) : IDisposable
    {
        public bool IsBorderRequired { get; set; }
        public void StartCapture() => havuz.Izle(oge);
        /// <summary>
        /// Does nothing here; disposing a real session stops the capture. In this stub, frames stop
        /// only when the pool is disposed.
        /// </summary>
        public void Dispose() { }
    }

    public sealed record Direct3D11CaptureFrame(SizeInt32 ContentSize, TimeSpan SystemRelativeTime, IDirect3DSurface Surface)
        : IDisposable
    {
        /// <summary>
        /// The real frame's Dispose returns its buffer to the pool; here it does nothing.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable
    {
        ID3D11Texture2D _yuzey = null!;
        Direct3D11CaptureFrame? _kare;
        bool _bitti;

        public event TypedEventHandler<Direct3D11CaptureFramePool, object>? FrameArrived;

        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice cihaz, DirectXPixelFormat bicim,
            int sayi, SizeInt32 boy) => new() { _yuzey = Yuzey(boy) };

        /// <summary>
        /// The device, format and buffer count are ignored here; only the size is kept.
        /// </summary>
        public void Recreate(IDirect3DDevice cihaz, DirectXPixelFormat bicim, int sayi, SizeInt32 boy) => _yuzey = Yuzey(boy);

        // Yüzey, havuz boyunda bir dokudur.
        static ID3D11Texture2D Yuzey(SizeInt32 boy) => new() { Description = new() { Width = (uint)boy.Width, Height = (uint)boy.Height } };

        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem oge) => new(this, oge);

        public Direct3D11CaptureFrame? TryGetNextFrame() => Interlocked.Exchange(ref _kare, null);

        public void Dispose() => _bitti = true;

        // Her tam satır, şimdiki zamanla bir karedir.
        internal async void Izle(GraphicsCaptureItem oge)
        {
            for (var okunan = 0; !_bitti; await Task.Delay(10))
            {
                string[] satirlar;
                try { satirlar = File.ReadAllText(oge.Dosya).Split('\n'); }
                catch (FileNotFoundException) { oge.Kapat(); return; }
                for (; okunan < satirlar.Length - 1 && !_bitti; okunan++)
                {
                    _kare = new(GraphicsCaptureItem.Boy(satirlar[okunan]), Stopwatch.GetElapsedTime(0), _yuzey);
                    FrameArrived?.Invoke(this, null!);
                }
            }
        }
    }
}

namespace WinRT
{
    public sealed record IObjectReference(nint ThisPtr);

    public static class ActivationFactory
    {
        public static IObjectReference Get(string tur, Guid iid) => new(Abi.Fabrika);
    }

    public static class MarshalInterface<T>
    {
        public static T FromAbi(nint p) => Abi.Hedef<T>(p);
        public static nint FromManaged(T nesne) => ((ComObject)(object)nesne!).NativePointer;
    }

    // Sahte COM nesnesi: [vtablo, GCHandle], sayımsız. Temel vtablonun 3. yeri (GetInterface) nesnenin kendisidir.
    static unsafe class Abi
    {
        static readonly nint Temel = Tablo((nint)(delegate* unmanaged<nint, Guid*, nint*, int>)&Qi);
        internal static readonly nint Fabrika = Nesne(null, Tablo(
            (nint)(delegate* unmanaged<nint, nint, Guid*, nint*, int>)&Pencere,
            (nint)(delegate* unmanaged<nint, nint, Guid*, nint*, int>)&Ekran));

        static nint Tablo(params nint[] ek)
        {
            var t = (nint*)NativeMemory.Alloc((nuint)(3 + ek.Length), (nuint)sizeof(nint));
            t[0] = (nint)(delegate* unmanaged<nint, Guid*, nint*, int>)&Qi;
            t[1] = t[2] = (nint)(delegate* unmanaged<nint, uint>)&Say;
            ek.CopyTo(new Span<nint>(t + 3, ek.Length));
            return (nint)t;
        }

        internal static nint Nesne(object? o, nint tablo = 0)
        {
            var p = (nint*)NativeMemory.Alloc(2, (nuint)sizeof(nint));
            p[0] = tablo != 0 ? tablo : Temel;
            p[1] = GCHandle.ToIntPtr(GCHandle.Alloc(o));
            return (nint)p;
        }

        internal static T Hedef<T>(nint p) => (T)GCHandle.FromIntPtr(((nint*)p)[1]).Target!;

        [UnmanagedCallersOnly] static int Qi(nint p, Guid* iid, nint* c) { *c = p; return 0; }
        [UnmanagedCallersOnly] static uint Say(nint p) => 1;
        [UnmanagedCallersOnly] static int Pencere(nint p, nint h, Guid* iid, nint* c) => Oge($"pencere-{h}", c);
        [UnmanagedCallersOnly] static int Ekran(nint p, nint h, Guid* iid, nint* c) => Oge($"ekran-{h}", c);

        static int Oge(string dosya, nint* c)
        {
            if (!File.Exists(dosya)) return unchecked((int)0x80070057); // E_INVALIDARG
            *c = Nesne(new GraphicsCaptureItem(dosya));
            return 0;
        }
    }
}
