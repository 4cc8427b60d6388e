namespace IsYeriApi.Contracts.Irsaliye;

/// <summary>
/// Fiyatlama (beyaz) kâğıdının başlık bilgileri: cari künyesi, vade (VadeVarsayilan carinin kendi
/// vadesi; belge vadesi değiştirildiyse Vade ve VadeOverrideGun ondan ayrılır), önceki bakiye,
/// bağlı irsaliyeler, evrak açıklaması ve iade eşlemesi.
/// </summary>
public record FiyatlamaKagitDto
{
    public string? CariAdres { get; init; }
    public string? CariIlce { get; init; }
    public string? CariIl { get; init; }
    public string? CariPostaKodu { get; init; }
    public string? CariTel { get; init; }
    public string? CariVergiDairesi { get; init; }
    public string? CariVergiDaireNo { get; init; }
    public string? CariVergiNo { get; init; }
    public string? Vade { get; init; }
    public string? VadeVarsayilan { get; init; }
    public int? VadeOverrideGun { get; init; }
    public decimal OncekiBakiye { get; init; }
    public IReadOnlyList<KagitIrsaliyeDto> Irsaliyeler { get; init; } = [];
    public string? EvrakAciklama { get; init; }
    public bool Iade { get; init; }
    public string? IadeFaturaNo { get; init; }
    public DateTime? IadeFaturaTarihi { get; init; }
}
