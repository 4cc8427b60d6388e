/*
 * Turns pre-check warning lines of the form "kod: gövde" into short Turkish messages for an
 * administrator. The text before the first ": " selects the case. Some codes return null because
 * other code presents them, some cases build their message from parts of the body, and unknown
 * codes fall back to a trimmed copy of the line. The file also holds static tables of progress
 * stages for installation and removal, the known warning codes and their variable prefixes, and
 * the steps for turning off Smart App Control.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Caltavex.Kurucu;

/// <summary>
/// Ön kontrol uyarı satırlarını yöneticiye gösterilecek Türkçe cümlelere çevirir. Bilinmeyen uyarı kodlarında
/// satır kısaltılarak aynen geçer.
/// </summary>
internal static class Metin
{
    /// <summary>
    /// "kod: gövde" biçimindeki uyarı satırını sadeleştirilmiş bir cümleye çevirir; ayrıca ele alınan
    /// uyarılarda <c>null</c> döner.
    /// </summary>
    public static string OnKontrolUyarisi(string satir)
    {
        // Only the first ": " splits the line. "Disk C: bulunamadi" gives kod "Disk C" and govde
        // "bulunamadi". A line with no separator, or one that starts with it, is treated as a code
        // with an empty body.
        int ayrac = satir.IndexOf(": ", StringComparison.Ordinal);
        string kod = ayrac > 0 ? satir[..ayrac] : satir;
        string govde = ayrac > 0 ? satir[(ayrac + 2)..] : "";

        // Codes are matched exactly and ordinally. A code that differs only in case falls through
        // to the default branch.
        switch (kod)
        {
            case "Akilli Uygulama Denetimi":
                return null;
            case "Tarayici":
                return null;
            case "Calistirma ilkesi":
                return null;
            case "Yonetici yetkisi":
                return null;
            case "Server Core":
                return "Sunucuda masaüstü deneyimi yok: kurulum sihirbazı bu sunucuda açılamaz.";
            case "Saat dilimi":
                // The part of the body before the first ':' is shown in parentheses, so a body of
                // "X: y" adds " (X)". Without a colon, or with a colon at index 0, nothing is
                // added.
                int dilimSonu = govde.IndexOf(':');
                return $"Saat dilimi Türkiye değil{(dilimSonu > 0 ? " (" + govde[..dilimSonu] + ")" : "")}: belge ve rapor saatleri kayar, otomatik güncelleme gece yerine başka bir saatte kurulur.";
            case "Cloudflare tuneli (TCP 7844)":
                return govde.Contains("kapali", StringComparison.Ordinal)
                    ? "Sunucudan dışarıya 7844 portu kapalı: telefonlar internetten bağlanamaz. Barındırma firmasından TCP ve UDP 7844’ü açmasını isteyin."
                    : "Cloudflare’a yalnız bir bölgeden bağlanılabiliyor: tünel yedeksiz çalışır.";
            case "Oturum turu":
                return "Çok kullanıcılı sunucu: kurulumu, güncellemeyi ve kaldırmayı yönetici hesabıyla yapın.";
            case "Bellek":
                return "Sunucuda boş bellek az (2 GB’tan az): API ve SQL Server yavaş çalışabilir.";
            case "Disk C":
                return govde.Contains("bulunamadi", StringComparison.Ordinal)
                    ? "C: sürücüsü bulunamadı."
                    : "C: sürücüsünde boş alan az: uygulama ve güncellemeler için en az 5 GB gerekir.";
            case "Genel (public) IP":
                Match adres = Regex.Match(govde, @"http://127\.0\.0\.1:\d+", RegexOptions.CultureInvariant);
                return $"Mevcut kurulum bütün ağ kartlarından dinliyor ve kartta genel IP var: API internete açık olabilir. appsettings.json’da BindUrl’i {(adres.Success ? adres.Value : "http://127.0.0.1:<port>")} yapın.";
            case "Guvenlik duvari":
                return "Güvenlik duvarı profili kapalı: API internete açık olabilir.";
            case "Cloudflared":
                return "Sunucuda başka bir Cloudflare tüneli var: Gümrah tüneli kendiliğinden kurulamaz, temsilcinize danışın.";
            case "SQL Server":
                return "Bu sunucuda SQL Server yok: Mikro başka bir sunucudaysa oraya erişim açık olmalı.";
            case "Proxy":
                return "Kullanıcı proxy’si tanımlı: API servisi onu kullanmaz, sunucunun internete doğrudan çıkışı olmalı.";
            case "Saat":
                return "Sunucunun saati kaymış: lisans doğrulaması bozulabilir, saat eşitlemesini kontrol edin.";
            case "api.cloudflare.com:443":
                return "api.cloudflare.com’a erişilemiyor: tünel kurulumu başarısız olabilir.";
            default:
                // Variable codes are checked by prefix here. The span after the prefix is the
                // varying part, so "Port 5000" yields "5000".
                if (kod.StartsWith("Port ", StringComparison.Ordinal))
                {
                    return $"{kod.AsSpan(5)} portunu tutan servis doğrulanamadı; çalışan Gümrah API güncelleniyor sayıldı.";
                }
                if (kod.StartsWith("SQL TCP/IP ", StringComparison.Ordinal))
                    return $"SQL Server örneği {kod.AsSpan(11)} için TCP/IP kapalı: başka bir makineden bağlanılamaz (SQL Server Configuration Manager’dan açılır).";
                if (kod.StartsWith("SQL ornegi ", StringComparison.Ordinal))
                {
                    // The instance name is everything after the 11-character prefix "SQL ornegi ".
                    string orn = kod[11..];
                    if (govde.Contains("CONCAT_WS", StringComparison.Ordinal))
                    {
                        return $"SQL Server örneği {orn} 2016 sürümü: çalışır, ama e-İrsaliye için SQL Server 2017 ya da yenisi gerekir.";
                    }
                    if (govde.StartsWith("surum okunamadi", StringComparison.Ordinal))
                    {
                        return $"SQL Server örneği {orn}: sürümü okunamadı.";
                    }
                    // The version text is the body before its first ": ". If that separator is
                    // missing, the message has no version part.
                    int surumSonu = govde.IndexOf(": ", StringComparison.Ordinal);
                    return $"SQL Server örneği {orn} eski{(surumSonu > 0 ? ": " + govde[..surumSonu] : "")}. Mikro bu örnekteyse kurulum sihirbazın 2. adımında durur; en az SQL Server 2016 SP1 gerekir.";
                }
                if (kod.StartsWith("https://indir.caltavex.app", StringComparison.Ordinal))
                {
                    return "indir.example’a ulaşılamıyor: kurulum sürer ama otomatik güncelleme paket indiremez; sunucunun HTTPS çıkışını kontrol edin.";
                }
                // Fallback for unknown codes: the body is cut at the first "; " and then at the
                // first " -- ", but only when the separator is not at index 0. A body of "a; b --
                // c" becomes "a".
                string gosterim = govde;
                foreach (string ayrac2 in new[] { "; ", " -- " })
                {
                    int noktali = gosterim.IndexOf(ayrac2, StringComparison.Ordinal);
                    if (noktali > 0) gosterim = gosterim[..noktali];
                }
                string satirGosterim = kod + (gosterim.Length > 0 ? ": " + gosterim : "");
                // The result is capped at 160 characters plus an ellipsis. A 200-character result
                // becomes its first 160 characters followed by "…".
                return satirGosterim.Length > 160 ? satirGosterim[..160] + "…" : satirGosterim;
        }
    }

    /// <summary>Kurulum ilerleme aşamaları: durum yazısı, başlangıç ve bitiş oranı, tipik süre.</summary>
    public static readonly IReadOnlyDictionary<string, (string Durum, double Bas, double Bit, double Tipik)>
        Asamalar = new Dictionary<string, (string, double, double, double)>(StringComparer.Ordinal)
        {
            // Each stage's Bit equals the next stage's Bas, so the fractions cover 0.00 to 0.99
            // without gaps or overlaps. For example, "onkontrol" fills 0.08 to 0.24 of the bar.
            // The last value is Tipik, a typical duration for the stage. Keys are compared
            // ordinally, so a lookup must use this exact case.
            ["paket"]       = ("Kurulum dosyaları doğrulanıyor…", 0.00, 0.08,  6),
            ["onkontrol"]   = ("Sunucu denetleniyor (ön kontrol)…", 0.08, 0.24, 12),
            ["hazirlik"]    = ("Klasörler ve izinler hazırlanıyor…", 0.24, 0.34, 6),
            ["dosyalar"]    = ("Dosyalar kopyalanıyor…", 0.34, 0.54, 10),
            ["servis"]      = ("Windows servisi kuruluyor…", 0.54, 0.64, 6),
            ["baslat"]      = ("Servis başlatılıyor…", 0.64, 0.70, 4),
            ["guncelleyici"]= ("Otomatik güncelleme kuruluyor…", 0.70, 0.82, 10),
            ["dogrulama"]   = ("Servisin yanıt vermesi bekleniyor…", 0.82, 0.92, 8),
            ["son"]         = ("Kurulum tamamlanıyor…", 0.92, 0.99, 6),
        };

    // Kaldırma ilerleme aşamaları.
    public static readonly IReadOnlyDictionary<string, (string Durum, double Bas, double Bit, double Tipik)>
        KaldirmaAsamalari = new Dictionary<string, (string, double, double, double)>(StringComparer.Ordinal)
        {
            // Removal stages follow the same contiguous rule from 0.00 to 0.99. Each Bit matches
            // the next Bas, for example 0.12 for "kaldir-hazirlik" and "kaldir-durdurma".
            ["kaldir-hazirlik"] = ("Kaldırma hazırlanıyor…", 0.00, 0.12, 6),
            ["kaldir-durdurma"] = ("Servis ve otomatik güncelleme durduruluyor…", 0.12, 0.42, 15),
            ["kaldir-tunel"] = ("Tünel kaldırılıyor…", 0.42, 0.54, 6),
            ["kaldir-sql"] = ("SQL temizleniyor…", 0.54, 0.64, 10),
            ["kaldir-dosyalar"] = ("Dosyalar kaldırılıyor…", 0.64, 0.92, 12),
            ["kaldir-son"] = ("Kaldırma tamamlanıyor…", 0.92, 0.99, 3),
        };

    /// <summary>
    /// Some codes here, such as "SQL kontrolu" or "SQL yetkisi", have no case of their own in
    /// OnKontrolUyarisi and go through its default trimming branch.
    /// </summary>
    public static readonly string[] BilinenUyariKonulari =
    {
        "Akilli Uygulama Denetimi",
        "Tarayici", "Calistirma ilkesi", "Yonetici yetkisi", "Server Core",
        "Saat dilimi",
        "Oturum turu", "Bellek", "Disk C", "Genel (public) IP", "Guvenlik duvari", "Cloudflared", "SQL Server",
        "Proxy", "Saat",
        "Cloudflare tuneli (TCP 7844)", "api.cloudflare.com:443", "SQL kontrolu", "SQL TCP portu",
        "SQL baglantisi",
        "SQL yetkisi", "model uyumluluk seviyesi",
        "Mikro veritabani", "Mikro uyumluluk seviyesi",
    };

    /// <summary>
    /// Değişken parça taşıyan uyarı kodlarının önekleri; bu öneklerden biriyle başlayan uyarı bilinen sayılır.
    /// </summary>
    public static readonly string[] DegiskenUyariOnekleri =
    {
        "Port ",
        "SQL TCP/IP ",
        "SQL ornegi ",
        "https://indir.caltavex.app/",
    };

    /// <summary>Akıllı Uygulama Denetimi'ni kapatma adımları.</summary>
    public static readonly string[] SacAdimlari =
    {
        "Başlat menüsünden “Windows Güvenliği” uygulamasını açın.",
        "“Uygulama ve tarayıcı denetimi” › “Akıllı Uygulama Denetimi ayarları”na gidin.",
        "“Kapalı”yı seçin (onay sorulursa “Evet”).",
    };
}
