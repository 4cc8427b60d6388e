/*
 * Decides whether one invoice may be sent from the application, using a FaturaGonderimDurumu
 * snapshot, and returns either permission or the first blocking reason with a Turkish explanation.
 * Karar runs its checks in a fixed order and stops at the first failure: existence, series scope
 * for the invoice year, cancellation, already sent, branch/series ownership, e-invoice record,
 * recipient card, ledger slip, predecessor sent, GİB number continuity, then date order. Several
 * reason texts embed the public prefix and marker constants, so a stored reason can be matched
 * back to its cause, as NumaraOnayiBekliyor does with GibNoTutmuyorOnek. The file also builds GİB
 * document numbers from a series and a sequence, and defines the queue row and its status strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IsYeriApi.Common;

/// <summary>
/// Result of Karar: Olur gives Gonderilebilir true with Engel Yok and no reason, Olmaz gives false
/// with the given block and explanation, so callers can branch on Engel instead of parsing text.
/// </summary>
public sealed record FaturaGonderimKarari(
    bool Gonderilebilir,
    FaturaGonderimEngeli Engel,
    string? Gerekce)
{
    public static FaturaGonderimKarari Olur()
        => new(true, FaturaGonderimEngeli.Yok, null);

    public static FaturaGonderimKarari Olmaz(FaturaGonderimEngeli engel, string gerekce)
        => new(false, engel, gerekce);
}

public static class FaturaGonderimPlani
{
    /// <summary>
    /// Prefix and suffix wrapped around the predecessor's label when Karar blocks because the
    /// previous document was not sent.
    /// </summary>
    public const string SiraBekleyisiOnek = "Önce ";
    public const string SiraBekleyisiSonek = " gönderilmeli — sıra atlanamaz.";

    /// <summary>Mikro'da belgenin e-fatura kaydı yok; oluşunca kendiliğinden gönderilir.</summary>
    public const string EFaturaKaydiYokImzasi = "e-fatura kaydı yok";
    /// <summary>Alıcının Mikro'daki cari kartında adres bilgisi eksik. Kart tamamlanınca
    /// kendiliğinden gönderilir.</summary>
    public const string CariAdresiEksikImzasi = "alıcı cari kartında";
    /// <summary>
    /// Inserted right after the document label in the reason built by SubeSeriGerekcesi.
    /// </summary>
    public const string SubeSeriUyumsuzImzasi = "şube/seri uyumsuz";
    /// <summary>Fiş, belgeyle uyumsuz — bkz. FaturaFisUyumu.</summary>
    public const string MuhasebeFisiImzasi = "muhasebe fişi";
    /// <summary>
    /// Every reason from GibNoGerekcesi starts with this prefix, and NumaraOnayiBekliyor detects
    /// approval-waiting rows with an ordinal StartsWith on it, so changing it affects both.
    /// </summary>
    public const string GibNoTutmuyorOnek = "GİB numarası tutmuyor: ";

    /// <summary>
    /// A null series is never in scope; the series is trimmed and compared ordinally ignoring case,
    /// while the scope entries are used exactly as given.
    /// </summary>
    public static bool SeriKapsamda(string? seri, IReadOnlyList<string> kapsam)
        => seri is not null && kapsam.Contains(seri.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <param name="kapsam">O yıl için seri kapsamı — verilmezse seri tablosundan okunur.</param>
    /// <param name="numaraOnaylandi">Operatör GİB numara uyuşmazlığını onayladı.</param>
    public static FaturaGonderimKarari Karar(FaturaGonderimDurumu d,
        IReadOnlyList<string>? kapsam = null, bool numaraOnaylandi = false,
        FaturaSeriKapsami? seriler = null)
    {
        // A null snapshot and one with Bulundu false give the same BelgeYok result.
        if (d is null || !d.Bulundu)
            return FaturaGonderimKarari.Olmaz(FaturaGonderimEngeli.BelgeYok, "Fatura bulunamadı.");
        var etiket = $"{d.Seri}-{d.Sira}";
        // Without a series table the Tekno table is used; an explicit kapsam replaces the yearly
        // lookup and also skips the table's closed check below.
        var liste = seriler ?? FaturaSeriKapsami.Tekno;
        IReadOnlyList<string> yilKapsami = kapsam ?? liste.YilinSerileri(d.Tarih.Year);
        if (kapsam is null && liste.KapaliNedeni is { } kapali)
            return FaturaGonderimKarari.Olmaz(FaturaGonderimEngeli.SeriKapsamDisi, kapali);
        // Out of scope has three messages: a non-empty scope with a table-derived correct series
        // for the invoice year names that series, a non-empty scope otherwise lists the open
        // series, and an empty scope reports sending closed, using the table's reason only when
        // the table was used.
        if (!SeriKapsamda(d.Seri, yilKapsami))
            return FaturaGonderimKarari.Olmaz(FaturaGonderimEngeli.SeriKapsamDisi,
                yilKapsami.Count > 0
                    ? (kapsam is null && liste.DogruYilSerisi(d.Seri, d.Tarih.Year) is { } dogruSeri
                        ? $"{etiket} {d.Tarih:dd.MM.yyyy} tarihli ama {d.Seri} serisi başka bir yılın — "
                          + $"bu tarihli fatura {dogruSeri} serisinde kesilmeli (seri ile tarih aynı yılın olmalı)."
                        : d.Seri + " serisi uygulamadan gönderime kapalı. Açık seriler: "
                          + string.Join(", ", yilKapsami) + ".")
                    : kapsam is null
                        ? liste.KapaliNedeni ?? "Uygulamadan fatura gönderimi şu an KAPALI."
                        : "Uygulamadan fatura gönderimi şu an KAPALI.");
        // Cancelled and already-sent checks come first, so such a document gets that reason even
        // if its branch or card data is also wrong.
        if (d.Iptal)
            return FaturaGonderimKarari.Olmaz(FaturaGonderimEngeli.Iptal, etiket + " iptal edilmiş.");
        if (d.Efr)
            return FaturaGonderimKarari.Olmaz(FaturaGonderimEngeli.ZatenGonderildi, etiket + " zaten sisteme gönderilmiş.");
        var subeSeriGerekce = SubeSeriGerekcesi(d, liste.SubeSeri);
        if (subeSeriGerekce is not null)
            return FaturaGonderimKarari.Olmaz(FaturaGonderimEngeli.SubeSeriUyumsuz, subeSeriGerekce);
        if (!d.EFaturaKaydiVar)
            return FaturaGonderimKarari.Olmaz(FaturaGonderimEngeli.EFaturaKaydiYok,
                etiket + " için Mikro'da e-fatura kaydı yok — gönderilirse belge GİB'e gider "
                + "ama sonucu DOĞRULANAMAZ. Mikro'da belgenin e-faturası oluşturulduğunda "
                + "kendiliğinden gönderilecek.");
        // Any missing recipient field blocks; the fields are joined with commas and "?" stands in
        // the text when CariKod is null.
        var aliciEksik = AliciEksikleri(d);
        if (aliciEksik.Count > 0)
            return FaturaGonderimKarari.Olmaz(FaturaGonderimEngeli.CariAdresiEksik,
                etiket + " için " + CariAdresiEksikImzasi + " ("
                + (d.CariKod ?? "?") + ") eksik: " + string.Join(", ", aliciEksik) + ". "
                + "Bu haliyle gönderilirse Mikro 'gönderildi' der ama belge GİB'e ulaşmaz ve geri "
                + "alınması Mikro'da elle işlem ister. Cari kartı tamamlanınca kendiliğinden gönderilecek.");
        // A null result from FaturaFisUyumu.Gerekce means the slip matched and checking continues.
        var fisGerekce = FaturaFisUyumu.Gerekce(etiket, d.Fis);
        if (fisGerekce is not null)
            return FaturaGonderimKarari.Olmaz(FaturaGonderimEngeli.MuhasebeFisiUyumsuz, fisGerekce);
        if (d.OncekiSira is not { } oncekiSira)
            return GibNoKarari(d, numaraOnaylandi) ?? FaturaGonderimKarari.Olur(); // ilk belgeyse önceki sıra kontrolü yok
        // Sequence rule: a document may go only after the series' immediately previous document
        // has been sent.
        if (!d.OncekiEfr)
            return FaturaGonderimKarari.Olmaz(FaturaGonderimEngeli.OncekiGonderilmedi, $"{SiraBekleyisiOnek}{d.Seri}-{d.OncekiSira}{SiraBekleyisiSonek}");
        // The GİB number check follows the predecessor check, so an unsent predecessor is reported
        // first; the date check below is reached only when both pass and is skipped for a series'
        // first document.
        if (GibNoKarari(d, numaraOnaylandi) is { } gibKarar)
            return gibKarar;
        // Numara ilerlerken tarih geri gidemez
        if (d.OncekiTarih is { } oT && d.Tarih.Date < oT.Date)
            return FaturaGonderimKarari.Olmaz(FaturaGonderimEngeli.TarihGeriGidiyor,
                $"{etiket} tarihi ({d.Tarih:dd.MM.yyyy}), bir önceki belgenin "
                + $"({d.Seri}-{d.OncekiSira}, {oT:dd.MM.yyyy}) tarihinden eski. "
                + "Numara ilerlerken tarih geri gidemez.");
        return FaturaGonderimKarari.Olur();
    }

    /// <summary>
    /// Null means the numbers line up or cannot yet be checked; the waiting-for-number block is
    /// tested before operator approval, so approval cannot override it.
    /// </summary>
    private static FaturaGonderimKarari? GibNoKarari(FaturaGonderimDurumu d, bool numaraOnaylandi)
    {
        if (d.SonGibSira is not { } sonGib) return null;                              // henüz bilinen bir GİB numarası yok
        // Önceki belge gönderildi ama GİB numarası henüz yazılmadı — numara tahmin edilemez, beklesin
        if (d.OncekiSira is not null && d.OncekiGibNo is null)
            return FaturaGonderimKarari.Olmaz(FaturaGonderimEngeli.GibNoBekleniyor,
                $"{d.Seri}-{d.OncekiSira} gönderildi ama GİB numarası henüz ERP'ye yazılmadı — "
                + "alınacak numara tahmin edilemiyor; numara gelince gönderilecek.");
        // Example: last GİB sequence 41 lets Sira 42 pass; Sira 44 is blocked unless
        // numaraOnaylandi is true.
        if (sonGib + 1 == d.Sira || numaraOnaylandi) return null;
        return FaturaGonderimKarari.Olmaz(FaturaGonderimEngeli.GibNoTutmuyor, GibNoGerekcesi(d, sonGib));
    }

    /// <summary>Satır GİB numara uyuşmazlığı yüzünden sırada bekliyor ve operatör onayı
    /// gerekiyor mu? Bekleme nedeninin <see cref="GibNoTutmuyorOnek"/> ile başlamasına bakar.</summary>
    public static bool NumaraOnayiBekliyor(FaturaKuyrukSatiri s)
        => s.Durum == "SIRADA"
           && s.BeklemeNedeni?.StartsWith(GibNoTutmuyorOnek, StringComparison.Ordinal) == true;

    /// <summary>
    /// alacak is the sequence GİB will actually assign and fazla how far the document's own
    /// sequence is past it. Example: sonGib 41 and Sira 44 give alacak 42, fazla 2, naming 42…43 as
    /// missing; Sira 43 gives fazla 1, naming only 42; sonGib 45 and Sira 44 give alacak 46, fazla
    /// -2, so the GİB counter is 2 ahead.
    /// </summary>
    internal static string GibNoGerekcesi(FaturaGonderimDurumu d, int sonGib)
    {
        var alacak = sonGib + 1;
        var fazla = d.Sira - alacak;
        var aciklama = fazla > 0
            ? (fazla == 1
                ? $"{d.Seri}-{alacak} ERP'de yok ve GİB numarası almamış"
                : $"{d.Seri}-{alacak}…{d.Sira - 1} ERP'de yok ve GİB numarası almamış")
              + " — o belgeyi aynı numarayla yeniden kesin ya da kaymayı onaylayın."
            : $"{d.Seri} serisinin GİB sayacı evrak sayacının {-fazla} numara önünde — belge "
              + "ancak onaylanırsa kayarak gönderilir.";
        // Shows both the number GİB would assign and the expected one, each built with
        // FaturaGibNumarasi.No.
        return $"{GibNoTutmuyorOnek}{d.Seri}-{d.Sira} şimdi gönderilirse GİB'den {FaturaGibNumarasi.No(d.Seri, alacak)} "
            + $"alır, olması gereken {FaturaGibNumarasi.No(d.Seri, d.Sira)}. {aciklama} Kayma geri alınamaz.";
    }

    /// <summary>Alıcının cari kartında gönderim için eksik olan alanlar.</summary>
    internal static IReadOnlyList<string> AliciEksikleri(FaturaGonderimDurumu d)
    {
        // With no address record only this one item is returned; postal code and alias are not
        // checked then.
        if (!d.AliciAdresiVar)
            return ["adres kaydı yok (cari kartının adres bölümü)"];
        var eksik = new List<string>();
        if (!d.AliciPostaKoduVar)
            eksik.Add("posta kodu");
        // The alias is required only for documents flagged EFaturaBelgesi.
        if (d.EFaturaBelgesi && !d.AliciAliasVar)
            eksik.Add("e-fatura etiketi (alias)");
        return eksik;
    }

    /// <summary>Belgenin serisi başka bir şubeye ya da e-belge türüne aitse gerekçeyi döndürür.</summary>
    internal static string? SubeSeriGerekcesi(FaturaGonderimDurumu d, FaturaSubeSeriEslemesi esleme)
    {
        // EBelgeTuru: 1 = e-fatura, 2 = e-arşiv
        if (esleme.Bos || d.SubeNo is not { } subeNo ||
            d.EBelgeTuru is not (1 or 2))
            return null;
        // A series with no owner in the mapping is not judged.
        if (esleme.SerininSahibi(d.Seri) is not { } sahip)
            return null;
        // EBelgeTuru 1 sets the flag that is compared with the owner's flag; 2 clears it.
        var edefter = d.EBelgeTuru == 1;
        var (sahipSube, sahipEdefter) = sahip;
        if (sahipSube.Sube == subeNo && sahipEdefter == edefter)
            return null; // seri bu şubeye ve türe ait
        // The year for the expected series comes from the series itself when SeriYili.Ayir can
        // split it, otherwise from the invoice date.
        var yil = SeriYili.Ayir(d.Seri) is { } ayrik ? ayrik.Item2 : d.Tarih.Year;
        var belgeTanimi = esleme.SubeAdi(subeNo) + " " + FaturaSubeSeriEslemesi.TurAdi(edefter);
        var seriTanimi = sahipSube.Etiket + " " + FaturaSubeSeriEslemesi.TurAdi(sahipEdefter);
        // When the mapping has no series for this branch, type and year, the reason says none is
        // defined instead of naming one.
        var beklenenSeri = esleme.BeklenenSeri(subeNo, edefter, yil);
        return $"{d.Seri}-{d.Sira} {SubeSeriUyumsuzImzasi}: {d.Seri}, {seriTanimi} belgelerinin serisi; "
            + $"bu belge ise {belgeTanimi}. "
            + (beklenenSeri is null
                ? belgeTanimi + " için tanımlı bir seri yok. "
                : belgeTanimi + " belgeleri " + beklenenSeri + " serisinde kesilmeli. ")
            + "Bu haliyle gönderilirse GİB numarası evrak numarasından ayrışır, geri alınamaz. "
            + "Mikro'da şubeyi ya da e-belge türünü düzeltin; düzelince kendiliğinden gönderilecek.";
    }
}

/// <summary>GİB belge numarası: seri öneki + "20" + yılın son iki hanesi + 9 haneli sıra.</summary>
public static class FaturaGibNumarasi
{
    /// <summary>
    /// The last two characters are taken as the year and "20" is inserted before them: "ABC24"
    /// becomes "ABC2024"; null gives "", and a trimmed series of two characters or fewer is
    /// returned unchanged.
    /// </summary>
    public static string Onek(string seri)
    {
        var s = (seri ?? "").Trim();
        if (s.Length <= 2) return s;
        return s[..^2] + "20" + s[^2..];
    }

    /// <summary>
    /// The sequence is zero-padded to nine digits: No("ABC24", 42) gives "ABC2024000000042".
    /// </summary>
    public static string No(string seri, int sira) => Onek(seri) + sira.ToString("D9");
}

/// <summary>
/// Status strings stored in FaturaKuyrukSatiri.Durum; NumaraOnayiBekliyor compares against the same
/// "SIRADA" literal.
/// </summary>
public static class FaturaKuyrukDurumu
{
    public const string Sirada = "SIRADA";
    public const string Gonderiliyor = "GONDERILIYOR";
    public const string Gonderildi = "GONDERILDI";
    public const string Belirsiz = "BELIRSIZ";
    public const string Hata = "HATA";
    public const string Iptal = "IPTAL";
    public const string Vazgecildi = "VAZGECILDI";

    /// <summary>
    /// Acik and Kapali do not cover every value: HATA and null are neither open nor closed.
    /// </summary>
    public static bool Acik(string? durum) => durum is Sirada or Gonderiliyor;
    public static bool Kapali(string? durum) => durum is Gonderildi or Belirsiz or Iptal or Vazgecildi;
}

/// <summary>
/// One row of the sending queue; NumaraOnayiBekliyor reads Durum and BeklemeNedeni, and SiraNo and
/// SonDenemeT are null when not supplied.
/// </summary>
public sealed record FaturaKuyrukSatiri(
    long Id,
    string Seri,
    int Sira,
    string Durum,
    string? BeklemeNedeni,
    int DenemeSayisi,
    DateTime? FaturaTarihi,
    string? CariKod,
    string? CariUnvan,
    DateTime? GonderimT,
    string? GibNo,
    string? SonHata,
    string SiraAlanAd,
    DateTime SiraT,
    int? SiraNo = null,
    DateTime? SonDenemeT = null);
