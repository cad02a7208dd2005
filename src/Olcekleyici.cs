/*
 * Scales a captured texture into one slot of a fixed ring of textures with the Direct3D 11 video
 * processor. The constructor gets the video interfaces from the given device and context. It
 * builds one processor for a single input size and a single output size, and makes one output view
 * per ring texture, so a slot number indexes the ring directly. Olcekle wraps each source texture
 * in a short-lived input view and blits it into that slot.
 */
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace BrilaLix;

/// <summary>
/// Tuvali Direct3D 11 video işlemcisiyle halka dokularının boyutuna çizer.
/// </summary>
sealed class Olcekleyici : IDisposable
{
    readonly ID3D11VideoDevice _video;
    readonly ID3D11VideoContext _videoBaglam;
    readonly ID3D11VideoProcessorEnumerator _sayici;
    readonly ID3D11VideoProcessor _islemci;
    readonly ID3D11VideoProcessorOutputView[] _cikis;

    // Aygıt yapamıyorsa atar; HalkaKur bunu karşılar.
    public Olcekleyici(ID3D11Device cihaz, ID3D11DeviceContext baglam, int genislik, int yukseklik,
        ID3D11Texture2D[] halka, int cGen, int cYuk, int fps)
    {
        _video = cihaz.QueryInterface<ID3D11VideoDevice>();
        _videoBaglam = baglam.QueryInterface<ID3D11VideoContext>();
        _sayici = _video.CreateVideoProcessorEnumerator(new VideoProcessorContentDescription
        {
            InputFrameRate = new Rational((uint)fps, 1), InputWidth = (uint)genislik, InputHeight = (uint)yukseklik,
            OutputFrameRate = new Rational((uint)fps, 1), OutputWidth = (uint)cGen, OutputHeight = (uint)cYuk,
        });
        _islemci = _video.CreateVideoProcessor(_sayici, 0);
        var tanim = new VideoProcessorOutputViewDescription { ViewDimension = VideoProcessorOutputViewDimension.Texture2D };
        _cikis = halka.Select(d => _video.CreateVideoProcessorOutputView(d, _sayici, tanim)).ToArray();
    }

    public void Olcekle(ID3D11Texture2D kaynak, int slot)
    {
        using var giris = _video.CreateVideoProcessorInputView(kaynak, _sayici,
            new VideoProcessorInputViewDescription { ViewDimension = VideoProcessorInputViewDimension.Texture2D });
        // CheckError turns a failing HRESULT from the blit into an exception. The slot must lie
        // within the ring, or indexing _cikis throws.
        _videoBaglam.VideoProcessorBlt(_islemci, _cikis[slot], 0, 1,
            [new VideoProcessorStream { Enable = true, InputSurface = giris }]).CheckError();
    }

    public void Dispose()
    {
        // Views go first, then the processor and the enumerator: the reverse of creation.
        foreach (var v in _cikis) v.Dispose();
        _islemci.Dispose();
        _sayici.Dispose();
        _videoBaglam.Dispose();
        _video.Dispose();
    }
}
