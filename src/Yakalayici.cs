/*
 * Captures one window or screen through Windows.Graphics.Capture and hands its frames to another
 * process as shared Direct3D 11 textures. The constructor opens the target process and builds the
 * device and capture item. Baslat then builds a ring of four shared textures, duplicates their NT
 * handles into the target, and starts capture and two timers. Messages go out through the text
 * callback: "T" announces a ring texture, "F" a filled slot with its timestamp, and "S" the
 * per-second counters. The target returns slots through Birakildi, matched by generation, and all
 * ring and counter state is shared under _kilit between the capture, timer and calling threads.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Foundation;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.DirectX;
using Windows.Security.Authorization.AppCapabilityAccess;
using WinRT;

namespace BrilaLix;

/// <summary>
/// Tek kaynağı yakalar; kareleri paylaşımlı GPU dokularına çizip hedef kabuğa iletir.
/// </summary>
sealed partial class Yakalayici : IDisposable
{
    /// <summary>
    /// The device and its immediate context; every copy into the ring and each Flush goes through
    /// this pair.
    /// </summary>
    readonly ID3D11Device _cihaz;
    readonly ID3D11DeviceContext _baglam;
    readonly IDirect3DDevice _winrtCihaz;
    readonly GraphicsCaptureItem _oge;
    /// <summary>
    /// Handle to the target process, opened with duplicate-handle rights; it is needed both to give
    /// textures to that process and later to close them inside it.
    /// </summary>
    readonly nint _hedefSurec;
    readonly Kaynak _kaynak;
    readonly Action<string> _yaz;
    /// <summary>
    /// Guards the ring, free flags, generation, timestamps and counters against the frame-pool,
    /// timer and calling threads.
    /// </summary>
    readonly object _kilit = new();

    Direct3D11CaptureFramePool? _havuz;
    GraphicsCaptureSession? _oturum;

    // Halka: hedefe verilen GPU dokuları.
    ID3D11Texture2D[] _halka = new ID3D11Texture2D[4];
    /// <summary>
    /// Handle values that are valid only inside the target process, one per ring slot, in the same
    /// order as _halka.
    /// </summary>
    nint[] _hedefHandle = new nint[4];
    /// <summary>
    /// Handle groups from replaced rings that are waiting for their delayed close; Dispose closes
    /// any group still listed.
    /// </summary>
    readonly List<nint[]> _eskiHandle = new();
    /// <summary>
    /// True while the target does not hold the slot; it is set on creation and by Birakildi, and
    /// cleared by KareGonder.
    /// </summary>
    readonly bool[] _bos = new bool[4];
    /// <summary>
    /// Slot of the last sent frame, or -1 when nothing has been sent in the current generation.
    /// </summary>
    int _sonSlot = -1;

    /// <summary>
    /// Last sent timestamp in microseconds; starting at long.MinValue lets the first frame's own
    /// timestamp pass through unchanged.
    /// </summary>
    long _sonDamgaUs = long.MinValue;
    /// <summary>
    /// Frame interval in microseconds; at 30 fps this is 33_333.
    /// </summary>
    readonly long _aralikUs;
    long _sonrakiUs;

    // Bekçi: bir saniye yeni kare gitmezse son kare yeniden iletilir.
    Timer? _tekrar;
    /// <summary>
    /// Stopwatch ticks at the last send, so Tekrarla can advance a repeated frame's timestamp by
    /// the real elapsed time.
    /// </summary>
    long _sonGidisTik;
    bool _bitti;
    /// <summary>
    /// Counters printed in the S line and zeroed each second by the counter timer.
    /// </summary>
    int _gelen, _alinan, _slotYok;
    Timer? _sayac;

    int _bekGen, _bekYuk;
    long _bekUs;

    // Tuval kutudan büyükse oranı korunarak küçültülüp iletilir.
    int _nesil;
    readonly int _kutuGen, _kutuYuk, _fps;
    Olcekleyici? _olcek;
    int _gen, _yuk;     // tuval
    int _cGen, _cYuk;   // hedef doku
    bool _boyKesin;

    public Yakalayici(Kaynak kaynak, uint hedefSurecId, int fps, int kutuGen, int kutuYuk, Adaptor? adaptor, Action<string> yaz)
    {
        _yaz = yaz;
        // Rejects zero or negative fps before it is used as the divisor for the interval.
        if (fps <= 0) throw new ArgumentOutOfRangeException(nameof(fps));
        _fps = fps;
        _aralikUs = 1_000_000 / _fps;
        (_kutuGen, _kutuYuk) = (kutuGen, kutuYuk);
        // Only the duplicate-handle right is requested, which is what DuplicateHandle needs both
        // to give handles and to close them.
        _hedefSurec = Yerli.OpenProcess(0x0040 /*DUP_HANDLE*/, false, hedefSurecId);
        if (_hedefSurec == nint.Zero) throw new InvalidOperationException("hedef süreç açılamadı");

        (_cihaz, _baglam) = CihazKur(adaptor);
        using var dxgi = _cihaz.QueryInterface<IDXGIDevice>();
        // The WinRT capture API needs an IDirect3DDevice, so the DXGI view of the same device is
        // wrapped; a failing HRESULT is thrown as an exception.
        Marshal.ThrowExceptionForHR(Yerli.CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var abi));
        _winrtCihaz = MarshalInterface<IDirect3DDevice>.FromAbi(abi);
        // The raw pointer returned by the native call is released once it has been wrapped.
        Marshal.Release(abi);
        _kaynak = kaynak;
        _oge = OgeOlustur(kaynak);
        // When the item closes, the session ends once through Bitir.
        _oge.Closed += (_, _) => Bitir("kapandi");
    }

    // Kart verilmişse üretici ve aygıt kimliğiyle aranır; bulunamazsa varsayılan donanım kullanılır.
    static (ID3D11Device, ID3D11DeviceContext) CihazKur(Adaptor? adaptor)
    {
        // Level 11.1 is tried first, with 11.0 as the fallback.
        var seviyeler = new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
        IDXGIAdapter1? kart = null;
        if (adaptor is not null)
            using (var fabrika = DXGI.CreateDXGIFactory1<IDXGIFactory1>())
                for (uint i = 0; fabrika.EnumAdapters1(i, out var a).Success; i++)
                {
                    var tan = a.Description1;
                    if (tan.VendorId == adaptor.Uretici && tan.DeviceId == adaptor.Aygit)
                    {
                        kart = a;
                        break;
                    }
                    // Adapters that do not match are released right away; the matching one is kept
                    // until the device has been created.
                    a.Dispose();
                }

        // Direct3D requires the Unknown driver type with an explicit adapter; Hardware is valid
        // only with a null adapter.
        var tur = kart is not null
            ? DriverType.Unknown
            : DriverType.Hardware;
        // BGRA support matches the B8G8R8A8 format used by the capture pool and the ring;
        // CheckError throws on failure.
        D3D11.D3D11CreateDevice(kart, tur, DeviceCreationFlags.BgraSupport, seviyeler, out ID3D11Device cihaz, out ID3D11DeviceContext baglam)
            .CheckError();
        kart?.Dispose();
        return (cihaz, baglam);
    }

    public void Baslat()
    {
        // The ring is built before the pool exists, so the target has its textures before the
        // first F line.
        lock (_kilit) HalkaKur(_oge.Size.Width, _oge.Size.Height);

        // A free-threaded pool with two buffers raises FrameArrived on a worker thread, so no
        // dispatcher is needed.
        _havuz = Direct3D11CaptureFramePool.CreateFreeThreaded(
            _winrtCihaz, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _oge.Size);
        _oturum = _havuz.CreateCaptureSession(_oge);
        // Hiding the border is best effort: the property exists only on newer systems, the access
        // request waits up to two seconds, and any failure is swallowed so capture still starts.
        try
        {
            if (Windows.Foundation.Metadata.ApiInformation.IsPropertyPresent(
                    "Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired"))
            {
                GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless).AsTask().Wait(2000);
                _oturum.IsBorderRequired = false;
            }
        }
        catch { }

        // Created disarmed; KareGonder arms it for a single shot each time a frame is sent.
        _tekrar = new Timer(_ => Tekrarla(), null, Timeout.Infinite, Timeout.Infinite);
        _havuz.FrameArrived += KareGeldi;
        _oturum.StartCapture();
        // Every second, ends the session if the captured window handle is no longer a window
        // (screens are skipped); otherwise prints and resets the counters.
        _sayac = new Timer(_ =>
        {
            if (!_kaynak.Ekran && !Yerli.IsWindow(_kaynak.Tutamac)) { Bitir("kapandi"); return; }
            lock (_kilit)
            {
                if (_bitti) return;
                _yaz($"S {_gelen} {_alinan} {_slotYok}");
                _gelen = _alinan = _slotYok = 0;
            }
        }, null, 1000, 1000);
    }

    // Çağıranlar kilit altında girer.
    void KareGonder(int slot, long damgaUs)
    {
        _baglam.Flush();                 // pikseller işaretçi bildirilmeden önce yerleşsin
        // The slot counts as held by the target until Birakildi returns it.
        _bos[slot] = false;
        _sonSlot = slot;
        damgaUs = Math.Max(damgaUs, _sonDamgaUs + 1); // damgalar hep artar
        _sonDamgaUs = damgaUs;
        _sonGidisTik = Stopwatch.GetTimestamp();
        _yaz($"F {_nesil} {slot} {damgaUs}");
        _tekrar!.Change(1000, Timeout.Infinite); // bir saniye yeni kare gitmezse yeniden iletilir
    }

    void Tekrarla()
    {
        lock (_kilit)
        {
            // Nothing is repeated after shutdown or before the first frame of this generation.
            if (_bitti || _sonSlot < 0) return;

            // If the target has already released the last slot, that slot still holds the last
            // frame and is resent as is; otherwise its content is copied into another free slot.
            var slot = _bos[_sonSlot] ? _sonSlot : BosSlot();
            // With every slot held, the watchdog rearms and tries again a second later.
            if (slot < 0) { _tekrar!.Change(1000, Timeout.Infinite); return; }

            if (slot != _sonSlot)
                _baglam.CopyResource(_halka[slot], _halka[_sonSlot]);

            // Ticks since the last send, converted to microseconds; after 1.2 s the repeated frame
            // carries the last timestamp plus 1_200_000.
            var gec = (Stopwatch.GetTimestamp() - _sonGidisTik) * 1_000_000 / Stopwatch.Frequency;
            KareGonder(slot, _sonDamgaUs + gec);
        }
    }

    int BosSlot()
    {
        // Scans the slots after the last one and wraps around; with _sonSlot 2 the order is 3, 0,
        // 1, 2, so the last slot is tried last.
        for (var i = 1; i <= 4; i++)
        {
            var s = (_sonSlot + i) % 4;
            if (_bos[s]) return s;
        }
        return -1; // hepsi kabuğun elinde
    }

    // Kabuk bir slotu bıraktığında bildirir.
    public void Birakildi(int nesil, int slot)
    {
        // Releases from an older generation or outside 0..3 are ignored, because those slots are
        // not in the current ring.
        lock (_kilit)
            if (nesil == _nesil && slot is >= 0 and < 4) _bos[slot] = true;
    }

    /// <summary>
    /// Halkayı şimdiki tuvale göre kurar. Tuval kutuyu aşarsa dokular orantılı küçültülür
    /// ve ölçekleyici devreye girer.
    /// </summary>
    void HalkaKur(int genislik, int yukseklik)
    {
        (int g, int y) = Boyut.Sigdir(genislik, yukseklik, _kutuGen, _kutuYuk);
        // Any existing scaler is dropped; it is rebuilt below when the canvas and texture sizes
        // differ.
        _olcek?.Dispose();
        _olcek = null;
        // Sigdir example: a 3840x2160 canvas in a 1920x1080 box gives 1920x1080, and odd results
        // round down to even.
        _gen = genislik; _yuk = yukseklik;

        // Small changes keep the current ring, so the target keeps its handles: if the fitted size
        // is within 8 pixels of the textures, only a scaler from the new canvas size to the old
        // texture size is made.
        if (_boyKesin && Boyut.AyniSayilir(g, y, _cGen, _cYuk))
        {
            // An exact match needs neither a scaler nor a rebuild.
            if (_cGen == genislik && _cYuk == yukseklik) return;
            try
            {
                _olcek = new Olcekleyici(_cihaz, _baglam, genislik, yukseklik, _halka, _cGen, _cYuk, _fps);
                return;
            }
            catch { /* olmazsa halka yeniden kurulur */ }
        }

        // The old handles inside the target are kept here and closed only after a delay.
        var eski = _hedefHandle;
        foreach (var t in _halka) t?.Dispose();
        _nesil++;
        _sonSlot = -1; // eski nesil slotları geçersiz; Tekrarla onları kullanmamalı
        (_cGen, _cYuk) = (g, y);
        _halka = new ID3D11Texture2D[4];
        _hedefHandle = new nint[4];

        for (var i = 0; i < 4; i++)
        {
            // Each texture can be shared through an NT handle and used both as shader input and as
            // a render target.
            var doku = _cihaz.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)g, Height = (uint)y, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
                MiscFlags = ResourceOptionFlags.Shared | ResourceOptionFlags.SharedNTHandle,
            });
            _halka[i] = doku;

            using var paylasim = doku.QueryInterface<IDXGIResource1>();
            // The NT handle is made in this process, duplicated into the target with the same
            // access, and then closed here, so only the copy in the target stays open.
            var tutamac = paylasim.CreateSharedHandle(null,
                Vortice.DXGI.SharedResourceFlags.Read | Vortice.DXGI.SharedResourceFlags.Write, null);
            var verildi = Yerli.DuplicateHandle(Yerli.GetCurrentProcess(), tutamac, _hedefSurec, out var hedef, 0,
                    false, 0x00000002 /*SAME_ACCESS*/);
            Yerli.CloseHandle(tutamac);
            // A failed duplication aborts the rebuild with an exception.
            if (!verildi) throw new InvalidOperationException("doku kabuğa verilemedi");
            _hedefHandle[i] = hedef;
            _bos[i] = true;
            // The handle goes out in hex and is valid only inside the target process.
            _yaz($"T {_nesil} {i} {hedef.ToInt64():x} {g} {y}");
        }
        // When the canvas had to be shrunk, frames are scaled into the ring.
        if (g != genislik || y != yukseklik)
            _olcek = new Olcekleyici(_cihaz, _baglam, genislik, yukseklik, _halka, g, y, _fps);

        // The old group is closed inside the target two seconds later, under the lock.
        if (eski.Any(x => x != nint.Zero))
        {
            _eskiHandle.Add(eski);
            Task.Delay(2000)
                .ContinueWith(_ =>
                {
                    // If Dispose already took this group, it has closed these handles and they
                    // must not be closed twice.
                    // Closed under the lock, so Dispose cannot close the process handle meanwhile.
                    lock (_kilit) { if (_eskiHandle.Remove(eski)) HandleKapat(eski); }
                });
        }
    }

    /// <summary>Hedef süreçteki tutamaç kopyalarını DUPLICATE_CLOSE_SOURCE ile kapatır.</summary>
    void HandleKapat(nint[] tutamaclar)
    {
        // DuplicateHandle with a zero target process and CLOSE_SOURCE closes the handle inside the
        // target process without making a copy; zero entries are skipped.
        foreach (var tutamac in tutamaclar)
            if (tutamac != nint.Zero)
                Yerli.DuplicateHandle(_hedefSurec, tutamac, nint.Zero, out _, 0,
                    false, 0x00000001 /*CLOSE_SOURCE*/);
    }

    public event Action<string>? Bitti;

    void Bitir(string neden)
    {
        // Only the first call raises Bitti, and the event runs outside the lock.
        lock (_kilit) { if (_bitti) return; _bitti = true; }
        Bitti?.Invoke(neden);
    }

    public void Dispose()
    {
        // _bitti önce konur ki zamanlayıcılar işi bıraksın.
        lock (_kilit) _bitti = true;
        // Timers stop before any resources go away; failures while disposing the session and pool
        // are ignored.
        _sayac?.Dispose();
        _tekrar?.Dispose();
        try { _oturum?.Dispose(); } catch { }
        try { _havuz?.Dispose(); } catch { }
        nint[][] eski;
        // Pending groups are taken under the lock, so a delayed close that runs later finds its
        // group gone and does not close it twice.
        lock (_kilit) { eski = _eskiHandle.ToArray(); _eskiHandle.Clear(); }
        foreach (var grup in eski) HandleKapat(grup);
        // Next the current ring's handles in the target are closed, then the local textures and
        // devices; the target process handle is closed last because HandleKapat needs it.
        HandleKapat(_hedefHandle);
        _olcek?.Dispose();
        foreach (var t in _halka) t?.Dispose();
        _winrtCihaz.Dispose();
        _baglam.Dispose();
        _cihaz.Dispose();
        Yerli.CloseHandle(_hedefSurec);
    }
}
