using System.Net;
using System.Net.Sockets;
using System.Text;
using Caltavex.Kurucu;
using Xunit;

namespace Kurucu.Tests;

/// <summary>
/// Tests in this collection do not run in parallel. The Main test swaps the process-wide Console.In
/// and Console.Out.
/// </summary>
[Collection("Konsol")]
public class KurucuTests
{
    [Fact]
    public void Olay_satiri_iki_yonde_ve_bozuk_satir()
    {
        var olay = Olay.Satir("a|b\nc", ConsoleColor.Red);
        // The fields are type 0, then colour, then text. The newline becomes a space, and the
        // text's own "|" survives because text is the last field.
        Assert.Equal("0|Red|a|b c", olay.Kodla());
        Assert.True(Olay.Coz(olay.Kodla(), out var geri));
        Assert.Equal(new Olay(OlayTuru.Satir, "a|b c", "Red"), geri);
        // Out-of-range type codes (15, -1) and a line without separators are rejected.
        Assert.False(Olay.Coz("15||x", out _));
        Assert.False(Olay.Coz("-1||x", out _));
        Assert.False(Olay.Coz("yok", out _));
    }

    [Fact]
    public void On_kontrol_uyari_metinleri()
    {
        // Browser lines produce no warning.
        Assert.Null(Metin.OnKontrolUyarisi("Tarayici: Edge yok"));
        Assert.StartsWith("Sunucuda boş bellek az", Metin.OnKontrolUyarisi("Bellek: 1 GB"));
        Assert.Equal("SQL Server örneği MIKRO: sürümü okunamadı.", Metin.OnKontrolUyarisi("SQL ornegi MIKRO: surum okunamadi"));
        Assert.Equal("Bilinmeyen: ilk kisim", Metin.OnKontrolUyarisi("Bilinmeyen: ilk kisim; ayrinti -- daha"));
        // Long text is capped: 203 characters in, 161 out.
        Assert.Equal(161, Metin.OnKontrolUyarisi("X: " + new string('y', 200)).Length);
    }

    [Fact]
    public void Sihirbaz_yoklayici_loopback_dinleyiciye()
    {
        var dinleyici = new TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start();
        int port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
        var sunucu = Task.Run(() =>
        {
            // Two connections are served in turn: the first gets 200 and the second gets 404.
            foreach (var yanit in new[] { "HTTP/1.1 200 OK\r\n\r\n", "HTTP/1.1 404 Not Found\r\n\r\n404" })
            {
                using var istemci = dinleyici.AcceptTcpClient();
                var akis = istemci.GetStream();
                // The server reads part of the request before replying, so the client's send
                // completes before the answer arrives.
                akis.ReadExactly(new byte[4]);
                akis.Write(Encoding.ASCII.GetBytes(yanit));
            }
        });
        // A 200 response maps to 1 and a 404 to 0. localhost is accepted the same way as
        // 127.0.0.1.
        Assert.Equal(1, SihirbazYoklayici.Durum($"http://127.0.0.1:{port}/kurulum"));
        Assert.Equal(0, SihirbazYoklayici.Durum($"http://localhost:{port}/kurulum"));
        sunucu.Wait();
        dinleyici.Stop();
        // A stopped port and a non-loopback host both give -1, as does a 500 status line.
        Assert.Equal(-1, SihirbazYoklayici.Durum($"http://127.0.0.1:{port}/"));
        Assert.Equal(-1, SihirbazYoklayici.Durum("http://example.com/"));
        Assert.Equal(-1, SihirbazYoklayici.DurumSatiri("HTTP/1.1 500 Hata"));
    }

    [Fact]
    public void Gunlukte_anahtar_ve_token_maskelenir()
    {
        Assert.Equal("?anahtar=<gizli>&t=<token>", Gunluk.Gizle("?anahtar=abc-123&t=eyJhbGciOiJIUzI1NiJ9abcdef"));
    }

    [Fact]
    public void Surum_karsilastirma()
    {
        Assert.Equal(SurumKiyasi.Eski, new MevcutKurulum("1.2.3.9", "1.3").Kiyas);
        Assert.Equal(SurumKiyasi.Ayni, Program.SurumKarsilastir("1.2.3.4", "1.2.3"));
        Assert.Equal(SurumKiyasi.Yeni, Program.SurumKarsilastir("2.0", "1.9.9"));
        Assert.Equal(SurumKiyasi.Bilinmiyor, Program.SurumKarsilastir("", "1.0"));
        Assert.Equal("1.2.3", new MevcutKurulum("1.2.3.4", "1").KuruluGosterim);
    }

    [Fact]
    public void Program_olay_satirlarini_gosterir_gunluge_yazar_ve_bitti_koduyla_cikar()
    {
        // Existing logs are recorded first so the file this run creates can be found by
        // difference.
        var once = Directory.GetFiles(Path.GetTempPath(), "CaltavexKurulum-*.log").ToHashSet();
        // The "bozuk" line must be skipped, and Bitti(7) sets the exit code.
        var girdi = string.Join("\n", new[]
        {
            Olay.Asama("onkontrol").Kodla(), Olay.Satir("Bellek: 1 GB").Kodla(), Olay.Satir("Tarayici: yok").Kodla(),
            Olay.Asama("dosyalar").Kodla(), Olay.Satir("kopyalandi anahtar=gizlisey").Kodla(), "bozuk", Olay.Bitti(7).Kodla(),
        });
        var cikti = new StringWriter();
        var (eskiGirdi, eskiCikti) = (Console.In, Console.Out);
        Console.SetIn(new StringReader(girdi));
        Console.SetOut(cikti);
        int kod;
        try { kod = Program.Main(["1.0.0", "1.1.0"]); }
        finally { Console.SetIn(eskiGirdi); Console.SetOut(eskiCikti); }

        Assert.Equal(7, kod);
        var satirlar = cikti.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // The browser line is hidden and the memory line rewritten. The console shows "anahtar="
        // unmasked, while the log file masks it.
        Assert.Equal(new[]
        {
            "Kurulu sürüm: 1.0.0 (Eski)", "Sunucu denetleniyor (ön kontrol)…",
            "Sunucuda boş bellek az (2 GB’tan az): API ve SQL Server yavaş çalışabilir.",
            "Dosyalar kopyalanıyor…", "kopyalandi anahtar=gizlisey",
        }, satirlar);
        string gunluk = Directory.GetFiles(Path.GetTempPath(), "CaltavexKurulum-*.log").Single(f => !once.Contains(f));
        string metin = File.ReadAllText(gunluk);
        Assert.Contains("kopyalandi anahtar=<gizli>", metin);
        Assert.Contains("---- cikis kodu: 7", metin);
    }
}
