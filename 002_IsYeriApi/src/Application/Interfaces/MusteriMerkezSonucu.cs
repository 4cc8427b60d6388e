namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Müşteri merkezi çözümleme sonucu: kullanılacak merkez kodu (Srmrk),
/// merkez seçiminin gerekip gerekmediği ve verilen seçimin geçersiz olup olmadığı.
/// </summary>
public sealed record MusteriMerkezSonucu(string Srmrk, bool SecimGerekli, bool SecimGecersiz);
