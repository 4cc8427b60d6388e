namespace IsYeriApi.Contracts.Raporlar;

/// <summary>
/// Satış analizi isteği. Boş listeler filtre yok demektir; Limit verilmezse varsayılan satır
/// tavanı uygulanır. Önceki dönem yalnız iki tarih birlikte verilince karşılaştırılır.
/// </summary>
public sealed record SatisAnaliziSorgu(
    DateOnly Baslangic,
    DateOnly Bitis,
    string? Seviye,
    IReadOnlyList<string> Plasiyerler,
    string? Cari,
    IReadOnlyList<string> AnaGruplar,
    IReadOnlyList<string> Markalar,
    string? StokArama,
    string? StokKodu,
    string? Siralama,
    int? Limit,
    DateOnly? OncekiBaslangic,
    DateOnly? OncekiBitis,
    bool KarGoruntulenebilir);

/// <summary>
/// Satış analizi yanıtı. Toplamlar kırpılmamış tüm satırları kapsar; kâr alanları yalnız
/// KarGoruntulenebilir iken dolar.
/// </summary>
public sealed record SatisAnalizi(
    string Seviye,
    DateOnly Baslangic,
    DateOnly Bitis,
    IReadOnlyList<string> Plasiyerler,
    string? Cari,
    IReadOnlyList<string> AnaGruplar,
    IReadOnlyList<string> Markalar,
    string? StokArama,
    string? StokKodu,
    bool KarGoruntulenebilir,
    bool DrillEdilebilir,
    decimal ToplamCiroKdvHaric,
    decimal ToplamCiroKdvDahil,
    decimal ToplamIadeKdvHaric,
    int ToplamBelgeSayisi,
    decimal? ToplamMaliyetliCiro,
    decimal? ToplamKar,
    decimal? ToplamKarYuzde,
    DateOnly? OncekiBaslangic,
    DateOnly? OncekiBitis,
    decimal? OncekiToplamCiroKdvHaric,
    bool Kirpildi,
    IReadOnlyList<SatisAnaliziSatir> Satirlar);

/// <summary>
/// Analizin tek satırı. Anahtar bir alt seviyeye inerken filtre değeri olarak geri gönderilir;
/// belge seviyesinde satır FaturaGuid ya da Seri/Sira ile açılır.
/// </summary>
public sealed record SatisAnaliziSatir(
    string Anahtar,
    string Etiket,
    string? AltEtiket,
    decimal CiroKdvHaric,
    decimal CiroKdvDahil,
    decimal IadeKdvHaric,
    int BelgeSayisi,
    int SatirSayisi,
    decimal? MaliyetliCiro,
    decimal? Kar,
    decimal? KarYuzde,
    decimal? OncekiCiroKdvHaric,
    string? Seri,
    int? Sira,
    string? Tarih,
    string? FaturaGuid,
    bool Iade);

/// <summary>Filtre açılır listelerinin seçenekleri ve ana grup / marka doluluk oranları (yüzde).</summary>
public sealed record SatisAnaliziFiltreler(
    IReadOnlyList<string> Plasiyerler,
    IReadOnlyList<SatisAnaliziFiltreSecenegi> AnaGruplar,
    IReadOnlyList<SatisAnaliziFiltreSecenegi> Markalar,
    int AnaGrupMarkaOrani,
    int MarkaOrani);

/// <summary>Ana grup ya da marka seçeneği; boş grup "(Grupsuz)" ile gösterilir.</summary>
public sealed record SatisAnaliziFiltreSecenegi(string Kod, string Ad, int StokSayisi);
