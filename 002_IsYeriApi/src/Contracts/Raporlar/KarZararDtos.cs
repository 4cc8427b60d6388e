namespace IsYeriApi.Contracts.Raporlar;

/// <summary>Dönemin aylık kâr/zarar raporu; toplamlar yuvarlanmamış değerlerden hesaplanır.</summary>
public sealed record KarZararRapor(
    DateOnly Baslangic,
    DateOnly Bitis,
    decimal ToplamSatis,
    decimal ToplamMaliyet,
    decimal ToplamKar,
    decimal ToplamKarYuzdesi,
    int ToplamHareket,
    decimal MaliyetsizSatisTutari,
    int MaliyetsizSatisAdedi,
    decimal VarsayilanKarYuzde,
    int BeyazHaricFaturaSayisi,
    int BeyazHaricGunSayisi,
    IReadOnlyList<KarZararSatir> Satirlar);

/// <summary>Kâr/zarar raporunun tek ayı (Donem: yyyy-MM).</summary>
public sealed record KarZararSatir(
    string Donem,
    decimal SatisTutar,
    decimal SatisIadeTutar,
    decimal NetSatis,
    decimal MaliyetTutar,
    decimal IadeMaliyetTutari,
    decimal NetMaliyet,
    decimal NetKar,
    decimal KarYuzdesi,
    int HareketSayisi);

/// <summary>Kırılımlı kâr/zarar: plasiyer → cari → fatura.</summary>
public sealed record KarZararKirilim(
    string Seviye,
    DateOnly Baslangic,
    DateOnly Bitis,
    string? Plasiyer,
    string? Cari,
    decimal ToplamSatis,
    decimal ToplamMaliyet,
    decimal ToplamKar,
    decimal ToplamKarYuzdesi,
    int ToplamHareket,
    IReadOnlyList<KarZararKirilimSatir> Satirlar);

/// <summary>
/// Kırılımın tek satırı. Fatura seviyesinde Anahtar boştur; satır FaturaGuid ya da Seri/Sira ile açılır.
/// </summary>
public sealed record KarZararKirilimSatir(
    string Anahtar,
    string Etiket,
    string? AltEtiket,
    decimal NetSatis,
    decimal NetMaliyet,
    decimal NetKar,
    decimal KarYuzdesi,
    int HareketSayisi,
    string? Seri,
    int? Sira,
    string? BelgeTarih,
    string? FaturaGuid);
