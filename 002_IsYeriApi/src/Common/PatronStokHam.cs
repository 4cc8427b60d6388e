namespace IsYeriApi.Common;

/// <summary>
/// Patron/Yönetici Stok Analizi'nin ham çıktısı.
/// </summary>
public sealed record PatronStokHam(
    string Kod,
    string Ad,
    string KirilimKod,
    string KirilimAd,
    decimal Miktar,
    string Birim,
    decimal? DolarMaliyet,
    decimal SatisTutari,
    decimal SatisMiktari,
    decimal GrupIciSatisTutari = 0m,
    decimal GrupIciSatisMiktari = 0m,
    decimal SatisMaliyeti = 0m,
    decimal MaliyetliSatisTutari = 0m,
    decimal GrupIciSatisMaliyeti = 0m,
    decimal GrupIciMaliyetliSatisTutari = 0m
);
