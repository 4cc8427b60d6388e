namespace IsYeriApi.Common;

/// <summary>
/// Doğrulanmış manuel ödeme satırı (servis → depo); boş isteğe bağlı alanlar null.
/// </summary>
public sealed record OdemePlaniYazim(
    DateOnly Vade,
    string Alacakli,
    string EvrakTuru,
    decimal Tutar,
    string? DovizKodu,
    string? Banka,
    string? BelgeNo,
    string? BorcluFirma,
    string? Aciklama);

/// <summary>
/// Değişikliği yapan kullanıcı; satırın durum değiştireni olarak yazılır.
/// </summary>
public sealed record OdemePlaniKullanici(int? Id, string? Adi);
