namespace BrilaLix;

/// <summary>
/// With Ekran false, Tutamac is a window handle checked with IsWindow each second.
/// </summary>
readonly record struct Kaynak(nint Tutamac, bool Ekran);

/// <summary>Kartın üretici ve aygıt kimliği.</summary>
sealed record Adaptor(uint Uretici, uint Aygit);

/// <summary>
/// Boyutu kutuya orantılı sığdırır; büyütmez.
/// </summary>
static class Boyut
{
    /// <summary>
    /// A zero box dimension disables shrinking. For example, 3840×2160 into 1920×1080 gives
    /// 1920×1080, and 1001×501 with no box gives 1000×500.
    /// </summary>
    public static (int G, int Y) Sigdir(int g, int y, int kutuGen, int kutuYuk)
    {
        double o = 1;
        if (kutuGen > 0 && kutuYuk > 0) o = Math.Min(1d, Math.Min((double)kutuGen / g, (double)kutuYuk / y));
        // boyutlar çift ve en az 2 piksel
        var ng = Math.Max(2, (int)Math.Round(g * o) & ~1);
        var ny = Math.Max(2, (int)Math.Round(y * o) & ~1);
        return (ng, ny);
    }

    /// <summary>İki boyut her eksende en çok 8 piksel farklıysa aynı sayılır.</summary>
    public static bool AyniSayilir(int g, int y, int cg, int cy) =>
        cg > 0 && cy > 0 && Math.Abs(g - cg) <= 8 && Math.Abs(y - cy) <= 8;
}

/// <summary>
/// Kare hızı sınırı: damga beklenen zamandan çeyrek aralıktan fazla erkense kare atlanır.
/// </summary>
static class Hiz
{
    public static bool KareAlinsinMi(long damga, ref long sonraki, long aralik)
    {
        // At 16666 µs and an expected time of 16666, stamps before 12500 are dropped.
        if (damga < sonraki - aralik / 4) return false;
        // Stamps 0 and then 16666 move the expected time to 16666 and then 33332.
        sonraki = Math.Max(sonraki + aralik, damga + aralik / 2);
        return true;
    }
}
