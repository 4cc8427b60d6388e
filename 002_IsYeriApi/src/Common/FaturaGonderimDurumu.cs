namespace IsYeriApi.Common;

/// <summary>
/// Bir faturanın GİB gönderimi için ERP'den okunan durumu: belgenin kendisi, serideki önceki belge,
/// serinin son GİB numarası, alıcı adresi ve muhasebe fişi özeti. Karar
/// <see cref="FaturaGonderimPlani"/>'nda verilir.
/// </summary>
public sealed record FaturaGonderimDurumu(
    bool Bulundu,
    string Seri,
    int Sira,
    DateTime Tarih,
    bool Efr,
    bool Iptal,
    int? OncekiSira,
    DateTime? OncekiTarih,
    bool OncekiEfr,
    int? SubeNo,
    string? GibNo,
    string? OncekiGibNo,
    bool EFaturaKaydiVar,
    int? SonGibSira,
    string? CariKod,
    bool AliciAdresiVar,
    bool AliciPostaKoduVar,
    bool EFaturaBelgesi,
    bool AliciAliasVar,
    int? EBelgeTuru)
{
    /// <summary>Belgenin muhasebe fişi özeti; okunamadıysa null.</summary>
    public FaturaFisOzeti? Fis { get; init; }
}
