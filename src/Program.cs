/*
 * Parses the command line and starts a Yakalayici on a window handle or on the monitor nearest a
 * point. It then feeds the capture slot releases read from standard input. Bad usage exits with 2,
 * and a failing start exits with 1 after an E line; otherwise the process ends in Kapat.
 */
namespace BrilaLix;

static class Program
{
    static int Main(string[] a)
    {
        Yerli.SetProcessDpiAwarenessContext(Yerli.DPI_MONITOR_BASINA_V2);
        var ekran = a.Length > 0 && a[0] == "ekran";
        var s = a.Skip(1).Select(x => long.TryParse(x, out var v) ? v : (long?)null).ToArray();
        var i = ekran ? 2 : 1; // hedefPid'in yeri
        // i counts the numbers before hedefPid. For "pencere 123 42 30 0 0", s has 5 values and 5
        // - 1 = 4. For the ekran form, x and y add one more, giving 6 - 2 = 4. The optional
        // uretici and aygit make it 6.
        if (a.Length == 0 || a[0] is not ("pencere" or "ekran") || s.Contains(null) || s.Length - i is not (4 or 6))
        {
            Console.Error.WriteLine("kullanım: BrilaLix pencere <hwnd> <hedefPid> <fps> <kutuGen> <kutuYuk> [<uretici> <aygit>]"
                + " | ekran <x> <y> <hedefPid> <fps> <kutuGen> <kutuYuk> [<uretici> <aygit>]");
            return 2;
        }
        var n = s.Select(x => x!.Value).ToArray();
        var kaynak = ekran
            ? new Kaynak(Yerli.MonitorFromPoint(new Yerli.Nokta { X = (int)n[0], Y = (int)n[1] }, 2 /*DEFAULTTONEAREST*/), true)
            : new Kaynak((nint)n[0], false);
        var adaptor = n.Length - i == 6 ? new Adaptor((uint)n[^2], (uint)n[^1]) : null;

        Yakalayici y;
        try
        {
            y = new Yakalayici(kaynak, (uint)n[i], (int)n[i + 1], (int)n[i + 2], (int)n[i + 3], adaptor, Console.WriteLine);
            y.Bitti += neden =>
            {
                Console.WriteLine($"E {neden}");
                Kapat(y);
            };
            y.Baslat();
        }
        catch (Exception e)
        {
            Console.WriteLine($"E {e.Message}");
            return 1;
        }

        // Kabuk slotları "B nesil slot" ile geri verir; girdinin sonu yakalamayı bitirir.
        while (Console.ReadLine() is { } satir)
        {
            var p = satir.Split(' ');
            // Lines not of the form "B <nesil> <slot>" are ignored.
            if (p.Length == 3 && p[0] == "B" && int.TryParse(p[1], out var nesil) && int.TryParse(p[2], out var slot))
                y.Birakildi(nesil, slot);
        }
        Kapat(y);
        return 0;
    }

    // Bitti ile girdinin sonu yarışabilir; yalnız ilki kapatır.
    static void Kapat(Yakalayici y)
    {
        // Environment.Exit runs inside the lock, so a second caller waits there and does not reach
        // Dispose again.
        lock (y)
        {
            y.Dispose();
            Environment.Exit(0);
        }
    }
}
