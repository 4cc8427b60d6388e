/*
 * Validates requests to add a cheque karne or to mark one of its leaves, returning either a
 * normalized write record or a Turkish error message, never both. EkleDogrula trims and
 * Turkish-uppercases Firma and Banka, trims optional text, and bounds the number range. Cakisan
 * then checks that result against stored records of the same firm and bank, and CakismaMesaji
 * formats the clash it finds. IsaretiDogrula checks a leaf index against the karne's count and
 * reduces the status to a canonical spelling.
 */
using IsYeriApi.Contracts.CekSenet;

namespace IsYeriApi.Common;

public static class CekKarneKurallari
{
    public const int FirmaUzunluk = 30;
    public const int BankaUzunluk = 40;
    public const int OnekUzunluk = 10;
    public const int BorcluOnekiUzunluk = 30;
    public const int AciklamaUzunluk = 200;
    public const int NotUzunluk = 300;
    public const int EnAzAdet = 1;
    public const int EnCokAdet = 100;

    /// <summary>
    /// The largest 18-digit number, which the message on the range check cites.
    /// </summary>
    public const long EnBuyukNo = 999_999_999_999_999_999L;

    public static (CekKarneYazim? Yazim, string? Hata) EkleDogrula(CekKarneEkleIstekDto? istek)
    {
        if (istek is null)
            return (null, "İstek gövdesi boş.");

        var firma = Buyut(istek.Firma);
        if (firma.Length is < 1 or > FirmaUzunluk)
            return (null, $"Firma adı 1 ile {FirmaUzunluk} karakter arasında olmalı.");
        var banka = Buyut(istek.Banka);
        if (banka.Length is < 1 or > BankaUzunluk)
            return (null, $"Banka adı 1 ile {BankaUzunluk} karakter arasında olmalı.");
        var onek = Kirp(istek.Onek) ?? "";
        if (onek.Length > OnekUzunluk)
            return (null, $"Önek en çok {OnekUzunluk} karakter olabilir.");
        if (istek.IlkNo < 1)
            return (null, "İlk çek numarası 1 veya daha büyük olmalı.");
        // Adet is checked before the range test below, so Adet - 1 is never negative there.
        if (istek.Adet is < 1 or > EnCokAdet)
            return (null, $"Yaprak adedi {EnAzAdet} ile {EnCokAdet} arasında olmalı.");
        // Tests IlkNo against the limit minus (Adet - 1) instead of adding, so the last leaf
        // number is never computed past the limit. With Adet 100, IlkNo 999_999_999_999_999_900
        // ends exactly on EnBuyukNo and passes, but ...901 fails.
        if (istek.IlkNo > EnBuyukNo - (istek.Adet - 1))
            return (null, "Çek numarası en çok 18 haneli olabilir.");
        var borcluOneki = Kirp(istek.BorcluOneki);
        if (borcluOneki is not null && borcluOneki.Length > BorcluOnekiUzunluk)
            return (null, $"Borçlu öneki en çok {BorcluOnekiUzunluk} karakter olabilir.");
        var aciklama = Kirp(istek.Aciklama);
        if (aciklama is not null && aciklama.Length > AciklamaUzunluk)
            return (null, $"Açıklama en çok {AciklamaUzunluk} karakter olabilir.");

        // An absent MikroIzle defaults to true.
        return (new CekKarneYazim(firma, banka, onek, istek.IlkNo, istek.Adet,
            istek.MikroIzle ?? true, borcluOneki, aciklama), null);
    }

    public static CekKarneKaydi? Cakisan(CekKarneYazim yeni, IEnumerable<CekKarneKaydi> mevcutlar)
    {
        foreach (var eski in mevcutlar)
        {
            // Stored names are trimmed to match the already-trimmed new values, and the tr-TR
            // case-insensitive comparer lets stored lowercase text match the uppercased input.
            if (!DbCollation.Comparer.Equals(eski.Firma.Trim(), yeni.Firma)
                || !DbCollation.Comparer.Equals(eski.Banka.Trim(), yeni.Banka))
                continue;
            var esiki = eski.IlkNo + eski.Adet - 1;
            // Two closed ranges overlap unless one starts after the other ends. With old 100–149,
            // a new range starting at 150 passes, but one starting at 149 clashes.
            if (yeni.IlkNo > esiki || eski.IlkNo > yeni.SonNo)
                continue;
            // Returns the first clashing record in the enumeration order of mevcutlar.
            return eski;
        }
        return null;
    }

    public static string CakismaMesaji(CekKarneKaydi cakisan)
        => $"Bu numara aralığı, aynı firma ve bankadaki mevcut bir karneyle çakışıyor "
         + $"({cakisan.Firma} {cakisan.Banka}: {cakisan.IlkNo}–{cakisan.IlkNo + cakisan.Adet - 1}).";

    public static (CekKarneIsaretYazimi? Yazim, string? Hata) IsaretiDogrula(
        CekKarneYaprakIsaretiIstekDto? istek, int sira, int adet)
    {
        if (istek is null)
            return (null, "İstek gövdesi boş.");
        // Leaf positions are 1-based and cannot exceed the karne's leaf count.
        if (sira is < 1 || sira > adet)
            return (null, $"Yaprak sırası 1 ile {adet} arasında olmalı.");

        var durum = Kirp(istek.Durum);
        if (durum is not null)
        {
            // Matching ignores case, but only the uppercase spelling is stored. A null Durum
            // passes unchanged.
            if (string.Equals(durum, "IPTAL", StringComparison.OrdinalIgnoreCase))
                durum = "IPTAL";
            else if (string.Equals(durum, "EKSIK", StringComparison.OrdinalIgnoreCase))
                durum = "EKSIK";
            else
                return (null, "Durum IPTAL, EKSIK ya da boş olmalı.");
        }
        var not = Kirp(istek.Not);
        if (not is not null && not.Length > NotUzunluk)
            return (null, $"Not en çok {NotUzunluk} karakter olabilir.");

        return (new CekKarneIsaretYazimi(durum, not), null);
    }

    /// <summary>
    /// Null becomes an empty string, which the length checks then reject with an error.
    /// </summary>
    private static string Buyut(string? metin) => (metin ?? "").Trim().ToUpper(DbCollation.TurkceKultur);

    /// <summary>Boşu null sayar.</summary>
    private static string? Kirp(string? metin)
    {
        // Whitespace-only input becomes null, the same as missing input.
        var kirpik = metin?.Trim();
        return !string.IsNullOrEmpty(kirpik) ? kirpik : null;
    }
}
