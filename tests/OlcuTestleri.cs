/*
 * Checks the size and rate helpers Boyut and Hiz with fixed worked examples.
 */
using BrilaLix;
using Xunit;

public class OlcuTestleri
{
    [Fact]
    public void Sigdir_kutuya_orantili_cift_boyut_verir()
    {
        Assert.Equal((1920, 1080), Boyut.Sigdir(3840, 2160, 1920, 1080));
        Assert.Equal((1000, 500), Boyut.Sigdir(1001, 501, 0, 0));   // kutu yok: yalnız çift
        Assert.Equal((800, 600), Boyut.Sigdir(800, 600, 1920, 1080)); // büyütmez
        Assert.Equal((2, 2), Boyut.Sigdir(1, 1, 0, 0));
    }

    [Fact]
    public void AyniSayilir_sekiz_pikselde_evet_dokuzda_hayir()
    {
        // Differences of 8 in width and in height still count as equal, 9 does not, and a zero
        // size never does.
        Assert.True(Boyut.AyniSayilir(108, 92, 100, 100));
        Assert.False(Boyut.AyniSayilir(109, 100, 100, 100));
        Assert.False(Boyut.AyniSayilir(100, 100, 0, 0));
    }

    [Fact]
    public void KareAlinsinMi_erken_kareyi_atar_beklenen_zamani_ilerletir()
    {
        long sonraki = 0;
        Assert.True(Hiz.KareAlinsinMi(0, ref sonraki, 16666));
        Assert.Equal(16666, sonraki);
        // The next frame is accepted from 12500 µs, three quarters of the 16666 interval. The
        // expected time then advances from 16666 by one interval, to 33332.
        Assert.False(Hiz.KareAlinsinMi(12499, ref sonraki, 16666));
        Assert.True(Hiz.KareAlinsinMi(12500, ref sonraki, 16666));
        Assert.Equal(33332, sonraki);
    }
}
