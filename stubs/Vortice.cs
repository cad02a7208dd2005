// Stand-in for Vortice (Direct3D 11, DXGI) and SharpGen on Linux, with only the members the project calls:
// textures keep their description, copies and blits change no pixels, one adapter, numbered shared handles.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;
using Windows.Graphics.DirectX.Direct3D11;

namespace SharpGen.Runtime
{
    public readonly record struct Result(int Code)
    {
        public bool Success => Code >= 0;
        public void CheckError() => Marshal.ThrowExceptionForHR(Code);
    }

    public class ComObject : IDisposable
    {
        nint _p;
        public ComObject() { }
        public ComObject(nint p) => _p = p;
        // İşaretçi gerekince sahte COM nesnesi yapılır.
        public nint NativePointer => _p != 0 ? _p : _p = WinRT.Abi.Nesne(this);
        /// <summary>
        /// Any interface query succeeds here with a fresh object. SharpGen's QueryInterface throws
        /// when the interface is unsupported, so construction paths such as Olcekleyici never throw
        /// under this stub.
        /// </summary>
        public T QueryInterface<T>() where T : ComObject, new() => new();
        /// <summary>
        /// Releases nothing here; the real ComObject releases its native reference.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Vortice.Direct3D
{
    public enum FeatureLevel { Level_11_0, Level_11_1 }
    public enum DriverType { Unknown, Hardware }
}

namespace Vortice.DXGI
{
    public enum Format { B8G8R8A8_UNorm }
    [Flags] public enum SharedResourceFlags : uint { Write = 1, Read = 0x80000000 }
    public record struct SampleDescription(uint Count, uint Quality);
    public record struct Rational(uint Numerator, uint Denominator);
    public record struct AdapterDescription1(uint VendorId, uint DeviceId);

    public static class DXGI
    {
        public static T CreateDXGIFactory1<T>() where T : ComObject, new() => new();
    }

    public class IDXGIFactory1 : ComObject
    {
        // Tek kart vardır; ötesi DXGI_ERROR_NOT_FOUND.
        public Result EnumAdapters1(uint i, out IDXGIAdapter1 kart)
        {
            kart = new();
            return new(i == 0 ? 0 : unchecked((int)0x887A0002));
        }
    }

    public class IDXGIAdapter1 : ComObject
    {
        public AdapterDescription1 Description1 => new(0x1414, 0x8c);
    }

    // The WinRT device and surface of the stand-in are the DXGI device and the texture themselves.
    public class IDXGIDevice : ComObject, IDirect3DDevice;

    public class IDXGIResource1 : ComObject
    {
        static int _son = 0x1000;
        public nint CreateSharedHandle(object? guvenlik, SharedResourceFlags erisim, string? ad) => Interlocked.Add(ref _son, 4);
    }
}

namespace Vortice.Direct3D11
{
    public enum DeviceCreationFlags { BgraSupport }
    public enum ResourceUsage { Default }
    [Flags] public enum BindFlags { ShaderResource = 0x8, RenderTarget = 0x20 }
    [Flags] public enum ResourceOptionFlags { Shared = 0x2, SharedNTHandle = 0x800 }
    public enum VideoProcessorInputViewDimension { Texture2D }
    public enum VideoProcessorOutputViewDimension { Texture2D }

    public record struct Texture2DDescription(uint Width, uint Height, uint MipLevels, uint ArraySize, Format Format,
        SampleDescription SampleDescription, ResourceUsage Usage, BindFlags BindFlags, ResourceOptionFlags MiscFlags);

    public record struct VideoProcessorContentDescription(Rational InputFrameRate, uint InputWidth, uint InputHeight,
        Rational OutputFrameRate, uint OutputWidth, uint OutputHeight);
    public record struct VideoProcessorInputViewDescription(VideoProcessorInputViewDimension ViewDimension);
    public record struct VideoProcessorOutputViewDescription(VideoProcessorOutputViewDimension ViewDimension);
    public record struct VideoProcessorStream(bool Enable, ID3D11VideoProcessorInputView InputSurface);

    public static class D3D11
    {
        /// <summary>
        /// Ignores the adapter, driver type and feature levels, and always returns success. The
        /// real call can fail, for example when no hardware device is available.
        /// </summary>
        public static Result D3D11CreateDevice(IDXGIAdapter1? kart, DriverType tur, DeviceCreationFlags bayrak,
            FeatureLevel[] seviyeler, out ID3D11Device cihaz, out ID3D11DeviceContext baglam)
        {
            (cihaz, baglam) = (new(), new());
            return default;
        }
    }

    public class ID3D11Device : ComObject
    {
        public ID3D11Texture2D CreateTexture2D(in Texture2DDescription tanim) => new() { Description = tanim };
    }

    public class ID3D11DeviceContext : ComObject
    {
        public void Flush() { }
        public void CopyResource(ID3D11Texture2D hedef, ID3D11Texture2D kaynak) { }
    }

    public class ID3D11Texture2D : ComObject, IDirect3DSurface
    {
        public ID3D11Texture2D() { }
        public ID3D11Texture2D(nint p) : base(p) => Description = WinRT.Abi.Hedef<ID3D11Texture2D>(p).Description;
        public Texture2DDescription Description { get; init; }
    }

    public class ID3D11VideoDevice : ComObject
    {
        public ID3D11VideoProcessorEnumerator CreateVideoProcessorEnumerator(VideoProcessorContentDescription tanim) => new();
        public ID3D11VideoProcessor CreateVideoProcessor(ID3D11VideoProcessorEnumerator sayici, uint sira) => new();
        public ID3D11VideoProcessorInputView CreateVideoProcessorInputView(ID3D11Texture2D doku,
            ID3D11VideoProcessorEnumerator sayici, VideoProcessorInputViewDescription tanim) => new();
        public ID3D11VideoProcessorOutputView CreateVideoProcessorOutputView(ID3D11Texture2D doku,
            ID3D11VideoProcessorEnumerator sayici, VideoProcessorOutputViewDescription tanim) => new();
    }

    public class ID3D11VideoContext : ComObject
    {
        public Result VideoProcessorBlt(ID3D11VideoProcessor islemci, ID3D11VideoProcessorOutputView cikis, uint kare,
            uint sayi, VideoProcessorStream[] akislar) => default;
    }

    public class ID3D11VideoProcessorEnumerator : ComObject;
    public class ID3D11VideoProcessor : ComObject;
    public class ID3D11VideoProcessorInputView : ComObject;
    public class ID3D11VideoProcessorOutputView : ComObject;
}
