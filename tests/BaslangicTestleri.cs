/*
 * Runs the built program as a child process with redirected streams, using this test process's id
 * as the target pid. The captured item is a file named after the window handle or monitor. One
 * test follows the output from four T lines to F lines and a clean exit at the end of input. The
 * other checks exit codes 2 and 1.
 */
using System.Diagnostics;
using Xunit;

// Program, README'deki gibi ayrı süreç olarak başlatılır.
public class BaslangicTestleri
{
    static readonly string Pid = Environment.ProcessId.ToString();

    static Process Baslat(params string[] argumanlar)
    {
        var bilgi = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "BrilaLix.dll"), .. argumanlar])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        return Process.Start(bilgi)!;
    }

    [Theory]
    [InlineData("pencere-6001", "pencere", "6001")]
    [InlineData("ekran-1", "ekran", "5", "5")]
    public void Yakalar_B_alir_girdi_bitince_cikar(string dosya, params string[] kaynak)
    {
        File.WriteAllText(dosya, "200 100\n");
        using var p = Baslat([.. kaynak, Pid, "30", "0", "0"]);
        for (var i = 0; i < 4; i++) Assert.StartsWith($"T 1 {i} ", p.StandardOutput.ReadLine());
        Assert.StartsWith("F 1 0 ", p.StandardOutput.ReadLine());
        p.StandardInput.WriteLine("B 1 0");
        // Bırakılan slot 0, bir saniye sonra yinelenen karede yeniden kullanılır.
        var satir = p.StandardOutput.ReadLine()!;
        // An S line may come before the repeated frame; it is skipped.
        if (satir.StartsWith("S ")) satir = p.StandardOutput.ReadLine();
        Assert.StartsWith("F 1 0 ", satir);
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(5000));
        Assert.Equal(0, p.ExitCode);
        File.Delete(dosya);
    }

    [Fact]
    public void Yanlis_baslangic_reddedilir()
    {
        using var kullanim = Baslat("pencere", "1", Pid);
        Assert.StartsWith("kullanım", kullanim.StandardError.ReadToEnd());
        kullanim.WaitForExit();
        Assert.Equal(2, kullanim.ExitCode);

        // Frame rate 0 passes parsing but makes the capture's start throw. This gives an E line
        // and exit code 1, unlike the usage error above.
        using var fps = Baslat("pencere", "1", Pid, "0", "0", "0");
        Assert.StartsWith("E ", fps.StandardOutput.ReadToEnd());
        fps.WaitForExit();
        Assert.Equal(1, fps.ExitCode);
    }
}
