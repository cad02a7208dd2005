/*
 * Drives Yakalayici in process against window files. Each Pencere helper writes a fresh
 * pencere-<n> file, starts capture on it, and collects every output line in a queue. Ciz appends a
 * redraw line, and Bekle polls the queue. Parallel test runs are disabled for the whole assembly.
 */
using System.Collections.Concurrent;
using BrilaLix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Stand-in pencere dosyası üzerinde Yakalayici; her satır bir yeniden çizimdir.
public sealed class YakalayiciTestleri
{
    /// <summary>
    /// Each Pencere takes the next handle, so its file name differs from every earlier one.
    /// </summary>
    static int _son = 7000;

    sealed class Pencere : IDisposable
    {
        public readonly string Dosya;
        public readonly Yakalayici Y;
        readonly ConcurrentQueue<string> _satirlar = new();

        public Pencere(string boy, int fps = 60, int kutuGen = 0, int kutuYuk = 0, Adaptor? adaptor = null)
        {
            var tutamac = Interlocked.Increment(ref _son);
            Dosya = $"pencere-{tutamac}";
            File.WriteAllText(Dosya, boy + "\n");
            Y = new Yakalayici(new Kaynak(tutamac, false), (uint)Environment.ProcessId, fps, kutuGen, kutuYuk, adaptor, _satirlar.Enqueue);
            Y.Baslat();
        }

        public void Ciz(string boy) => File.AppendAllText(Dosya, boy + "\n");

        // Koşul tutana dek (en çok 5 s) bekler; satırları verir.
        public string[] Bekle(Func<string[], bool> kosul)
        {
            // 500 rounds of 10 ms make the 5 s limit. The lines are returned even if the condition
            // never held, so asserts fail instead of hanging.
            for (var i = 0; i < 500 && !kosul(_satirlar.ToArray()); i++) Thread.Sleep(10);
            return _satirlar.ToArray();
        }

        public void Dispose()
        {
            Y.Dispose();
            File.Delete(Dosya);
        }
    }

    static string[] Ile(string[] satirlar, string bas) => satirlar.Where(s => s.StartsWith(bas)).ToArray();

    [Fact]
    public void Pencere_secilen_kartta_dort_T_sonra_F_verir()
    {
        using var p = new Pencere("200 100", adaptor: new Adaptor(0x1414, 0x8c));
        var s = p.Bekle(s => Ile(s, "F ").Length > 0);
        // Generation 1 announces four T lines, one per ring slot, before its first F.
        Assert.Equal(4, Ile(s, "T 1 ").Length);
        Assert.All(Ile(s, "T "), t => Assert.EndsWith(" 200 100", t));
        Assert.StartsWith("F 1 0 ", Ile(s, "F ")[0]);
    }

    [Fact]
    public void Hizdan_fazla_kare_atilir()
    {
        // At 1 fps, three lines arriving together give "S 3 1 0": three arrived, one taken, and a
        // zero last field, the field summed as slotYok below.
        using var p = new Pencere("200 100\n200 100\n200 100", fps: 1); // üç kare bir arada
        var s = p.Bekle(s => Ile(s, "S ").Length > 0);
        Assert.Equal("S 3 1 0", Ile(s, "S ")[0]);
    }

    [Fact]
    public void Kutudan_buyuk_tuval_olceklenip_gider()
    {
        // 401x201 fitted into a 100x100 box keeps the ratio and rounds to even sizes, giving
        // 100x50.
        using var p = new Pencere("401 201", kutuGen: 100, kutuYuk: 100);
        var s = p.Bekle(s => Ile(s, "F ").Length > 0);
        Assert.All(Ile(s, "T "), t => Assert.EndsWith(" 100 50", t));
        Assert.Single(Ile(s, "F "));
    }

    [Fact]
    public void Yeni_boy_yeni_nesil_getirir_sekiz_piksel_icinde_getirmez()
    {
        using var p = new Pencere("200 100");
        p.Bekle(s => Ile(s, "F 1").Length > 0);
        p.Ciz("300 100\n300 100");        // bekleyen boy; 100 ms dolmadan halka kalır
        Thread.Sleep(150);
        Assert.Empty(Ile(p.Bekle(_ => true), "T 2 "));
        p.Ciz("300 100");                 // 100 ms sonra: halka yeniden kurulur
        var s = p.Bekle(s => Ile(s, "T 2 ").Length == 4);
        Assert.All(Ile(s, "T 2 "), t => Assert.EndsWith(" 300 100", t));

        // 304 is 4 px from 300, within the 8 px that AyniSayilir accepts. So after 100 ms the
        // generation-2 ring is kept, F 2 lines continue, and no T 3 appears.
        p.Ciz("304 100");
        Thread.Sleep(150);
        p.Ciz("304 100");                 // yalnız ölçekleyici değişir
        p.Ciz("304 100");
        s = p.Bekle(s => Ile(s, "F 2 ").Length >= 2);
        Assert.True(Ile(s, "F 2 ").Length >= 2);
        Assert.Empty(Ile(s, "T 3 "));
    }

    [Fact]
    public void Birakilan_slot_bosalir_eski_nesil_yok_sayilir_dolu_halka_slotYok_sayar()
    {
        using var p = new Pencere("200 100");
        // Three more redraws, 30 ms apart, fill all four slots while none is released.
        for (var i = 0; i < 3; i++) { Thread.Sleep(30); p.Ciz("200 100"); }
        p.Bekle(s => Ile(s, "F ").Length == 4);
        // Generation 0 does not match the current 1, so slot 2 stays taken and the next frame
        // finds no free slot.
        p.Y.Birakildi(0, 2);              // eski nesil
        p.Ciz("200 100");
        var slotYok = (string[] s) => Ile(s, "S ").Sum(x => int.Parse(x.Split(' ')[3]));
        var s = p.Bekle(s => slotYok(s) > 0);
        Assert.Equal((4, 1), (Ile(s, "F ").Length, slotYok(s)));
        // Releasing slot 2 in generation 1 lets the next frame reuse it, giving the slot order
        // 0,1,2,3,2.
        p.Y.Birakildi(1, 2);
        p.Ciz("200 100");
        s = p.Bekle(s => Ile(s, "F ").Length == 5);
        Assert.Equal(["0", "1", "2", "3", "2"], Ile(s, "F ").Select(f => f.Split(' ')[2]));
    }

    [Fact]
    public void Bosta_son_kare_daha_gec_damgayla_yinelenir()
    {
        using var p = new Pencere("200 100");
        // No redraw follows the first line, so the second F is the idle repeat. The range 900,000
        // to 2,000,000 µs accepts about one second.
        var f = Ile(p.Bekle(s => Ile(s, "F ").Length == 2), "F ").Select(x => long.Parse(x.Split(' ')[3])).ToArray();
        Assert.Equal(2, f.Length);
        Assert.InRange(f[1] - f[0], 900_000, 2_000_000);
    }

    [Fact]
    public async Task Pencere_silinince_kapandi_ile_biter()
    {
        using var p = new Pencere("200 100");
        var bitti = new TaskCompletionSource<string>();
        p.Y.Bitti += bitti.SetResult;
        // Deleting the file makes the pool's poll hit FileNotFoundException. That closes the item,
        // and Yakalayici reports "kapandi" through Bitti.
        File.Delete(p.Dosya);
        Assert.Equal("kapandi", await bitti.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
