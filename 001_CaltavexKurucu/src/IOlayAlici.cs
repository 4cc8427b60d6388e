/*
 * Sends installer events through a chain of receivers. GunlukluAlici writes most event kinds to a
 * Gunluk file and then always passes the event on to the next receiver. KonsolAlici, placed at the
 * end of such a chain, prints only Satir events and reads B as an optional console colour name.
 * Gunluk owns a UTF-8 file in the temp folder, serialises writes with a lock and masks key and
 * token patterns in every line it writes.
 */
using System.Globalization;

namespace Caltavex.Kurucu;

/// <summary>Olayları alan halka; alıcılar zincir olarak birbirine iletebilir.</summary>
internal interface IOlayAlici
{
    void Gonder(Olay olay);
}

/// <summary>Satır olaylarını konsola, istenirse renkli yazar.</summary>
internal sealed class KonsolAlici : IOlayAlici
{
    public static readonly KonsolAlici Ornek = new();
    private readonly object _kilit = new();
    public void Gonder(Olay olay)
    {
        if (olay.Tur != OlayTuru.Satir) return;
        // The lock keeps the colour change, the write and the restore together, so concurrent
        // senders cannot leave lines in the wrong colour.
        lock (_kilit)
        {
            ConsoleColor? oncekiRenk = null;
            if (olay.B.Length > 0 && Enum.TryParse<ConsoleColor>(olay.B, out ConsoleColor istenen) && !Console.IsOutputRedirected)
            {
                // The old colour is stored only after the new one has been set, so the restore
                // below runs only when a change really happened.
                try { var onceki = Console.ForegroundColor; Console.ForegroundColor = istenen; oncekiRenk = onceki; }
                catch { }
            }
            Console.WriteLine(olay.A);
            if (oncekiRenk is ConsoleColor geri) { try { Console.ForegroundColor = geri; } catch { } }
        }
    }
}

/// <summary>Olayı günlüğe yazar, sonra bir sonraki alıcıya iletir.</summary>
internal sealed class GunlukluAlici : IOlayAlici
{
    private readonly IOlayAlici _ileri;
    private readonly Gunluk _gunluk;
    public GunlukluAlici(IOlayAlici ileri, Gunluk gunluk) { _ileri = ileri; _gunluk = gunluk; }

    public void Gonder(Olay olay)
    {
        switch (olay.Tur)
        {
            // _gunluk is null when Gunluk.Ac could not open a file; logging is then skipped, but
            // forwarding still happens for every kind, Adim included.
            case OlayTuru.Satir: _gunluk?.Yaz(olay.A); break;
            case OlayTuru.Asama: _gunluk?.Yaz($"---- asama: {olay.A}"); break;
            case OlayTuru.Sac: _gunluk?.Yaz($"---- akilli uygulama denetimi: {olay.A}"); break;
            case OlayTuru.Sihirbaz: _gunluk?.Yaz($"---- sihirbaz: {(olay.A.Length == 0 ? "(adres alinamadi)" : Gunluk.Gizle(olay.A))}"); break;
            case OlayTuru.Bitti: _gunluk?.Yaz($"---- cikis kodu: {olay.A}"); break;
            case OlayTuru.Adim: break;
        }
        _ileri.Gonder(olay);
    }
}

internal sealed class Gunluk : IDisposable
{
    public string Yol { get; }
    private readonly StreamWriter _yazici;
    private readonly object _kilit = new();
    private Gunluk(string yol, StreamWriter yazici) { Yol = yol; _yazici = yazici; }

    /// <summary>Günlüğe yazılan satırlarda API anahtarları ve token'lar maskelenir.</summary>
    private static readonly System.Text.RegularExpressions.Regex AnahtarDeseni = new(@"(anahtar=)[A-Za-z0-9_%-]+", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex TokenDeseni = new(@"eyJ[A-Za-z0-9+/_=-]{16,}", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Key values are masked first and keep their prefix through $1, so "anahtar=abc123" becomes
    /// "anahtar=&lt;gizli&gt;"; the token pattern is then applied to that result.
    /// </summary>
    public static string Gizle(string s) => TokenDeseni.Replace(AnahtarDeseni.Replace(s, "$1<gizli>"), "<token>");

    /// <summary>
    /// %TEMP%\CaltavexKurulum-&lt;tarih-saat&gt;&lt;ek&gt;.log dosyasını açar; dosya varsa -1, -2… sonekleri denenir.
    /// Açılamazsa <c>null</c> döner; kurulum günlük olmadan da sürer.
    /// </summary>
    public static Gunluk Ac(string ek)
    {
        try
        {
            string temel = System.IO.Path.Combine(Path.GetTempPath(),
                "CaltavexKurulum-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ek);
            // Up to 20 names are tried: the base name, then "-1" through "-19"; if all of them
            // exist, the loop ends and null is returned.
            for (int i = 0; i < 20; i++)
            {
                string yol = temel + (i == 0 ? "" : "-" + i.ToString(CultureInfo.InvariantCulture)) + ".log";
                try
                {
                    // CreateNew fails on an existing file, so an older log is never overwritten;
                    // any IOException that is not an existing file goes to the outer catch and
                    // gives null.
                    var akis = new FileStream(yol, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                    return new Gunluk(yol, new StreamWriter(akis, new System.Text.UTF8Encoding(true)) { AutoFlush = true });
                }
                catch (IOException) when (File.Exists(yol))
                {
                    // ayni adda dosya var: sonraki sonek denenir
                }
            }
        }
        catch { }
        return null;
    }

    public void Yaz(string satir)
    {
        lock (_kilit)
        {
            // Each line gets a local-time prefix and is masked; a failed write is swallowed, so a
            // logging failure is never thrown to the caller.
            try { _yazici.WriteLine($"{DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}  {Gizle(satir)}"); } catch { }
        }
    }

    public void Dispose() { lock (_kilit) { try { _yazici.Dispose(); } catch { } } }
}
