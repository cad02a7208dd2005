/*
 * Turns each frame of the capture pool into one ring slot. KareGeldi works under _kilit: it
 * follows content-size changes and rebuilds the ring and pool once a size settles. It then applies
 * the rate limit, takes a free slot, copies or scales the frame's texture into it and hands it to
 * KareGonder. OgeOlustur and DokuAl call COM vtable slots directly.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace BrilaLix;

sealed unsafe partial class Yakalayici
{
    // Öğe, IGraphicsCaptureItemInterop fabrikasıyla tutamaçtan yapılır.
    static GraphicsCaptureItem OgeOlustur(Kaynak kaynak)
    {
        var fabrika = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem", Yerli.IID_ItemInterop);
        var iid = Yerli.IID_Item;
        nint oge;
        // 3: CreateForWindow, 4: CreateForMonitor
        var yap = (delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)(*(nint**)fabrika.ThisPtr)[kaynak.Ekran ? 4 : 3];
        Marshal.ThrowExceptionForHR(yap(fabrika.ThisPtr, kaynak.Tutamac, &iid, &oge));
        try { return GraphicsCaptureItem.FromAbi(oge); }
        finally { Marshal.Release(oge); }
    }

    void KareGeldi(Direct3D11CaptureFramePool havuz, object _)
    {
        using var kare = havuz.TryGetNextFrame();
        if (kare is null) return;
        lock (_kilit)
        {
            if (_bitti) return;
            _gelen++;
            // TimeSpan ticks are 100 ns, so dividing by 10 gives microseconds: 1.5 s is 15,000,000
            // ticks and 1,500,000 µs.
            var damgaUs = kare.SystemRelativeTime.Ticks / 10;
            var boy = kare.ContentSize;
            if (boy.Width != _gen || boy.Height != _yuk)
            {
                var bekleyen = boy.Width == _bekGen && boy.Height == _bekYuk;
                // Until one frame has matched the ring size, any other size rebuilds at once.
                // After that, a new size first becomes pending and rebuilds only when it is seen
                // again at least 100,000 µs later. For example, 300x100 becomes pending at 0 µs;
                // seen again at 50,000 µs, it is still sent with the old ring; seen at 120,000 µs,
                // it triggers a rebuild.
                if (!_boyKesin || (bekleyen && damgaUs - _bekUs >= 100_000))
                {
                    // Bu karenin yüzeyi eski boyda; kare atlanır.
                    HalkaKur(boy.Width, boy.Height);
                    havuz.Recreate(_winrtCihaz, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, boy);
                    return;
                }
                if (!bekleyen) (_bekGen, _bekYuk, _bekUs) = (boy.Width, boy.Height, damgaUs);
            }
            else
            {
                // A frame of ring size clears the pending size, so a brief excursion to another
                // size must restart its 100 ms wait.
                _boyKesin = true;
                _bekGen = _bekYuk = 0;
            }

            if (!Hiz.KareAlinsinMi(damgaUs, ref _sonrakiUs, _aralikUs)) return;
            var slot = BosSlot();
            if (slot < 0) { _slotYok++; return; }

            using var doku = DokuAl(kare.Surface);
            if (_olcek is not null) _olcek.Olcekle(doku, slot);
            else _baglam.CopyResource(_halka[slot], doku);
            _alinan++;
            KareGonder(slot, damgaUs);
        }
    }

    // Yüzeyin D3D11 dokusu IDirect3DDxgiInterfaceAccess.GetInterface (3) ile alınır.
    static ID3D11Texture2D DokuAl(IDirect3DSurface yuzey)
    {
        var abi = MarshalInterface<IDirect3DSurface>.FromManaged(yuzey);
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(abi, in Yerli.IID_DxgiAccess, out var erisim));
        Marshal.Release(abi);
        var iid = typeof(ID3D11Texture2D).GUID;
        nint doku;
        var hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)(*(nint**)erisim)[3])(erisim, &iid, &doku);
        // The access pointer is released before its HRESULT is checked, so it is not kept when
        // GetInterface fails.
        Marshal.Release(erisim);
        Marshal.ThrowExceptionForHR(hr);
        return new ID3D11Texture2D(doku);
    }
}
