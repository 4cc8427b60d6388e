namespace IsYeriApi.Common;

/// <summary>Patron bazlı firma çözümlemesinin sonucu: çözümlenen firma,
/// elde edilen değer ve varsa hata mesajı.</summary>
public sealed record PatronFirmaSonucu<T>(CalismaFirmasi? Firma, T? Deger, string? Hata) where T : class;
