using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace IsYeriApi.Application.Services.DestekTarama;

/// <summary>PowerShell koşusunun sonucu: çıkış kodu, zaman aşımı bilgisi, maskelenmiş stdout/stderr
/// ve geçen süre (ms).</summary>
public sealed record PowerShellSonucu(int CikisKodu, bool ZamanAsimi, string Cikti, string Hata, long SureMs);

/// <summary>
/// Runs bundled scripts through the system Windows PowerShell executable and handles extraction,
/// temporary folders and capped, masked output capture.
/// </summary>
public static class PowerShellKosucusu
{
    /// <summary>Windows PowerShell 5.1 yolu (sistem klasörü altındaki powershell.exe).</summary>
    public static string PowerShellYolu()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>Gömülü betiği verilen klasöre dosya olarak çıkarır ve yolunu döner.</summary>
    public static string GomuluYaz(string kaynakAdi, string klasor, string dosyaAdi = null)
    {
        var assembly = typeof(PowerShellKosucusu).Assembly;
        // Resource names carry a namespace prefix, so a match is by suffix after a dot. The first
        // match wins if two resources share the same trailing name.
        var kaynak = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + kaynakAdi, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("gömülü betik yok: " + kaynakAdi);
        using var stream = assembly.GetManifestResourceStream(kaynak);
        // File.Create overwrites an existing file of the same name in the folder.
        var yol = Path.Combine(klasor, dosyaAdi ?? kaynakAdi);
        using var dosya = File.Create(yol);
        stream.CopyTo(dosya);
        return yol;
    }

    /// <summary>Gömülü metin kaynağını UTF-8 olarak okur.</summary>
    public static string GomuluMetin(string kaynakAdi)
    {
        var assembly = typeof(PowerShellKosucusu).Assembly;
        var kaynak = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + kaynakAdi, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("gömülü betik yok: " + kaynakAdi);
        using var stream = assembly.GetManifestResourceStream(kaynak);
        using var okuyucu = new StreamReader(stream, Encoding.UTF8);
        return okuyucu.ReadToEnd();
    }

    /// <summary>Geçici çalışma klasörü oluşturur; iş sonunda <see cref="Sil"/> ile silinir.</summary>
    public static string GeciciKlasor()
    {
        // A random 12-hex-character suffix keeps concurrent scans from sharing a folder.
        var yol = Path.Combine(Path.GetTempPath(), "CaltavexTarama-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(yol);
        return yol;
    }

    public static void Sil(string klasor)
    {
        if (string.IsNullOrEmpty(klasor)) return;
        // Up to three attempts 300 ms apart, because a just-killed PowerShell may still hold file
        // handles. A final failure is swallowed and the folder is left behind.
        for (var i = 0; i < 3; i++)
        {
            try
            {
                if (Directory.Exists(klasor)) Directory.Delete(klasor, true);
                return;
            }
            catch (Exception) { Thread.Sleep(300); }
        }
    }

    /// <summary>PowerShell'i betik dosyasıyla koşar, stdout/stderr'i UTF-8 okuyup maskeler.
    /// <paramref name="zamanAsimi"/> dolarsa süreç ağacı zorla sonlandırılır (ZamanAsimi=true).</summary>
    public static async Task<PowerShellSonucu> KosAsync(string betikYolu, IEnumerable<string> argumanlar,
        string girdi, TimeSpan zamanAsimi, CancellationToken ct)
    {
        var info = new ProcessStartInfo(PowerShellYolu())
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(betikYolu),
        };
        // The script path follows -File, and every later argument goes to the script, not to
        // PowerShell. ArgumentList does the quoting.
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", betikYolu })
            info.ArgumentList.Add(a);
        foreach (var a in argumanlar) info.ArgumentList.Add(a);

        var sayac = Stopwatch.StartNew();
        using var surec = new Process { StartInfo = info };
        var cikti = new StringBuilder();
        var hata = new StringBuilder();
        surec.OutputDataReceived += (_, e) => { if (e.Data != null) Ekle(cikti, e.Data); };
        surec.ErrorDataReceived += (_, e) => { if (e.Data != null) Ekle(hata, e.Data); };
        try
        {
            surec.Start();
        }
        catch (Exception ex)
        {
            return new PowerShellSonucu(-1, false, "", DestekMaskesi.MetinTekSatir("powershell başlatılamadı: " + ex.Message, 300), 0L);
        }
        // Asynchronous reading starts before stdin is written, so a script that fills its output
        // pipes cannot block against the stdin write.
        surec.BeginOutputReadLine();
        surec.BeginErrorReadLine();

        // The timeout is linked to the caller token, so either one stops the wait. A later check
        // tells them apart. It starts before stdin is written, and when it fires the process tree
        // is killed, so a blocked stdin write ends as well.
        using var sure = CancellationTokenSource.CreateLinkedTokenSource(ct);
        sure.CancelAfter(zamanAsimi);
        using var kayit = sure.Token.Register(() => { try { surec.Kill(true); } catch { } });
        try
        {
            if (girdi != null)
            {
                // The UTF-8 encoding has no BOM, so the script's first input line does not begin
                // with a stray byte-order mark. The trailing newline ends that line for line
                // readers.
                var bayt = new UTF8Encoding(false).GetBytes(girdi + "\n");
                await surec.StandardInput.BaseStream.WriteAsync(bayt, sure.Token);
                await surec.StandardInput.BaseStream.FlushAsync(sure.Token);
            }
            // Closing stdin signals end of input even when no input is given, so a script reading
            // stdin does not wait forever.
            surec.StandardInput.Close();
        }
        catch (IOException) { /* betik stdin okumadıysa boru koparken düşer — zararsız */ }
        catch (OperationCanceledException) { /* aşağıdaki bekleme iptali ele alır */ }

        var zamanAsimiOldu = false;
        try
        {
            await surec.WaitForExitAsync(sure.Token);
        }
        catch (OperationCanceledException)
        {
            try { surec.Kill(true); } catch { /* zaten bitmiş olabilir */ }
            try { surec.WaitForExit(5000); } catch { }
            // Caller cancellation propagates only after the process tree is killed, so no orphan
            // PowerShell remains.
            if (ct.IsCancellationRequested) throw;               // dış iptal — yukarı taşı
            zamanAsimiOldu = true;
        }

        int kod;
        // -2 means timeout and -3 means the exit code could not be read. -1 is used above when the
        // process could not start.
        try { kod = zamanAsimiOldu ? -2 : surec.ExitCode; } catch { kod = -3; }
        // Taken with the same locks as Ekle, so a late output callback cannot append while the
        // text is being read.
        lock (cikti) lock (hata)
        {
            return new PowerShellSonucu(kod, zamanAsimiOldu, DestekMaskesi.Metin(cikti.ToString()),
                DestekMaskesi.Metin(hata.ToString()), sayac.ElapsedMilliseconds);
        }
    }

    private static void Ekle(StringBuilder sb, string satir)
    {
        lock (sb)
        {
            // The cap is checked before appending, so one line can push past 65536. After that,
            // the truncation marker is added once and further lines are dropped.
            if (sb.Length > AzamiCiktiKarakter) return;      // zaten kırpılmış
            sb.Append(satir).Append('\n');
            if (sb.Length > AzamiCiktiKarakter)
                sb.Append("[... çıktı kırpıldı ...]\n");     // bellek koruması
        }
    }

    /// <summary>PowerShell çıktısı için azami karakter sayısı; aşılırsa çıktı kırpılır.</summary>
    private const int AzamiCiktiKarakter = 65536;
}
